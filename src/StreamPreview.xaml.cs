/*
 * A user control that shows a stream preview inside the Popup passed to its constructor, closing
 * that popup and rescaling its content. Close, shrink and expand buttons are shown only while the
 * preview is persistent. Shrink and expand change the ScaleTransform on the content's Border and
 * then resize the popup to the control's actual size times the new scale.
 */
namespace PfsCtrl
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using pfslib;

    /// <summary>
    /// Interaction logic for StreamPreview.xaml
    /// </summary>
    public partial class StreamPreview : UserControl
    {
        Popup _parent;

        public StreamPreview(Popup parent)
        {
            _parent = parent;
            InitializeComponent();
            _persistent = false;
        }

        bool _persistent;

        public bool Persistent
        {
            set
            {
                _persistent = value;
                // Hidden rather than Collapsed keeps the buttons' layout space, so toggling
                // persistence does not shift the content.
                CloseButton.Visibility = ShrinkButton.Visibility = ExpandButton.Visibility = _persistent ? Visibility.Visible : Visibility.Hidden;
            }
            get { return _persistent; }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _parent.IsOpen = false;
        }

        private void ShrinkButton_Click(object sender, RoutedEventArgs e)
        {
            ScaleTransform scale = ((Border)Content).RenderTransform as ScaleTransform;
            // Each click multiplies the scale by 0.9, for example 1.0 to 0.9 to 0.81.
            scale.ScaleX *= 0.9;
            scale.ScaleY *= 0.9;
            _parent.Width = ActualWidth * scale.ScaleX;
            _parent.Height = ActualHeight * scale.ScaleY;
        }

        private void ExpandButton_Click(object sender, RoutedEventArgs e)
        {
            ScaleTransform scale = ((Border)Content).RenderTransform as ScaleTransform;
            if (scale.ScaleX >= 1.0) return; // it should not exceed 1.0x to ensure context visibility

            // Division reverses one shrink step, for example 0.81 gives 0.9; from 0.95 the result
            // of about 1.056 is clamped to 1.0 on the next line.
            double newVal = scale.ScaleX / 0.9;
            if (newVal > 1.0) newVal = 1.0; // it should not exceed 1.0x to ensure context visibility
            scale.ScaleX = scale.ScaleY = newVal;
            _parent.Width = ActualWidth * newVal;
            _parent.Height = ActualHeight * newVal;
        }
    }
}
