/*
 * Handles the left mouse button release on the flowsheet control and completes the gesture
 * recorded in shared fields: cursor mode, drag targets, base and current pointer positions, and
 * drag flags. The handler checks these in a fixed order. Mode switches and the connect gesture
 * come first, then group moves and label, popup and attachment drags. After those come area zoom
 * or area selection, stream creation and single block or stream drags, then resizes, and last a
 * dropped terminal that merges or splits streams. Most branches commit the change to the pfslib
 * flowsheet, record history entries, refresh the affected WPF objects and reset their drag fields.
 * CanSplit gates the split case, StartDragGroup seeds a group drag from the selection polygon
 * built here, and StreamCommandConnectionButton places a button at one end of the dragged stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.IO;

using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;

using pfslib;
using System.ComponentModel;

namespace PfsCtrl {
    /// <summary>
    /// PfsCtrl.xaml の相互作用ロジック
    /// </summary>
    public partial class PfsCtrl : UserControl, IComponentConnector {

        /// <summary>
        /// Several branches return early after handling one gesture, so later branches only see
        /// releases that no earlier branch consumed. The order of the checks below therefore
        /// decides which gesture wins when several fields are set at once.
        /// </summary>
        private void OnMouseLeftUp(object sender, MouseButtonEventArgs e) {
            // While the batch print dialog field is set, a release is ignored entirely, and no
            // drag state is touched or reset.
            if (m_batchPrintDialog != null) {
                return;
            }
            // Any exception raised anywhere below is caught and dropped by the empty catch at the
            // end. Fields already reset before the throw stay reset, and the rest keep their
            // values.
            try {
                // Mode 7 is turned back into Connect mode and nothing else happens for this
                // release.
                if (m_curCursorMode == 7) {
                    m_curCursorMode = (int)CursorModeEnum.Connect;
                    return;
                }
                // Connect mode: dropping the pointer away from a port ends the new stream at a
                // freshly created terminal placed at the release point.
                if (m_curCursorMode == (int)CursorModeEnum.Connect) {
                    // This only runs when a start port exists and no stream is being reconnected.
                    // The reconnect branch below handles the other case, so the two never both
                    // run.
                    if (m_startPort != null && m_reconnectingStream == null) {
                        Point pos = e.GetPosition(PfsPanel);
                        int x = (int)pos.X;
                        int y = (int)pos.Y;
                        Block terminal;
                        // dx and dy are the offset from the start port to the release point in
                        // PfsPanel pixels. The larger of the two decides the terminal's facing.
                        int dx = x - m_startPort.IX;
                        int dy = y - m_startPort.IY;
                        // IOtype 0 faces left by default and turns right when dx is positive;
                        // other ports face right by default and turn left when dx is negative.
                        // When |dy| exceeds |dx| the facing is 'd' for positive dy and 'u'
                        // otherwise. Example: port at (100,100) and release at (130,110) give
                        // dx=30 and dy=10, so the facing is 'r'.
                        if (m_startPort.IOtype == 0) {
                            char direction = 'l';
                            if (Math.Abs(dx) < Math.Abs(dy)) {
                                direction = dy > 0 ? 'd' : 'u';
                            } else if (dx > 0) {
                                direction = 'r';
                            }
                            // The terminal's port type comes from the icon port when the start
                            // port has one, otherwise from the start port itself.
                            terminal = AddTerminal(false, x, y, direction, null, m_startPort.IconPort == null ? m_startPort.PortType : m_startPort.IconPort.PortType);
                        } else {
                            char direction = 'r';
                            if (Math.Abs(dx) < Math.Abs(dy)) {
                                direction = dy > 0 ? 'd' : 'u';
                            } else if (dx < 0) {
                                direction = 'l';
                            }
                            terminal = AddTerminal(true, x, y, direction, null, m_startPort.IconPort == null ? m_startPort.PortType : m_startPort.IconPort.PortType);
                        }
                        // The first argument is true for any start port whose IOtype is not 0. The
                        // icon name is passed without its first six characters; a shorter name
                        // throws and is swallowed by the outer catch. The terminal port index is 1
                        // - IOtype, which is the opposite index when IOtype is 0 or 1.
                        FinishConnect(m_startPort.IOtype != 0, m_curIconName.Substring(6), ((Terminal)terminal).GetPfsPort(1 - m_startPort.IOtype), terminal, null);
                        terminal.Update();
                        m_startConnector.SetConnected(true);
                    }
                    // A pending reconnection is cancelled on release, and the control returns to
                    // Selection mode.
                    if (m_reconnectingStream != null) {
                        CancelConnection();
                        SetCursorMode((int)CursorModeEnum.Selection);
                    }
                    return;
                }
                // Mode 9 falls back to mode 3 with no other effect.
                if (m_curCursorMode == 9) {
                    m_curCursorMode = 3;
                    return;
                }
                // Insert mode finishes the element being inserted, except Polygon and Polyline,
                // which this release does not end.
                if (m_curCursorMode == (int)CursorModeEnum.InsertElement) {
                    if (m_inInsert != null && m_drawingLayer != null && m_inInsert != "Polygon" && m_inInsert != "Polyline") {
                        Point pos = e.GetPosition(PfsPanel);
                        // When EndInsertElement returns false, insert mode is left: the name is
                        // cleared, "InsertOff" is fired, and the cursor goes back to Selection.
                        // When it returns true, insert mode stays on for the next element.
                        if (!m_drawingLayer.EndInsertElement(m_inInsert, pos)) {
                            m_inInsert = null;
                            FireEvent("InsertOff", "");
                            SetCursorMode((int)CursorModeEnum.Selection);
                        }
                    }
                    return;
                }
                // A visible drawing layer receives every release that reaches this point.
                // Processing then continues, so the control's own drags are still finished below.
                if (m_drawingLayer != null && m_drawingLayer.Visible) {
                    Point pos = e.GetPosition(PfsPanel);
                    m_drawingLayer.OnMouseLeftUp(pos, e);
                }
                // The cursor is reset to the arrow after an empty-area drag, except in mode 20,
                // which keeps its own cursor.
                if (m_bEmptyDrag) {
                    m_bEmptyDrag = false;
                    if (m_curCursorMode != 20) {
                        this.Cursor = Cursors.Arrow;
                    }
                }
                // With a selection present, a pending group drag is committed first. The selection
                // is then cleared unless the release was incremental or Shift or Ctrl is held.
                if (Selected.Count > 0) {
                    bool modifierDown;
                    // The group flag is cleared even when nothing moved. The positions are only
                    // applied when m_bDragged shows the pointer actually moved after
                    // StartDragGroup.
                    if (m_bDragGroup) {
                        m_bDragGroup = false;
                        if (m_bDragged) {
                            // The Start and End group entries enclose every block and stream
                            // change recorded for this move under the label "Group Move".
                            m_curFlowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.Start, null, "Group Move", false);
                            List<string> innerStreams = new List<string>();
                            List<string> selectedBlocks = new List<string>();
                            double curWx, baseWx, curWy, baseWy;
                            // Selected block IDs are gathered first because the inner-stream test
                            // below needs the full set. An inner stream is one whose two port
                            // blocks are both selected.
                            foreach (Pfsobj obj in Selected) {
                                if (obj is Block) {
                                    selectedBlocks.Add(obj.ID);
                                }
                            }
                            foreach (Pfsobj obj in Selected) {
                                if (obj is Stream) {
                                    pfslib.Stream pfsStream = ((Stream)obj).PfsStream;
                                    if (selectedBlocks.Contains(pfsStream.m_pPort[0].m_BlockName) && selectedBlocks.Contains(pfsStream.m_pPort[1].m_BlockName)) {
                                        innerStreams.Add(obj.ID);
                                    }
                                }
                            }
                            // Both the current and base pointer positions are converted to world
                            // coordinates. The stream shift below takes the device delta and the
                            // world delta together.
                            m_curFlowsheet.Env.DvcToWc((int)m_curX, (int)m_curY, out curWx, out curWy);
                            m_curFlowsheet.Env.DvcToWc((int)m_baseX, (int)m_baseY, out baseWx, out baseWy);
                            foreach (Pfsobj obj in Selected) {
                                if (obj is Block) {
                                    Block block = (Block)obj;
                                    // Each block moves by the device delta. It gets the
                                    // inner-stream list so that those streams are handled with the
                                    // group move rather than rerouted as if attached to a fixed
                                    // block.
                                    block.PfsBlock.Move(m_curFlowsheet, (int)(m_curX - m_baseX), (int)(m_curY - m_baseY), innerStreams, true);
                                    block.UpdateAll(innerStreams);
                                } else if (obj is Stream) {
                                    Stream stream = (Stream)obj;
                                    // Every selected stream ends its drag, but only inner streams
                                    // are shifted by the same delta as the blocks.
                                    stream.EndDrag(true);
                                    pfslib.Stream pfsStream = stream.PfsStream;
                                    if (selectedBlocks.Contains(pfsStream.m_pPort[0].m_BlockName) && selectedBlocks.Contains(pfsStream.m_pPort[1].m_BlockName)) {
                                        pfsStream.Shift(m_curFlowsheet, (int)(m_curX - m_baseX), (int)(m_curY - m_baseY), (float)(curWx - baseWx), (float)(curWy - baseWy));
                                        // A CenterLine is redrawn through its owner rather than on
                                        // its own.
                                        if (stream is CenterLine) {
                                            ((CenterLine)stream).Owner.Update();
                                        } else {
                                            stream.Update();
                                        }
                                    }
                                }
                            }
                            if (m_drawingLayer != null) {
                                // Drawing-layer items in the group move with the selection.
                                m_drawingLayer.MoveGroup();
                            }
                            m_curFlowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.End, null, null, false);
                        }
                    }
                    // Either Shift or either Ctrl key counts as a modifier that keeps the current
                    // selection.
                    modifierDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                    if (!m_bIncrementalSelection && !modifierDown) {
                        UnselectObjects();
                    }
                }
                // Releasing a dragged popup only clears the popup and the drag flag, and the
                // handler stops there.
                if (m_dragPopup != null) {
                    m_dragPopup = null;
                    m_bInDrag = false;
                    return;
                }
                // A dragged label is committed only if the pointer moved; in every case the label,
                // drag and moved flags are reset before returning.
                if (m_dragLabel != null) {
                    if (m_bDragged) {
                        // wx and wy are the release point in world coordinates, and the non-text
                        // label branches below use them.
                        float wx, wy;
                        m_curFlowsheet.Env.DvcToWc((int)m_curX, (int)m_curY, out wx, out wy);
                        if (m_dragLabel.PfsText != null) {
                            // Annotation labels are moved inside one history group named "Move
                            // Annotation".
                            if (m_dragLabel.Annotation) {
                                CurrentFlowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.Start, null, "Move Annotation", false);
                                pfslib.Text text = m_dragLabel.PfsText;
                                Stream parentStream = (Stream)m_dragLabel.Parent;
                                float locX = wx;
                                float locY = wy;
                                // A non-diamond annotation takes the pointer position directly. A
                                // diamond annotation must land on the parent's super stream:
                                // GetLocationOnSuperStream may replace locX and locY, and it
                                // decides by its return value whether the label stays on this
                                // stream.
                                if (!m_dragLabel.Diamond || parentStream.PfsStream.GetLocationOnSuperStream((int)m_curX, (int)m_curY, ref locX, ref locY)) {
                                    text.SetLocation(m_curFlowsheet, (double)locX, (double)locY, false);
                                    if (text.Diamond) {
                                        double dvcX, dvcY;
                                        m_curFlowsheet.Env.WcToDvc((double)locX, (double)locY, out dvcX, out dvcY);
                                        // The label's offset lives in the second child of its
                                        // render TransformGroup. This cast assumes that layout.
                                        TranslateTransform translate = (TranslateTransform)((TransformGroup)m_dragLabel.RenderTransform).Children[1];
                                        // The diamond is flipped horizontally when the new device
                                        // X lies left of the label's translate X plus DX. It is
                                        // flipped vertically when the new device Y is greater,
                                        // which is lower on screen, than translate Y plus DY.
                                        text.SetFlip((dvcX < translate.X + m_dragLabel.DX), (dvcY > translate.Y + m_dragLabel.DY));
                                    }
                                    m_dragLabel.Update(m_curFlowsheet.Env);
                                } else {
                                    // When the drop point is off the super stream, the label is
                                    // offered to the stream's pipeline, or to its loop when there
                                    // is no pipeline. On success both the parent stream and the
                                    // stream that now owns the text are redrawn; otherwise the
                                    // label is only redrawn from its current data.
                                    pfslib.GroupObj group;
                                    if (parentStream.PfsStream.Pipeline == null) {
                                        group = parentStream.PfsStream.Loop;
                                    } else {
                                        group = parentStream.PfsStream.Pipeline;
                                    }
                                    if (group.MoveLabel(m_curFlowsheet, text, (int)m_curX, (int)m_curY)) {
                                        parentStream.Update();
                                        ((Stream)SearchObject(text.Owner.GetID(), (int)Pfsobj.PfsType.Stream)).Update();
                                    } else {
                                        m_dragLabel.Update(m_curFlowsheet.Env);
                                    }
                                }
                                CurrentFlowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.End, null, null, false);
                            } else {
                                // A text label that is not an annotation takes its new position
                                // from its render translate, not from the release point. That
                                // position is converted to world coordinates and stored together
                                // with the device values.
                                TranslateTransform translate = (TranslateTransform)((TransformGroup)m_dragLabel.RenderTransform).Children[1];
                                m_curFlowsheet.Env.DvcToWc((int)translate.X, (int)translate.Y, out wx, out wy);
                                m_dragLabel.SetLocation(wx, wy, translate.X, translate.Y, false);
                            }
                        } else if (m_dragLabel.Parent is Block) {
                            ((Block)m_dragLabel.Parent).PfsBlock.MoveLabel(m_curFlowsheet, wx, wy, m_dragLabel.Index);
                        } else if (m_dragLabel.Parent is Stream) {
                            // Plain block and stream labels are moved by index to the world
                            // release point. Only a stream parent is redrawn here.
                            Stream parentStream = (Stream)m_dragLabel.Parent;
                            parentStream.PfsStream.MoveLabel(m_curFlowsheet, wx, wy, m_dragLabel.Index);
                            parentStream.Update();
                        }
                    }
                    m_dragLabel = null;
                    m_bInDrag = false;
                    m_bDragged = false;
                    return;
                }
                // A dragged attachment is moved on its stream by the pointer delta scaled into
                // world units; the attachment fields are cleared even when no stream is found.
                if (m_dragAttachment != null) {
                    Stream stream = (Stream)SearchObject(m_dragAttachment.ID, (int)Pfsobj.PfsType.Stream);
                    if (stream != null) {
                        int dx = (int)(m_curX - m_baseX);
                        int dy = (int)(m_curY - m_baseY);
                        // The Y delta changes sign between device and world axes. Example: dx=10,
                        // dy=4 and Scale 0.5 give wdx=5 and wdy=-2.
                        float wdx = dx * m_curFlowsheet.Env.Scale, wdy = -dy * m_curFlowsheet.Env.Scale;
                        stream.PfsStream.MoveAttachment(m_curFlowsheet, wdx, wdy);
                        stream.Update();
                    }
                    m_dragAttachment = null;
                    m_bInDrag = false;
                    return;
                }
                // In ZoomArea mode, the four corners of the rubber-band polygon are copied point
                // by point into a new polygon. The band is then removed from CommandPanel and
                // ZoomIn runs.
                if (m_bDragArea && m_curCursorMode == (int)CursorModeEnum.ZoomArea) {
                    m_selectedArea = new Polygon();
                    for (int i = 0; i < 4; i++) {
                        Point corner = m_dragArea.Points[i];
                        Point copy = new Point(corner.X, corner.Y);
                        m_selectedArea.Points.Add(copy);
                    }
                    CommandPanel.Children.Remove(m_dragArea);
                    m_bDragArea = false;
                    ZoomIn();
                } else if (m_bDragArea && !m_bIncrementalSelection) {
                    System.Drawing.Rectangle area;
                    area = default(System.Drawing.Rectangle);
                    Point p0 = m_dragArea.Points[0];
                    Point p2 = m_dragArea.Points[2];
                    // Example: p0=(100,50) and p2=(40,80) give X=40, Y=50, Width=60 and Height=30.
                    // A zero width or height selects nothing.
                    area.X = p0.X < p2.X ? (int)p0.X : (int)p2.X;
                    area.Y = p0.Y < p2.Y ? (int)p0.Y : (int)p2.Y;
                    area.Width = (int)Math.Abs(p2.X - p0.X);
                    area.Height = (int)Math.Abs(p2.Y - p0.Y);
                    if (area.Width > 0 && area.Height > 0) {
                        // Blocks are selected in a full pass before any stream is tested. The
                        // stream rule below checks Selected for both end blocks, so this order is
                        // required.
                        foreach (Pfsobj obj in Objects) {
                            if (obj is Block && ((Block)obj).PfsBlock != null && area.Contains(((Block)obj).PfsBlock.Region)) {
                                AddToSelected(obj);
                            }
                        }
                        foreach (Pfsobj obj in Objects) {
                            if (obj is Stream && ((Stream)obj).PfsStream != null && area.Contains(((Stream)obj).PfsStream.Region)) {
                                // A CenterLine inside the area is selected only when both its
                                // Source and Sink blocks are already selected.
                                if (obj is CenterLine) {
                                    pfslib.CenterLine centerLine = (pfslib.CenterLine)((CenterLine)obj).PfsStream;
                                    Block source = (Block)SearchObject(centerLine.Source);
                                    Block sink = (Block)SearchObject(centerLine.Sink);
                                    if (Selected.Contains(source) && Selected.Contains(sink)) {
                                        AddToSelected(obj);
                                    }
                                } else {
                                    Stream stream = (Stream)obj;
                                    // An ordinary stream needs both port blocks selected. Any
                                    // failure while looking them up is swallowed, and that stream
                                    // is simply left out.
                                    try {
                                        Pfsobj fromObj = SearchObject(stream.PfsStream.m_pPort[0].Port.Block);
                                        Pfsobj toObj = SearchObject(stream.PfsStream.m_pPort[1].Port.Block);
                                        if (Selected.Contains(fromObj) && Selected.Contains(toObj)) {
                                            AddToSelected(obj);
                                        }
                                    } catch {
                                    }
                                }
                            }
                        }
                        if (m_drawingLayer != null) {
                            m_drawingLayer.SelectArea(area);
                        }
                    }
                    // A non-empty selection gets a styled copy of the band as a persistent polygon
                    // on BackgroundPanel. A mouse press on it starts a group drag through
                    // StartDragGroup, and the group command panel is shown.
                    if (Selected.Count > 0) {
                        m_selectedArea = new Polygon();
                        m_selectedArea.Style = this.Resources["SelectedArea"] as Style;
                        m_selectedArea.MouseDown += new MouseButtonEventHandler(m_selectedArea_MouseDown);
                        for (int i = 0; i < 4; i++) {
                            Point corner = m_dragArea.Points[i];
                            Point copy = new Point(corner.X, corner.Y);
                            m_selectedArea.Points.Add(copy);
                        }
                        BackgroundPanel.Children.Add(m_selectedArea);
                        ShowGroupCommandPanel(true);
                    }
                    // The rubber band is removed and its flag cleared whether or not anything was
                    // selected.
                    CommandPanel.Children.Remove(m_dragArea);
                    m_bDragArea = false;
                }
                // The incremental flag lasts for one release only.
                if (m_bIncrementalSelection) {
                    m_bIncrementalSelection = false;
                }
                // Dropper mode removes the highlight from the target and, when the target is a
                // TagObj, attaches the stored object to it. The mode then returns to Selection.
                if (m_curCursorMode == (int)CursorModeEnum.Dropper) {
                    if (m_highlightedObject != null) {
                        m_highlightedObject.UnHighlight();
                        if (m_highlightedObject is TagObj) {
                            ((TagObj)m_highlightedObject).Attach(m_attachObject);
                        }
                        m_highlightedObject = null;
                    }
                    m_curObject = null;
                    SetCursorMode((int)CursorModeEnum.Selection);
                    return;
                }
                // Mode 3 creates a new stream centred on the release point, except when the icon
                // type is KineticReaction. The stream gets two terminals 100 pixels apart.
                if (m_curCursorMode == 3 && m_icontype != (int)Block.IconTypeEnum.KineticReaction) {
                    Point pos = e.GetPosition(PfsPanel);
                    int x = (int)pos.X;
                    int y = (int)pos.Y;
                    System.Drawing.Point[] points = new System.Drawing.Point[2];
                    // Example: a release at (300,200) gives end points (250,200) and (350,200),
                    // with the feed terminal on the left and the product terminal on the right.
                    points[0] = new System.Drawing.Point(x - 50, y);
                    points[1] = new System.Drawing.Point(x + 50, y);
                    pfslib.Port[] ports = new pfslib.Port[2];
                    // A P&ID signal line gets no terminators here, as nothing is drawn for it.
                    bool bSignal = m_bPID && m_curIconName == "Signal";
                    // Both terminals are skipped for a P&ID signal. The piping code below needs
                    // them, so it is kept out of the Signal case.
                    Block feedTerminal = bSignal ? null : AddTerminal(false, x - 50, y, 'l', null, null);
                    Block prodTerminal = bSignal ? null : AddTerminal(true, x + 50, y, 'r', null, null);
                    if (m_bPID) {
                        if (!(m_curIconName == "Signal")) {
                            // The default piping system is created on the first use only, in both
                            // the control and the P&ID model, and reused afterwards.
                            if (m_defPipingSystem == null) {
                                m_defPipingSystem = CreatePipingSystem("Default");
                                m_curFlowsheet.PID.CreatePipingSystem(m_defPipingSystem.ID);
                            }
                            // A new piping segment joins the two terminal blocks. Unless the icon
                            // is "piping", the current PID block is then used to split the
                            // segment, and the current-object field is cleared.
                            pfslib.PipingSegment pfsSegment = m_curFlowsheet.PID.CreatePipingSegment(feedTerminal.PfsBlock, prodTerminal.PfsBlock, m_defPipingSystem.ID);
                            PipingSegment segment = GenPipingSegment(pfsSegment, m_defPipingSystem);
                            m_curFlowsheet.MapToMesh(null);
                            if (m_curIconName != "piping" && m_curObject != null) {
                                PIDBlock pidBlock = (PIDBlock)m_curObject;
                                SplitSegment(pidBlock, segment);
                                m_curObject = null;
                            }
                            m_curFlowsheet.AddToHistory(HistoryCode.Add, HistorySubcode.None, pfsSegment, null, false);
                        }
                    } else {
                        // The stream, its terminals and its connections are recorded as one
                        // history group labelled "Add" plus the stream ID.
                        m_curFlowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.Start, null, null, false);
                        // Each terminal contributes its first port as a stream end, paired with
                        // the two end points above.
                        ports[0] = feedTerminal.PfsBlock.Ports[0];
                        ports[1] = prodTerminal.PfsBlock.Ports[0];
                        pfslib.Stream pfsStream = m_curFlowsheet.CreateStream(ports, points, m_curIconName, null, 0);
                        m_flowsheet.OnAdsAdd = true;
                        FireEvent("CreateStream", pfsStream.m_ModelName + "," + pfsStream.GetID());
                        // An Edge stream gets a pipeline view; every other stream gets a plain
                        // stream view.
                        if (pfsStream is pfslib.Edge) {
                            GenPipeline((pfslib.Edge)pfsStream, null);
                        } else {
                            GenStream(pfsStream);
                        }
                        // Terminals are renamed after the stream in both the view and the model.
                        // Example: stream "S5" gets terminals "S5f" and "S5p".
                        // SetTerminalConnection follows the renaming.
                        feedTerminal.ID = pfsStream.GetID() + "f";
                        feedTerminal.PfsBlock.SetID(feedTerminal.ID);
                        prodTerminal.ID = pfsStream.GetID() + "p";
                        prodTerminal.PfsBlock.SetID(prodTerminal.ID);
                        m_curFlowsheet.SetTerminalConnection(pfsStream);
                        m_curFlowsheet.AddToHistory(HistoryCode.Add, HistorySubcode.None, pfsStream, null, false);
                        m_curFlowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.End, null, "Add " + pfsStream.GetID(), false);
                    }
                    SetCursorMode((int)CursorModeEnum.Selection);
                }
                // Ends a single-object drag of a block, a stream, or a page break.
                if (m_bInDrag) {
                    m_bInDrag = false;
                    if (m_dragBlock != null) {
                        // A block is moved by the pointer delta only if it was dragged and is not
                        // being dropped onto a terminal or a stream. Those two cases are handled
                        // in the terminal-drop section below.
                        if (m_bDragged && m_connectingTerminal == null && m_splittingStream == null) {
                            m_dragBlock.PfsBlock.Move(m_curFlowsheet, (int)(m_curX - m_baseX), (int)(m_curY - m_baseY), null, true);
                        }
                    } else if (m_dragStream != null) {
                        // The temporary drag line is removed whether or not the stream actually
                        // moved.
                        PfsPanel.Children.Remove(m_dragLine);
                        m_dragLine = null;
                        if (m_bDragged) {
                            // nextNode is the node after the dragged one when m_dragType is 0, and
                            // -1 otherwise.
                            int nextNode = m_dragType == 0 ? m_dragNode + 1 : -1;
                            List<string> updated = new List<string>();
                            // A composite stream is moved by the pointer delta using the drag
                            // vectors. With more than two vectors it moves a second time, with the
                            // list cut down to [third, first]; for example, [v0,v1,v2,v3] becomes
                            // [v2,v0].
                            if (m_dragStream.PfsStream.IsComposite()) {
                                m_dragStream.PfsStream.Move(m_curFlowsheet, (int)(m_curX - m_baseX), (int)(m_curY - m_baseY), ref m_dragVectors, ref updated);
                                if (m_dragVectors.Count > 2) {
                                    pfslib.Vector first = m_dragVectors[0];
                                    pfslib.Vector third = m_dragVectors[2];
                                    m_dragVectors.Clear();
                                    m_dragVectors.Add(third);
                                    m_dragVectors.Add(first);
                                    m_dragStream.PfsStream.Move(m_curFlowsheet, (int)(m_curX - m_baseX), (int)(m_curY - m_baseY), ref m_dragVectors, ref updated);
                                }
                            } else {
                                // A simple stream moves the dragged node to the absolute pointer
                                // position, not by a delta.
                                m_dragStream.PfsStream.Move(m_curFlowsheet, (int)m_curX, (int)m_curY, m_dragNode, nextNode, m_dragStreamIndex, ref updated);
                            }
                            // Move reports every object it changed. IDs beginning with "B" are
                            // looked up as blocks; every other ID is treated as a stream, whose
                            // tags are refreshed as well.
                            foreach (string id in updated) {
                                if (id.StartsWith("B")) {
                                    ((Block)SearchObject(id, (int)Pfsobj.PfsType.Block)).Update();
                                } else {
                                    Stream stream = (Stream)SearchObject(id, (int)Pfsobj.PfsType.Stream);
                                    stream.Update();
                                    stream.UpdateTags();
                                }
                            }
                            // The dragged stream's handles are rebuilt for its new shape before
                            // the stream field is cleared.
                            m_dragStream.GetHandles(true);
                            m_dragStream.DismissTimerStartup();
                        }
                        m_dragStream = null;
                    } else if (m_dragPageBreak != null) {
                        m_dragPageBreak = null;
                        this.Cursor = Cursors.Arrow;
                    }
                } else if (m_bInResize) {
                    if (m_dragBlock != null) {
                        Point pos = e.GetPosition(PfsPanel);
                        double scale = m_dragBlock.PfsBlock.GetScale(m_curFlowsheet.Env, pos.X, pos.Y);
                        m_dragBlock.PfsBlock.SetScale(m_curFlowsheet, scale);
                    } else if (m_dragPageBreak != null) {
                        m_bInResize = false;
                        m_dragPageBreak = null;
                        this.Cursor = Cursors.Arrow;
                    }
                } else if (m_iInModify > 0 && m_dragBlock != null) {
                    m_dragBlock.PfsBlock.Modify(m_curFlowsheet, m_iInModify);
                }
                // Ending a handle drag resets the owner's icon size, ends the handle's move and
                // rebuilds the owner's handles.
                if (m_dragHandle != null) {
                    Block owner = (Block)m_dragHandle.Owner;
                    owner.Icon.ResetSize(m_curFlowsheet.Env);
                    m_dragHandle.EndMove();
                    m_dragHandle = null;
                    owner.ClearHandles();
                    owner.GetHandles(false);
                }
                if (m_dragBlock != null) {
                    // A dropped terminal is re-enabled and put back at z-index 0. In P&ID that
                    // applies to its segment and the segment's parent instead.
                    if (m_dragBlock is Terminal) {
                        Terminal droppedTerminal = (Terminal)m_dragBlock;
                        droppedTerminal.Enabled = true;
                        if (m_bPID) {
                            PipingSegment segment = (PipingSegment)droppedTerminal.Parent;
                            Panel.SetZIndex(segment, 0);
                            Panel.SetZIndex((UIElement)segment.Parent, 0);
                        } else {
                            Panel.SetZIndex(droppedTerminal, 0);
                        }
                        // Dropping a terminal on another terminal merges the two streams. This
                        // needs both streams to have an m_nTerminal value other than 3 and the
                        // same model name; otherwise only the highlight is removed.
                        if (m_connectingTerminal != null) {
                            Stream targetStream = m_connectingTerminal.Stream;
                            Stream droppedStream = droppedTerminal.Stream;
                            if (targetStream.PfsStream.m_nTerminal != 3 && droppedStream.PfsStream.m_nTerminal != 3 && targetStream.PfsStream.m_ModelName == droppedStream.PfsStream.m_ModelName) {
                                if (m_bPID) {
                                    ((pfslib.PipingSegment)targetStream.PfsStream).MergeSegment(m_curFlowsheet, (pfslib.PipingSegment)droppedStream.PfsStream, droppedTerminal.EndType);
                                } else {
                                    // Outside P&ID, the target absorbs the dropped stream in the
                                    // model and the dropped model stream is deleted. In both cases
                                    // the dropped view, both terminals and the highlight are
                                    // removed, and the target is rerouted.
                                    targetStream.PfsStream.MergeStream(m_curFlowsheet, droppedStream.PfsStream);
                                    droppedStream.PfsStream.Delete();
                                }
                                DeleteObject(droppedStream);
                                droppedTerminal.Delete(false);
                                m_connectingTerminal.UnHighlight();
                                m_connectingTerminal.Delete(false);
                                m_connectingTerminal = null;
                                targetStream.Reroute(m_curFlowsheet, false);
                                // Clearing the block field here keeps the update step below away
                                // from the deleted terminal.
                                m_dragBlock = null;
                            } else {
                                m_connectingTerminal.UnHighlight();
                                m_connectingTerminal = null;
                            }
                        } else if (m_splittingStream != null && CanSplit(m_splittingStream.PfsStream, droppedTerminal.Stream.PfsStream)) {
                            // Dropping a terminal onto another stream splits it with a new joining
                            // block, when CanSplit allows the pairing.
                            Point pos = e.GetPosition(PfsPanel);
                            Point screenPoint = this.PointToScreen(pos);
                            int splitX = (int)pos.X;
                            int splitY = (int)pos.Y;
                            char inDir, outDir;
                            // GetOrientation may move splitX and splitY onto the stream. It
                            // returns the block orientation along with the in and out directions
                            // that SplitStream uses.
                            int orientation = m_splittingStream.PfsStream.GetOrientation(ref splitX, ref splitY, out inDir, out outDir, droppedTerminal.EndType);
                            string iconName;
                            // Icon types 2 and above always get "Tee.Dot". For the other types,
                            // the dropped end's type picks a split icon for an inlet and a mixer
                            // icon for an outlet.
                            if (m_icontype >= 2) {
                                iconName = "Tee.Dot";
                            } else if (m_icontype == (int)Block.IconTypeEnum.Process) {
                                iconName = droppedTerminal.EndType == (int)EndType.INLET ? "TeeOp.Tee1" : "MixerOp.Mixer1";
                            } else {
                                iconName = droppedTerminal.EndType == (int)EndType.INLET ? "FSPLIT.DOT" : "MIXER.DOT";
                            }
                            Block newBlock;
                            // P&ID always uses a PIDBlock. Otherwise "Tee.Dot" gets a Tee view and
                            // every other icon gets a plain Block.
                            if (IsPID) {
                                newBlock = new PIDBlock();
                            } else if (iconName == "Tee.Dot") {
                                newBlock = new Tee();
                            } else {
                                newBlock = new Block();
                            }
                            newBlock.Style = this.Resources["Block"] as Style;
                            newBlock.Container = this;
                            // The model block is placed at the adjusted split point with the
                            // computed orientation; the view ID is then copied from it.
                            newBlock.PfsBlock = m_curFlowsheet.AddBlock(splitX, splitY, iconName, null, orientation, null, float.NaN, float.NaN);
                            newBlock.ID = newBlock.PfsBlock.GetID();
                            if (m_bPID) {
                                // In P&ID, any stream drag still in progress is dropped so its
                                // line does not outlive the split.
                                if (m_dragStream != null) {
                                    PfsPanel.Children.Remove(m_dragLine);
                                    m_dragLine = null;
                                    m_dragStream = null;
                                }
                                // Both streams and the segment are recorded as reconnected before
                                // the split. The later entries pass true, and the dropped stream's
                                // entry records whether its "prod" or "feed" end changed.
                                m_curFlowsheet.AddToHistory(HistoryCode.Modify, HistorySubcode.Reconnect, m_splittingStream.PfsStream, null, false);
                                m_curFlowsheet.AddToHistory(HistoryCode.Modify, HistorySubcode.Reconnect, droppedTerminal.Stream.PfsStream, droppedTerminal.EndType == (int)EndType.OUTLET ? "prod" : "feed", true);
                                PipingSegment segment = (PipingSegment)((CenterLine)m_splittingStream).Parent;
                                m_curFlowsheet.AddToHistory(HistoryCode.Modify, HistorySubcode.Reconnect, segment.PfsStream, null, true);
                                // Splitting the segment may produce a second segment. That segment
                                // then gets a view under the same piping system.
                                pfslib.PipingSegment newSegment = SplitPipingSegment(newBlock, segment, true);
                                newBlock.Update();
                                segment.Update();
                                if (newSegment != null) {
                                    GenPipingSegment(newSegment, segment.Owner);
                                }
                                // The terminator no longer finds its segment once the end moved.
                                Stream droppedStream = droppedTerminal.Stream;
                                newBlock.PfsBlock.ConnectToNearestPort(droppedTerminal.EndType, droppedStream.PfsStream, droppedTerminal.PfsBlock);
                                droppedStream.Reroute(m_curFlowsheet, false);
                                droppedTerminal.Delete(false);
                                m_curFlowsheet.MapToMesh(null);
                            } else {
                                // A Tee model is owned by the stream being split. The dropped
                                // stream connects to it as a "Join" when its outlet was dropped,
                                // and as a "Branch" when its inlet was dropped.
                                if (newBlock.PfsBlock is pfslib.Tee) {
                                    pfslib.Tee tee = (pfslib.Tee)newBlock.PfsBlock;
                                    tee.Owner = m_splittingStream.PfsStream;
                                    tee.Connect(droppedTerminal.Stream.PfsStream, droppedTerminal.EndType == (int)EndType.OUTLET ? "Join" : "Branch");
                                }
                                // The new block joins the split stream's pipeline, or its loop
                                // when there is no pipeline, on both the group side and the block
                                // side.
                                if (m_splittingStream.PfsStream.Pipeline != null) {
                                    m_splittingStream.PfsStream.Pipeline.AddMember(newBlock.PfsBlock);
                                    newBlock.PfsBlock.SetPipeline(m_splittingStream.PfsStream.Pipeline, false);
                                } else if (m_splittingStream.PfsStream.Loop != null) {
                                    m_splittingStream.PfsStream.Loop.AddMember(newBlock.PfsBlock);
                                    newBlock.PfsBlock.SetLoop(m_splittingStream.PfsStream.Loop, false);
                                }
                                newBlock.PfsBlock.CalcField(m_curFlowsheet.Env);
                                newBlock.PfsBlock.DrawLabelBox(m_curFlowsheet.Env);
                                m_curFlowsheet.AddToHistory(HistoryCode.Modify, HistorySubcode.Reconnect, m_splittingStream.PfsStream, null, false);
                                m_curFlowsheet.AddToHistory(HistoryCode.Modify, HistorySubcode.Reconnect, droppedTerminal.Stream.PfsStream, droppedTerminal.EndType == (int)EndType.OUTLET ? "prod" : "feed", true);
                                // SplitStream creates the second half of the split stream from the
                                // release point and directions; that half's reconnect is recorded
                                // right after.
                                Stream newStream = SplitStream(newBlock, m_splittingStream, screenPoint, inDir, outDir);
                                m_curFlowsheet.AddToHistory(HistoryCode.Modify, HistorySubcode.Reconnect, newStream.PfsStream, null, true);
                                AddToPfsPanel(newBlock);
                                Objects.Add(newBlock);
                                newBlock.Update();
                                newBlock.Icon.Context = m_iconattrib.DocumentElement;
                                // Icon type 1 connects to a ranged port. Other types connect to
                                // the nearest port. The dropped stream is taken first: the
                                // terminal no longer finds it once its end has moved.
                                Stream droppedStream = droppedTerminal.Stream;
                                if (m_icontype == (int)Block.IconTypeEnum.Process) {
                                    newBlock.PfsBlock.ConnectToRangedPort(droppedTerminal.EndType, droppedStream.PfsStream, droppedTerminal.PfsBlock);
                                } else {
                                    newBlock.PfsBlock.ConnectToNearestPort(droppedTerminal.EndType, droppedStream.PfsStream, droppedTerminal.PfsBlock);
                                }
                                // A Tee is also registered on the split stream, whose stored XML
                                // is then refreshed.
                                if (newBlock.PfsBlock is pfslib.Tee) {
                                    m_splittingStream.PfsStream.AddTee((pfslib.Tee)newBlock.PfsBlock);
                                    m_splittingStream.PfsStream.UpdateKBaseXml(null);
                                }
                                // The terminal is removed before both streams are rerouted to the
                                // new block's ports.
                                droppedTerminal.Delete(false);
                                m_splittingStream.Reroute(m_curFlowsheet, false);
                                droppedStream.Reroute(m_curFlowsheet, false);
                                droppedStream.PfsStream.UpdateKBaseXml(null);
                            }
                            m_splittingStream = null;
                        }
                    }
                    if (m_dragBlock != null) {
                        // A block that moved, was resized or was modified refreshes itself and its
                        // connections. After a resize or modify it stays current and keeps its
                        // handles visible.
                        if (m_bDragged || m_bInResize || m_iInModify > 0) {
                            m_dragBlock.UpdateAll(null);
                            if (m_bInResize || m_iInModify > 0) {
                                m_dragBlock.ShowHandles(true);
                                m_curObject = m_dragBlock;
                            }
                        }
                    }
                    // These resets run for every release that reaches this point, so the next
                    // press starts with no resize, modify or drag block pending.
                    m_bInResize = false;
                    m_iInModify = 0;
                    m_dragBlock = null;
                    ClearDragLine();
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// The split is refused when the dropped stream is the stream being split, or when its
        /// model is "INS_LT_Thcp". It is allowed for matching model names and for the single
        /// cross-model pair "INS_LT_Proc" onto "PIP_L_PR"; every other pairing is refused.
        /// </summary>
        private bool CanSplit(pfslib.Stream streamToSplit, pfslib.Stream stream) {
            if (stream == streamToSplit) {
                return false;
            }
            if (stream.m_ModelName == "INS_LT_Thcp") {
                return false;
            }
            if (stream.m_ModelName == streamToSplit.m_ModelName) {
                return true;
            }
            if (stream.m_ModelName == "INS_LT_Proc" && streamToSplit.m_ModelName == "PIP_L_PR") {
                return true;
            }
            return false;
        }

        private void m_selectedArea_MouseDown(object sender, MouseButtonEventArgs e) {
            StartDragGroup(e);
        }

        /// <summary>
        /// The base and current positions both start at the press point, so a release with no move
        /// gives a zero delta. m_bDragged starts false, and the group-move branch of OnMouseLeftUp
        /// only applies positions once it has been set true.
        /// </summary>
        private void StartDragGroup(MouseButtonEventArgs e) {
            m_bInDrag = true;
            m_bDragGroup = true;
            m_bDragged = false;
            Point pos = e.GetPosition(PfsPanel);
            m_baseX = pos.X;
            m_baseY = pos.Y;
            m_curX = pos.X;
            m_curY = pos.Y;
        }

        /// <summary>
        /// Rotates and places a button at one end of the dragged stream. side 0 is treated as the
        /// start end, and any other value as the far end.
        /// </summary>
        private void StreamCommandConnectionButton(Button button, int side, int bx, int by) {
            int endX, endY;
            char direction = m_dragStream.PfsStream.GetEndLocation(m_flowsheet.Env, side, out endX, out endY);
            int angle = 0;
            // On side 0 the facing 'l' gives 180, 'u' gives -90 and 'd' gives 90. On the other
            // side 'r' gives 180, 'u' gives 90 and 'd' gives -90. Any other facing leaves the
            // angle at 0.
            if (side == 0) {
                if (direction == 'l') {
                    angle = 180;
                } else if (direction == 'u') {
                    angle = -90;
                } else if (direction == 'd') {
                    angle = 90;
                }
            } else if (direction == 'r') {
                angle = 180;
            } else if (direction == 'u') {
                angle = 90;
            } else if (direction == 'd') {
                angle = -90;
            }
            // The rotate child sits at index side and the translate child at side + 1, so the
            // button's TransformGroup must hold at least side + 2 children.
            TransformGroup transforms = (TransformGroup)button.RenderTransform;
            ((RotateTransform)transforms.Children[side]).Angle = (double)angle;
            TranslateTransform translate = (TranslateTransform)transforms.Children[side + 1];
            // The button is shifted by the end point minus the base passed in. Example: end
            // (200,120) and base (180,100) give a translation of (20,20).
            translate.X = (double)(endX - bx);
            translate.Y = (double)(endY - by);
            button.Visibility = Visibility.Visible;
        }
    }
}
