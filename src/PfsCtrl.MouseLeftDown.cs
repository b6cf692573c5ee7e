/*
 * Handles a left-button press on the flowsheet canvas and holds the selection, zoom, scroll and
 * viewport helpers it uses. A press first ends any pending single-object drag. It then toggles
 * objects into the selection (Shift/Ctrl) or starts a group drag. After that the current cursor
 * mode decides the action: placing a new block in AutoStream mode, possibly splitting a stream or
 * joining a terminal, zooming, finishing a connection or attachment drag, panning, or starting a
 * rubber-band area. The handlers share control-wide state, mainly Selected, m_curCursorMode,
 * m_dragBlock, m_dragStream and m_dragLine, which other mouse handlers read afterwards. Zoom
 * changes feed back into label visibility and stroke thickness stored in the m_pfsattrib XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using pfsicon;
using pfslib;
using Rectangle = System.Drawing.Rectangle;

namespace PfsCtrl {

    /// <summary>
    /// Interaction logic for PfsCtrl.xaml
    /// </summary>
    public partial class PfsCtrl : UserControl {

        /// <summary>
        /// Steps run in a fixed order: early exits, then selection changes, then clearing the
        /// current object, then one branch chosen by cursor mode and drag state.
        /// </summary>
        void OnMouseLeftDown(object sender, MouseButtonEventArgs e) {

            // CancelDrag returns true only when nothing is selected and a block or stream drag was
            // pending, so that press just ends the drag and does nothing else.
            if (CancelDrag()) {
                return;
            }
            // While the batch print dialog is open, presses on the canvas are ignored.
            if (m_batchPrintDialog!=null) {
                return;
            }

            try {
                if (m_bStreamCommandPanelOn) {
                    HideStreamCommandPanel();
                }

                // Dropper, Connect and modes 7 and 9 take no action on button down in this
                // handler.
                if (m_curCursorMode==(int)CursorModeEnum.Dropper || m_curCursorMode==7 || m_curCursorMode==(int)CursorModeEnum.Connect || m_curCursorMode==9) {
                    return;
                }
                // Despite its name, shiftOn is true when either Shift key or either Ctrl key is
                // held.
                bool shiftOn = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                if (shiftOn) {
                    // With Shift/Ctrl held, a block under drag is toggled into the selection
                    // instead of being moved. Clearing shiftOn keeps the panning branch below from
                    // running, and m_bIncrementalSelection keeps the rubber-band branch from
                    // starting.
                    if (m_dragBlock != null) {
                        AddToSelected(m_dragBlock);
                        m_dragBlock = null;
                        m_bInDrag = false;
                        shiftOn = false;
                        m_bIncrementalSelection = true;
                    }
                    if (m_dragStream != null) {
                        AddToSelected(m_dragStream);
                        // A stream split into pieces is toggled piece by piece. Each piece is
                        // looked up by its pfslib ID, and pieces with no matching Stream in this
                        // control are skipped.
                        if (m_dragStream.PfsStream.m_splitStreams != null) {
                            foreach (pfslib.Stream plst in m_dragStream.PfsStream.m_splitStreams) {
                                Stream nSt = (Stream)SearchObject(plst.GetID(), (int)Pfsobj.PfsType.Stream);
                                if (nSt != null) {
                                    AddToSelected(nSt);
                                }
                            }
                        }
                        m_dragStream = null;
                        m_bInDrag = false;
                        shiftOn = false;
                        m_bIncrementalSelection = true;
                    }
                }
                else if (Selected.Count > 0) {
                    // suppressed is true when the visible drawing layer has a grouped selection;
                    // the press then drags the existing selection even if no object was hit.
                    bool suppressed = (m_drawingLayer != null && m_drawingLayer.Visible && m_drawingLayer.GroupSelected());
                    if ((m_dragBlock != null | m_dragStream != null) | suppressed) {
                        // Pressing an unselected object while others are selected clears the
                        // selection. Pressing a selected object, or the suppressed case, starts a
                        // group drag: single-object drag state and the stream's drag line are
                        // discarded first.
                        if (!suppressed && !Selected.Contains(m_dragBlock) && !Selected.Contains(m_dragStream)) {
                            UnselectObjects();
                        }
                        else {
                            m_dragBlock = null;
                            if (m_dragStream != null) {
                                PfsPanel.Children.Remove(m_dragLine);
                            }
                            m_dragStream = null;
                            StartDragGroup(e);
                        }
                    }
                }
                // The block command panel and the current object are cleared before any
                // mode-specific action, so a newly placed block never inherits the previous
                // current object.
                ShowBlockCommandPanel(false, null);
                if (m_curObject != null) {
                    UnsetCurObject();
                }
                // The press point, relative to PfsPanel, becomes the drag origin in m_curX/m_curY.
                // The panning branch overwrites it with ScrollViewer-relative coordinates.
                Point point = e.GetPosition(PfsPanel);
                m_curX = point.X;
                m_curY = point.Y;

                // Processing continues after the drawing layer sees the press, so later branches
                // can still act on the same click.
                if (m_curCursorMode == (int)CursorModeEnum.Selection && m_drawingLayer != null && m_drawingLayer.Visible && Selected.Count == 0) {    // drawing layer editting
                    m_drawingLayer.OnMouseLeftDown(point, e);
                }
                // InsertElement needs both a pending element and a drawing layer; otherwise the
                // press does nothing.
                if (m_curCursorMode == (int)CursorModeEnum.InsertElement) {
                    if (m_inInsert != null && m_drawingLayer != null) {
                        m_drawingLayer.StartInsertElement(m_inInsert, point);
                    }
                }
                else if (m_curCursorMode == (int)CursorModeEnum.AutoStream && m_curIcon != null) {
                    int x = (int)point.X;
                    int y = (int)point.Y;
                    int angle = 0;
                    // When a stream is being split, GetOrientation snaps x and y (passed by ref)
                    // onto the stream and returns the block angle. Without a stream to split, PIP_
                    // and INS_CV icons cannot be placed and the press is ignored.
                    if (m_splittingStream != null) {
                        char orientation, alignment;
                        angle = m_splittingStream.PfsStream.GetOrientation(ref x, ref y, out orientation, out alignment, 1);
                    }
                    else if (m_curIconName.StartsWith("PIP_")||m_curIconName.StartsWith("INS_CV")) {
                        return;
                    }

                    Block block;

                    // The block class comes from the icon name and mode. Annotation. gives
                    // Annotation. In P&ID mode, Valve. and Reducer. give InlineComponent and
                    // anything else gives PIDBlock. Otherwise it is a plain Block.
                    if (m_curIconName.StartsWith("Annotation.")) {
                        block = new Annotation();
                    }
                    else if (m_bPID) {      // P&ID
                        if (m_curIconName.StartsWith("Valve.") || m_curIconName.StartsWith("Reducer.")) {
                            block = new InlineComponent();
                        }
                        else {
                            block = new PIDBlock();
                        }
                    }
                    else {
                        block = new Block();
                    }
                    block.Style = Resources["Block"] as Style;
                    block.Container = this;

                    // The pfslib block is created first and the WPF block takes its ID, so both
                    // share one identifier for later lookups.
                    block.PfsBlock = m_curFlowsheet.AddBlock(x, y, m_curIconName, m_curAdsType, angle, null, float.NaN, float.NaN);  // create pfslib block
                    block.ID = block.PfsBlock.GetID();

                    // Only blocks with a model raise the CreateBlock event. The payload is model
                    // name and block ID joined by a comma, e.g. "M,B1" for model M and block B1.
                    if (!block.PfsBlock.NoModel) {
                        m_flowsheet.OnAdsAdd = true;
                        FireEvent("CreateBlock", block.PfsBlock.m_ModelName + "," + block.ID);
                    }
                    // P&ID blocks only need their icon size. Process blocks also compute their
                    // field and label box from the flowsheet environment.
                    if (m_bPID) {       // P&ID mode
                        block.PfsBlock.GetIconSize();
                    }
                    else {                
                        block.PfsBlock.CalcField(m_curFlowsheet.Env);
                        block.PfsBlock.DrawLabelBox(m_curFlowsheet.Env);                        
                    }
                    bool bStreamAdded = false;

                    // An InlineComponent is not put on the panel or in Objects here. Other blocks
                    // go into a new Loop group when the pfslib block already has a Loop, otherwise
                    // straight onto PfsPanel.
                    if (!(block is InlineComponent)) {
                        if (block.PfsBlock.Loop != null) {
                            Group gr;

                            gr = NewGroup("Loop", (GroupObj)block.PfsBlock.Loop);
                            gr.AddMember(block);

                        }
                        else {
                            AddToPfsPanel(block);
                        }
                        Objects.Add(block);
                    }

                    bool bConnectToStream = false;
                    // The block is connected to streams only when the cursor's AutoStream flag is
                    // set; otherwise it is just updated.
                    if (m_myCursor.AutoStream) {
                        bConnectToStream = true;
                    }

                    if (bConnectToStream) {
                        Point scPoint = this.PointToScreen(point);
                        // A pending terminal means the block attaches to that terminal's stream
                        // end. The temporary terminal is then deleted and forgotten.
                        if (m_connectingTerminal != null) { // Block is connected to Connection directly
                            block.Update();
                            Stream st = m_connectingTerminal.Stream;
                            int endType = m_connectingTerminal.EndType;
                            ConnectToTerminal(block, st, endType, scPoint);
                            m_connectingTerminal.Delete(false);
                            m_connectingTerminal = null;
                        }
                        else if (m_splittingStream != null) {   // Stream segment is split by Block               
                            // bStreamAdded stops the plain CREATE/BLOCK history entry further
                            // down, because a split records its own entries.
                            bStreamAdded = true;
                            if (m_bPID) {
                                if (m_dragStream != null) {     // in case of being in drag select, line remains,
                                    PfsPanel.Children.Remove(m_dragLine);
                                    m_dragLine = null;
                                    m_dragStream = null;
                                }

                                // In P&ID mode the splitting stream must be a CenterLine whose
                                // Parent is a PipingSegment, or the cast throws. History records
                                // the stream, the segment and the block around SplitSegment.
                                m_curFlowsheet.AddToHistory(HistoryCode.CREATE, HistorySubcode.BRANCH, m_splittingStream.PfsStream, block.PfsBlock.GetID(), false);
                                PipingSegment ps = (PipingSegment)((CenterLine)m_splittingStream).Parent;
                                m_curFlowsheet.AddToHistory(HistoryCode.CREATE, HistorySubcode.BRANCH, ps.PfsStream, null, true);
                                SplitSegment(block, ps);
                                m_curFlowsheet.AddToHistory(HistoryCode.CREATE, HistorySubcode.BRANCH, block.PfsBlock, null, true);

                            }
                            else {
                                // When the split stream belongs to a Pipeline (checked first) or a
                                // Loop, the new block joins it. The block then moves from the
                                // panel into the stream's parent Group, which is reloaded.
                                if (m_splittingStream.PfsStream.Pipeline != null || m_splittingStream.PfsStream.Loop != null) {

                                    if (m_splittingStream.PfsStream.Pipeline != null) {
                                        block.PfsBlock.SetPipeline(m_splittingStream.PfsStream.Pipeline, false);
                                        block.PfsBlock.Pipeline.AddMember(block.PfsBlock);
                                    }
                                    else if (m_splittingStream.PfsStream.Loop != null) {
                                        block.PfsBlock.SetLoop(m_splittingStream.PfsStream.Loop, false);
                                        block.PfsBlock.Loop.AddMember(block.PfsBlock);
                                    }

                                    Group gr = (Group)m_splittingStream.Parent;
                                    RemoveFromPfsPanel(block);
                                    gr.Children.Add(block);
                                    gr.Load(this);
                                }
                                // BLOCK_INSERTION and BLOCK_INSERTION_END bracket every history
                                // entry made for this insertion.
                                m_curFlowsheet.AddToHistory(HistoryCode.GENERIC, HistorySubcode.BLOCK_INSERTION, null, "Insert " + block.PfsBlock.GetID(), false);
                                m_curFlowsheet.AddToHistory(HistoryCode.CREATE, HistorySubcode.BRANCH, m_splittingStream.PfsStream, block.PfsBlock.GetID(), false);

                                // The stream's texts are detached before SplitStream so they can
                                // be shared out between the two resulting pieces afterwards.
                                List<pfslib.Text> texts = new List<pfslib.Text>();
                                if (m_splittingStream.PfsStream.Texts != null) {
                                    for (int i = 0; i < m_splittingStream.PfsStream.Texts.Count; i++) {
                                        texts.Add(m_splittingStream.PfsStream.Texts[i]);
                                    }
                                    m_splittingStream.PfsStream.Texts.Clear();
                                }
                                // SplitStream returns the new upstream piece; m_splittingStream
                                // keeps the remaining part.
                                Stream upstream = SplitStream(block, m_splittingStream, scPoint, ' ', ' ');
                                m_curFlowsheet.AddToHistory(HistoryCode.CREATE, HistorySubcode.BRANCH, block.PfsBlock, null, true);

                                if (texts.Count > 0) {
                                    for (int i = 0; i < texts.Count; i++) {
                                        double xPos, yPos;
                                        // Each text's world position is converted to device
                                        // coordinates and projected onto both pieces, and the text
                                        // goes to the nearer one by squared distance. Example:
                                        // text at (10,0) projecting to (10,4) on the original and
                                        // (10,1) on upstream, distances 16 and 1, so it moves to
                                        // upstream. A tie keeps it on the original.
                                        texts[i].GetLocation(out xPos, out yPos);
                                        int sx, sy;
                                        m_curFlowsheet.Env.WcToDvc((float)xPos, (float)yPos, out sx, out sy);
                                        float nx = 0F, ny = 0F;
                                        int index;
                                        m_splittingStream.PfsStream.GetLocationOnStream(sx, sy, ref nx, ref ny, out index);

                                        float nx2 = 0F, ny2 = 0F;
                                        upstream.PfsStream.GetLocationOnStream(sx, sy, ref nx2, ref ny2, out index);

                                        if ((nx2 - xPos) * (nx2 - xPos) + (ny2 - yPos) * (ny2 - yPos) < (nx - xPos) * (nx - xPos) + (ny - yPos) * (ny - yPos)) {
                                            // A move to the upstream piece is recorded in history
                                            // before ChangeOwner.
                                            m_curFlowsheet.AddToHistory(HistoryCode.MOVE, HistorySubcode.TEXT_CO, texts[i], null, false);
                                            m_curFlowsheet.AddToHistory(HistoryCode.MOVE, HistorySubcode.TEXT_CO, upstream.PfsStream, null, true);

                                            texts[i].ChangeOwner(upstream.PfsStream, true);
                                            upstream.PfsStream.Texts.Add(texts[i]);
                                            upstream.Update();
                                        }
                                        else {
                                            m_splittingStream.PfsStream.Texts.Add(texts[i]);
                                            m_splittingStream.Update();
                                        }
                                    }
                                    // Both pieces refresh their annotations XML once, after every
                                    // text has been placed.
                                    upstream.PfsStream.UpdateKBaseXml("annotations");
                                    m_splittingStream.PfsStream.UpdateKBaseXml("annotations");
                                }

                                block.Update();
                                m_curFlowsheet.AddToHistory(HistoryCode.GENERIC, HistorySubcode.BLOCK_INSERTION_END, null, null, false);

                            }
                            // Clearing the split target keeps the next press from splitting again.
                            m_splittingStream = null;
                        }
                        else {
                            // A freestanding P&ID block switches to cursor mode 3 as the current
                            // object and returns early. This skips the history entry, icon
                            // context, cursor reset and context menu below.
                            if (m_bPID) {       // P&ID mode
                                m_curCursorMode = 3;
                                m_curObject = block;
                                return;
                            }
                            block.Update();
                            // A freestanding process block gets default streams. If that leaves it
                            // in a Pipeline, it moves from the panel into the Pipeline group found
                            // by its GroupID.
                            AddDefaultStreams(block);
                            if (block.PfsBlock.Pipeline != null) {
                                Group gr = SearchGroup(block.PfsBlock.GroupID, "Pipeline");
                                RemoveFromPfsPanel(block);
                                gr.AddMember(block);
                            }
                        }
                    }
                    else {
                        block.Update();
                    }
                    if (!bStreamAdded) {
                        m_curFlowsheet.AddToHistory(HistoryCode.CREATE, HistorySubcode.BLOCK, block.PfsBlock, null, false);
                    }
                    // The icon context is pointed at the root of the icon attribute document.
                    block.Icon.Context = m_iconattrib.DocumentElement;

                    // The cursor returns to selection mode unless multiple addition is on. Kinetic
                    // reaction icons, except PIP_ and INS_ ones, return to selection even with
                    // multiple addition.
                    if (!m_bMultipleAddition || ((m_icontype == (int)Block.IconTypeEnum.KineticReaction)
                                                 && !(m_curIconName.StartsWith("PIP_")
                                                      || m_curIconName.StartsWith("INS_")))) {
                        SetCursorMode((int)CursorModeEnum.Selection);
                    }
                    block.SetupContextMenu();
                }
                else if (m_curCursorMode == 1 || m_curCursorMode == 2) {
                    // Mode 1 zooms in by 1.2 and mode 2 zooms out by 1/1.2, about the press point
                    // measured relative to this control.
                    double scalefactor = (m_curCursorMode == 1 ? 1.2 : 1.0/1.2);
                    Point point2 = e.GetPosition(this);
                    Zoom(scalefactor, point2);
                }
                else if (m_dragConnection != null) { // a bend of connection is dragged
                    // Pressing while a connection bend is dragged finishes it: side 0 for Source,
                    // 1 for any other side.
                    int side = (m_dragConnection.Side == "Source" ? 0 : 1);
                    MoveConnection(m_dragConnection.Stream, side);
                    m_dragConnection = null;
                }
                else if (m_dragLabel != null) {

                }
                else if (m_dragAttachment != null) {
                    // The attachment's RenderTransform must be a TransformGroup whose second child
                    // is a TranslateTransform. Storing the grab offset keeps it fixed during the
                    // move. Example: press at (150,80) with translation (100,50) gives base
                    // (50,30).
                    TranslateTransform transCoordinate = (TranslateTransform)((TransformGroup)m_dragAttachment.RenderTransform).Children[1];
                    m_baseX = point.X - transCoordinate.X;
                    m_baseY = point.Y - transCoordinate.Y;

                }
                else if (m_dragBlock == null && m_dragStream == null && m_dragPageBreak == null) {
                    // A press on empty space acts only when no incremental selection or drag is in
                    // progress.
                    if (!m_bIncrementalSelection && !m_bInDrag) {
                        // Panning sets m_bEmptyDrag and a hand cursor, and takes its origin
                        // relative to the ScrollViewer rather than the scrolling panel.
                        if (shiftOn || m_curCursorMode == 20) {  // scrolling (only in visible state); pfs move
                            m_bEmptyDrag = true;
                            Cursor = Cursors.Hand;
                            Point p2 = e.GetPosition(Parent as ScrollViewer);
                            m_curX = p2.X;
                            m_curY = p2.Y;
                        }
                        else if (!m_bDragArea && m_curCursorMode != (int)CursorModeEnum.Find && !m_bPrintPreview) {
                            m_bDragArea = true;
                            m_dragArea = new Polygon();
                            m_dragArea.Style = Resources["DragArea"] as Style;
                            Point p = new Point(point.X,point.Y);
                            m_dragArea.Points.Add(p);
                            p = new Point(point.X,point.Y);
                            m_dragArea.Points.Add(p);
                            p = new Point(point.X,point.Y);
                            m_dragArea.Points.Add(p);
                            p = new Point(point.X,point.Y);
                            m_dragArea.Points.Add(p);
                            CommandPanel.Children.Add(m_dragArea);
                        }
                    }
                }
            }
            catch (Exception) {

            }
        }

        /// <summary>
        /// Toggles membership: an object already in Selected is removed and un-highlighted,
        /// otherwise added and highlighted. PIDBlock and Terminator use Highlight(0 or 2), other
        /// Blocks and Streams use SetCurrent. Any other type only changes list membership.
        /// </summary>
        private void AddToSelected(Pfsobj obj) {

            if (Selected.Contains(obj)) {
                Selected.Remove(obj);
                if ((obj is PIDBlock) || (obj is Terminator)) {
                    ((Block)obj).Highlight(0);
                }
                else if (obj is Block) {
                    ((Block)obj).SetCurrent(false);
                }
                else if (obj is Stream) {
                    ((Stream)obj).SetCurrent(false);
                }
            }
            else {
                Selected.Add(obj);
                if ((obj is PIDBlock) || (obj is Terminator)) {
                    ((Block)obj).Highlight(2);
                }
                else if (obj is Block) {
                    ((Block)obj).SetCurrent(true);
                }
                else if (obj is Stream) {
                    ((Stream)obj).SetCurrent(true);
                }
            }
        }

        /// <summary>
        /// Visual state is reset for each object before the list is emptied. The group command
        /// panel and the selected-area rectangle are also removed, and a visible drawing layer
        /// drops its grouping.
        /// </summary>
        private void UnselectObjects() {
            foreach (Pfsobj obj in Selected) {
                if ((obj is PIDBlock) || (obj is Terminator)) {
                    ((Block)obj).Highlight(0);
                }
                else if (obj is Block) {
                    ((Block)obj).SetCurrent(false);
                }
                else if (obj is Stream) {
                    ((Stream)obj).SetCurrent(false);
                }
            }
            Selected.Clear();
            ShowGroupCommandPanel(false);
            BackgroundPanel.Children.Remove(m_selectedArea);
            m_selectedArea = null;
            if (m_drawingLayer != null && m_drawingLayer.Visible) {
                m_drawingLayer.ClearGrouped();
            }
        }

        /// <summary>
        /// Does nothing when there is no current object. Otherwise it hides handles, then an
        /// Annotation re-highlights its target and a Block clears its current state.
        /// </summary>
        public void UnsetCurObject() {
            if (m_curObject == null) {
                return;
            }
            m_curObject.ShowHandles(false);
            if (m_curObject is Annotation) {
                ((Annotation)m_curObject).HighlightTarget();
            }
            else if (m_curObject is Block) {
                ((Block)m_curObject).SetCurrent(false);
            }
            m_curObject = null;
        }

        /// <summary>
        /// Takes an absolute scale, divides it by the current ScaleX to get a relative factor, and
        /// zooms about the panel centre. Example: current 2.0, requested 3.0 gives factor 1.5.
        /// </summary>
        public void Zoom(double scalefactor) {
            ScaleTransform transZoom = (ScaleTransform)((TransformGroup)PfsRootPanel.RenderTransform).Children[0];

            double zoomIntoScale = scalefactor / transZoom.ScaleX;
            Point p = new Point(PfsRootPanel.ActualWidth / 2.0, PfsRootPanel.ActualHeight / 2.0);

            Zoom(zoomIntoScale, p);
        }

        /// <summary>
        /// Multiplies the scale in the first child of PfsRootPanel's TransformGroup by
        /// ZoomIntoScale and resizes the panels to match. Parent must be a ScrollViewer. A
        /// RenderTransform that is not a TransformGroup makes the call do nothing.
        /// </summary>
        private void Zoom(double ZoomIntoScale, Point p, double offx = 0, double offy = 0) {
            ScrollViewer sv = Parent as ScrollViewer;
            Canvas pfscv = PfsRootPanel;
            if (!(pfscv.RenderTransform is TransformGroup)) {
                return;
            }

            TransformGroup transGroup = (TransformGroup)pfscv.RenderTransform;
            double newScale = ((ScaleTransform)transGroup.Children[0]).ScaleX * ZoomIntoScale;

            // Sizes come from ActualWidth/ActualHeight times the factor. BasePanel, RootPanel and
            // m_coverRect are given the same size so the layers stay aligned.
            pfscv.Width = pfscv.ActualWidth * ZoomIntoScale;
            pfscv.Height = pfscv.ActualHeight * ZoomIntoScale;

            if (BasePanel != null) {
                BasePanel.Width = pfscv.Width;
                BasePanel.Height = pfscv.Height;
            }

            if (RootPanel != null) {
                RootPanel.Width = pfscv.Width;
                RootPanel.Height = pfscv.Height;
            }

            m_coverRect.Width = pfscv.Width;
            m_coverRect.Height = pfscv.Height;

            // The scale is replaced with a new ScaleTransform rather than edited in place.
            transGroup.Children[0] = new ScaleTransform(newScale, newScale);

            // p moves by p*(factor-1) when content scales about the origin, so the scroll offsets
            // shift by that amount plus any extra offset. Example: factor 1.2 and p.X 500 give
            // xoff 100. Negative results clamp to 0.
            double xoff = p.X * (ZoomIntoScale - 1.0);
            double yoff = p.Y * (ZoomIntoScale - 1.0);

            double tmp = sv.HorizontalOffset + xoff + offx;
            if (tmp < 0) {
                tmp = 0;
            }
            sv.ScrollToHorizontalOffset(tmp);
            tmp = sv.VerticalOffset + yoff + offy;
            if (tmp < 0) {
                tmp = 0;
            }
            sv.ScrollToVerticalOffset(tmp);

            // After zooming, label visibility and the pfslib grid are recomputed and ZoomChanged
            // is raised with an empty argument.
            SetVisibility(false);
            SetupGrid(false, false);    // Draw pfslib-managed grids
            FireEvent("ZoomChanged", "");
        }

        /// <summary>
        /// Scrolls the parent ScrollViewer by the given deltas. An axis with zero delta is re-set
        /// to its current offset, and zero on both axes does nothing.
        /// </summary>
        private void Scroll(double deltax, double deltay) {
            ScrollViewer sv = Parent as ScrollViewer;

            if (deltax != 0.0 && deltay != 0.0) {
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset + deltax);
                sv.ScrollToVerticalOffset(sv.VerticalOffset + deltay);
            }
            else if (deltax != 0) {
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset + deltax);
                sv.ScrollToVerticalOffset(sv.VerticalOffset);
            }
            else if (deltay != 0) {
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset);
                sv.ScrollToVerticalOffset(sv.VerticalOffset + deltay);
            }
        }

        /// <summary>
        /// Loads detail lazily for objects that intersect the viewport, or for every object when
        /// noboundcheck is set. The viewport is converted to unscaled coordinates by dividing
        /// offsets and size by the scale. Example: offset 400 at scale 2 gives x 200.
        /// </summary>
        private void CheckViewport(bool noboundcheck) {
            Canvas pfscv = PfsRootPanel;
            System.Drawing.Rectangle rect;
            if (noboundcheck) {
                rect = new Rectangle();
            }
            else {
                ScaleTransform trans = (ScaleTransform)((TransformGroup)pfscv.RenderTransform).Children[0];
                ScrollViewer pfssv = Parent as ScrollViewer;
                double x = (pfssv.ContentHorizontalOffset) / trans.ScaleX;
                double y = (pfssv.ContentVerticalOffset) / trans.ScaleY;
                rect = new Rectangle((int)x, (int)y, (int)(pfssv.ViewportWidth / trans.ScaleX), (int)(pfssv.ViewportHeight / trans.ScaleY));
            }

            foreach (Pfsobj o in Objects) {
                if (o is Block) {
                    Block o2 = (Block)o;
                    if (o2.PfsBlock != null) {
                        if (noboundcheck || rect.IntersectsWith(o2.PfsBlock.Region)) {
                            // Clearing NoDetail makes each object load its detail at most once.
                            if (o2.PfsBlock.NoDetail) {
                                o2.GetDetail();
                                o2.PfsBlock.NoDetail = false;
                            }
                        }
                    }
                }
                else if (o is Stream) {
                    Stream o2 = (Stream)o;
                    if (o2.PfsStream != null) {
                        if (noboundcheck || rect.IntersectsWith(o2.PfsStream.Region)) {
                            if (o2.PfsStream.NoDetail) {
                                o2.GetDetail();
                                // Streams also get their attachments when their detail loads.
                                StreamAttachment(o2);
                                o2.PfsStream.NoDetail = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns M11 of the scale transform, which is its X scale.
        /// </summary>
        public double GetScale() {
            return ((TransformGroup)PfsRootPanel.RenderTransform).Children[0].Value.M11;
        }

        /// <summary>
        /// Labels become visible when the zoom divided by Env.Scale exceeds 35. Example: zoom 2.0
        /// over Env.Scale 0.05 gives 40, so visible. LabelVisibility also needs m_bIDOn;
        /// DynamicVisibility depends only on the threshold. Missing XML nodes are skipped.
        /// </summary>
        private void SetVisibility(bool bInitial) {
            Transform transform = ((TransformGroup)PfsRootPanel.RenderTransform).Children[0];
            float actualScale = m_curFlowsheet.Env.Scale;
            double relativeScale = transform.Value.M11;
            m_bLabelVisibility = relativeScale / actualScale > 35.0;
            XmlNode node = m_pfsattrib.SelectSingleNode("/root/LabelVisibility");
            if (node != null) {
                node.InnerText = m_bLabelVisibility && m_bIDOn ? "Visible" : "Hidden";
            }
            node = m_pfsattrib.SelectSingleNode("/root/DynamicVisibility");
            if (node != null) {
                node.InnerText = m_bLabelVisibility ? "Visible" : "Hidden";
            }

            // On the initial call, or at zoom 1 or more, LabelScale and StrokeThickness are set
            // inverse to the zoom so their on-screen size stays constant. Example: zoom 4 gives
            // 0.25 and 0.5. Below 1 they keep their last values. The invariant culture keeps the
            // decimal point regardless of locale.
            if (bInitial || relativeScale >= 1.0) {
                double scale = 1.0;
                if (!bInitial) {
                    scale = 1.0 / relativeScale;
                }
                node = m_pfsattrib.SelectSingleNode("/root/LabelScale");
                if (node != null) {
                    node.InnerText = scale.ToString(CultureInfo.InvariantCulture.NumberFormat);
                }

                double strokeWidth = 2.0;
                if (!bInitial) {
                    strokeWidth = 2.0 / relativeScale;
                }
                node = m_pfsattrib.SelectSingleNode("/root/StrokeThickness");
                if (node != null) {
                    node.InnerText = strokeWidth.ToString(CultureInfo.InvariantCulture.NumberFormat);
                }
            }
        }

        /// <summary>
        /// Clears every piece of connection-drawing state: start port, drag line, dragged flag and
        /// the stream being reconnected.
        /// </summary>
        public void CancelConnection() {
            m_startPort = null;
            ClearDragLine();
            m_bDragged = false;
            m_reconnectingStream = null;
        }

        /// <summary>
        /// With a selection present it returns false, leaving group handling to OnMouseLeftDown. A
        /// block drag is cancelled in preference to a stream drag.
        /// </summary>
        private bool CancelDrag() {
            if (Selected.Count > 0) {
                return false;
            }
            if (m_dragBlock != null) {
                CancelDragBlock();
                return true;
            }
            if (m_dragStream != null) {
                CancelDragStream();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The block is redrawn through UpdateAll before its drag state and drag line are cleared.
        /// </summary>
        private void CancelDragBlock() {
            m_dragBlock.UpdateAll(null);
            m_bInDrag = false;
            m_dragBlock = null;
            ClearDragLine();
        }

        /// <summary>
        /// Only the temporary drag line is removed from the panel; the stream itself is untouched.
        /// </summary>
        private void CancelDragStream() {
            PfsPanel.Children.Remove(m_dragLine);
            m_dragLine = null;
            m_dragStream = null;
        }
    }
}
