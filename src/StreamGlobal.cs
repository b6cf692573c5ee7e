/*
 * An attachment that enlarges itself while the mouse is over it and can be dragged with the left
 * button. When its DataContext is an XmlElement with a LabelScale child, hovering swaps in a
 * private document whose LabelScale is 1.7 times the public one, so "1.0" becomes "1.7", and
 * leaving restores the public context. Otherwise hovering doubles the first ScaleTransform of the
 * render transform and leaving halves it.
 */
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Globalization;
using pfslib;

namespace PfsCtrl
{
    public class StreamGlobal : Attachment
    {
        ScaleTransform      m_sxform;
        XmlNode             m_scalenode;
        XmlDocument         m_privatecontext;
        XmlElement          m_publiccontext;

        public StreamGlobal()
        {
            m_privatecontext = new XmlDocument();
            m_privatecontext.LoadXml("<root><LabelScale>1.0</LabelScale></root>");
            m_scalenode = m_privatecontext.SelectSingleNode("/root/LabelScale");
            this.Loaded += new RoutedEventHandler(StreamGlobal_Loaded);
        }

        void StreamGlobal_Loaded(object sender, RoutedEventArgs e)
        {
            // RenderTransform must be a TransformGroup whose first child is the ScaleTransform
            // used for hovering; it is read on Loaded.
            TransformGroup tform = (TransformGroup)RenderTransform;
            m_sxform = tform.Children[0] as ScaleTransform;
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            m_publiccontext = DataContext as XmlElement;
            XmlNode xnode = (m_publiccontext != null) ? m_publiccontext.SelectSingleNode("LabelScale") : null;
            if (xnode != null)
            {
                m_scalenode.InnerText = (double.Parse(xnode.InnerText, CultureInfo.InvariantCulture.NumberFormat) * 1.7).ToString(CultureInfo.InvariantCulture.NumberFormat);
                DataContext = m_privatecontext.DocumentElement;
            }
            else
            {
                // Clearing the stored context tells OnMouseLeave to undo the scale change rather
                // than restore a context.
                m_publiccontext = null;
                m_sxform.ScaleX *= 2.0;
                m_sxform.ScaleY *= 2.0;
            }
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            if (m_publiccontext != null)
                DataContext = m_publiccontext;
            else
            {
                m_sxform.ScaleX /= 2.0;
                m_sxform.ScaleY /= 2.0;
            }
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            PfsCtrl.DragAttachment(this);
        }


    }
}
