/*
 * Moves a selected stream or block into another pipeline or loop group, renames or creates that
 * group, edits its description, and merges other groups of the same type into a base group. Load
 * must run first: it records the group type, the stream or block and the base group, and lists the
 * non-empty groups of that type with their Join flags cleared. Apply reads those fields, reassigns
 * the object through ChangeGroup, logs history between start and end markers, moves members with
 * GroupTransfer and refreshes labels. It then joins each Join-marked group other than the base
 * group into it. While a stream is loaded, the streams its ChangeGroup reports are emphasized on
 * the canvas, and Unloaded turns that off.
 */
using pfslib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace PfsCtrl
{
    /// <summary>
    /// Interaction logic for GroupManager.xaml
    /// </summary>
    public partial class GroupManager : Window
    {
        private PfsCtrl _ctrl;
        private bool _open;
        /// <summary>
        /// Group type of the current selection; it filters the listed groups and is passed to every
        /// ChangeGroup, SearchGroup and GroupTransfer call.
        /// </summary>
        private string _curtype;
        private Stream _stream;
        private Block _block;
        /// <summary>
        /// IDs of the groups listed by Load; Apply checks it to tell an existing group number from
        /// one that needs a new group.
        /// </summary>
        private List<string> _groups;
        /// <summary>
        /// Target of the join loop in Apply; Load sets it to the selection's group and Apply
        /// replaces it when it creates a new group.
        /// </summary>
        private GroupObj _basegroup;

        public GroupManager(PfsCtrl ctrl)
        {
            _ctrl = ctrl;

            InitializeComponent();

            this.Loaded += new RoutedEventHandler(GroupManager_Loaded);
            this.Unloaded += new RoutedEventHandler(GroupManager_Unloaded);
            _groups = new List<string>();
        }

        /// <summary>
        /// Clears the emphasis that Load put on the stream's streams, so the canvas does not keep
        /// it after the dialog goes away.
        /// </summary>
        void GroupManager_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_stream != null)
            {
                EmphasizeStream(false);
            }
            _open = false;
        }

        void GroupManager_Loaded(object sender, RoutedEventArgs e)
        {
            _open = true;
        }

        public bool Opened
        {
            get
            {
                return _open;
            }
        }

        public void Load(Stream stream, Block block)
        {
            // The stream wins when both are given; with a null stream the block must be non-null.
            Group curgroup = stream != null ? (Group)stream.Parent : (Group)block.Parent;
            _basegroup = curgroup.PfsGroup;

			// A stream from an earlier Load may still be emphasized, so it is cleared before
			// _stream and _curtype are replaced. If this ran after the assignments, the old
			// stream's group would stay emphasized.
			if (_stream != null)
			{
				EmphasizeStream(false);
			}
			_curtype = curgroup.type;
			_stream = stream;
			_block = block;
			if (stream != null)
			{
                EmphasizeStream(true);
            }

			if (curgroup.type == "Pipeline")
			{
				Header.Text = "Selected Pipeline";
			}
			else
			{
				Header.Text = "Selected Loop";
			}
			GroupList.Items.Clear();
			_groups.Clear();
			// Resetting Join and NewDescription on each listed group keeps choices from an earlier
			// opening out of Apply's join loop.
			foreach (Group item in _ctrl.Groups)
			{
				if (item.type == curgroup.type && !(item.IsEmpty))
				{
					_groups.Add(item.ID);
					item.PfsGroup.NewDescription = item.PfsGroup.Description;
                    item.PfsGroup.Join = false;
					GroupList.Items.Add(item.PfsGroup);
				}
			}
			// Preselecting the current group makes it Apply's target whenever the typed number
			// matches no other listed group.
			GroupList.SelectedValue = curgroup.PfsGroup;
			GroupName.Text = curgroup.ID;
			GroupDescription.Text = curgroup.PfsGroup.Description;
        }

        /// <summary>
        /// Refills the list with the same filter as Load, but leaves _groups and the Join flags as
        /// they are.
        /// </summary>
        private void Reload()
        {
            GroupList.Items.Clear();
            foreach (Group item in _ctrl.Groups)
            {
                if (item.type == _curtype && !(item.IsEmpty))
                {
                    GroupList.Items.Add(item.PfsGroup);
                }
            }
        }

        private void Apply(object sender, RoutedEventArgs e)
        {
            string newname = GroupName.Text;
			int newID;
			// The text must parse to 1..98, so "0", "99" or "A1" show the error and keep the
			// dialog open; "07" passes yet stays "07" as the name.
			if (!int.TryParse(newname, out newID) || newID <= 0 || newID > 98)
			{
				ErrorMsg.Text = "Error: 0 < Group Number <= 98";
				return;
			}

			if (_stream != null || _block != null)
			{
				GroupObj newgroup = (GroupObj)GroupList.SelectedValue;
				// A number naming another listed group makes that group the target; a new number
				// keeps the selected item as target until a group is created below.
				if (newgroup.ID != newname && _groups.Contains(newname))
				{
					newgroup = _ctrl.SearchGroup(newname, _curtype).PfsGroup;
				}

				Group curgroup;
				if (_stream != null)
				{
					curgroup = (Group)_stream.Parent;
				}
				else
				{
					curgroup = (Group)_block.Parent;
				}
				// Nothing is written unless the number or the description differs from the
				// target's.
				if (curgroup.ID != newname || GroupDescription.Text != newgroup.Description)
				{
					bool descchange = GroupDescription.Text != newgroup.Description;
					string oldname = curgroup.ID;
					// Everything up to the matching end marker after GroupTransfer is recorded as
					// one history step named "Change Group".
					_ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.objchg, HistorySubcode.start, null, "Change Group");
					if (!_groups.Contains(newname))
					{
						// A new number creates the group from the current group's ID; it becomes
						// the join base and is added to the list and _groups, and descchange is
						// forced so its description is always written.
						newgroup = _ctrl.CurrentFlowsheet.CreateGroup(_curtype, newname, null, false, curgroup.ID);
						_basegroup = newgroup;
						_ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.obj, HistorySubcode.create, newgroup);
						descchange = true;
						GroupList.Items.Add(newgroup);
						_groups.Add(newname);
						_ctrl.NewGroup(_curtype, newgroup);
					}

					List<string> chgtags = new List<string>();
					if (_stream != null)
					{
						// ChangeGroup appends to chgtags the tags of the objects it moves; the
						// same list feeds the history text, GroupTransfer and the label refresh.
						_stream.PfsStream.ChangeGroup(_curtype, newname, ref chgtags);
					}
					if (_block != null)
					{
						_block.PfsBlock.ChangeGroup(_curtype, newname, ref chgtags);
					}
					string historystr = "";
					foreach (string tag in chgtags)
					{
						// Tags are joined with a trailing space, e.g. S1 and S2 give "S1 S2 ".
						historystr = historystr + tag + " ";
					}
					if (curgroup.ID != newname)
					{
						// The group entry keeps the old number, and the moved stream or block gets
						// a secondary entry carrying the tag text.
						_ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.group, HistorySubcode.changegroup, newgroup, oldname);
						if (_stream != null)
						{
							_ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.group, HistorySubcode.changegroup, _stream.PfsStream, historystr, secondary: true);
						}
						if (_block != null)
						{
							_ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.group, HistorySubcode.changegroup, _block.PfsBlock, historystr, secondary: true);
						}
					}
					if (descchange)
					{
						_ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.group, HistorySubcode.setdesc, newgroup);
						newgroup.Description = GroupDescription.Text;
					}
					List<string> labeltags = new List<string>();
					// labeltags collects the tags UpdateDescription reports; they are refreshed by
					// the final UpdateLabels(false, ...) call.
					newgroup.UpdateDescription(ref labeltags);
					// curgroup.ID is read after ChangeGroup. This relies on the parent Group
					// keeping the old ID until GroupTransfer moves the objects.
					_ctrl.GroupTransfer(curgroup.ID, newname, _curtype, ref chgtags);
					GroupList.SelectedValue = newgroup;
					GroupName.Text = newname;
					GroupDescription.Text = newgroup.Description;
					_ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.objchg, HistorySubcode.end);
					// Labels of moved objects are refreshed only when the number changed;
					// description labels are refreshed on every change.
					if (curgroup.ID != newname)
					{
						_ctrl.UpdateLabels(true, chgtags);
					}
					_ctrl.UpdateLabels(false, labeltags);
				}
			}

            bool groupsjoined = false;
            // Runs backwards because joined groups are removed from _ctrl.Groups inside the loop;
            // a forward loop would skip the entry after each removal.
            for (var i = _ctrl.Groups.Count - 1; i >= 0; i--)
            {
                Group grp = _ctrl.Groups[i];
                // The base group is never joined into itself, even when its own Join box is
                // checked.
                if (grp.PfsGroup.Join && grp.PfsGroup != _basegroup)
                {
                    // The start marker is written once, before the first join, so all joins in one
                    // Apply form a single "Join Groups" history step.
                    if (!groupsjoined)
                    {
                        groupsjoined = true;
                        _ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.objchg, HistorySubcode.start, null, "Join Groups");
                    }
                    // Members move first; only then is the emptied group removed from the list,
                    // logged as deleted and deleted from the flowsheet.
                    JoinGroup(_basegroup, grp.PfsGroup);
                    _ctrl.Groups.Remove(grp);
                    _ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.obj, HistorySubcode.delete, grp.PfsGroup);
                    _ctrl.CurrentFlowsheet.DeleteObject(grp.PfsGroup);
                }
            }
            if (groupsjoined)
            {
                _ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.objchg, HistorySubcode.end);
            }

            // The dialog reports true even when no field changed and no group was joined.
            DialogResult = true;
            Close();
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Moves the stream members of group into basegroup; non-stream members are not collected,
        /// and a group with no streams returns before any history is written. A stream whose tag an
        /// earlier stream's ChangeGroup already put in chgtags is skipped, so streams moved
        /// together are not reassigned twice. One secondary history entry, attached to the first
        /// stream, carries all the tags.
        /// </summary>
        private void JoinGroup(GroupObj basegroup, GroupObj group)
        {
            List<pfslib.Stream> streams = new List<pfslib.Stream>();
            foreach (pfslib.Block block in group.Members)
            {
                if (block is pfslib.Stream)
                {
                    pfslib.Stream stream = (pfslib.Stream)block;
                    streams.Add(stream);
                }
            }
            if (streams.Count == 0)
            {
                return;
            }
            List<string> chgtags = new List<string>();
            foreach (pfslib.Stream stream in streams)
            {
                if (chgtags.IndexOf(stream.GetID()) < 0)
                {
                    stream.ChangeGroup(_curtype, basegroup.ID, ref chgtags);
                }
            }
            string historystr = "";
            foreach (string tag in chgtags)
            {
                historystr = historystr + tag + " ";
            }

            _ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.group, HistorySubcode.changegroup, basegroup, group.ID);
            _ctrl.CurrentFlowsheet.AddToHistory(HistoryCode.group, HistorySubcode.changegroup, streams[0], historystr, secondary: true);
            List<string> labeltags = new List<string>();
            basegroup.UpdateDescription(ref labeltags);
            _ctrl.GroupTransfer(group.ID, basegroup.ID, _curtype, ref chgtags);
			_ctrl.UpdateLabels(true, chgtags);
			_ctrl.UpdateLabels(false, labeltags);
        }

        /// <summary>
        /// Writes the typed number into the groupID attribute of the Group node under the stream's
        /// KBaseRoot, and a changed description into the first child of the target group's
        /// KBaseRoot, without history or label updates, then closes with false.
        /// </summary>
        private void Test(object sender, RoutedEventArgs e)
		{
			string newname = GroupName.Text;
			GroupObj newgroup = (GroupObj)GroupList.SelectedValue;
			if (newgroup.ID != newname && _groups.Contains(newname))
			{
				newgroup = _ctrl.SearchGroup(newname, _curtype).PfsGroup;
			}

			if (_stream != null)
			{
				_stream.PfsStream.KBaseRoot.SelectSingleNode("Group").Attributes["groupID"].Value = newname;
			}
			if (GroupDescription.Text != newgroup.Description)
			{
				XmlNode desc = newgroup.KBaseRoot.FirstChild;
				if (desc != null)
				{
					desc.InnerText = GroupDescription.Text;
				}
			}
            DialogResult = false;
            Close();
		}

        private void GroupName_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                TextBox obj = (TextBox)sender;
            }
        }

        private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Highlights the canvas group whose type and ID match the hovered list item; the search
        /// ends at the first match, and MouseLeave clears it the same way.
        /// </summary>
        private void TextBlock_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ListViewItem item = (ListViewItem)sender;
            if (item == null)
            {
                return;
            }
            GroupObj pfsgroup = item.Content as GroupObj;
            if (pfsgroup == null)
            {
                return;
            }

            foreach (Group group in _ctrl.Groups)
            {
                if (group.type == _curtype && group.ID == pfsgroup.ID)
                {
                    group.Highlight(true);
                    return;
                }
            }
        }

        private void TextBlock_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ListViewItem item = (ListViewItem)sender;
            if (item == null)
            {
                return;
            }
            GroupObj pfsgroup = item.Content as GroupObj;
            if (pfsgroup == null)
            {
                return;
            }

            foreach (Group group in _ctrl.Groups)
            {
                if (group.type == _curtype && group.ID == pfsgroup.ID)
                {
                    group.Highlight(false);
                    return;
                }
            }
        }

        /// <summary>
        /// Passes a null group to ChangeGroup and uses the tags it returns; each tag found as a
        /// Stream is emphasized or cleared, and tags not found are skipped. _stream must be
        /// non-null, as every caller checks.
        /// </summary>
        private void EmphasizeStream(bool on)
        {
            List<string> chgtags = new List<string>();
            _stream.PfsStream.ChangeGroup(_curtype, null, ref chgtags);
            foreach (string tag in chgtags)
            {
                Stream stream = (Stream)_ctrl.SearchObject(tag, (int)Pfsobj.PfsType.Stream);
                if (stream != null)
                {
                    stream.Emphasize(on);
                }
            }
        }

        /// <summary>
        /// Only the box bound to the selected list item becomes editable on focus; losing focus
        /// always makes a box read-only and transparent again.
        /// </summary>
        private void TextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            TextBox box = (TextBox)sender;
            if (box.DataContext == GroupList.SelectedItem)
            {
                box.IsReadOnly = false;
                box.Background = Brushes.Beige;
                box.BorderThickness = new Thickness(1);
            }
        }

        private void TextBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            TextBox box = (TextBox)sender;
            box.IsReadOnly = true;
            box.Background = System.Windows.Media.Brushes.Transparent;
            box.BorderThickness = new Thickness(0);
        }

        private void GroupList_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }
    } // end of class GroupManager
} // end of namespace
