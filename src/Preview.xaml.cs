/*
 * A user control that adds tabs with a given header to the Top tab control.
 */
using System.Windows;
using System.Windows.Controls;

namespace PfsCtrl
{
    /// <summary>
    /// Preview.xaml の相互作用ロジック
    /// </summary>
    public partial class Preview : UserControl
    {
        public Preview()
        {
            this.InitializeComponent();
        }

        public TabItem AddTab(string header)
        {
            TabItem item = new TabItem { Header = header };
            Top.Items.Add(item);
            // The caller gets the new tab back so it can set the tab's content.
            return item;
        }
    }
}
