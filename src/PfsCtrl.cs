/*
 * Hosts an interactive flowsheet editor as a WPF user control. The constructor builds a root
 * pfslib.Flowsheet, wraps it as the single active Flowsheet, subscribes to its events, wires the
 * mouse handlers and sets up a hover-preview timer and a wheel-zoom timer. Events raised by the
 * flowsheet reach m_flowsheet_FlowsheetEvent. PID, history, size and some stream or segment events
 * are handled there at once. Any other event is queued while UpdateEventOn is set and replayed
 * through HandleEvent by OnUpdate; otherwise HandleEvent runs it straight away. Panning and
 * zooming work on PfsRootPanel's TransformGroup, whose child 0 must be a ScaleTransform and child
 * 1 a TranslateTransform.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Xml;
using BelneLia.Adb.Interfaces;
using BitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using PngBitmapEncoder = System.Windows.Media.Imaging.PngBitmapEncoder;
using BelneLia.Adb.Acs;
using pfslib;
using pfsicon;
using IconEditorPanel;

namespace PfsCtrl
{
    public partial class PfsCtrl : System.Windows.Controls.UserControl
    {
        private string m_folder;

        private IAdbTop m_adbtop;
        private AcsTopRecord m_adbtoprec;

        /// <summary>
        /// The editor's flowsheets; m_activeFlowsheet is the one whose object, selection, group and
        /// piping lists the Objects, Selected, Groups and PipingSystems properties return.
        /// </summary>
        private List<Flowsheet> m_flowsheets;
        private Flowsheet m_activeFlowsheet;
        /// <summary>
        /// m_flowsheet is the root model created in the constructor, and m_curFlowsheet starts out
        /// as the same instance. The CurrentFlowsheet setter can point m_curFlowsheet elsewhere,
        /// and the Size event, IconType and CurFlowsheetName read m_curFlowsheet, not the root.
        /// </summary>
        private pfslib.Flowsheet m_curFlowsheet;
        private pfslib.Flowsheet m_flowsheet;
        private pfsicon.Icon m_curIcon;
        private string m_curIconName;
        /// <summary>
        /// Starts at 0; IsPID treats both 2 and ABEPID as PID types, and the IconType setter
        /// derives the flowsheet flags and layers from this value.
        /// </summary>
        private int m_icontype;
        private string m_curAdsType;
        private int m_curProperty;

        private String m_inInsert;
        /// <summary>
        /// Read by CanAutoConnect and CanPickUp to decide whether auto-stream or dropper behaviour
        /// applies.
        /// </summary>
        private int m_curCursorMode = (int)CursorModeEnum.Selection;

        private MyCursor m_myCursor;
        internal Cursor m_FlipxCursor;
        internal Cursor m_FlipyCursor;
        internal Cursor m_RotateCursor;
        internal Cursor m_ConnectCursor;
        internal Cursor m_ZoomInCursor;
        internal Cursor m_ZoomOutCursor;

        private bool m_bPID;           // true if in PIDmode
        bool m_bInDrag;             // true if dragging an icon
        bool m_bDragged;            // true if an object dragged and release at the same position
        bool m_bInResize;           // true if resize an icon by dragging a handle
        bool m_bEmptyDrag;          // true if in drag with empty area
        bool m_bDragArea;
        bool m_bDragGroup;
        bool m_bIncrementalSelection;

        int m_iInModify;            // 1 if in "text modification" mode for label

        int m_dragType;             // type of icon dragging
        Block m_dragBlock;          // block icon or terminal icon in dragging
        Stream m_dragStream;        // stream icon in dragging
        Connection m_dragConnection; // connection in dragging
        Attachment m_dragAttachment; // annotation to be attached
        Label m_dragLabel;          // label in dragging
        Handle m_dragHandle;        // resize handle in dragging
        PageBreak m_dragPageBreak;
        System.Windows.Controls.Primitives.Popup m_dragPopup;
        XmlDocument m_pagesetting;

        private Pfsobj m_curObject;  // current icon 
        private Pfsobj m_previewObject;
        private Annotation m_attachObject;
        private Pfsobj m_highlightedObject;
        private pfslib.Port m_startPort;
        private Connector m_startConnector;
        private List<pfslib.Vector> m_dragVectors;
        private Int32 m_dragNode;     // node of connection in dragging
        private int m_dragStreamIndex; // stream number for dragging stream connection
        private Polyline m_dragLine;   // line in dragging
        private List<Polyline> m_dragConnections;
        private List<int> m_dragDirections;
        private Polygon m_dragArea;     // selection area
        private Polygon m_selectedArea;

        const double ZoomScale = 1.5; // zooming in/out scale
        private double m_curX;  // current X position
        private double m_curY;  // current Y position
        private double m_curScale;
        private double _gminx = -1e10;
        private double _gmaxy = 1e10;
        private Point m_curPoint;
        private double m_baseX;
        private double m_baseY;
        private double[] _gridvalues = new double[] { 1.0, 0.5, 0.2, 0.1, 0.05 };
        /// <summary>
        /// m_timer fires the hover preview of m_previewObject. m_zoomtimer only marks a run of
        /// wheel notches as one zoom gesture, and m_timerPos keeps the mouse position from
        /// StartTimer.
        /// </summary>
        DispatcherTimer m_timer;
        DispatcherTimer m_zoomtimer;
        Point m_timerPos;

        /// <summary>
        /// m_pfsattrib is filled from the embedded Attributes resource. m_iconattrib is a small
        /// colour document whose root becomes the drawing layer's DataContext and the IconContext
        /// value.
        /// </summary>
        XmlDocument m_pfsattrib;
        XmlDocument m_iconattrib;

        int m_highlightmode;
        Terminal m_connectingTerminal;
        Stream m_splittingStream;
        PipingSystem m_defPipingSystem;

        private Canvas m_pfscanvas;
        private Canvas m_displaycanvas;
        private Canvas m_connectorcanvas;
        private StreamCommandPanel m_streamCommandPanel;
        bool m_bStreamCommandPanelOn;

        private BlockCommandPanel m_blockCommandPanel;
        private GroupCommandPanel m_groupCommandPanel;

        private bool m_bLoaded;
        private bool m_bShowStreamGlobal;
        /// <summary>
        /// Bitwise OR of two stream-type flags, pushed into the root flowsheet's GlobalDataFlag by
        /// the constructor.
        /// </summary>
        private int m_streamGlobalFlag = (int)Block.StreamTypeEnum.WithPipingSegment | (int)Block.StreamTypeEnum.SpecStream;

        private PageBreak m_pagebreak;
        private bool m_bAnimation = true;
        private bool m_bPrintPreview;
        private bool m_bMultiPagePreview;
        private double m_grid = 0.1;
        /// <summary>
        /// Zero until the first SizeChanged, which is the only time the control resizes the root
        /// flowsheet. After that it holds the last actual width, exposed as BaseWidth.
        /// </summary>
        private double m_basewidth;
        private double m_baseheight;
        private double m_savedxoffset;
        private double m_savedyoffset;

        /// <summary>
        /// Flags
        /// </summary>
        private bool m_bSnapOn;
        private bool m_bIDOn = true;
        private double m_showngrid = 0.0;
        private bool m_bScaleOn;
        private bool m_bAnnotationOn;
        private bool m_bThumbnail;
        private bool m_bMultipleAddition;
        private bool m_bClickToConnect;
        private bool m_bLocked;
        private bool m_bReadOnly;

        /// <summary>
        /// Assigned from outside through UndoList and RedoList and possibly null. New entries go in
        /// at index 0, so the newest action is at the top and the oldest at the end.
        /// </summary>
        private ComboBox m_undolist;
        private ComboBox m_redolist;

        /// <summary>
        /// Holds "event;value" strings queued while UpdateEventOn is true, replayed in arrival
        /// order by OnUpdate.
        /// </summary>
        List<string> m_eventQueue;
        private bool m_bTouchEnabled;
        private double m_touchScale = 0;
        private List<TouchPoint> m_touchPoints;
        private bool m_btouchZoomed;
        private bool m_touchFlick;

        /// <summary>
        /// A positive m_savedScale is what ZoomSaved reports as a saved zoom.
        /// </summary>
        double m_savedScale;
        double m_savedOffsetX;
        double m_savedOffsetY;
        double m_savedWidth;
        double m_savedHeight;

        private bool m_bInAspenPlus;
        private bool m_bLabelVisibility;

        private double m_viewportWidth;
        private double m_viewportheight;
        private double m_viewporthorizontaloffset;
        private double m_viewportverticaloffset;

        private Drawing m_drawingLayer;
        private MarkerLayer m_markerLayer;

        private GroupManager m_groupManager;

        private Dictionary<string, Menu> m_contextMenus;
        private Rectangle m_coverRect;

        private Stream m_reconnectingStream;
        private Terminal m_reconnectingTerminal;
        private System.Windows.Controls.PrintDialog m_batchPrintDialog;
        private bool m_bBatchPrintCancelled;
        private System.Windows.Controls.Primitives.Popup m_commandpopup;
        private System.Windows.Controls.Primitives.Popup m_menupopup;

        /// <summary>
        /// Creates the root model before anything subscribes to it, so m_curFlowsheet and the
        /// active Flowsheet wrapper both refer to that same model from the start.
        /// </summary>
        public PfsCtrl()
        {
            // Must run first, because later code and handlers use the named panels defined in
            // markup.
            InitializeComponent();
            m_flowsheet = new pfslib.Flowsheet();
            // Handing the global stream flags over before the event subscription means the model
            // is configured before any event can reach this control.
            m_flowsheet.GlobalDataFlag = m_streamGlobalFlag;
            m_flowsheet.FlowsheetEvent += new pfslib.FlowsheetEventHandler(m_flowsheet_FlowsheetEvent);
            m_curFlowsheet = m_flowsheet;

            // Starts with exactly one flowsheet wrapper, which is also the active one, so the
            // list-returning properties have valid targets at once.
            m_flowsheets = new List<Flowsheet>();
            m_activeFlowsheet = new Flowsheet(m_flowsheet);
            m_flowsheets.Add(m_activeFlowsheet);

            m_icontype = 0;

            Loaded += new RoutedEventHandler(this.OnPfsPanelLoaded);
            SizeChanged += PfsCtrl_SizeChanged;

            // Right button down cancels a drag or clears the selection; the other handlers drive
            // dragging, hover, wheel zoom and double-click actions.
            MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(OnMouseLeftDown);
            MouseLeftButtonUp += new MouseButtonEventHandler(OnMouseLeftUp);
            MouseRightButtonDown += new MouseButtonEventHandler(this.PfsCtrl_MouseRightButtonDown);
            MouseRightButtonUp += new MouseButtonEventHandler(OnMouseRightUp);
            MouseMove += new MouseEventHandler(this.OnMouseMove);
            PreviewMouseWheel += new MouseWheelEventHandler(PfsCtrl_PreviewMouseWheel);
            MouseDoubleClick += new MouseButtonEventHandler(this.PfsCtrl_MouseDoubleClick);
            m_pfsattrib = new XmlDocument();

            // Parses the embedded Attributes XML; LoadXml throws XmlException if that text is
            // malformed, which would abort construction.
            string str = Properties.Resources.Attributes;
            m_pfsattrib.LoadXml(str);
            m_iconattrib = new XmlDocument();
            m_iconattrib.LoadXml("<root><Color type=\"COLOR\">Black</Color><CColor type=\"COLOR\">White</CColor></root>");

            m_eventQueue = new List<string>();
            m_contextMenus = new Dictionary<string, Menu>();
            m_dragVectors = new List<pfslib.Vector>();

            //// timer for preview for iD
            m_timer = new DispatcherTimer();
            // TimeSpan(days, hours, minutes, seconds, ms) = 1 s + 500 ms, so a hover preview
            // appears after 1.5 seconds.
            m_timer.Interval = new TimeSpan(0, 0, 0, 1, 500);
            m_timer.Tick += m_timer_Tick;

            m_zoomtimer = new DispatcherTimer();
            // A 1 second gap with no wheel notch ends a zoom gesture; see
            // PfsCtrl_PreviewMouseWheel.
            m_zoomtimer.Interval = new TimeSpan(0, 0, 0, 1, 0);
            m_zoomtimer.Tick += m_zoomtimer_Tick;


            this.m_bTouchEnabled = false;

            // Turns on touch handling for this control and the model if any tablet device reports
            // itself as Touch; the first match is enough, so the loop breaks.
            foreach (object o in Tablet.TabletDevices)
            {
                var device = ((TabletDevice)o);
                if (device.Type == TabletDeviceType.Touch)
                {
                    m_bTouchEnabled = true;
                    m_flowsheet.m_bTouchEnabled = true;
                    break;
                }
            }

            m_touchPoints = new List<TouchPoint>();
            this.m_btouchZoomed = false;
            this.PipeSysUpdate = 0;
            m_commandpopup = new System.Windows.Controls.Primitives.Popup();
            m_menupopup = new System.Windows.Controls.Primitives.Popup();

            // Both popups open at the mouse pointer position.
            m_commandpopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
            m_menupopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
        }

        /// <summary>
        /// A right click first tries to cancel an active drag. If that succeeds the selection is
        /// left alone; otherwise any selected objects are deselected.
        /// </summary>
        private void PfsCtrl_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (CancelDrag())
            {
                return;
            }

            if (Selected.Count > 0) UnselectObjects();
        }

        /// <summary>
        /// On the first size change m_basewidth is still 0, so the model is resized once, with the
        /// size truncated to int (812.6 x 600.4 becomes 812 x 600). Later changes only update the
        /// stored base size and the cover rectangle.
        /// </summary>
        private void PfsCtrl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (m_basewidth == 0)
            {
                m_flowsheet.Resize((int)this.ActualWidth, (int)this.ActualHeight);
            }
            m_basewidth = this.ActualWidth;
            m_baseheight = this.ActualHeight;
            if (m_coverRect != null)
            {
                m_coverRect.Width = this.ActualWidth;
                m_coverRect.Height = this.ActualHeight;
            }
        }

        /// <summary>
        /// Returns the active flowsheet's live list, not a copy, so switching m_activeFlowsheet
        /// changes what every caller sees.
        /// </summary>
        public List<Pfsobj> Objects
        {
            get
            {
                return m_activeFlowsheet.m_objects;
            }
        }

        private List<Pfsobj> Deleted
        {
            get
            {
                return m_activeFlowsheet.m_deleted;
            }
        }

        internal List<Pfsobj> Selected
        {
            get
            {
                return m_activeFlowsheet.m_selected;
            }
        }

        internal List<Group> Groups
        {
            get
            {
                return m_activeFlowsheet.m_groups;
            }
        }

        internal List<PipingSystem> PipingSystems
        {
            get
            {
                return m_activeFlowsheet.m_pipingsystems;
            }
        }

        internal int PipeSysUpdate { get; set; }

        public Drawing Drawing
        {
            get
            {
                return m_drawingLayer;
            }
        }

        public MarkerLayer MarkerLayer
        {
            get
            {
                return m_markerLayer;
            }
        }

        public string HighlightColor { get; set; }

        /// <summary>
        /// True for icon type 2 or ABEPID; m_bPID is a separate flag set by the PIDOpened and
        /// PIDClosed events.
        /// </summary>
        public bool IsPID
        {
            get
            {
                return (m_icontype == 2) || (m_icontype == (int)Block.IconTypeEnum.ABEPID);
            }
        }

        public bool ZoomSaved { get { return m_savedScale > 0; } }

        /// <summary>
        /// Dispatches model events by name. PID, history, size, stream, segment and IconType events
        /// are handled here at once. Anything else is queued as "event;value" while UpdateEventOn
        /// is set, or passed straight to HandleEvent.
        /// </summary>
        private void m_flowsheet_FlowsheetEvent(object sender, pfslib.FlowsheetEventArgs e)
        {
            string eventname = e.Event;

            // Both PID events update m_bPID, pass the event on to this control's listeners and
            // return at once.
            if (eventname == "PIDOpened")
            {
                m_bPID = true;
                FireEvent("PIDOpened", e.Value);
                return;
            }
            else if (eventname == "PIDClosed")
            {
                m_bPID = false;
                FireEvent("PIDClosed", e.Value);
                return;
            }
            if (eventname == "Redraw")
            {
                Redraw();
            }
            else if (eventname == "History")
            {
                if (e.Value == "UndoClear" && m_undolist != null) m_undolist.Items.Clear();
                else if (e.Value == "RedoClear" && m_redolist != null) m_redolist.Items.Clear();
                FireEvent("History", e.Value);
            }
            else if (eventname == "AddHistory")
            {
                if (m_undolist == null) return;
                if (m_undolist.Items.Count == 0) FireEvent("History", "UndoSet");
                AddToUndoList(e.Value);
            }
            else if (eventname == "RemoveHistory")
            {
                m_undolist.Items.RemoveAt(m_undolist.Items.Count - 1);
            }
            else if (eventname == "Undo")
            {
                if (m_undolist == null || m_redolist == null) return;
                m_undolist.Items.Remove(e.Value);
                if (m_undolist.Items.Count == 0) FireEvent("History", "UndoClear");
                if (m_redolist.Items.Count == 0) FireEvent("History", "RedoSet");
                m_redolist.Items.Insert(0, e.Value);
            }
            else if (eventname == "UndoRemove")
            {
                if (m_undolist == null) return;
                m_undolist.Items.Remove(e.Value);
                if (m_undolist.Items.Count == 0) FireEvent("History", "UndoClear");
                return;
            }
            else if (eventname == "Redo")
            {
                if (m_undolist == null || m_redolist == null) return;
                m_redolist.Items.Remove(e.Value);
                if (m_redolist.Items.Count == 0) FireEvent("History", "RedoClear");
                if (m_undolist.Items.Count == 0) FireEvent("History", "UndoSet");
                AddToUndoList(e.Value);
            }
            else if (eventname == "Size")
            {
                double offset = 30;
                double minX;
                double minY;
                double maxX;
                double maxY;
                m_curFlowsheet.GetDeviceSize(out minX, out maxX, out minY, out maxY);
                // The casts throw InvalidCastException unless RenderTransform is a TransformGroup
                // with a ScaleTransform at index 0 and a TranslateTransform at index 1.
                System.Windows.Media.TransformGroup gr = (System.Windows.Media.TransformGroup)PfsRootPanel.RenderTransform;
                System.Windows.Media.ScaleTransform scaletransform = (System.Windows.Media.ScaleTransform)gr.Children[0];
                System.Windows.Media.TranslateTransform translatetransform = (System.Windows.Media.TranslateTransform)gr.Children[1];
                if (minY - offset < 0)
                {
                    translatetransform.Y = (-minY + offset) * scaletransform.ScaleY;
                }
                if (minX - offset < 0)
                {
                    translatetransform.X = (-minX + offset) * scaletransform.ScaleX;
                }

                ExpandPanel((maxX + offset) * scaletransform.ScaleX + translatetransform.X,
                            (maxY + offset) * scaletransform.ScaleY + translatetransform.Y);
                return;
            }
            else if (eventname == "UpdateStream")
            {
                Stream stream = (Stream)SearchObject(e.Value, (int)Pfsobj.PfsType.Stream);
                if (stream != null) stream.Update();
            }
            else if (eventname == "DeleteStream")
            {
                Stream stream = (Stream)SearchObject(e.Value, (int)Pfsobj.PfsType.Stream);
                if (stream != null) stream.Delete(false);
            }
            else if (eventname == "DeleteBlock")
            {
                Block block = (Block)SearchObject(e.Value, (int)Pfsobj.PfsType.Block);
                if (block != null) block.Delete(false);
            }
            else if (eventname == "RefreshPipingSegments")
            {
                RefreshPipingSegments();
            }
            else if (eventname == "RefreshSegment")
            {
                PipingSegment segment = (PipingSegment)SearchObject(e.Value, (int)Pfsobj.PfsType.Stream);
                if (segment != null)
                {
                    segment.Refresh();
                }
            }
            else if (eventname == "SegmentOwner")
            {
                string[] tokens = e.Value.Split(',');
                PipingSegment segment = (PipingSegment)SearchObject(tokens[0], (int)Pfsobj.PfsType.Stream);
                if (segment != null)
                {
                    segment.ChangePipingSystem(tokens[1], false);
                }
            }
            else if (eventname == "IconType")
            {
                // do nothing
            }
            else if (UpdateEventOn)
            {
                m_eventQueue.Add(e.Event + ";" + e.Value);
            }
            else
            {
                HandleEvent(e.Event, e.Value);
            }
        }

        /// <summary>
        /// Looks up the named object by type and applies the action. Unknown event names are
        /// ignored, and a lookup that returns null makes each branch do nothing.
        /// </summary>
        private void HandleEvent(string eventname, string value)
        {
            if (eventname == "DisconnectSource")
            {
                Stream stream = (Stream)SearchObject(value, (int)Pfsobj.PfsType.Stream);
                if (stream != null) Disconnect(stream, (int)Terminal.Type.Source, true);
            }
            else if (eventname == "DisconnectSink")
            {
                Stream stream = (Stream)SearchObject(value, (int)Pfsobj.PfsType.Stream);
                if (stream != null) Disconnect(stream, (int)Terminal.Type.Sink, true);
            }
            else if (eventname == "UpdateObject")
            {
                var pfsobj = SearchObject(value, (int)Pfsobj.PfsType.Block);
                if (pfsobj != null)
                {
                    Block block = (Block)pfsobj;
                    block.Update();
                }
                else
                {
                    pfsobj = SearchObject(value, (int)Pfsobj.PfsType.Stream);
                    if (pfsobj != null)
                    {
                        Stream stream = (Stream)pfsobj;
                        stream.Update();
                    }
                }
            }
            else if (eventname == "UpdateBlock")
            {
                Block block = (Block)SearchObject(value, (int)Pfsobj.PfsType.Block);
                if (block != null) block.Update();
            }
            else if (eventname == "UpdateStream")
            {
                Stream stream = (Stream)SearchObject(value, (int)Pfsobj.PfsType.Stream);
                if (stream != null) stream.Update();
            }
            else if (eventname == "UpdateStreamProperty")
            {
                Stream stream = (Stream)SearchObject(value, (int)Pfsobj.PfsType.Stream);
                if (stream != null) 
                {
                    stream.PropertyChanged = true;
                    stream.UpdateProperty();
                    stream.RefreshTags();
                }
            }
            else if (eventname == "UpdateStreamValue")
            {
                Stream stream = (Stream)SearchObject(value, (int)Pfsobj.PfsType.Stream);
                if (stream != null) 
                {
                    stream.PropertyChanged = true;
                    CurrentFlowsheet.CalcResult((int)Block.StreamSpecFlag.Composition);
                    stream.Update();
                    stream.UpdateCharts();
                }
            }
            else if (eventname == "DeleteTerminal")
            {
                Block block = (Block)SearchObject(value, (int)Pfsobj.PfsType.Block);
                if (block != null && block is Terminal) ((Terminal)block).Delete(true);
            }
            else if (eventname == "CreateBlock")
            {
                pfslib.Block block = m_flowsheet.SearchBlock(value, 1);
                GenBlock(block);
            }
            else if (eventname == "CreateStream")
            {
                pfslib.Stream stream = (pfslib.Stream)m_flowsheet.SearchBlock(value, 2);
                GenStream(stream);
                // TerminalFlag is a bit set, so a stream can get a source terminal, a sink
                // terminal, or both.
                if (stream.m_nTerminal != (int)Block.TerminalFlag.None)
                {
                    if ((stream.m_nTerminal & (int)Block.TerminalFlag.Source) != 0)
                    {
                        GenTerminal((int)Terminal.Type.Source, stream);
                    }
                    if ((stream.m_nTerminal & (int)Block.TerminalFlag.Sink) != 0)
                    {
                        GenTerminal((int)Terminal.Type.Sink, stream);
                    }
                }
            }
            else if (eventname == "DeleteBlock")
            {
                Block block = (Block)SearchObject(value, (int)Pfsobj.PfsType.Block);
                if (block != null) block.Delete(true);
            }
            else if (eventname == "DeleteStream")
            {
                Stream stream = (Stream)SearchObject(value, (int)Pfsobj.PfsType.Stream);
                if (stream != null) stream.Delete(true);
            }
            else if (eventname == "DeleteObject")
            {
                var obj = SearchObject(value, (int)Pfsobj.PfsType.Block);

                if (obj == null) 
                    obj = SearchObject(value, (int)Pfsobj.PfsType.Stream);
                if (obj != null) 
                    DeleteObject(obj);
            }
            else if (eventname == "ChangeGroup")
            {
                string[] tokens = value.Split(' ');
                Block block = (Block)SearchObject(tokens[0], (int)Pfsobj.PfsType.Block);
                if (block != null)
                {
                    List<string> streamnames = new List<string>();
                    streamnames.Add(tokens[0]);
                    GroupTransfer(tokens[2], tokens[3], tokens[1], ref streamnames);
                    block.Update();
                }
            }
            else if (eventname == "GroupTransfer")
            {
                string[] all_tokens = value.Split(':');
                string[] owners = all_tokens[0].Split(';');
                string[] children_tokens = all_tokens[1].Split(';');
                List<string> children = new List<string>();
                for (int i = 0; i < children_tokens.Length; i++)
                {
                    if (!string.IsNullOrEmpty(children_tokens[i])) children.Add(children_tokens[i]);
                }

                GroupTransfer(owners[1], owners[2], owners[0], ref children);
            }
        }

        /// <summary>
        /// Inserting at index 0 keeps the newest entry at the top of the combo box.
        /// </summary>
        private void AddToUndoList(string value)
        {
            m_undolist.Items.Insert(0, value);
        }

        /// <summary>
        /// Grows the root panel, never shrinks it. With an actual size of 1000 x 800 and (1200,
        /// 700) only the width becomes 1200. The base, grid, scale and preview panels are then
        /// matched to the root size, and the grid is rebuilt.
        /// </summary>
        private void ExpandPanel(double x, double y)
        {
            Canvas panel = this.PfsRootPanel;
            if (y > panel.ActualHeight)
            {
                panel.Height = y;
                if (RootPanel != null) RootPanel.Height = panel.Height;
            }
            if (x > panel.ActualWidth)
            {
                panel.Width = x;
                if (RootPanel != null) RootPanel.Width = panel.Width;
            }
            if (BasePanel != null)
            {
                BasePanel.Width = panel.Width;
                BasePanel.Height = panel.Height;
            }
            GridPanel.Width = panel.Width;
            GridPanel.Height = panel.Height;
            ScalePanel.Width = panel.Width;
            ScalePanel.Height = panel.Height;
            PreviewPanel.Width = panel.Width;
            PreviewPanel.Height = panel.Height;
            SetupGrid(true, false);
        }

        /// <summary>
        /// Takes logical bounds and scales them first. With ScaleX 2 and xl = -40 the edge is -80;
        /// if translate X was 50, it becomes 80, hoffset = 30, and the scroll viewer moves right by
        /// 30 so content already on screen stays in place.
        /// </summary>
        private void ExpandPanel(double xl, double yt, double xr, double yb)
        {
            System.Windows.Media.TransformGroup gr = (System.Windows.Media.TransformGroup)PfsRootPanel.RenderTransform;
            System.Windows.Media.ScaleTransform gt0 = (System.Windows.Media.ScaleTransform)gr.Children[0];

            xl = xl * gt0.ScaleX;
            xr = xr * gt0.ScaleX;
            yt = yt * gt0.ScaleY;
            yb = yb * gt0.ScaleY;

            System.Windows.Media.TranslateTransform translatetransform = (System.Windows.Media.TranslateTransform)gr.Children[1];
            double hoffset = 0;
            double voffset = 0;
            if (-xl > translatetransform.X)
            {
                hoffset = -xl - translatetransform.X;
                translatetransform.X = -xl;
            }
            if (-yt > translatetransform.Y)
            {
                voffset = -yt - translatetransform.Y;
                translatetransform.Y = -yt;
            }
            ExpandPanel(xr + translatetransform.X, yb + translatetransform.Y);

            // The parent must be a ScrollViewer for the offset compensation; the call runs only
            // when a shift happened.
            ScrollViewer scroll = this.Parent as ScrollViewer;
            if (hoffset != 0) scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset + hoffset);
            if (voffset != 0) scroll.ScrollToVerticalOffset(scroll.VerticalOffset + voffset);
        }

        /// <summary>
        /// Wheel input is swallowed during print preview or batch printing. Otherwise Shift scrolls
        /// horizontally, Ctrl scrolls vertically, and a plain wheel zooms about the pointer by 1.1
        /// or 1/1.1, so one notch up and one down cancel out.
        /// </summary>
        private void PfsCtrl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (m_bPrintPreview || m_batchPrintDialog!=null)
            {
                e.Handled = true;
                return;
            }
                  
            // SaveZoom runs only when the zoom timer is idle. The timer is restarted on every
            // notch and stops itself 1 s after the last one, so a quick run of notches saves the
            // zoom once, before the first change.
            if (!m_zoomtimer.IsEnabled) SaveZoom();
            Point pos = e.GetPosition(this);
            bool shiftkey = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            bool ctrlkey = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            if (e.Delta < 0) //zoom out
            {
                if (shiftkey)
                    Scroll(-10.0, 0.0);
                else if (ctrlkey)
                    Scroll(0.0, 10.0);
                else
                    Zoom(1.0 / 1.1, pos, 0, 0);
            }
            else if (e.Delta > 0)
            {
                if (shiftkey)
                    Scroll(10.0, 0.0);
                else if (ctrlkey)
                    Scroll(0.0, -10.0);
                else
                    Zoom(1.1, pos, 0, 0);
            }
            if (m_zoomtimer.IsEnabled)
                m_zoomtimer.Stop();
            m_zoomtimer.Start();

            e.Handled = true;
        }

        public bool UpdateEventOn { get; set; }

        /// <summary>
        /// Replays queued events in arrival order and then empties the queue. Each entry is split
        /// once at its first ';' into event name and value.
        /// </summary>
        public void OnUpdate()
        {
            if (m_eventQueue.Count > 0)
            {
                for (int i = 0; i < m_eventQueue.Count; i++)
                {
                    // Only the first ';' divides the event from its value, which may hold more.
                    string[] tokens = m_eventQueue[i].Split(new char[] { ';' }, 2);
                    HandleEvent(tokens[0], tokens[1]);
                }
                m_eventQueue.Clear();
            }
        }

        public Canvas PfsCanvas
        {
            get
            {
                return m_pfscanvas;
            }
        }

        public Canvas DisplayCanvas
        {
            get
            {
                return m_displaycanvas;
            }
        }

        public Canvas ConnectorCanvas
        {
            get
            {
                return m_connectorcanvas;
            }
        }

        public MyCursor MyCursor
        {
            get
            {
                return m_myCursor;
            }
        }

        public double BaseWidth { get { return m_basewidth; } }

        public double BaseHeight { get { return m_baseheight; } }

        /// <summary>
        /// One-shot: after showing the preview, StopTimer halts the timer and clears the object, so
        /// a new StartTimer is needed for the next preview.
        /// </summary>
        void m_timer_Tick(object sender, EventArgs e)
        {
            if (m_previewObject != null)
            {
                m_previewObject.Preview();
                StopTimer();
            }

        }

        /// <summary>
        /// No preview is scheduled while a block is dragged or a current object is set. Calling it
        /// again replaces the target object and records a new position.
        /// </summary>
        public void StartTimer(Pfsobj obj, MouseEventArgs e)
        {
            if ((m_dragBlock != null) || (m_curObject != null)) return;
            m_timerPos = e.GetPosition(this.PfsPanel);
            m_previewObject = obj;
            m_timer.Start();
        }

        public void StopTimer()
        {
            m_timer.Stop();
            m_previewObject = null;
        }

        void m_zoomtimer_Tick(object sender, EventArgs e)
        {
            m_zoomtimer.Stop();
        }

        public event FlowsheetEventHandler FlowsheetEvent;
        public event EventHandler CursorModeReset;

        /// <summary>
        /// Only the left button counts. A current object gets the double-click and then the drag
        /// state is cleared; otherwise a stream being dragged gets it and its rubber-band line is
        /// taken off the panel.
        /// </summary>
        private void PfsCtrl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (m_curObject != null)
            {
                m_curObject.OnDoubleClick();
                UnsetCurObject();
                m_bInDrag = false;
                m_dragBlock = null;
                if (m_dragStream != null)
                {
                    PfsPanel.Children.Remove(m_dragLine);
                }
                m_dragStream = null;
            }
            else if (m_dragStream != null)
            {
                m_dragStream.OnDoubleClick();
                PfsPanel.Children.Remove(m_dragLine);
                m_dragStream = null;
            }
        }

        /// <summary>
        /// Setting new page data first leaves print preview and tells listeners. The page break
        /// then reloads, and the panel grows to its bounds plus a 20 unit margin on each side.
        /// </summary>
        public XmlDocument PageSetting
        {
            get
            {
                return m_pagesetting;
            }
            set
            {
                m_pagesetting = value;
                if (m_bPrintPreview)
                {
                    PrintPreview("0");
                    this.FireEvent("PrintPreviewExit", null);
                }
                if (m_pagebreak != null)
                {
                    m_pagebreak.LoadPageSetting(value);

                    double xl;
                    double xr;
                    double yt;
                    double yb;
                    m_pagebreak.GetDimension(out xl, out yt, out xr, out yb);

                    this.ExpandPanel(xl - 20, yt - 20, xr + 20, yb + 20);
                }
            }
        }

        public bool Animation
        {
            get
            {
                return m_bAnimation;
            }
        }


        public bool Locked
        {
            get
            {
                return m_bLocked;
            }
        }

        public bool ReadOnly
        {
            set
            {
                m_bReadOnly = value;
            }
        }

        /// <summary>
        /// M11 of the scale transform is the X scale. The setter zooms by the ratio about the panel
        /// centre: from 2 to a target of 3 it calls Zoom(1.5, centre).
        /// </summary>
        public double ScaleFactor
        {
            get
            {
                System.Windows.Media.TransformGroup gr = (System.Windows.Media.TransformGroup)PfsRootPanel.RenderTransform;
                System.Windows.Media.Transform gt = gr.Children[0];

                return gt.Value.M11;
            }
            set
            {
                System.Windows.Media.TransformGroup gr = (System.Windows.Media.TransformGroup)PfsRootPanel.RenderTransform;
                System.Windows.Media.Transform gt = gr.Children[0];

                double s = value / gt.Value.M11;

                Point c = new Point(PfsPanel.ActualWidth / 2, PfsPanel.ActualHeight / 2);
                Zoom(s, c, 0, 0);
            }
        }

        public XmlDocument PfsAttrib
        {
            get
            {
                return m_pfsattrib;
            }
        }

        public ComboBox UndoList
        {
            set
            {
                m_undolist = value;
            }
        }
        public ComboBox RedoList
        {
            set
            {
                m_redolist = value;
            }
        }

        public pfslib.Flowsheet Flowsheet
        {
            get
            {
                return m_flowsheet;
            }
            set
            {
                m_flowsheet = value;
            }
        }

        public pfslib.Flowsheet CurrentFlowsheet
        {
            get { return m_curFlowsheet; }
            set
            {
                m_curFlowsheet = value;
            }
        }

        /// <summary>
        /// Uses the root name when no current flowsheet is set, and the short name when FullName is
        /// empty.
        /// </summary>
        public string CurFlowsheetName
        {
            get
            {
                if (m_curFlowsheet == null)
                    return m_flowsheet.Name;

                var name = m_curFlowsheet.FullName;

                return name == "" ?
                    m_curFlowsheet.Name : name;
            }
        }

        public PfsIcon IconLibrary
        {
            get
            {
                return m_flowsheet.IconLib;
            }
        }

        /// <summary>
        /// The setter also sets the current flowsheet's kind flags, and for KineticReaction it
        /// enables multiple addition and click-to-connect. Types ordered at or after
        /// KineticReaction get the marker and drawing layers, each created only once.
        /// </summary>
        public int IconType
        {
            get
            {
                return m_icontype;
            }
            set
            {
                m_icontype = value;

                if (m_curFlowsheet != null)
                {
                    m_curFlowsheet.HysysFlowsheet = (m_icontype == (int)Block.IconTypeEnum.Process);
                    m_curFlowsheet.KBaseFlowsheet = (m_icontype == (int)Block.IconTypeEnum.KineticReaction);
                    m_curFlowsheet.ABEFlowsheet = (m_icontype == (int)Block.IconTypeEnum.ABEProcess) | (m_icontype == (int)Block.IconTypeEnum.ABEPID);
                }

                m_bMultipleAddition = (m_icontype == (int)Block.IconTypeEnum.KineticReaction);
                m_bClickToConnect = (m_icontype == (int)Block.IconTypeEnum.KineticReaction);

                if (m_icontype >= (int)Block.IconTypeEnum.KineticReaction)
                {
                    if (m_markerLayer == null) m_markerLayer = new MarkerLayer(this.PfsPanel, this);
                    if (m_drawingLayer == null)
                    {
                        m_drawingLayer = new Drawing(this.PfsPanel,this, m_curFlowsheet);
                        m_drawingLayer.DataContext = m_iconattrib.DocumentElement;
                    }
                }
            }
        }

        public XmlNode IconContext
        {
            get
            {
                return m_iconattrib.DocumentElement;
            }
        }

        public bool NoCommandPopup
        {
            get
            {
                return m_bIncrementalSelection || m_bDragGroup;
            }
        }

        public Pfsobj CurObject
        {
            get
            {
                return m_curObject;
            }
        }

        /// <summary>
        /// Reports the size of the visible area of the ScrollViewer parent, not the size of the
        /// control.
        /// </summary>
        public void ViewportSize(out double width, out double height)
        {
            ScrollViewer parent = this.Parent as ScrollViewer;
            width = parent.ViewportWidth;
            height = parent.ViewportHeight;
        }

        #region CommandMode

        public int CursorMode
        {
            get
            {
                return m_curCursorMode;
            }
        }
        

        /// <summary>
        /// In AutoStream cursor mode the cursor decides, unless bDragOnly is set. Otherwise true
        /// needs a non-section terminal being dragged whose end type differs from endtype; in a
        /// KBase flowsheet the result is false.
        /// </summary>
        public bool CanAutoConnect(int endtype = -1, bool bDragOnly=false)
        {
            if ((!bDragOnly) && m_curCursorMode == (int)CursorModeEnum.AutoStream) return m_myCursor.AutoStream;
            if ((m_dragBlock != null) && (m_bInDrag))
            {
                if (m_curFlowsheet != null && m_curFlowsheet.KBaseFlowsheet)
                {
                    return false;
                }
                if ((m_dragBlock is Terminal) && (!(m_dragBlock is SectionBox)) && (((Terminal)m_dragBlock).EndType != endtype)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only the dropper cursor picks up, and never the current object itself. bEnter decides
        /// whether the object becomes or stops being the highlighted one.
        /// </summary>
        public bool CanPickUp(Pfsobj obj, bool bEnter = true)
        {
            if ((m_curCursorMode == (int)CursorModeEnum.Dropper) && (m_curObject != obj))
            {
                if (bEnter)
                    m_highlightedObject = obj;
                else 
                    m_highlightedObject = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same terminal test as CanAutoConnect: the dragged block must be a Terminal but not a
        /// SectionBox, with a drag in progress.
        /// </summary>
        internal Terminal DraggingTerminal
        {
            get
            {
                if ((m_dragBlock != null) && (m_dragBlock is Terminal) && (!(m_dragBlock is SectionBox)) && (m_bInDrag))
                {
                    return (Terminal)m_dragBlock;
                }
                else return null;
            }
        }

        #endregion //CommandMode

        /// <summary>
        /// m_dragBlock must be non-null when this is called, since it is updated before being
        /// cleared. Any temporary connection polylines are taken off the panel and the direction
        /// list is cleared with them.
        /// </summary>
        internal void ResetDrag(bool bConnected)
        {
            m_bInDrag = false;
            m_dragBlock.Update();
            m_dragBlock = null;
            if (m_dragConnections != null)
            {
                foreach (Polyline polyline in m_dragConnections)
                {
                    PfsPanel.Children.Remove(polyline);
                }
                m_dragConnections = null;
                m_dragDirections = null;
            }
        }

        /// <summary>
        /// Stores the terminal currently being connected; a null argument clears it.
        /// </summary>
        internal void SetConnectingTerminal(Terminal terminal)
        {
            m_connectingTerminal = terminal;
        }
    }
}
