/*
 * Handles editing commands on the flowsheet canvas. These are context-menu actions for the grid,
 * snapping, scale, zoom, group annotations, drawing-element order and deletion, pasting clipboard
 * XML, and splitting or disconnecting streams. Most edits change the pfslib model first, through
 * m_curFlowsheet or Flowsheet. They then create or update the WPF wrappers (Block, Stream, Group,
 * PipingSegment), put them on the panel and track them in Objects or Groups. Disconnect and the
 * Split methods build terminal or inline blocks through AddTerminal, reconnect stream ports, then
 * reroute. Several edits record history entries on m_curFlowsheet around the change.
 */
namespace PfsCtrl
{
    using pfslib;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Xps.Packaging;
    using System.Xml;

    public partial class PfsCtrl : UserControl
    {
        /// <summary>
        /// Dispatches on the item's Name for ShowGridMenu, and otherwise on its Header text; a
        /// header that no case lists falls through and does nothing.
        /// </summary>
        public void ContextMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            // The item named ShowGridMenu toggles the grid without raising GridOn, unlike the
            // "Show Grid" header case below.
            if (item.Name.Equals("ShowGridMenu"))
            {
                // shown is true only when the grid panel is currently Hidden, so toggling makes it
                // visible; a Collapsed panel yields false.
                Boolean shown = (GridPanel.Visibility == Visibility.Hidden);
                ToggleGrid(shown);
                return;
            }

            // The Header must be a string, or the cast throws; a null header matches no case.
            String name = (String)item.Header;

            switch (name)
            {
                case "Show Grid":
                    Boolean shown = (GridPanel.Visibility == Visibility.Hidden);
                    ToggleGrid(shown);
                    FireEvent("GridOn", shown.ToString());
                    break;

                case "Snap to Grid":
                    // FireEvent reads m_bSnapOn after ToggleSnap returns, so it reports whatever
                    // state ToggleSnap left.
                    ToggleSnap(!m_bSnapOn);
                    FireEvent("SnapOn", m_bSnapOn.ToString());
                    break;

                // Grid spacing works like a radio group: every sibling in the parent menu is
                // unchecked, this item is checked, and its header text, e.g. "0.2", goes to
                // GridValue. Every item in that parent menu must be a MenuItem, or the foreach
                // cast throws.
                case "0.5":
                case "0.2":
                case "0.1":
                case "0.05":
                case "1.0":
                    {
                        foreach (MenuItem sibling in ((MenuItem)item.Parent).Items)
                        {
                            sibling.IsChecked = false;
                        }

                        item.IsChecked = true;
                        GridValue((String)item.Header);
                    }
                    break;

                case "Show Scale":
                    // The item's own check mark is flipped first, and the new value becomes the
                    // scale on/off state.
                    item.IsChecked = !item.IsChecked;
                    ToggleScale(item.IsChecked);
                    break;

                case "Zoom Area":
                    SetCursorMode((int)CursorModeEnum.ZoomArea);
                    break;

                case "Zoom Out":
                case "Zoom In":
                    // Both zoom headers share one case, so the header is tested again here: Zoom
                    // In selects cursor mode 1 and Zoom Out selects mode 2.
                    if ((String)item.Header == "Zoom In")
                    {
                        SetCursorMode(1);
                    }
                    else
                    {
                        SetCursorMode(2);
                    }
                    break;

                case "Zoom Fit":
                    ZoomFull(false);
                    break;

                case "Zoom Previous":
                    ZoomBack();
                    break;

                case "Properties":
                    break;
            }
        }

        /// <summary>
        /// Acts only when the current selection is a Stream. It passes true as the second Reroute
        /// argument, whereas the generation paths in this file pass false.
        /// </summary>
        private void Reroute(object sender, RoutedEventArgs e)
        {
            if (m_curObject != null)
            {
                if (m_curObject is Stream)
                {
                    Stream stream = m_curObject as Stream;
                    stream.Reroute(m_curFlowsheet, true);
                }
            }
        }

        /// <summary>
        /// Opens group management only for a selected stream or block whose Parent is a Group. The
        /// stream goes in the first ManageGroup argument and the block in the second. Returns
        /// ManageGroup's result, or false when nothing qualifies.
        /// </summary>
        public bool OpenGroupManager()
        {
            bool changed = false;

            HideStreamCommandPanel();

            if (m_curObject != null)
            {
                if (m_curObject is Stream)
                {
                    Stream stream = m_curObject as Stream;
                    if (stream.Parent is Group)
                    {
                        changed = ManageGroup(stream, null);
                    }
                }
                else if (m_curObject is Block && m_curObject.Parent is Group)
                {
                    Block block = m_curObject as Block;
                    changed = ManageGroup(null, block);
                }
            }

            return changed;
        }

        private void AttachGroupAnnotation(object sender, RoutedEventArgs e)
        {
            HideStreamCommandPanel();

            if (m_curObject is Stream)
            {
                MenuItem item = (MenuItem)sender;
                Stream s = m_curObject as Stream;
                pfslib.Edge edge = (pfslib.Edge)s.PfsStream;

                // A header containing "Number" adds a label with true, but only while the stream
                // has no Diamond. A header containing "Description" adds one with false, only
                // while it has no Label. A header containing both words adds both. PfsStream must
                // be a pfslib.Edge for the cast above.
                if (((String)item.Header).Contains("Number") && s.Diamond == null)
                {
                    edge.AddLabel(true);
                }

                if (((String)item.Header).Contains("Description") && s.Label == null)
                {
                    edge.AddLabel(false);
                }

                s.Update();
            }
        }

        /// <summary>
        /// A stream with no GroupType disables the item. A control stream enables it only while it
        /// has no Diamond; any other stream enables it only while HasAnnotation is false.
        /// </summary>
        private void SetGroupMenuItem(MenuItem item, Stream stream)
        {
            if (stream.PfsStream.GroupType == null)
            {
                item.IsEnabled = false;
                return;
            }

            if (stream.PfsStream.IsControlStream)
            {
                item.IsEnabled = (stream.Diamond == null);
            }
            else
            {
                item.IsEnabled = !stream.HasAnnotation();
            }
        }

        /// <summary>
        /// Adjusts block menu items as they load. "Edit Icon..." is enabled only for ungrouped
        /// blocks that are not Terminals. "Delete Loop Number" is visible only for blocks whose
        /// group type is exactly "Loop".
        /// </summary>
        private void BlockMenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_curObject is Block)
            {
                MenuItem item = (MenuItem)sender;
                Block block = m_curObject as Block;
                if ((string)item.Header == "Edit Icon...")
                {
                    item.IsEnabled = (block.PfsBlock.GroupType == null && !(block is Terminal));
                }
                else if ((string)item.Header == "Delete Loop Number")
                {
                    item.Visibility = (block.PfsBlock.GroupType == "Loop" ? Visibility.Visible : Visibility.Collapsed);
                }
            }
        }

        /// <summary>
        /// The clicked element comes from the ContextMenu's PlacementTarget, so the MenuItem must
        /// be a direct child of that menu for the Parent cast. Labels delete themselves,
        /// IconCtrl.Element goes through the drawing layer, and other targets are ignored.
        /// </summary>
        private void DeleteElement(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            ContextMenu menu = (ContextMenu)item.Parent;
            object target = menu.PlacementTarget;
            if (target is Label)
            {
                ((Label)target).Delete();
                return;
            }

            if (target is IconCtrl.Element)
            {
                m_drawingLayer.DeleteElement((IconCtrl.Element)target);
            }
        }

        private void AttribElement(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            ContextMenu menu = (ContextMenu)item.Parent;
            object target = menu.PlacementTarget;
            // Any target that is not a Label is cast to IconCtrl.Element, so other target types
            // throw here.
            if (target is Label)
            {
                m_drawingLayer.OpenAttribSelector((Label)target, null);
            }
            else
            {
                m_drawingLayer.OpenAttribSelector(null, (IconCtrl.Element)target);
            }
        }

        private void ZLevelElement(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            ContextMenu menu = (ContextMenu)item.Parent;
            object target = menu.PlacementTarget;
            bool changed = false;
            pfslib.Pfsobj pfsobj = null;
            if (target is Label)
            {
                Label label = (Label)target;
                // The header "Pull Up" passes true and any other header passes false to the
                // layer's level call.
                changed = m_drawingLayer.LevelLabel(label, (string)item.Header == "Pull Up");
                pfsobj = label.PfsText;
            }
            else if (target is IconCtrl.Element)
            {
                changed = m_drawingLayer.LevelElement((IconCtrl.Element)target, (string)item.Header == "Pull Up");
                pfsobj = m_drawingLayer.ElementsMap[(IconCtrl.Element)target];
            }

            // History gets a DRAWING/MOVE entry with the header text only when the layer reports
            // that the order actually changed.
            if (changed)
            {
                m_curFlowsheet.AddToHistory(HistoryCode.DRAWING, HistorySubcode.MOVE, pfsobj, (string)item.Header);
            }
        }

        private void UngroupElement(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            ContextMenu menu = (ContextMenu)item.Parent;
            GroupElement target = (GroupElement)menu.PlacementTarget;

            // The DELETE history entry is taken first, while target.PfsGroup is still in the
            // drawing; the group is unselected and ungrouped, and RemoveElement runs last.
            m_curFlowsheet.AddToHistory(HistoryCode.OBJECT, HistorySubcode.DELETE, target.PfsGroup);

            Drawing.UnselectCurrent();
            target.Ungroup(Drawing);
            CurrentFlowsheet.Drawing.RemoveElement(target.PfsGroup);
        }

        /// <summary>
        /// Pastes "PfsXml" clipboard data at the mouse position. The first child's Location fixes
        /// an offset that moves every pasted object, so that first object lands under the cursor.
        /// For example, with the mouse at (300,200) and the first Location at (100,50), dx is 200
        /// and dy is 150. Nothing happens when the format is absent.
        /// </summary>
        private void Paste(object sender, RoutedEventArgs e)
        {
            if (!Clipboard.ContainsData("PfsXml"))
            {
                return;
            }

            // A PASTER entry here and a PASTE entry after the loop bracket the per-object ADD
            // entries of this paste.
            m_curFlowsheet.AddToHistory(HistoryCode.FLOWSHEET, HistorySubcode.PASTER, null, "Paste");

            Point p = Mouse.GetPosition(this);
            string content = (string)Clipboard.GetData("PfsXml");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(content);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            // The XPath queries below use the prefix y for the paste document's namespace, so
            // child elements outside that namespace do not match.
            nsmgr.AddNamespace("y", "http://localhost/pfs");
            bool firstpass = true;
            int dx = 0, dy = 0;
            // names and newnames are parallel lists, so index i maps a clipboard name to the fresh
            // name given in this paste. A stream finds its pasted source or sink only if that
            // block appeared earlier in the XML.
            List<string> names = new List<string>();
            List<string> newnames = new List<string>();

            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (firstpass)
                {
                    firstpass = false;
                    XmlNode xloc = node.SelectSingleNode("y:Location", nsmgr);
                    // Only the first child's Location sets the offset. int.Parse throws if the
                    // coordinates are not integers.
                    dx = (int)p.X - int.Parse(xloc.Attributes["x"].Value);
                    dy = (int)p.Y - int.Parse(xloc.Attributes["y"].Value);
                }

                if (node.Name == "Block")
                {
                    names.Add(node.Attributes["name"].Value);
                    // The clipboard name is replaced with one from Flowsheet.NewBlockName, and the
                    // old/new pair is recorded for the streams that follow.
                    string block_name = Flowsheet.NewBlockName("B");
                    node.Attributes["name"].Value = block_name;
                    newnames.Add(block_name);
                    // ShiftBlock moves the block's location, label position and label box by the
                    // same offset.
                    ShiftBlock(node, dx, dy, nsmgr);
                    pfslib.Block pfsblock = Flowsheet.LoadBlockXml(node, true);
                    pfsblock.UpdateRegion(Flowsheet);
                    m_curFlowsheet.AddToHistory(HistoryCode.OBJECT, HistorySubcode.ADD, pfsblock);
                }
                else
                {
                    if (node.Name == "Stream")
                    {
                        // terminal starts from the node's own terminal attribute, if any; Source
                        // and Sink flags are OR'd in below for ends whose block was not part of
                        // this paste.
                        int terminal = 0;
                        if (node.Attributes["terminal"] != null)
                        {
                            terminal = int.Parse(node.Attributes["terminal"].Value);
                        }

                        names.Add(node.Attributes["name"].Value);
                        string str_name = Flowsheet.NewStreamName();
                        node.Attributes["name"].Value = str_name;
                        newnames.Add(str_name);
                        ShiftBlock(node, dx, dy, nsmgr);
                        ShiftRoute(node, dx, dy, nsmgr);
                        XmlNode xsource = node.SelectSingleNode("y:SourceBlock/@name", nsmgr);
                        string srcname = xsource.InnerText;
                        // An index of -1 means the source block was not pasted, so the stream gets
                        // a Source terminal flag and, for now, names its own new name as its
                        // source.
                        int p1 = names.IndexOf(srcname);
                        if (p1 >= 0)
                        {
                            xsource.InnerText = newnames[p1];
                        }
                        else
                        {
                            terminal |= (int)Block.TerminalFlag.Source;
                            xsource.InnerText = str_name;
                        }

                        XmlNode xsink = node.SelectSingleNode("y:SinkBlock/@name", nsmgr);
                        string snkname = xsink.InnerText;
                        int p2 = names.IndexOf(snkname);
                        if (p2 >= 0)
                        {
                            xsink.InnerText = newnames[p2];
                        }
                        else
                        {
                            terminal |= (int)Block.TerminalFlag.Sink;
                            xsink.InnerText = str_name;
                        }

                        // The terminal attribute is created when the XML lacked one, so the
                        // combined flags can be stored.
                        if (terminal != 0)
                        {
                            if (node.Attributes["terminal"] == null)
                            {
                                XmlAttribute newatt = doc.CreateAttribute("terminal");
                                node.Attributes.Append(newatt);
                            }

                            node.Attributes["terminal"].Value = terminal.ToString();
                            // When the flags total 3, the source and sink are renamed to the
                            // stream name plus "f" and "p". Those names are added to newnames so
                            // GenXaml emits their terminals as well.
                            if (terminal == 3)
                            {
                                xsource.InnerText = str_name + "f";
                                xsink.InnerText = str_name + "p";
                                newnames.Add(xsource.InnerText);
                                newnames.Add(xsink.InnerText);
                            }
                        }

                        pfslib.Stream pfsstream = Flowsheet.LoadStreamXml(node, true);
                        pfsstream.ConnectPorts(Flowsheet);
                        pfsstream.Shift(Flowsheet, 0, 0, float.NaN, float.NaN);
                        // Each loaded stream, after its ports are connected, is added to history
                        // as its own ADD entry.
                        m_curFlowsheet.AddToHistory(HistoryCode.OBJECT, HistorySubcode.ADD, pfsstream);
                    }
                }
            }

            m_curFlowsheet.AddToHistory(HistoryCode.FLOWSHEET, HistorySubcode.PASTE);

            // With no Block or Stream children nothing is rendered, though the PASTE history entry
            // above has already been recorded.
            if (newnames.Count == 0)
            {
                return;
            }

            MemoryStream ms = new MemoryStream();
            StreamWriter writer = new StreamWriter(ms);
            // GenXaml is given newnames, so the XAML covers only the objects and terminal names
            // created by this paste.
            m_curFlowsheet.GenXaml(writer, false, false, newnames, false, true);
            writer.Flush();
            ms.Position = 0;
            // The XAML is read back from the start of the buffer; the "as" cast yields null if the
            // root element is not a Canvas.
            Canvas root = XamlReader.Load(ms) as Canvas;
            var count = root.Children.Count;
            // Each pass takes Children[0], because a WPF element must leave the temporary canvas
            // before it can join m_pfscanvas. Removing it shifts the rest down, which is why count
            // is captured before the loop.
            for (int i = 0; i < count; i++)
            {
                UIElement child = root.Children[0];
                root.Children.Remove(child);
                m_pfscanvas.Children.Add(child);
                // Blocks and streams are mapped to their pfslib objects and added to Objects;
                // streams also get StreamAttachment first. Any other child stays on the canvas
                // untracked.
                if (child is Block)
                {
                    Block block = (Block)child;
                    MapPfsBlock(block);
                    Objects.Add(block);
                }
                else if (child is Stream)
                {
                    Stream stream = (Stream)child;
                    StreamAttachment(stream);
                    MapPfsStream(stream);
                    Objects.Add(stream);
                }
            }
        }

        /// <summary>
        /// Adds dx and dy to Location x/y, LabelAt x/y and LabelBox left/top, and writes them back
        /// with invariant-culture formatting. All three child nodes must exist with integer
        /// attributes. For example, x="120" with dx=30 becomes "150". Paste uses it for streams as
        /// well as blocks.
        /// </summary>
        private void ShiftBlock(XmlNode node, int dx, int dy, XmlNamespaceManager nsmgr)
        {
            XmlNode xloc = node.SelectSingleNode("y:Location", nsmgr);
            int x1 = int.Parse(xloc.Attributes["x"].Value);
            xloc.Attributes["x"].Value = (x1 + dx).ToString(CultureInfo.InvariantCulture.NumberFormat);
            int y1 = int.Parse(xloc.Attributes["y"].Value);
            xloc.Attributes["y"].Value = (y1 + dy).ToString(CultureInfo.InvariantCulture.NumberFormat);
            XmlNode xlab = node.SelectSingleNode("y:LabelAt", nsmgr);
            x1 = int.Parse(xlab.Attributes["x"].Value);
            xlab.Attributes["x"].Value = (x1 + dx).ToString(CultureInfo.InvariantCulture.NumberFormat);
            y1 = int.Parse(xlab.Attributes["y"].Value);
            xlab.Attributes["y"].Value = (y1 + dy).ToString(CultureInfo.InvariantCulture.NumberFormat);
            XmlNode xbox = node.SelectSingleNode("y:LabelBox", nsmgr);
            x1 = int.Parse(xbox.Attributes["left"].Value);
            xbox.Attributes["left"].Value = (x1 + dx).ToString(CultureInfo.InvariantCulture.NumberFormat);
            y1 = int.Parse(xbox.Attributes["top"].Value);
            xbox.Attributes["top"].Value = (y1 + dy).ToString(CultureInfo.InvariantCulture.NumberFormat);
        }

        /// <summary>
        /// The points attribute holds space-separated "x,y" pairs, and each pair is offset. For
        /// example, "10,20 30,20" with dx=5 and dy=-5 becomes "15,15 35,15 " with a trailing space.
        /// Empty tokens from repeated spaces are skipped.
        /// </summary>
        private void ShiftRoute(XmlNode node, int dx, int dy, XmlNamespaceManager nsmgr)
        {
            XmlNode xroute = node.SelectSingleNode("y:StreamRoute", nsmgr);
            string raw = xroute.Attributes["points"].Value;
            string newpt = "";
            foreach (string pt in raw.Split(new char[] { ' ' }))
            {
                if (!string.IsNullOrWhiteSpace(pt))
                {
                    string[] ps = pt.Split(new char[] { ',' });
                    int x1 = int.Parse(ps[0]);
                    int y1 = int.Parse(ps[1]);
                    newpt += ((x1 + dx).ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + (y1 + dy).ToString(CultureInfo.InvariantCulture.NumberFormat) + " ");
                }
            }

            xroute.Attributes["points"].Value = newpt;
        }

        /// <summary>
        /// Detaches one end of a stream, 0 for the source and 1 for the sink, and puts a new
        /// terminal at the midpoint of the route's middle segment. For CenterLine streams, the
        /// owning piping segment is split instead of the port being reconnected.
        /// </summary>
        public void Disconnect(Stream stream, int side, bool deleteold = true)
        {
            if (!(stream is CenterLine))
            {
                stream.PfsStream.m_pPort[side].Disconnect(m_curFlowsheet);
            }

            // Picks the middle segment of the route. With RouteNodeCount 5, pos is 2, so vectors 2
            // and 3 are used; endpoints (100,40) and (100,80) place the terminal at (100,60).
            int pos = (stream.PfsStream.RouteNodeCount - 1) / 2;
            var v1 = stream.PfsStream.GetVector(pos);
            var v2 = stream.PfsStream.GetVector(pos + 1);
            int x = (v1.m_nX + v2.m_nX) / 2;
            int y = (v1.m_nY + v2.m_nY) / 2;
            // The orientation letter follows the segment's direction. A vertical segment with y
            // increasing gives 'u' at side 0 and 'd' at side 1, and any other vertical one gives
            // the reverse. A leftward segment gives 'r' at side 0 and 'l' at side 1. A rightward
            // or sloped segment keeps ' '.
            char attrib = ' ';
            if (v2.m_nX == v1.m_nX)
            {
                if (v2.m_nY > v1.m_nY)
                {
                    attrib = (side == 0 ? 'u' : 'd');
                }
                else
                {
                    attrib = (side == 1 ? 'u' : 'd');
                }
            }
            else if (v2.m_nX < v1.m_nX)
            {
                attrib = (side == 0 ? 'r' : 'l');
            }

            // side 1 makes a product terminal and side 0 a feed terminal; the stream's model name
            // becomes the terminal's stream type.
            var term = AddTerminal(side == 1, x, y, attrib, null, stream.PfsStream.m_ModelName);
            string name = stream.ID;
            // The new terminal takes the suffix of its end, "f" at the source and "p" at the sink,
            // as every terminal does, so Reconnect finds the other end's terminal by that name.
            name += (side == 0 ? "f" : "p");

            // The wrapper ID and the pfslib block ID are set to the same suffixed name.
            term.ID = name;
            term.PfsBlock.SetID(name);
            if (stream is CenterLine)
            {
                var segment = (PipingSegment)(stream as CenterLine).Owner;
                var pfssegment = (pfslib.PipingSegment)segment.PfsStream;
                pfslib.PIDBlock target = (side == 0 ? pfssegment.Source : pfssegment.Sink);
                // Only when the old segment is to be dropped does the end block at this side
                // reconnect at the opposite index with a null stream.
                if (deleteold)
                {
                    target.Reconnect(1 - side, pfssegment, null);
                }

                // Inserts the terminal into the segment; rename is the inverse of deleteold. A
                // null result means no new piece was produced, and the history and wrapper steps
                // are skipped.
                pfslib.PipingSegment pfsmod = SplitPipingSegment(term, segment, !deleteold);
                if (pfsmod != null)
                {
                    GenPipingSegment(pfsmod, segment.Owner);
                    // When the original segment is kept, a second terminal of the opposite end
                    // type is made 10 units above the first. It is added to the segment at index
                    // 1, and the segment is rerouted.
                    if (!deleteold)
                    {
                        var newt = AddTerminal(side == 0, x, y - 10, attrib, null, null);
                        pfssegment.AddTerminal(1, (pfslib.InlineComponent)newt.PfsBlock);
                        segment.Reroute(m_curFlowsheet, false);
                    }

                    Flowsheet.AddToHistory(HistoryCode.OBJECTDELETED, HistorySubcode.NONE, pfsmod, null, true);
                }

                term.Update();
                // When deleteold is set and a split happened, the original segment's wrapper is
                // deleted and segment.Update is skipped.
                if (deleteold & (pfsmod != null))
                {
                    DeleteObject(segment);
                    return;
                }

                segment.Update();
                return;
            }

            // The stream end attaches to the terminal's port at the opposite index, so a sink-side
            // terminal (side 1) uses its port 0.
            var newport = term.PfsBlock.Ports[1 - side];
            // If the old end sat on a Tee, CheckRemoval may name a stream to drop; its wrapper is
            // deleted only when SearchObject finds it. This runs after the port was disconnected
            // above and before the Reconnect below.
            if ((stream.PfsStream.m_pPort[side].Port.Block is pfslib.Tee) && ((pfslib.Tee)stream.PfsStream.m_pPort[side].Port.Block).CheckRemoval(m_curFlowsheet, stream.PfsStream, out string removedStreamName))
            {
                Stream removal = SearchObject(removedStreamName, (int)Pfsobj.PfsType.Stream) as Stream;
                if (removal != null)
                {
                    DeleteObject(removal);
                }
            }

            stream.PfsStream.Reconnect(side, term.PfsBlock, newport);
            stream.Reroute(m_curFlowsheet, false);
            term.Update();
            // Edge streams also refresh their XML data after reconnecting.
            if (stream.PfsStream is pfslib.Edge)
            {
                ((pfslib.Edge)stream.PfsStream).UpdateKBaseXml(null);
            }
        }
        /// <summary>
        /// Resolves the block at the given end. Piping segments use their Source or Sink, and other
        /// streams use the block of the port at that side. The move is then handed to that Block
        /// wrapper; nothing happens when SearchObject finds no block with that ID.
        /// </summary>
        public void MoveConnection(Stream stream, int side)
        {
            string id;
            if (stream is PipingSegment)
            {
                var segment = (pfslib.PipingSegment)stream.PfsStream;
                id = (side == 0 ? segment.Source.GetID() : (segment.Sink).GetID());
            }
            else
            {
                id = stream.PfsStream.m_pPort[side].Port.Block.GetID();
            }

            var target = (Block)SearchObject(id, (int)Pfsobj.PfsType.Block);
            if (target != null)
            {
                target.MoveConnection(stream);
            }
        }
        /// <summary>
        /// Wraps an existing pfslib block in a Block control, adds it to the panel and Objects, and
        /// runs Update before assigning Icon.Context.
        /// </summary>
        private void GenBlock(pfslib.Block pfsBlock)
        {
            Block newblock = new Block();
            newblock.Container = this;
            newblock.PfsBlock = pfsBlock;
            newblock.ID = pfsBlock.GetID();
            AddToPfsPanel(newblock);
            Objects.Add(newblock);
            newblock.Update();
            newblock.Icon.Context = m_iconattrib.DocumentElement;
        }

        /// <summary>
        /// Wraps a pfslib stream: non-control streams get Speed "6", and control streams keep the
        /// default. The stream is rerouted before Update.
        /// </summary>
        private Stream GenStream(pfslib.Stream pfsStream)
        {
            Stream newstream = new Stream();
            newstream.Container = this;
            newstream.PfsStream = pfsStream;
            newstream.ID = pfsStream.GetID();
            if (!pfsStream.IsControlStream)
            {
                newstream.Speed = "6";
            }

            AddToPfsPanel(newstream);
            Objects.Add(newstream);
            newstream.Reroute(m_curFlowsheet, false);
            newstream.Update();
            return newstream;
        }
        /// <summary>
        /// When split is non-null, the new stream joins the same Group as the stream being split.
        /// Otherwise a Loop group is used for control streams and a Pipeline group for the rest. A
        /// stream with neither goes on the panel ungrouped, as GenStream does.
        /// </summary>
        private Stream GenPipeline(pfslib.Edge pfsStream, Stream split)
        {
            Group group = null;
            if (split == null)
            {
                if (pfsStream.IsControlStream && (pfsStream.Loop != null))
                {
                    group = NewGroup("Loop", pfsStream.Loop);
                }
                else
                {
                    if (pfsStream.Pipeline != null)
                    {
                        group = NewGroup("Pipeline", pfsStream.Pipeline);
                    }
                }
            }
            else
            {
                group = split.Parent as Group;
            }

            Stream newstream = new Stream();
            newstream.PfsStream = pfsStream;
            newstream.ID = pfsStream.GetID();
            if (!pfsStream.IsControlStream)
            {
                newstream.Speed = "6";
            }

            newstream.Container = this;
            // A grouped stream is added to the group's Children and the group is reloaded, instead
            // of going to the panel and Objects. Either way it is rerouted, but unlike GenStream
            // it is not updated here.
            if (group != null)
            {
                group.Children.Add(newstream);
                group.Load(this);
            }
            else
            {
                AddToPfsPanel(newstream);
                Objects.Add(newstream);
            }

            newstream.Reroute(m_curFlowsheet, false);
            return newstream;
        }
        /// <summary>
        /// Returns the existing group with this ID and type when SearchGroup finds one. Only
        /// otherwise does it create a group and register it in Groups and on the panel, so repeated
        /// calls with one GroupObj share a Group.
        /// </summary>
        public Group NewGroup(string grouptype, GroupObj pfsgroup)
        {
            Group group = SearchGroup(pfsgroup.ID, grouptype);
            if (group == null)
            {
                group = new Group();
                group.type = grouptype;
                group.Container = this;
                group.PfsGroup = pfsgroup;
                group.ID = pfsgroup.ID;
                AddToPfsPanel(group);
                Groups.Add(group);
            }

            return group;
        }
        /// <summary>
        /// The segment is registered with its owner before rerouting and takes its ID from the
        /// pfslib Name. It is added to Objects but not placed on the panel here.
        /// </summary>
        private PipingSegment GenPipingSegment(pfslib.PipingSegment pfsSegment, PipingSystem owner)
        {
            PipingSegment segment = new PipingSegment();
            segment.Owner = owner;
            owner.AddSegment(segment);
            segment.Container = this;
            segment.PfsStream = pfsSegment;
            segment.ID = pfsSegment.Name;
            Objects.Add(segment);
            segment.Reroute(m_curFlowsheet, false);
            return segment;
        }
        /// <summary>
        /// Reloads the attribute XML from resources as the display canvas's DataContext. It resets
        /// the root transform to scale 1 with zero translation, sizes the root and preview panels
        /// to the viewport, and scrolls to the origin. The control's Parent must be a ScrollViewer,
        /// or viewer is null and the calls throw.
        /// </summary>
        public void ResetPanel()
        {
            GC.Collect();
            m_pfsattrib = new XmlDocument();
            string xml = global::PfsCtrl.Properties.Resources.Attributes;
            m_pfsattrib.LoadXml(xml);
            m_displaycanvas.DataContext = m_pfsattrib.DocumentElement;

            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(1, 1));
            transform.Children.Add(new TranslateTransform(0, 0));
            var pfsroot = PfsRootPanel;
            pfsroot.RenderTransform = transform;
            ScrollViewer viewer = this.Parent as ScrollViewer;
            pfsroot.Width = viewer.ViewportWidth;
            pfsroot.Height = viewer.ViewportHeight;
            RootPanel.Width = pfsroot.Width;
            RootPanel.Height = pfsroot.Height;
            PreviewPanel.Width = RootPanel.Width;
            PreviewPanel.Height = RootPanel.Height;
            viewer.ScrollToHorizontalOffset(0);
            viewer.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Builds the end block: a SectionBox when SectionName is given, a Terminator in P&amp;ID
        /// mode, and a Terminal otherwise. bProduct selects the outlet or inlet end type.
        /// </summary>
        private Block AddTerminal(bool bProduct, int x, int y, char attrib, string SectionName, string streamType = null)
        {
            Block block;
            if (SectionName != null)
            {
                block = new SectionBox();
            }
            else if (IsPID)
            {
                block = new Terminator(this);
            }
            else
            {
                block = new Terminal(this);
            }

            block.Style = Resources["Block"] as Style;
            if (IsPID)
            {
                ((Terminator)block).EndType = (bProduct ? (int)EndType.OUTLET : (int)EndType.INLET);
            }
            else
            {
                ((Terminal)block).EndType = (bProduct ? (int)EndType.OUTLET : (int)EndType.INLET);
            }

            block.Container = this;
            block.SetupContextMenu();
            string model;
            // Feed and product orientations mirror each other. For a product, 'u', 'd' and 'l'
            // give 3, 4 and 5; for a feed, 'u', 'd' and 'r' give 4, 3 and 5. Any other letter,
            // such as ' ', leaves 0.
            int orient = 0;
            if (bProduct)
            {
                if (IsPID)
                {
                    model = "Terminator.Prod";
                }
                else
                {
                    // Non-Process icon types use the "PROD.MATERIAL" and "FEED.MATERIAL" models;
                    // the Process type uses the MaterialStream models.
                    model = (m_icontype != (int)Block.IconTypeEnum.Process ? "PROD.MATERIAL" : "MaterialStream.Product");
                }

                if (attrib == 'u')
                {
                    orient = 3;
                }
                else
                {
                    if (attrib == 'd')
                    {
                        orient = 4;
                    }
                    else
                    {
                        if (attrib == 'l')
                        {
                            orient = 5;
                        }
                    }
                }
            }
            else
            {
                if (IsPID)
                {
                    model = "Terminator.Feed";
                }
                else
                {
                    model = (m_icontype != (int)Block.IconTypeEnum.Process ? "FEED.MATERIAL" : "MaterialStream.Feed");
                }

                if (attrib == 'u')
                {
                    orient = 4;
                }
                else
                {
                    if (attrib == 'd')
                    {
                        orient = 3;
                    }
                    else
                    {
                        if (attrib == 'r')
                        {
                            orient = 5;
                        }
                    }
                }
            }

            block.PfsBlock = m_curFlowsheet.AddBlock(x, y, model, null, orient, null, float.NaN, float.NaN);
            if (streamType != null)
            {
                block.PfsBlock.m_StreamType = streamType;
            }

            // In P&ID mode the terminal exists only in the model and wrapper: no label fields are
            // computed, and it is not added to the panel or Objects here.
            if (!IsPID)
            {
                if (SectionName != null)
                {
                    block.PfsBlock.SectionBox = SectionName;
                }

                block.PfsBlock.CalcField(m_curFlowsheet.Env);
                block.PfsBlock.DrawLabelBox(m_curFlowsheet.Env);
                AddToPfsPanel(block);
                Objects.Add(block);
                block.Update();
                block.Icon.Context = m_iconattrib.DocumentElement;
            }

            return block;
        }
        /// <summary>
        /// Wraps the block already at one end of a stream, with side doubling as the end type. The
        /// ID is the stream ID plus "f" for the inlet and "p" otherwise, matching the names given
        /// by Disconnect and Paste.
        /// </summary>
        private void GenTerminal(int side, pfslib.Stream stream)
        {
            var block = new Terminal(this);
            block.Style = Resources["Block"] as Style;
            block.EndType = side;
            block.Container = this;
            block.PfsBlock = stream.m_pPort[side].Port.Block;
            if (side == (int)EndType.INLET)
            {
                block.ID = stream.GetID() + "f";
            }
            else
            {
                block.ID = stream.GetID() + "p";
            }

            AddToPfsPanel(block);
            Objects.Add(block);
            block.Update();
            block.Icon.Context = m_iconattrib.DocumentElement;
        }
        /// <summary>
        /// Inserts block into target. The target's sink end moves to the block's inlet, and a new
        /// default stream runs from the block's outlet to the old sink port. Returns null without
        /// touching target when no inlet or outlet matches, though default streams already added by
        /// the port loop remain.
        /// </summary>
        private Stream SplitStream(Block block, Stream target, Point screenp, char inattr, char outattr)
        {
            pfslib.Port inport = null;
            pfslib.Port outport = null;
            string inselect = null;
            string outselect = null;
            if (m_myCursor != null)
            {
                m_myCursor.SetOrientation(block.PfsBlock.PortModifier);
                // With several inputs and outputs, a single port group picked for the outlet at
                // screenp serves both ends; otherwise only the end that has several ports is
                // picked by position.
                if ((m_myCursor.Outputs > 1) && (m_myCursor.Inputs > 1))
                {
                    outselect = inselect = m_myCursor.SelectPort((int)EndType.OUTLET, screenp);
                }
                else if (m_myCursor.Outputs > 1)
                {
                    outselect = m_myCursor.SelectPort((int)EndType.OUTLET, screenp);
                }
                else if (m_myCursor.Inputs > 1)
                {
                    inselect = m_myCursor.SelectPort((int)EndType.INLET, screenp);
                }
            }

            // The first inlet with a default or group port whose icon group equals the picked one
            // is taken, and the block's orientation is checked against that port's attrib.
            if (inselect != null)
            {
                foreach (var port in block.PfsBlock.Ports)
                {
                    if (port.DefaultPort == null && port.GroupPort == null)
                    {
                        continue;
                    }

                    if ((inport == null) && (port.IOtype == (int)EndType.INLET) && (port.IconPort.Group == inselect))
                    {
                        inport = port;
                        char attrib = inport.Attrib;
                        block.CheckOrientation(attrib);
                    }
                }
            }

            foreach (var port in block.PfsBlock.Ports)
            {
                // Ports with neither a default nor a group port are skipped only when inattr is '
                // '.
                if ((port.DefaultPort == null) && (port.GroupPort == null) && (inattr == ' '))
                {
                    continue;
                }

                if (port == inport)
                {
                    continue;
                }

                // Inlet and outlet are each the first port of that type whose Attrib matches the
                // requested letter, where ' ' matches any. The outlet must also be in the picked
                // group, if one was picked.
                if ((inport == null) && (port.IOtype == (int)EndType.INLET) && ((inattr == ' ') || (inattr == port.Attrib)))
                {
                    inport = port;
                    continue;
                }

                if ((outport == null) && (port.IOtype == (int)EndType.OUTLET) && ((outattr == ' ') || (outattr == port.Attrib)) && ((outselect == null) || (port.IconPort.Group == outselect)))
                {
                    outport = port;
                    continue;
                }

                // With inattr ' ', every remaining default port gets its own default stream.
                if ((inattr == ' ') && (port.DefaultPort != null))
                {
                    AddDefaultStream(block, port, null, target);
                }
            }

            if ((inport == null) || (outport == null))
            {
                return null;
            }

            // The order matters: disconnect the sink, remember its port, attach the target to the
            // block's inlet, reroute, then run the new stream from outport to that remembered
            // port.
            target.PfsStream.m_pPort[1].Disconnect(m_curFlowsheet);
            pfslib.Port oldport = target.PfsStream.m_pPort[1].Port;
            target.PfsStream.Reconnect((int)EndType.OUTLET, block.PfsBlock, inport);
            target.Reroute(m_curFlowsheet, false);
            return AddDefaultStream(block, outport, oldport, target);
        }

        /// <summary>
        /// Inserts the block into the segment with renaming; a wrapper is made only when a new
        /// piece comes back. The mesh is remapped either way.
        /// </summary>
        private void SplitSegment(Block block, PipingSegment splittingSegment)
        {
            pfslib.PipingSegment pfsmod = SplitPipingSegment(block, splittingSegment, true);
            block.Update();
            splittingSegment.Update();
            if (pfsmod != null)
            {
                GenPipingSegment(pfsmod, splittingSegment.Owner);
            }

            m_curFlowsheet.MapToMesh(null);
        }

        /// <summary>
        /// Passes rename through and false as the last argument, and returns the new segment piece
        /// or null.
        /// </summary>
        private pfslib.PipingSegment SplitPipingSegment(Block block, PipingSegment target, bool rename)
        {
            pfslib.PipingSegment pfsmod = ((pfslib.PipingSegment)target.PfsStream).InsertInlineComponent((pfslib.InlineComponent)block.PfsBlock, rename, false);
            return pfsmod;
        }
        /// <summary>
        /// Attaches the given end of target to one of the block's default ports. When the other
        /// side has several ports, the group is chosen from screenp. The first default port of the
        /// other IO type in the picked group takes the stream end, and every other default port
        /// gets a default stream. m_myCursor must be non-null.
        /// </summary>
        private void ConnectToTerminal(Block block, Stream target, int endtype, Point screenp)
        {
            string selected = null;
            if (endtype == (int)EndType.INLET)
            {
                if (m_myCursor.Outputs > 1)
                {
                    selected = m_myCursor.SelectPort((int)EndType.OUTLET, screenp);
                }
            }
            else
            {
                if (m_myCursor.Inputs > 1)
                {
                    selected = m_myCursor.SelectPort((int)EndType.INLET, screenp);
                }
            }

            bool matched = false;
            foreach (var port in block.PfsBlock.Ports)
            {
                if (port.DefaultPort != null)
                {
                    if (!matched && (endtype != port.IOtype) && ((selected == null) || (port.IconPort.Group == selected)))
                    {
                        target.PfsStream.Reconnect(endtype, block.PfsBlock, port);
                        target.Reroute(m_curFlowsheet, false);
                        matched = true;
                        continue;
                    }

                    AddDefaultStream(block, port, null, target);
                }
            }
        }

        /// <summary>
        /// Creates a default stream, with no existing stream to split, for each port that has a
        /// DefaultPort.
        /// </summary>
        private void AddDefaultStreams(Block block)
        {
            foreach (var port in block.PfsBlock.Ports)
            {
                if (port.DefaultPort != null)
                {
                    AddDefaultStream(block, port, null, null);
                }
            }
        }
    }
}
