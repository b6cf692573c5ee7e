/*
 * A dialog that edits a six-bit selection. Bits 0x01 through 0x20 map to the Temp, Pres, Mass,
 * Volume, Molar and VFrac boxes in that order, so flag 0x05 checks Temp and Mass.
 */
using System.Windows;
using System.Windows.Controls;

namespace PfsCtrl
{
    /// <summary>
    /// Interaction logic for StreamGlobalSelector.xaml
    /// </summary>
    public partial class StreamGlobalSelector : Window
    {
        private bool bOK;
        public StreamGlobalSelector(int flag)
        {
            InitializeComponent();
            Temp.IsChecked = ((flag & 0x01) != 0);
            Pres.IsChecked = ((flag & 0x02) != 0);
            Mass.IsChecked = ((flag & 0x04) != 0);
            Volume.IsChecked = ((flag & 0x08) != 0);
            Molar.IsChecked = ((flag & 0x10) != 0);
            VFrac.IsChecked = ((flag & 0x20) != 0);
        }
        
        

        /// <summary>
        /// The flag is rebuilt from the boxes however the dialog closed. The result is true only
        /// after OK, and false after Cancel or any other close.
        /// </summary>
        public bool GetSelection(out int flag)
        {
            flag = 0;
            if (Temp.IsChecked == true) flag |= 0x01;
            if (Pres.IsChecked == true) flag |= 0x02;
            if (Mass.IsChecked == true) flag |= 0x04;
            if (Volume.IsChecked == true) flag |= 0x08;
            if (Molar.IsChecked == true) flag |= 0x10;
            if (VFrac.IsChecked == true) flag |= 0x20;
            return bOK;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            bOK = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
