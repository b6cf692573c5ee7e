/*
 * Implements the control's editing commands, with zoom and popup placement acting on one
 * PfsRootPanel and the flowsheet behind it. Zoom uses a TransformGroup on PfsRootPanel whose first
 * child is the ScaleTransform, and keeps RootPanel, PreviewPanel and BasePanel the same size as
 * the root panel. SaveZoom records the view in the m_saved fields before any zoom change, and
 * ZoomBack swaps that record with the current view. Reroute, align and layout calls are wrapped in
 * begin and end group history entries on the current flowsheet. The drag methods only record the
 * dragged object, the base point and the m_bInDrag and m_bDragged flags, which mouse handlers
 * elsewhere in the class read. Loaded canvas children are mapped to blocks, streams, piping
 * systems, groups and labels.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Xml;
using System.Xml.XPath;
using System.Xaml;
using Microsoft.Win32;
using pfslib;

namespace PfsCtrl
{
    public partial class PfsCtrl : UserControl
    {
        #region zoom
        /// <summary>
        /// Fits the flowsheet to the viewport: the transform is reset to scale 1 and offset 0, all
        /// panels take the viewport size, the view scrolls to the origin, and the flowsheet resizes
        /// and zooms. Objects and the drawing layer are redrawn only when Resize or ZoomView
        /// reports a change. Passing initial skips SaveZoom, which reads the TransformGroup that
        /// this method installs.
        /// </summary>
        public void ZoomFull(bool initial = false)
        {
            // save current zoom infomation
            if(!initial)
                SaveZoom();

            // zoom to fit flowsheet
            TransformGroup transform = new TransformGroup();
            // The scale must stay child 0, because SaveZoom, ResetZoom and ZoomIn all read
            // Children[0] as a ScaleTransform.
            transform.Children.Add(new ScaleTransform ( 1, 1 ));
            transform.Children.Add(new TranslateTransform ( 0, 0 ));
            Canvas pfsroot = PfsRootPanel;
            pfsroot.RenderTransform = transform;
            // The control must be the direct content of a ScrollViewer; the fit size comes from
            // its viewport, not from the control's own size.
            ScrollViewer scroll = this.Parent as ScrollViewer;
            pfsroot.Width = scroll.ViewportWidth;
            pfsroot.Height = scroll.ViewportHeight;
            RootPanel.Width = pfsroot.Width;
            RootPanel.Height = pfsroot.Height;
            PreviewPanel.Width = pfsroot.Width;
            PreviewPanel.Height = pfsroot.Height;
            scroll.ScrollToHorizontalOffset(0);
            scroll.ScrollToVerticalOffset(0);
            // Either call can report a change, so the flag is ORed across both. Resize runs first
            // so that ZoomView works on the new size.
            bool updated = m_curFlowsheet.Resize((int)pfsroot.Width, (int)pfsroot.Height);
            if (m_curFlowsheet.ZoomView(4))
                updated = true;
            if (BasePanel != null)
            {
                BasePanel.Width = pfsroot.Width;
                BasePanel.Height = pfsroot.Height;
            }
            if (updated)
            {
                if(m_drawingLayer != null)
                    m_drawingLayer.ZoomFull(m_curFlowsheet.Env, pfsroot.Width, pfsroot.Height);
                UpdateAll();
            }
            SetVisibility(true);
            SetupGrid(true, false);
            if (m_bScaleOn)
                SetupScale();
            ResetPageBreak();
        }

        /// <summary>
        /// Swaps the saved view with the current one. The saved values are copied into locals first
        /// because SaveZoom overwrites them, so calling this twice returns to the view it started
        /// from.
        /// </summary>
        public void ZoomBack()
        {
            // The saved scale is stored relative to Env.Scale, so it is multiplied back here. A
            // saved 0.5 with Env.Scale 2 restores a ScaleX of 1.0.
            double scale = m_savedScale * m_curFlowsheet.Env.Scale;
            double offsetx = m_savedOffsetX;
            double offsety = m_savedOffsetY;
            double width = m_savedWidth;
            double height = m_savedHeight;

            SaveZoom();

            // A scale that is not positive, for example zero when no view was saved, leaves the
            // view unchanged, but the current view is still saved.
            if (scale > 0)
                ResetZoom(scale, offsetx, offsety, width, height);
       }

        /// <summary>
        /// Records the scroll offsets, the root panel size and the current ScaleX divided by
        /// Env.Scale. For example, ScaleX 3 with Env.Scale 1.5 stores 2.
        /// </summary>
        private void SaveZoom()
        {
            ScrollViewer scroll = (ScrollViewer)this.Parent;
            m_savedOffsetX = scroll.HorizontalOffset;
            m_savedOffsetY = scroll.VerticalOffset;
            m_savedWidth = PfsRootPanel.Width;
            m_savedHeight = PfsRootPanel.Height;
            TransformGroup transform = (TransformGroup)PfsRootPanel.RenderTransform;
            ScaleTransform scale = (ScaleTransform)transform.Children[0];
            m_savedScale = scale.ScaleX / m_curFlowsheet.Env.Scale;
        }

        /// <summary>
        /// Replaces only the ScaleTransform child and leaves the TranslateTransform in place. It
        /// resizes the panels and scrolls, but it neither asks the flowsheet to zoom nor redraws
        /// objects.
        /// </summary>
        public void ResetZoom(double scale, double offsetx, double offsety, double width, double height)
        {
            // reset zoom
            ((TransformGroup)PfsRootPanel.RenderTransform).Children[0] = new ScaleTransform(scale, scale);
            PfsRootPanel.Width = width;
            PfsRootPanel.Height = height;
            if (BasePanel != null)
            {
                BasePanel.Width = PfsRootPanel.Width;
                BasePanel.Height = PfsRootPanel.Height;
            }
            RootPanel.Width = PfsRootPanel.Width;
            RootPanel.Height = PfsRootPanel.Height;
            PreviewPanel.Width = RootPanel.Width;
            PreviewPanel.Height = RootPanel.Height;
            ScrollViewer scroll = this.Parent as ScrollViewer;
            scroll.ScrollToHorizontalOffset(offsetx);
            scroll.ScrollToVerticalOffset(offsety);
            SetVisibility(false);
        }
        #endregion

        /// <summary>
        /// With a selection, only the selected streams are rerouted, under a "Group Reroute"
        /// history group. The begin and end entries are written even when the selection has no
        /// stream. With no selection, the flowsheet reroutes every stream and the stream visuals
        /// are always refreshed.
        /// </summary>
        public void RerouteStreams()
        {
            if(Selected.Count > 0)
            {
                // announce history
                m_curFlowsheet.AddToHistory(HistoryCode.GROUPCMD, HistorySubcode.BEGINGROUPCMD, null, "Group Reroute");

                int count = 0;
                foreach (Pfsobj obj in Selected)
                {
                    if (obj is Stream)
                    {
                        ++count;
                        ((Stream)obj).Reroute(m_curFlowsheet);
                    }
                }

                // inform end reroute commands
                m_curFlowsheet.AddToHistory(HistoryCode.GROUPCMD, HistorySubcode.ENDGROUPCMD);

                // UpdateStreams refreshes every stream, not only the rerouted ones, and it is
                // skipped when the selection had no stream.
                if (count > 0)
                    UpdateStreams();
            }
            else
            {
                m_curFlowsheet.AddToHistory(HistoryCode.GROUPCMD, HistorySubcode.BEGINGROUPCMD, null, "Reroute");
                m_curFlowsheet.RerouteStreams();
                m_curFlowsheet.AddToHistory(HistoryCode.GROUPCMD, HistorySubcode.ENDGROUPCMD);
                UpdateStreams();
            }
        }

        /// <summary>
        /// Aligns only the selected streams and does nothing when nothing is selected. Other
        /// selected objects are ignored.
        /// </summary>
        public void Align()
        {
            if (Selected.Count > 0)
            {
                // announce history
                m_curFlowsheet.AddToHistory(HistoryCode.GROUPCMD, HistorySubcode.BEGINGROUPCMD, null, "Group Align");

                int count = 0;
                foreach (Pfsobj obj in Selected)
                {
                    if (obj is Stream)
                    {
                        ++count;
                        ((Stream)obj).Align(m_curFlowsheet);
                    }
                }

                // inform end align commands
                m_curFlowsheet.AddToHistory(HistoryCode.GROUPCMD, HistorySubcode.ENDGROUPCMD);

                if (count > 0)
                    UpdateStreams();
            }
        }
        
        /// <summary>
        /// Only the kinetic reaction icon type supports group management; every other type returns
        /// false without opening anything.
        /// </summary>
        public bool ManageGroup(Stream stream, Block block)
        {
            if (m_icontype != (int)Block.IconTypeEnum.KineticReaction)
                return false;

            // A dialog that is still open is reused. Otherwise a new one is created and owned by
            // the main window, so it stays above it.
            if (m_groupManager == null || !m_groupManager.Opened)
            {
                m_groupManager = new GroupManager(this);
                m_groupManager.Owner = Application.Current.MainWindow;
            }
            m_groupManager.Load(stream, block);
            return (Boolean)m_groupManager.ShowDialog();
        }

        /// <summary>
        /// Serialises the selected objects into one XML document and puts its text on the clipboard
        /// under the custom "PfsXml" format. Terminals are left out. All blocks are written before
        /// any stream, whatever order they were selected in.
        /// </summary>
        public void Copy()
        {
            if(Selected.Count > 0)
            {
                // generate XML document
                XmlDocument doc = new XmlDocument();
                // The same namespace string is used for the root element and passed to every
                // GenXml call, so each child element shares the root's namespace.
                string ns = "http://localhost/pfs";
                doc.LoadXml("<Objects xmlns=\"" + ns + "\" ></Objects>");

                // append selected objects
                foreach(Pfsobj obj in Selected)
                {
                    if (obj is Block && !(obj is Terminal))
                    {
                        XmlNode child = ((Block)obj).PfsBlock.GenXml(doc, ns, this.Flowsheet.Env, true);
                        doc.DocumentElement.AppendChild(child);
                    }
                }
                foreach (Pfsobj obj in Selected)
                {
                    if (obj is Stream)
                    {
                        XmlNode child = ((Stream)obj).PfsStream.GenXml(doc, ns, this.Flowsheet.Env, true);
                        doc.DocumentElement.AppendChild(child);
                    }
                }

                // copy XML document to cliboard
                string xml = doc.OuterXml;
                Clipboard.SetData("PfsXml", xml);
            }
        }

        /// <summary>
        /// Zooms to the rubber-band rectangle, using points 0 and 2 as its opposite corners; a
        /// zero-size rectangle is ignored. The corners are converted to world coordinates and
        /// sorted so that left &lt;= right and top &gt;= bottom before the flowsheet computes the
        /// scale.
        /// </summary>
        public void ZoomIn()
        {
            Point start = m_selectedArea.Points[0];
            Point end = m_selectedArea.Points[2];
            if (start.Equals(end))
                return;

            // determin zoom scale
            Pfsenv env = m_flowsheet.Env;
            float left, right, top, bottom;
            // DvcToWc takes integer device coordinates, so fractional mouse positions are
            // truncated here.
            env.DvcToWc((int)start.X, (int)start.Y, out left, out top);
            env.DvcToWc((int)end.X, (int)end.Y, out right, out bottom);
            if (left > right)
            {
                float temp = right;
                right = left;
                left = temp;
            }
            if (top < bottom)
            {
                float temp = bottom;
                bottom = top;
                top = temp;
            }

            //unselect objects
            UnselectObjects();

            // zoom
            float targetscale = 1 / m_flowsheet.ZoomScale(left, right, top, bottom);
            // SaveZoom has to run before Zoom changes the transform, so that ZoomBack returns to
            // the view from before this zoom.
            SaveZoom();
            Point savedcenter = new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2);
            Point center = PfsRootPanel.TranslatePoint(savedcenter, this);
            ScrollViewer scroll = this.Parent as ScrollViewer;
            // horz and vert give the distance from the viewport centre to the rectangle centre.
            // With HorizontalOffset 100, ActualWidth 400 and a centre X of 500, horz is 500 - 300
            // = 200.
            double horz = center.X - (scroll.HorizontalOffset + scroll.ActualWidth / 2);
            double vert = center.Y - (scroll.VerticalOffset + scroll.ActualHeight / 2);
            TransformGroup transform = (TransformGroup)PfsRootPanel.RenderTransform;
            ScaleTransform scale = (ScaleTransform)transform.Children[0];
            // Zoom takes a factor relative to the current scale. A target of 2 with a current
            // ScaleX of 0.5 passes 4.
            Zoom(targetscale / scale.ScaleX, center, horz, vert);
        }

        /// <summary>
        /// Rebuilds all visuals from the flowsheet. The display canvas is added before the
        /// connector canvas, so connectors come later in child order. Handles are collected only
        /// after the objects have been rendered again.
        /// </summary>
        public void Redraw()
        {
            PfsPanel.Children.Clear();
            m_displaycanvas.Children.Clear();
            RenderFlowsheet(m_curFlowsheet);
            PfsPanel.Children.Add(m_displaycanvas);
            PfsPanel.Children.Add(m_connectorcanvas);
            GetHandles();
        }

        /// <summary>
        /// Marks the selected blocks and streams as unplaced and lets the flowsheet lay out only
        /// those. With no selection, it lays out everything. Only blocks get a LOCATION history
        /// entry before the layout. When the selection holds no block or stream, the history group
        /// is closed and nothing is redrawn.
        /// </summary>
        public void Regenerate()
        {
            // announce history
            m_curFlowsheet.AddToHistory(HistoryCode.GROUPCMD, HistorySubcode.BEGINGROUPCMD, null, "Group Layout");

            if (Selected.Count > 0)
            {
                int count = 0;
                foreach (Pfsobj obj in Selected)
                {
                    if (obj is Block)
                    {
                        ++count;
                        Block block = (Block)obj;
                        block.PfsBlock.m_bUnplaced = true;
                        m_curFlowsheet.AddToHistory(HistoryCode.EDIT, HistorySubcode.LOCATION, block.PfsBlock);
                    }
                    else if (obj is Stream)
                    {
                        ++count;
                        ((Stream)obj).PfsStream.m_bUnplaced = true;
                    }
                }
                if (count == 0)
                {
                    m_curFlowsheet.AddToHistory(HistoryCode.GROUPCMD, HistorySubcode.ENDGROUPCMD);
                    return;
                }
                m_curFlowsheet.Regenerate(false);
            }
            else
                m_curFlowsheet.Regenerate();

            // inform end generate commands
            m_curFlowsheet.AddToHistory(HistoryCode.GROUPCMD, HistorySubcode.ENDGROUPCMD);

            // Same rebuild as Redraw. The layout replaces positions, so the existing visuals are
            // discarded and rendered again from the flowsheet.
            PfsPanel.Children.Clear();
            m_displaycanvas.Children.Clear();
            RenderFlowsheet(m_curFlowsheet);
            PfsPanel.Children.Add(m_displaycanvas);
            PfsPanel.Children.Add(m_connectorcanvas);
            GetHandles();
        }

        #region update
        /// <summary>
        /// Piping segments are skipped here; RefreshPipingSegments handles them on their own.
        /// </summary>
        public void UpdateStreams()
        {
            foreach (Pfsobj obj in Objects)
                if(obj is Stream && !(obj is PipingSegment))
                    obj.Update();
        }

        public void RefreshPipingSegments()
        {
            foreach (Pfsobj obj in Objects)
                if(obj is PipingSegment)
                    ((PipingSegment)obj).Refresh();
        }

        public void ReloadStreamProperty()
        {
            foreach (Pfsobj obj in Objects)
                if (obj is Stream)
                {
                    Stream stream = obj as Stream;
                    stream.PfsStream.LoadPropertyFromAdb();
                    stream.PropertyChanged = true;
                    stream.RefreshTags();
                }
            // Results are recalculated after every stream has reloaded its properties, and only
            // then are the streams (colours, global data) and charts updated from the new results.
            CurrentFlowsheet.CalcResult(0);
            foreach(Pfsobj obj in Objects)
                if(obj is Stream)
                {
                    obj.Update();
                    (obj as Stream).UpdateCharts();
                }
        }
        #endregion

        /// <summary>
        /// Updates every object except piping segments, then renders the drawing layer with the
        /// current environment. ZoomFull calls this after a zoom change.
        /// </summary>
        private void UpdateAll()
        {
            foreach (Pfsobj obj in Objects)
                if (!(obj is PipingSegment))
                    obj.Update();
            if (m_drawingLayer != null)
                m_drawingLayer.RenderDrawing(m_curFlowsheet.Env);
        }

        /// <summary>
        /// Handles are collected per object after rendering; Redraw and Regenerate call this last.
        /// </summary>
        private void GetHandles()
        {
            foreach (Pfsobj obj in Objects)
                obj.GetHandles();
        }

        #region command panel
        /// <summary>
        /// When showing, block must not be null because it is used at once. When hiding, the menu
        /// popup is closed and the appended context menu items are removed only if the selected
        /// block has a menu; the selection is cleared afterwards.
        /// </summary>
        internal void ShowBlockCommandPanel(bool bShow, Block block = null)
        {
            if (bShow)
            {
                m_blockCommandPanel.SelectedBlock = block;

                ScaleTransform scale = (ScaleTransform)((TransformGroup)m_blockCommandPanel.RenderTransform).Children[1];
                double currentscale = GetScale();
                if (block.Touched)
                    currentscale /= ZoomScale;

                // determin panel position
                double left, right, bottom, top;
                // The out parameters come in the order top, left, bottom, right, not in the order
                // they are declared.
                block.PfsBlock.GetRegion(out top, out left, out bottom, out right);
                // This sets bottom to the block's vertical middle, not a plain edge. The command
                // popup goes 50 units above it and the menu 10 below.
                bottom = (bottom + top) / 2;

                // setup popup
                m_commandpopup.PlacementTarget = block;
                m_commandpopup.Placement = PlacementMode.Relative;
                m_commandpopup.Child = m_blockCommandPanel;
                m_commandpopup.Width = 221;
                m_commandpopup.Height = 23;
                m_commandpopup.HorizontalOffset = left;
                // Offsets are relative to the block. With top 100 and bottom 140, the middle is
                // 120, so the command popup sits at 70 and the menu at 130.
                m_commandpopup.VerticalOffset = bottom - 50;
                m_commandpopup.IsOpen = true;
                // Knowledge-base items are appended to the menu each time it is shown. The hide
                // path removes them again, so every show must be paired with a hide.
                if (block.Menu != null)
                {
                    block.Menu.CheckItems(block);
                    block.AppendContextMenuItems(block.PfsBlock.KBaseRoot);
                    m_menupopup.PlacementTarget = block;
                    m_menupopup.Placement = PlacementMode.Relative;
                    m_menupopup.Child = block.Menu;
                    m_menupopup.HorizontalOffset = left;
                    m_menupopup.VerticalOffset = bottom + 10;
                    m_menupopup.IsOpen = true;
                }
            }
            else
            {
                m_commandpopup.IsOpen = false;
                if(m_blockCommandPanel.SelectedBlock != null && m_blockCommandPanel.SelectedBlock.Menu != null)
                {
                    m_menupopup.IsOpen = false;
                    m_blockCommandPanel.SelectedBlock.RemoveContextMenuItems();
                }
                m_blockCommandPanel.SelectedBlock = null;
            }
        }

        /// <summary>
        /// Closes both popups and removes the items that ShowStreamCommandPanel appended.
        /// SelectedStream is kept, but the cleared flag means the next show does not compare
        /// against it.
        /// </summary>
        public void HideStreamCommandPanel()
        {
            m_commandpopup.IsOpen = false;
            if (m_streamCommandPanel.SelectedStream != null && m_streamCommandPanel.SelectedStream.Menu != null)
            {
                m_menupopup.IsOpen = false;
                m_streamCommandPanel.SelectedStream.RemoveContextMenuItems();
            }
            m_bStreamCommandPanelOn = false;
        }

        /// <summary>
        /// Shows the command panel and context menu for a stream at the mouse. Clicking the stream
        /// whose panel is already open does nothing. Any other open stream panel is hidden first,
        /// so that its appended menu items are removed.
        /// </summary>
        internal void ShowStreamCommandPanel(Stream stream, MouseButtonEventArgs e)
        {
            // hide current stream command panel if needed
            if (m_bStreamCommandPanelOn)
            {
                if (m_commandpopup.IsOpen && m_streamCommandPanel.SelectedStream == stream)
                    return;
                HideStreamCommandPanel();
            }

            // get corresponding PfsStream and mouse position
            Point mousepos = e.GetPosition(PfsPanel);

            // setup stream group
            m_streamCommandPanel.SelectedStream = stream;
            m_streamCommandPanel.SetPosition(mousepos.X, mousepos.Y);

            // direction is fixed at 0 here, so the panel's rotation is reset to 0 and the XML
            // Angle value is 0.
            int direction = 0;

            // setup panels
            ((RotateTransform)((TransformGroup)m_streamCommandPanel.Root.RenderTransform).Children[0]).Angle = direction;
            double currentscale = GetScale();
            if (stream.Touched)
                currentscale /= ZoomScale;
            // In P&ID mode the disconnect buttons are always hidden. Split is shown only when
            // IsConnected returns exactly 1 for both ends.
            if (m_bPID)
            {
                int inNodes = stream.PfsStream.IsConnected(0);
                int outNodes = stream.PfsStream.IsConnected(1);
                m_streamCommandPanel.DiscSourceButton.Visibility = Visibility.Hidden;
                m_streamCommandPanel.DiscSinkButton.Visibility = Visibility.Hidden;
                if(inNodes == 1 && outNodes == 1)
                    m_streamCommandPanel.SplitButton.Visibility = Visibility.Visible;
                else
                    m_streamCommandPanel.SplitButton.Visibility = Visibility.Hidden;
            }
            else
            {
                // Outside P&ID mode, an Edge takes its end states from CheckConnection, and
                // sourceConnected stays true only if both ends are connected. Other streams need a
                // nonzero IsConnected result on both ends.
                bool sourceConnected = true;
                bool edgeInput = false;
                bool edgeOutput = false;
                if (stream.PfsStream is Edge)
                {
                    ((Edge)stream.PfsStream).CheckConnection(ref edgeInput, ref edgeOutput);
                    if (!edgeInput || !edgeOutput)
                        sourceConnected = false;
                }
                else
                {
                    if (stream.PfsStream.IsConnected(0) == 0)
                        sourceConnected = false;
                    else if (stream.PfsStream is Edge)
                        edgeInput = true;
                    if(stream.PfsStream.IsConnected(1) == 0)
                        sourceConnected = false;
                    else if (stream.PfsStream is Edge)
                        edgeOutput = true;
                }
                // For an Edge connected only at its input, the source button shows while the sink
                // and split buttons stay hidden. A fully connected non-Edge stream shows all three
                // buttons.
                m_streamCommandPanel.DiscSourceButton.Visibility = (sourceConnected || edgeInput) ? Visibility.Visible : Visibility.Hidden;
                m_streamCommandPanel.DiscSinkButton.Visibility = (sourceConnected || edgeOutput) ? Visibility.Visible : Visibility.Hidden;
                m_streamCommandPanel.SplitButton.Visibility = (sourceConnected || (edgeInput && edgeOutput)) ? Visibility.Visible : Visibility.Hidden;
                // Control streams never offer split, whatever their connections.
                if(stream.PfsStream is Edge && ((Edge)stream.PfsStream).IsControlStream)
                    m_streamCommandPanel.SplitButton.Visibility = Visibility.Hidden;
            }
            // The panel's XmlDataProvider receives the negated direction as its Angle value, so
            // its bindings refresh from this new document.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Root><Angle>" + (-direction).ToString() + "</Angle></Root>");
            (m_streamCommandPanel.Resources["PanelData"] as XmlDataProvider).Document = doc;

            // setup popup
            m_commandpopup.Placement = PlacementMode.Mouse;
            m_commandpopup.PlacementTarget = null;
            m_commandpopup.Child = m_streamCommandPanel;
            m_streamCommandPanel.BorderThickness = new Thickness(0);
            m_commandpopup.Width = 199;
            m_commandpopup.Height = 23;
            m_commandpopup.HorizontalOffset = 0;
            m_commandpopup.VerticalOffset = -60;
            m_commandpopup.IsOpen = true;

            // build stream context menu
            if (stream.Menu != null)
            {
                // The first menu item is set up as the group item for this stream before the
                // knowledge-base items are appended.
                SetGroupMenuItem(stream.Menu.Items[0], stream);
                stream.AppendContextMenuItems(stream.PfsStream.GetKBaseRoot());
                m_menupopup.Placement = PlacementMode.Mouse;
                m_menupopup.PlacementTarget = null;
                m_menupopup.Child = stream.Menu;
                m_menupopup.HorizontalOffset = 0;
                m_menupopup.VerticalOffset = 30;
                m_menupopup.IsOpen = true;
            }
            m_bStreamCommandPanelOn = true;
        }
        
        /// <summary>
        /// Adding the panel twice is prevented by the Contains check. Its translate is set to the
        /// top-left corner of the selection rectangle; corners (200,50) and (80,120) give (80,50).
        /// </summary>
        internal void ShowGroupCommandPanel(bool bShow)
        {
            if (bShow)
            {
                if (CommandPanel.Children.Contains(m_groupCommandPanel))
                    return;

                // determin panel position
                Point start = m_selectedArea.Points[0];
                Point end = m_selectedArea.Points[2];
                TranslateTransform transform = (TranslateTransform) ((Canvas)m_groupCommandPanel.Content).RenderTransform;
                transform.X = start.X < end.X ? start.X : end.X;
                transform.Y = start.Y < end.Y ? start.Y : end.Y;

                // show
                CommandPanel.Children.Add(m_groupCommandPanel);
            }
            else
                CommandPanel.Children.Remove(m_groupCommandPanel);
        }
        #endregion

        #region drag & drop
        /// <summary>
        /// The base values hold the gap between the mouse and the page break's translate, so the
        /// grab point stays under the cursor. For example, mouse X 300 with translate X 250 stores
        /// 50.
        /// </summary>
        internal void DragPageBreak(PageBreak pagebreak, MouseButtonEventArgs e)
        {
            m_dragPageBreak = pagebreak;
            TranslateTransform transform = m_dragPageBreak.RenderTransform as TranslateTransform;
            Point p = e.GetPosition(PfsPanel);
            m_baseX = p.X - transform.X;
            m_baseY = p.Y - transform.Y;
            m_bInDrag = true;
            m_bDragged = false;
            this.Cursor = Cursors.SizeAll;
        }

        /// <summary>
        /// Only records the page break and switches to resize mode, showing the cursor the caller
        /// passes in; no base point is captured.
        /// </summary>
        internal void ResizePageBreak(PageBreak pagebreak, Cursor cursor)
        {
            m_dragPageBreak = pagebreak;
            m_bInResize = true;
            this.Cursor = cursor;
        }

        /// <summary>
        /// Starts a block drag unless the control is in zoom-area mode or CancelDrag reports that
        /// another drag or relocation is under way. A running preview is stopped. Each connected
        /// port gets a rubber-band line, which MoveDragLine later reshapes.
        /// </summary>
        internal void DragBlock(Block block, MouseButtonEventArgs e)
        {
            if (m_curCursorMode == (int)CursorModeEnum.ZoomArea)
                return;

            // check is the other drag or relocation
            if (CancelDrag())
                return;

            // release preview
            if(m_previewObject != null)
                StopTimer();

            // The dragged terminal is disabled and pushed back to z-index -50. In P&ID mode this
            // is done to its piping segment and that segment's parent instead. Kinetic reaction
            // terminals keep their z-order.
            if (block is Terminal)
            {
                Terminal terminal = (Terminal)block;
                terminal.Enabled = false;
                if (m_bPID)
                {
                    PipingSegment segment = (PipingSegment)terminal.Parent;
                    Panel.SetZIndex(segment, -50);
                    Panel.SetZIndex((UIElement)segment.Parent, -50);
                }
                else if(m_icontype != (int)Block.IconTypeEnum.KineticReaction)
                    Panel.SetZIndex(terminal, -50);
            }
            m_dragBlock = block;
            m_dragConnections = new List<Polyline>();
            m_dragDirections = new List<int>();
            foreach(pfslib.Port port in block.PfsBlock.Ports)
                if(port.Connected)
                    SetupDragLine(port, false);

            // The base is set after the port loop because SetupDragLine overwrites m_baseX and
            // m_baseY with each port's location.
            Point p = e.GetPosition(PfsPanel);
            m_baseX = p.X;
            m_baseY = p.Y;
            m_bInDrag = true;
            m_bDragged = false;
        }

        /// <summary>
        /// Adds a polyline whose points all start at the port's location: 3 points for a block drag
        /// and 4 for a new connection. IOtype 1 uses the ConnectDown style. The base point is also
        /// set to the port location.
        /// </summary>
        private void SetupDragLine(pfslib.Port port, bool connect)
        {
            int cx, cy;
            port.GetLocation(m_curFlowsheet.Env, out cx, out cy);
            m_baseX = cx;
            m_baseY = cy;
            Polyline line = new Polyline();
            if(port.IOtype == 1)
                line.Style = this.Resources["ConnectDown"] as Style;
            else
                line.Style = this.Resources["ConnectUp"] as Style;
            line.Points = new PointCollection();
            int count = connect ? 4 : 3;
            for(int i = 0; i < count; ++i)
            {
                Point p = new Point(cx, cy);
                line.Points.Add(p);
            }
            m_dragConnections.Add(line);
            // For a connection the stored direction is 3 minus the port direction, so 2 becomes 1
            // and 1 becomes 2. MoveDragLine only tests whether the stored value equals 1.
            if(connect)
                m_dragDirections.Add(3 - port.Direction);
            else
                m_dragDirections.Add(port.Direction);
            // A z-index of -100 draws the lines behind the terminals, which are lowered only to
            // -50.
            Panel.SetZIndex(line, -100);
            PfsPanel.Children.Add(line);
        }

        /// <summary>
        /// Does nothing when no drag lines exist; otherwise it removes them from the panel and
        /// drops both parallel lists.
        /// </summary>
        private void ClearDragLine()
        {
            if (m_dragConnections != null)
            {
                foreach (Polyline line in m_dragConnections)
                    PfsPanel.Children.Remove(line);
                m_dragConnections = null;
                m_dragDirections = null;
            }
        }

        /// <summary>
        /// Reshapes each drag line as right-angled segments from its fixed first point to that
        /// point plus the mouse offset from the base. A block line swaps its last two points for
        /// one corner and the end. A stream line swaps its last three points for two corners and
        /// the end, so the point count never changes.
        /// </summary>
        private void MoveDragLine(Point p, bool stream)
        {
            bool horz = false;
            if(stream)
            {
                int xdist = (int)p.X - m_startPort.IX;
                int ydist = (int)p.Y - m_startPort.IY;
                // horz is true when the mouse is farther from the start port vertically than
                // horizontally, and it chooses between the L and Z shapes below.
                horz = Math.Abs(xdist) < Math.Abs(ydist);
            }
            double xoffset = p.X - m_baseX;
            double yoffset = p.Y - m_baseY;
            int index = 0;

            foreach (Polyline line in m_dragConnections)
            {
                int count = line.Points.Count;
                Point start = line.Points[0];
                Point end = line.Points[count - 1];
                Point midprev = line.Points[count - 2];
                // Point is a struct, so these are copies; the edits take effect only when the
                // points are added back below. For block lines, midnext is read but not used.
                Point midnext = stream ? line.Points[count - 3] : line.Points[count - 2];
                end.X = start.X + xoffset;
                end.Y = start.Y + yoffset;
                if (m_dragDirections[index++] == 1)
                {
                    if (!stream)
                    {
                        midprev.X = start.X;
                        midprev.Y = end.Y;
                    }
                    else if (!horz)
                    {
                        midprev.X = start.X;
                        midprev.Y = end.Y;
                        midnext.X = start.X;
                        midnext.Y = start.Y;
                    }
                    else
                    { 
                        // This is the Z shape with a horizontal middle run. From start (0,0) to
                        // end (40,100), the points become (0,0), (0,50), (40,50), (40,100).
                        midprev.Y = midnext.Y = (start.Y + end.Y) / 2;
                        midprev.X = end.X;
                        midnext.X = start.X;
                    }
                }
                else
                {
                    if (!stream)
                    {
                        midprev.X = end.X;
                        midprev.Y = start.Y;
                    }
                    else if (horz)
                    {
                        midprev.X = end.X;
                        midprev.Y = start.Y;
                        midnext.X = start.X;
                        midnext.Y = start.Y;
                    }
                    else
                    {
                        midprev.X = midnext.X = (start.X + end.X) / 2;
                        midprev.Y = end.Y;
                        midnext.Y = start.Y;
                    }
                }
                if (stream)
                {
                    // Each RemoveAt at the same index shifts the later points down, so three calls
                    // remove the last three points.
                    line.Points.RemoveAt(count - 3);
                    line.Points.RemoveAt(count - 3);
                    line.Points.RemoveAt(count - 3);
                    line.Points.Add(midnext);
                    line.Points.Add(midprev);
                    line.Points.Add(end);
                }
                else
                {
                    line.Points.RemoveAt(count - 2);
                    line.Points.RemoveAt(count - 2);
                    line.Points.Add(midprev);
                    line.Points.Add(end);
                }
            }
        }

        /// <summary>
        /// Selecting the current object again does nothing. Otherwise the previous object is unset
        /// first. An annotation highlights its target, and a block is marked as current.
        /// </summary>
        internal void ObjSelected(Pfsobj obj)
        {
            if (obj == m_curObject)
                return;

            if (m_curObject != null)
                UnsetCurObject();

            m_curObject = obj;
            if (obj is Annotation)
                ((Annotation)obj).HighlightTarget();
            else if (obj is Block)
                ((Block)obj).SetCurrent(true);
        }

        /// <summary>
        /// The handle is deselected and hidden while its resize is under way.
        /// </summary>
        internal void ResizeIcon(Handle handle)
        {
            m_dragHandle = handle;
            m_dragHandle.Selected = false;
            m_dragHandle.Show(false);
        }

        /// <summary>
        /// The block's scale at the start is kept in m_curScale, and the resize is worked out
        /// against that value.
        /// </summary>
        internal void ResizeBlock(Block block)
        {
            m_dragBlock = block;
            m_curScale = block.GetScale();
            m_bInResize = true;
        }

        internal void ModifyBlock(Block block, int type)
        {
            m_dragBlock = block;
            m_iInModify = type;
        }

        /// <summary>
        /// Starts a stream drag unless the control is locked, in zoom-area mode, or another drag is
        /// under way. With Shift or Ctrl held, only the stream, base point and type are recorded.
        /// Without them, the vectors around the grabbed node and a preview polyline are set up.
        /// </summary>
        internal void DragStream(Stream stream, int ithnode, int streamindex, int type, MouseButtonEventArgs e)
        {
            if (m_bLocked || m_curCursorMode == (int)CursorModeEnum.ZoomArea)
                return;

            // check is the other drag or relocation
            if (CancelDrag())
                return;

            // release preview
            if(m_previewObject != null)
                StopTimer();

            m_dragStream = stream;
            Point p = e.GetPosition(PfsPanel);
            m_baseX = p.X;
            m_baseY = p.Y;
            if (!(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) ||
                Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                m_dragNode = ithnode;
                m_dragStreamIndex = streamindex;
                m_dragVectors.Clear();
                // get base vector
                pfslib.Vector cur = stream.GetVector(ithnode, streamindex);
                m_dragVectors.Add(cur);
                pfslib.Vector prev = stream.GetPrevVector(ithnode, streamindex);
                // At node 1, a previous vector that differs from the current one in both X and Y
                // is replaced by vector 0 of the same stream.
                if (ithnode == 1 && cur.m_nX != prev.m_nX && cur.m_nY != prev.m_nY)
                    prev = stream.GetVector(0, streamindex);
                m_dragVectors.Add(prev);
                pfslib.Vector next = null;
                // Type 0 also tracks the next vector, so m_dragVectors holds current, previous and
                // next in that order. Other types hold only the first two.
                if (type == 0)
                {
                    next = stream.GetNextVector(ithnode, streamindex);
                    m_dragVectors.Add(next);
                }

                // setup line to indicat movement of vectors
                m_dragLine = new Polyline();
                m_dragLine.Style = this.Resources["ConnectDown"] as Style;
                m_dragLine.Points = new PointCollection();
                Point p1;
                p1 = new Point(prev.m_nX, prev.m_nY);
                m_dragLine.Points.Add(p1);
                p1 = new Point(prev.m_nX, prev.m_nY);
                m_dragLine.Points.Add(p1);
                // The preview has 5 points for type 0 (prev, prev, cur, next, next) and 4 for
                // other types (prev, prev, cur, cur).
                if (type == 0)
                {
                    p1 = new Point(cur.m_nX, cur.m_nY);
                    m_dragLine.Points.Add(p1);
                    p1 = new Point(next.m_nX, next.m_nY);
                    m_dragLine.Points.Add(p1);
                    p1 = new Point(next.m_nX, next.m_nY);
                    m_dragLine.Points.Add(p1);
                }
                else
                {
                    p1 = new Point(cur.m_nX, cur.m_nY);
                    m_dragLine.Points.Add(p1);
                    p1 = new Point(cur.m_nX, cur.m_nY);
                    m_dragLine.Points.Add(p1);
                }
                PfsPanel.Children.Add(m_dragLine);
            }
            m_dragType = type;
            m_bInDrag = true;
            m_bDragged = false;
        }

        internal void DragConnection(Connection connection)
        {
            m_dragConnection = connection;
        }

        /// <summary>
        /// Label drags are ignored in zoom-area mode or while any object is selected. The base
        /// point is given by the caller instead of being read from the mouse.
        /// </summary>
        internal void DragLabel(Label label, double x, double y)
        {
            if (m_curCursorMode == (int)CursorModeEnum.ZoomArea || Selected.Count > 0)
                return;

            m_dragLabel = label;
            m_bInDrag = true;
            m_bDragged = false;
            m_baseX = x;
            m_baseY = y;
        }

        /// <summary>
        /// The base holds the popup offset minus the mouse position, so the offset after a move is
        /// the mouse position plus the base. For example, offset 120 and mouse 100 store 20. A null
        /// popup ends the popup drag.
        /// </summary>
        internal void DragPopup(Popup popup, MouseButtonEventArgs e)
        {
            // setup base distance between popup & mouse
            if (popup != null)
            {
                Point mouse = e.GetPosition(PfsPanel);
                m_baseX = popup.HorizontalOffset - mouse.X;
                m_baseY = popup.VerticalOffset - mouse.Y;
            }
            m_dragPopup = popup;
            m_bInDrag = popup != null;
        }

        internal void DragAttachment(Attachment attachment)
        {
            m_dragAttachment = attachment;
            m_bInDrag = true;
        }
        #endregion

        #region mapping pfs objects
        /// <summary>
        /// Binds the canvas to the attribute document and rebuilds the piping system and group
        /// lists from the loaded children. Each label is linked to its text object, and every other
        /// child goes to MapObject. Once all objects exist, annotations are attached to their
        /// targets and groups resolve their links, so those steps must stay last.
        /// </summary>
        private void MapPfsObjects(Canvas root)
        {
            root.DataContext = m_pfsattrib.DocumentElement;

            PipingSystems.Clear();
            m_defPipingSystem = null;
            Groups.Clear();
            // Labels are only collected here and moved later, because root.Children cannot be
            // changed while it is being enumerated.
            List<Label> removelist = new List<Label>();
            foreach (UIElement item in root.Children)
            {
                if (item is Label)
                {
                    Label label = item as Label;
                    // setup label
                    label.Container = this;
                    removelist.Add(label);
                    Text pfstext = (Text)m_curFlowsheet.SearchObject(label.Index.ToString(), 10);
                    if (pfstext != null)
                        label.PfsText = pfstext;
                }
                else
                    MapObject(item);
            }

            // move labels to draw canvas
            if (m_drawingLayer != null)
            {
                foreach (Label label in removelist)
                {
                    root.Children.Remove(label);
                    m_drawingLayer.Children.Add(label);
                }
            }

            // setup reference object
            foreach (Pfsobj obj in Objects)
                if (obj is Annotation)
                {
                    Annotation annotation = (Annotation)obj;
                    if (annotation.PfsBlock != null && annotation.PfsBlock.AttachTarget != null)
                    {
                        Pfsobj target = SearchObject(annotation.PfsBlock.AttachTarget, 2);
                        // An annotation is attached only when its target is found and is a TagObj;
                        // any other target leaves it unattached.
                        if (target is TagObj)
                            ((TagObj)target).Attach(annotation);
                    }
                }

            // link group objects
            foreach (Group group in Groups)
                group.ResolveLink(this);
        }

        /// <summary>
        /// Blocks and streams are mapped to their flowsheet objects and added to Objects. The first
        /// piping system found becomes the default. A group whose ID and type match an existing
        /// group replaces it and takes over its contents.
        /// </summary>
        private void MapObject(UIElement item)
        {
            if (item is Block)
            {
                Block block = item as Block;
                MapPfsBlock(block);
                Objects.Add(block);
            }
            else if (item is Stream)
            {
                Stream stream = item as Stream;
                MapPfsStream(stream);
                Objects.Add(stream);
            }
            else if (item is PipingSystem)
            {
                PipingSystem pipingsystem = item as PipingSystem;
                pipingsystem.Container = this;
                PipingSystems.Add(pipingsystem);
                if (m_defPipingSystem == null)
                    m_defPipingSystem = pipingsystem;
                pipingsystem.Load(this);
            }
            else if (item is InstrumentLoop)
            {
                InstrumentLoop loop = item as InstrumentLoop;
                loop.Load(this);
            }
            else if (item is Group)
            {
                Group group = item as Group;
                // The search runs before Groups.Add, so it finds the earlier group with this ID
                // and type and not the new one.
                Group obsolete = SearchGroup(group.ID, group.type);
                Groups.Add(group);
                group.Load(this);
                // A "Pipeline" group is looked up with search code 8 and any other type with 9;
                // when no match is found, PfsGroup is left unset.
                GroupObj pfsgroup = (GroupObj)m_curFlowsheet.SearchObject(group.ID,
                    group.type == "Pipeline" ? 8 : 9);
                if (pfsgroup != null)
                    group.PfsGroup = pfsgroup;
                // The new group takes over from the old one through Transfer, and only then is the
                // old group removed from the list and the panel.
                if (obsolete != null)
                {
                    group.Transfer(obsolete);
                    Groups.Remove(obsolete);
                    RemoveFromPfsPanel(obsolete);
                }
            }
            // This is a separate if, so annotation visibility is set after whichever branch above
            // handled the item.
            if (item is Annotation)
                item.Visibility = m_bAnnotationOn ? Visibility.Visible : Visibility.Hidden;
        }
        #endregion
    }
}
