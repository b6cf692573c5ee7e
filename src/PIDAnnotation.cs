/*
 * Declares an annotation type that overrides Annotation's mouse handlers and its two update
 * methods with empty bodies, and none of them call the base implementations.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace PfsCtrl
{
    public class PIDAnnotation : Annotation
    {
        public PIDAnnotation() : base()
        {
        }

        /// <summary>
        /// Each empty override replaces the base handler entirely, so whatever Annotation does on
        /// these mouse events, or in UpdateAll and Update, is skipped for this type.
        /// </summary>
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
        }

        /// <summary>
        /// Update of all tag's values will show up according to their linked status
        /// </summary>
        internal override void UpdateAll(List<String> ExcludedStreams = null)
        {
        }

        /// <summary>
        /// Update this tag's value
        /// </summary>
        internal override void Update()
        {
        }
    }
}
