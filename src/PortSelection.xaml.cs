/*
 * Choosing a list item stores the text of that Grid's first TextBlock in SelectedText and closes
 * the window. MyCursorPort.AddToList(PortSelection) builds such items.
 */
using System.Windows;
using System.Windows.Controls;


namespace PfsCtrl
{
	/// <summary>
	/// 端口选择界面
	/// </summary>
	public partial class PortSelection : Window
	{
		public PortSelection()
		{
			this.InitializeComponent();
		}

		public string SelectedText => _selected;

		private void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_selected = ((list.SelectedItem as Grid).Children[0] as TextBlock).Text;
			this.Close();
		}

		private string _selected;
	}
}
