/*
 * Command panel for the block selected in a PfsCtrl container. Setting SelectedBlock shows or
 * hides the Goto, Delete and Move Connection buttons by block kind. The click handlers act on that
 * block, and most of them hide its handles first through Close. Modify turns a button name into a
 * code for the library's Modify call, then rebuilds the block's handles, streams and tags.
 */
namespace PfsCtrl
{
	using pfslib;

	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Annotations;
	using System.Windows.Documents;

	using System.Windows.Ink;

	public partial class BlockCommandPanel : UserControl
		{
		PfsCtrl m_container = null;
		Block m_selectedblock = null;

		public BlockCommandPanel (PfsCtrl parent)
			{
			m_container = parent;
			InitializeComponent ();
			}

		public Block SelectedBlock
			{
			set
				{
				m_selectedblock = value;						
				// Goto acts only for a section box or a pipe connector.
				GotoObject.Visibility = (m_selectedblock is SectionBox || m_selectedblock != null && m_selectedblock.PfsBlock is PipeConnectorSymbol) ? Visibility.Visible : Visibility.Collapsed;
				if (m_selectedblock is PIDBlock)
					{
					DeleteObject.Visibility = (m_selectedblock is InlineComponent ? Visibility.Visible : Visibility.Collapsed);
					MoveConnection.Visibility = Visibility.Collapsed;
					}
				else if (m_selectedblock is Terminal || m_selectedblock is Tee)
					{
					DeleteObject.Visibility = Visibility.Collapsed;
					// Move Connection is collapsed for a KBase flowsheet or a Terminator, and is
					// otherwise left unchanged.
					if (m_container.CurrentFlowsheet.KBaseFlowsheet)					
						MoveConnection.Visibility = Visibility.Collapsed;
					if (m_selectedblock is Terminator)
						MoveConnection.Visibility = Visibility.Collapsed;
					}
				else if (m_selectedblock != null)
					{
					if (m_container.CurrentFlowsheet.KBaseFlowsheet)					
						MoveConnection.Visibility = (m_selectedblock.PfsBlock.IsPipingComponent ? Visibility.Hidden : Visibility.Visible);
					DeleteObject.Visibility = Visibility.Visible;
					}
				}
			get 
				{
				return m_selectedblock;
				}
			}

		private void Open (object sender, RoutedEventArgs e)
			{
			m_container.FireEvent("OpenBlock", SelectedBlock.PfsBlock.ObjectPath);
			}

		private void Delete (object sender, RoutedEventArgs e)
			{
			// The selection is kept in a local so the action runs on it after Close hides its
			// handles.
			Block sel = m_selectedblock;
			Close ();
			sel.Delete (true);
			}

		private void Copy (object sender, RoutedEventArgs e)
			{
			m_selectedblock.Copy ();
			}

		private void Edit (object sender, RoutedEventArgs e)
			{
			Block sel = m_selectedblock;
			Close ();
			sel.EditIcon ();
			}

		private void Goto (object sender, RoutedEventArgs e)
			{
			Block sel = m_selectedblock;
			Close ();
			if (sel.PfsBlock is PipeConnectorSymbol)
				{
				string dest = (sel.PfsBlock as PipeConnectorSymbol).Destination;
				// A pipe connector names another file, which is opened by adding the .xml
				// extension.
				m_container.ReopenFile (dest + ".xml");
				}
			else 
				m_container.SectionSelected (sel.PfsBlock.SectionBox);
			}

		private void Move (object sender, RoutedEventArgs e)
			{
			Block sel = m_selectedblock;
			Close ();
			sel.MoveConnections ();
			}

		private void Modify (object sender, RoutedEventArgs e) 
			{
			Button btn = (Button)sender;
			int mod = 0;
			// Any other button name keeps code 0, the same as RotateRight.
			if (btn.Name == "RotateLeft")
				mod = 1;
			else if (btn.Name == "RotateRight")
				mod = 0;
			else if (btn.Name == "FlipX")
				mod = 2;
			else if (btn.Name == "FlipY")
				mod = 3;
			m_selectedblock.PfsBlock.Modify (m_container.Flowsheet, mod);
			// After the library change, handles are cleared before the streams and the block are
			// updated, and then handles are taken again.
			m_selectedblock.ClearHandles ();
			m_selectedblock.UpdateStreams (null);
			m_selectedblock.Update ();
			m_selectedblock.GetHandles (false);
			m_selectedblock.UpdateTags ();
			}

		private void Close ()
			{
			m_selectedblock.ShowHandles (false);
			}
		}
	}
