/*
 * Displays one flowsheet block from the pfslib model as a WPF control and keeps the two in step.
 * Update, GetHandles and GetDetail rebuild the visual parts from XAML that the model writes, and
 * Update caches the icon's scale transform through GetTransform. Mouse and touch gestures first
 * change only render transforms as a preview (DragMove, DragRotate, DragFlip, DragResize). When
 * the gesture ends, the change is committed with PfsBlock.Move, Modify or SetScale, followed by
 * UpdateAll. ManipulationStarting must reset the touch fields before any delta arrives, and the
 * touch list is emptied at completion. Stream connections go either through a PortSelector shown
 * while a terminal is dragged over the block, or through a modal BlockConnection dialog placed
 * over the block on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.IO;
using System.Xml;
using System.Windows.Markup;

namespace PfsCtrl
{
    /// <summary>
    /// Block control
    /// </summary>
    public class Block: TagObj
    {
        /// <summary>Icon types (PfsCtrl.IconType, the "IconType" event value).</summary>
        public enum IconTypeEnum { Process = 1, KineticReaction = 3, ABEProcess = 4, ABEPID = 5 }
        /// <summary>Bits of pfslib.Block.m_nTerminal: the stream ends that carry a terminal.</summary>
        public enum TerminalFlag { None = 0, Source = 1, Sink = 2 }
        /// <summary>Kinds of streams whose global data is shown, above the data bits 0x01-0x20 of StreamGlobalSelector.</summary>
        public enum StreamTypeEnum { SpecStream = 0x40, WithPipingSegment = 0x80 }
        /// <summary>What Flowsheet.CalcResult recalculates.</summary>
        public enum StreamSpecFlag { Composition = 1 }

        /// <summary>
        /// Icons of this block
        /// </summary>
        protected List<Icon> m_icons;

        /// <summary>
        /// Nozzles (points to connect to other blocks) of this block
        /// </summary>
        protected List<Nozzle> m_nozzles;

        /// <summary>
        /// Model block behind this control, assigned only through PfsBlock.
        /// </summary>
        private pfslib.Block m_pfsBlock;
        /// <summary>
        /// Connection dialog from the latest CreateConnectionDialog call; each call replaces it,
        /// and callers read its results after ShowDialog returns.
        /// </summary>
        protected BlockConnection m_dialog;
        /// <summary>
        /// Set through Dragged while a mouse drag moves the block; when it is true at left button
        /// release, the click neither shows handles nor selects.
        /// </summary>
        private bool m_bDragged;
        /// <summary>
        /// True from a left press outside any handle until the following release; the release
        /// selects the block only while this is set.
        /// </summary>
        private bool m_bClicked;
        /// <summary>
        /// First ScaleTransform of the icon's inner canvas, cached by GetTransform; it stays at its
        /// previous value if no icon or inner canvas is found.
        /// </summary>
        protected ScaleTransform m_sxform;
        /// <summary>
        /// RESIZE handle from the latest GetHandles call; ClearHandles resets it to null.
        /// </summary>
        private Handle m_resizeHandle;
        /// <summary>
        /// Cumulative pinch scale at the latest resize preview, reset to 1 when a gesture starts; a
        /// value other than 1 at completion means a two-finger resize is committed.
        /// </summary>
        private double m_touchScale;
        /// <summary>
        /// Touch points collected by TouchDown during one gesture; a count of 1 selects the move,
        /// flick and tap paths, and a count of 2 selects rotate and resize.
        /// </summary>
        private List<TouchPoint> m_touchPoints;
        /// <summary>
        /// Flick state: 0 means no flick, 1 means a flick was detected at inertia start and the
        /// flip preview is pending, 2 means the preview has been drawn.
        /// </summary>
        private int m_touchFlick;
        /// <summary>
        /// Port chooser inserted while a dragged terminal hovers over the block; UnHighlight
        /// removes it and resets it to null.
        /// </summary>
        protected PortSelector m_portselector;
        /// <summary>
        /// Index of the handle under the mouse, -1 for none; OnMouseLeftButtonDown chooses its
        /// action from this value.
        /// </summary>
        private int m_curHandle = -1;
        /// <summary>
        /// Block scale when the gesture started; the cumulative pinch factor is multiplied by it
        /// for the resize preview.
        /// </summary>
        private double m_curScale = 1;

        /// <summary>
        /// Get label of this block
        /// </summary>
        public Label Label { get; set; }

        /// <summary>
        /// Get or set Block
        /// </summary>
        internal pfslib.Block PfsBlock
        {
            get { return m_pfsBlock; }
            set
            {
                // Both fields are set together, so code that reads m_pfsobj and code that reads
                // m_pfsBlock refer to the same model object.
                m_pfsBlock = value;
                m_pfsobj = value;
            }
        }

        /// <summary>
        /// Resolved through the container on every access, so it follows whichever flowsheet the
        /// container currently shows.
        /// </summary>
        internal pfslib.Flowsheet Flowsheet { get { return m_container.CurrentFlowsheet; } }

        /// <summary>
        /// The first entry of m_icons, or null when the list is empty; SetCurrent and
        /// Highlight(string) check for null before they use it.
        /// </summary>
        internal Icon Icon {
            get
            {
                if (m_icons.Count == 0)
                {
                    return null;
                }
                else
                {
                    return m_icons[0];
                }
            }
        }
        /// <summary>
        /// Get handle highlighted by mouse cursor
        /// </summary>
        internal int SelectedHandle { get { return m_curHandle; } set { m_curHandle = value; } }

        /// <summary>
        /// Set dragged property
        /// </summary>
        internal bool Dragged { set { m_bDragged = value; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public Block()
        {
            // The lists are created here so that ClearHandles, GetHandles, DragMove and Update can
            // run before any XAML has been loaded.
            m_handles = new List<Handle>();
            this.Loaded += new RoutedEventHandler(Block_Loaded);
            this.ManipulationStarting += new EventHandler<ManipulationStartingEventArgs>(Block_ManipulationStarting);
            this.ManipulationDelta += new EventHandler<ManipulationDeltaEventArgs>(Block_ManipulationDelta);
            this.ManipulationCompleted += new EventHandler<ManipulationCompletedEventArgs>(Block_ManipulationCompleted);
            this.ManipulationInertiaStarting += new EventHandler<ManipulationInertiaStartingEventArgs>(Block_ManipulationInertiaStarting);
            this.TouchDown += new EventHandler<TouchEventArgs>(Block_TouchDown);
            m_touchPoints = new List<TouchPoint>();
            m_icons = new List<Icon>();
            m_nozzles = new List<Nozzle>();
        }

        /// <summary>
        /// A one-finger gesture that starts inertia with a linear velocity of at least 0.2 on
        /// either axis (WPF measures this in device-independent pixels per millisecond) counts as a
        /// flick, not as a move.
        /// </summary>
        private void Block_ManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            if (m_touchPoints.Count == 1)
            {
                if (Math.Abs(e.InitialVelocities.LinearVelocity.X) >= 0.2 ||
                    Math.Abs(e.InitialVelocities.LinearVelocity.Y) >= 0.2)
                {
                    m_touchFlick = 1;
                    // A very small deceleration lets inertia continue; the delta handler ignores
                    // translation while a flick is active, so only the flip preview shows.
                    e.TranslationBehavior.DesiredDeceleration = 0.01;//ad hoc value
                    e.Handled = true;
                }
            }
        }

        private void Block_TouchDown(object sender, TouchEventArgs e)
        {
            m_touchPoints.Add(e.GetTouchPoint(this));
        }

        /// <summary>
        /// Only one preview is applied per delta, checked in this order: lock, flick, rotation
        /// beyond 5 degrees, scale change beyond 2 percent, then a slow one-finger move.
        /// </summary>
        private void Block_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (m_container.Locked)
            {
                return;
            }
            if (m_touchFlick > 0)
            {
                if (m_touchFlick == 1)
                {
                    // A mostly horizontal flick mirrors the icon on X at half size, a vertical one
                    // mirrors it on Y; since the state then becomes 2, the preview is drawn only
                    // once.
                    if (Math.Abs(e.Velocities.LinearVelocity.X) > Math.Abs(e.Velocities.LinearVelocity.Y))
                    {
                        DragFlip(-0.5, 1);
                    }
                    else
                    {
                        DragFlip(1, -0.5);
                    }
                    m_touchFlick = 2;
                }
                e.Handled = true;
                return;
            }
            // The cumulative angle is used, so small rotations within plus or minus 5 degrees draw
            // no preview and do not block scale or move handling.
            if (e.CumulativeManipulation.Rotation > 5 || e.CumulativeManipulation.Rotation < -5)
            {
                DragRotate(e.CumulativeManipulation.Rotation);
                return;
            }
            // Example: m_touchScale 1 and cumulative scale 1.05 give sx 1.05, above 1.02, so the
            // preview is 1.05 times m_curScale and m_touchScale becomes 1.05; a later 1.06 gives
            // about 1.0095, so no new preview is drawn.
            double scale = e.CumulativeManipulation.Scale.X;
            double sx = scale / m_touchScale;
            if (sx > 1.02 || sx < 0.98)
            {
                DragResize(scale * m_curScale);
                m_touchScale = scale;
                return;
            }
            // Moves preview only while both velocity components are below 0.2, so fast swipes,
            // which the inertia handler may treat as flicks, don't move the block.
            if (m_touchPoints.Count == 1)
            {
                if (Math.Abs(e.Velocities.LinearVelocity.X) < 0.2)
                {
                    if (Math.Abs(e.Velocities.LinearVelocity.Y) < 0.2)
                    {
                        // Translation is divided by the container zoom so the preview offset is in
                        // unzoomed units; for example, 40 pixels at zoom 2 gives an offset of 20.
                        double z = m_container.GetScale();
                        double dx = e.CumulativeManipulation.Translation.X / z;
                        double dy = e.CumulativeManipulation.Translation.Y / z;
                        DragMove(dx, dy);
                    }
                }
            }
        }
        /// <summary>
        /// Commits to the model whatever the gesture previewed, then rebuilds this block and its
        /// streams through UpdateAll.
        /// </summary>
        private void Block_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (m_container.Locked)
            {
                m_touchPoints.Clear();
                return;
            }
            if(m_touchPoints.Count>0)
            {
                if (m_touchPoints.Count == 1)
                {
                    if (m_touchFlick > 0)
                    {
                        // The flip is chosen from the total translation: Modify code 2 when
                        // horizontal travel is larger, otherwise code 3.
                        int type = Math.Abs(e.TotalManipulation.Translation.X) >
                            Math.Abs(e.TotalManipulation.Translation.Y) ? 2 : 3;
                        PfsBlock.Modify(Flowsheet, type);
                        UpdateAll();
                    }
                    else if (e.TotalManipulation.Translation.X != 0 ||
                        e.TotalManipulation.Translation.Y != 0)
                    {
                        // Model coordinates are integers, so the zoomed translation is truncated;
                        // for example, 45 pixels at zoom 2 moves the block 22 units.
                        double z = m_container.GetScale();
                        PfsBlock.Move(Flowsheet,
                            (int)(e.TotalManipulation.Translation.X / z),
                            (int)(e.TotalManipulation.Translation.Y / z));
                        UpdateAll();
                    }
                    else if (e.TotalManipulation.Rotation == 0)
                    {
                        // A one-finger gesture with no translation, rotation or scaling is a tap:
                        // it selects the block and opens its command panel.
                        if (e.TotalManipulation.Scale.X == 1)
                        {
                            m_container.ObjSelected(this);
                            m_container.ShowBlockCommandPanel(true, this);
                        }
                    }
                }
                else if (m_touchPoints.Count == 2)
                {
                    // Rotation commits only in quarter turns. Between 5 degrees, where the
                    // preview starts, and 45 either way, the preview is reset to 0 and the model
                    // is unchanged.
                    if (e.TotalManipulation.Rotation > 5 ||
                        e.TotalManipulation.Rotation < -5)
                    {
                        // Examples: 100 degrees commits Modify code 0, -90 commits code 1, 170
                        // commits code 4, and 30 resets the preview with DragRotate(0).
                        double rot = e.TotalManipulation.Rotation;
                        if (rot > 45 && rot <= 135)
                        {
                            PfsBlock.Modify(Flowsheet, 0);
                            UpdateAll();
                        }
                        else if (rot < -45 && rot >= -135)
                        {
                            PfsBlock.Modify(Flowsheet, 1);
                            UpdateAll();
                        }
                        else if (rot > 135 || rot < -135)
                        {
                            PfsBlock.Modify(Flowsheet, 4);
                            UpdateAll();
                        }
                        else
                        {
                            DragRotate(0);
                        }
                    }
                    else if (m_touchScale != 1)
                    {
                        // The gesture's total pinch factor is what goes to SetScale, followed by
                        // UpdateAll.
                        double scale = e.TotalManipulation.Scale.X;
                        PfsBlock.SetScale(Flowsheet, scale);
                        UpdateAll();
                    }
                }
                // The touch list is cleared at the end of every gesture, locked or not.
                m_touchPoints.Clear();
            }
        }
        /// <summary>
        /// On a locked container the event is left unhandled and no touch state is reset.
        /// Otherwise, manipulation coordinates are taken relative to the container, and the flick,
        /// pinch and starting scale are reset for the new gesture.
        /// </summary>
        private void Block_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (m_container.Locked)
            {
                return;
            }
            e.ManipulationContainer = m_container;
            e.Handled = true;
            m_touchScale = 1;
            m_touchFlick = 0;
            m_curScale = GetScale();
        }
        /// <summary>
        /// The icon's children must be loaded before GetTransform can find the inner canvas and its
        /// scale transform.
        /// </summary>
        private void Block_Loaded(object sender, RoutedEventArgs e)
        {
            GetTransform();
        }
        /// <summary>
        /// Add an icon
        /// </summary>
        /// <param name="icon">icon to be added</param>
        public void AddIcon(Icon icon)
        {
            m_icons.Add(icon);
        }

        /// <summary>
        /// Add a nozzle
        /// </summary>
        /// <param name="nozzle">nozzle to be added</param>
        public void AddNozzle(Nozzle nozzle)
        {
            m_nozzles.Add(nozzle);
        }
        /// <summary>
        /// Update icon after making panorama
        /// </summary>
        public void IconUpdated()
        {
            // After the icon changes: rebuild the menu, refresh a smart icon from the model's icon
            // XML, and recompute icon size and field. Handles are cleared last so the next
            // GetHandles generates them from the new geometry.
            SetupContextMenu();
            if (PfsBlock.Icon.SmartIcon)
            {
                Icon.RefreshSmartIcon(PfsBlock.Icon.XmlNode, PfsBlock);
            }
            PfsBlock.GetIconSize();
            PfsBlock.CalcField(Flowsheet.Env);
            ClearHandles();
        }

        /// <summary>
        /// Acts only for blocks that have a KBaseRoot node. Other blocks do nothing on
        /// double-click, blocks that are not piping components open the port-moving dialog, and
        /// piping components run an external command.
        /// </summary>
        internal override void OnDoubleClick()
        {
            if (PfsBlock.KBaseRoot != null)
            {
                if (!PfsBlock.IsPipingComponent)
                {
                    this.MoveConnections();
                    return;
                }
                XmlNode node = PfsBlock.KBaseRoot;
                //Menu or View Results
                XmlNode vnode = node.SelectSingleNode("Verbs/Verb[@verbID='7']");
                if (vnode == null)
                {
                    vnode = node.SelectSingleNode("Verbs/Verb[@verbID='8']");
                }
                if (vnode != null)
                {
                    // The verb's name attribute is the command name, with "Menu" when the
                    // attribute is absent; after the command runs, the verb's state attribute is
                    // set to "fired".
                    string name = vnode.Attributes["name"] != null ?
                        vnode.Attributes["name"].Value : "Menu";
                    m_container.CurrentFlowsheet.ExecExternalCommand(PfsBlock, name);
                    vnode.Attributes["state"].Value = "fired";
                }
            }
        }


        /// <summary>
        /// Delete this block
        /// </summary>
        /// <param name="standalone">true if directly deleted by user</param>
        public override void Delete(bool standalone)
        {
            // Three paths: pipeline members are removed through the pipeline and return early,
            // loop members leave their loop and group and then continue, and all blocks outside a
            // pipeline reach the plain delete at the end.
            if (Parent is Group)
            {
                Group group = (Group)Parent;
                if (group.type == "Pipeline")
                {
                    // History is written only for a direct user delete. For a pipeline member, the
                    // entries between PIPELINE_EDITTED and PIPELINE_EDITTED_COMPLETE mark the span
                    // of one pipeline edit.
                    if (standalone)
                    {
                        m_container.Flowsheet.AddToHistory(pfslib.HistoryCode.PIPELINE_CHANGED,
                            pfslib.HistorySubcode.PIPELINE_EDITTED, null,
                            "Delete " + ID);
                        m_container.Flowsheet.AddToHistory(pfslib.HistoryCode.BLOCK_DELETED,
                            pfslib.HistorySubcode.NONE, PfsBlock);
                    }
                    pfslib.Stream astrm;
                    // When the pipeline returns a stream, its control is updated and then removed,
                    // and the other stream, astrm, is rerouted and updated. When it returns null,
                    // only this block is removed.
                    pfslib.Stream strm = PfsBlock.Pipeline.DeleteMember(m_container.Flowsheet, PfsBlock, out astrm);
                    if (strm != null)
                    {
                        Disconnect();
                        m_container.DeleteObject(this);
                        group.RemoveMember(this, true);

                        Stream s = (Stream)m_container.SearchObject(strm.GetID());//searering object
                        if (s != null)
                        {
                            s.Update();
                            m_container.DeleteObject(s);
                        }

                        astrm.Reroute(m_container.Flowsheet, -1, true, false);
                        s = (Stream)m_container.SearchObject(astrm.GetID());//searering object
                        s.Update();
                    }
                    else
                    {
                        Disconnect();
                        m_container.DeleteObject(this);
                        group.RemoveMember(this, true);
                    }
                    if (standalone)
                    {
                        m_container.Flowsheet.AddToHistory(pfslib.HistoryCode.PIPELINE_CHANGED,
                            pfslib.HistorySubcode.PIPELINE_EDITTED_COMPLETE);
                    }
                    // Pipeline members return here, so base.Delete is not called for them.
                    return;
                }
                else if (group.type == "Loop")
                {
                    // The block leaves the model loop and its group, then falls through to the
                    // ordinary delete steps below.
                    PfsBlock.Loop.DeleteMember(PfsBlock);
                    group.RemoveMember(this, true);
                }
            }
            if (standalone)
            {
                m_container.Flowsheet.AddToHistory(pfslib.HistoryCode.BLOCK_DELETED,
                    pfslib.HistorySubcode.NONE, PfsBlock);
            }
            Disconnect();
            m_container.DeleteObject(this);
            base.Delete(standalone);
        }
        private void Disconnect()
        {
            // The lines to the block's nozzles are cut as well, as the nozzles go with the block.
            List<pfslib.Port> ports = new List<pfslib.Port>(PfsBlock.Ports);
            // The block's port list is copied first, so the nozzle ports added here don't change
            // PfsBlock.Ports.
            foreach (Nozzle nozzle in m_nozzles)
                ports.AddRange(m_container.CurrentFlowsheet.SearchBlock(nozzle.ID, 1).Ports);
            foreach (pfslib.Port port in ports)
            {
                // Connections are walked from the end, so indexes stay valid if a disconnect
                // removes entries from m_connections.
                for (int i = port.m_connections.Count - 1; i >= 0; i--)
                {
                    pfslib.StrConn strconn = port.m_connections[i];
                    string objid = strconn.Stream.GetID();//search for stream with the same id
                    Stream strm = (Stream)m_container.SearchObject(objid);
                    if (strm != null)
                    {
                        // Only connections whose stream has a control in the container are cut;
                        // the others are skipped.
                        m_container.Disconnect(strm, strconn.m_side, true);
                    }
                }
            }
        }

        /// <summary>
        /// Copy to clipboard
        /// </summary>
        public override void Copy()
        {
            // Wraps the block's generated XML in an Objects root in the pfs namespace and puts it
            // on the clipboard under the custom format "PfsXml"; if GenXml returns null, nothing
            // is copied.
            XmlDocument doc = new XmlDocument();
            string xmlns = "http://localhost/pfs";
            doc.LoadXml("<Objects" + " xmlns=\"" + xmlns + "\" " + ">" + "</Objects>");

            XmlNode child = m_pfsBlock.GenXml(doc, xmlns, m_container.Flowsheet.Env, true);
            if (child == null)
            {
                return;
            }
            doc.DocumentElement.AppendChild(child);
            string xml = doc.OuterXml;
            Clipboard.SetData("PfsXml", xml);
        }

        /// <summary>
        /// Edit icon
        /// </summary>
        public void EditIcon()
        {
            m_container.EditIcon(this);
        }

        /// <summary>
        /// Setup transformation from gelative canvas scale
        /// </summary>
        protected void GetTransform()
        {
            // Finds the first Icon child, then its inner canvas: the first child when that is a
            // Canvas, otherwise the second. The first ScaleTransform of that canvas's transform
            // group is cached in m_sxform.
            Canvas icon = null;
            foreach (UIElement c in Children)
            {
                if (c is Icon)
                {
                    icon = c as Canvas;
                    break;
                }
            }
            if (icon == null || icon.Children.Count == 0)
            {
                return;
            }
            Canvas canvas;
            if (!(icon.Children[0] is Canvas))
            {
                canvas = icon.Children[1] as Canvas;
            }
            else
            {
                canvas = icon.Children[0] as Canvas;
            }
            // The inner canvas's RenderTransform must be a TransformGroup, or the cast throws.
            TransformGroup group = (TransformGroup)canvas.RenderTransform;
            foreach (Transform t in group.Children)
            {
                if (t is ScaleTransform)
                {
                    m_sxform = (ScaleTransform)t;
                    break;
                }
            }
        }

        /// <summary>
        /// Drag this block to move
        /// </summary>
        /// <param name="dx">dragged distance in x</param>
        /// <param name="dy">dragged distance in y</param>
        public virtual void DragMove(double dx, double dy) 
        {
            // Preview only: sets the drag offset on each icon and each nozzle icon, and leaves the
            // model alone until the gesture or drag is committed.
            foreach (Icon icon in m_icons)
            {
                TransformGroup group = (TransformGroup)icon.RenderTransform;
                Shift(group, dx, dy);
            }
            foreach (Nozzle nz in m_nozzles)
            {
                if (nz.Icon != null)
                {
                    TransformGroup group = (TransformGroup)nz.Icon.RenderTransform;
                    Shift(group, dx, dy);
                }
            }
        }
        /// <summary>
        /// Writes the offset into the fourth transform of the group, replacing the old value;
        /// callers therefore pass the cumulative distance, not a step.
        /// </summary>
        private void Shift(TransformGroup group, double dx, double dy)
        {
            if (group.Children.Count == 4)//shrink applied
            {
                Transform t = group.Children[3];
                if (t is TranslateTransform)
                {
                    ((TranslateTransform)t).X = dx;
                    ((TranslateTransform)t).Y = dy;
                }
            }
        }

        /// <summary>
        /// Drag resize of this block
        /// </summary>
        /// <param name="scale">dragget scale</param>
        public void DragResize(double scale)
        {
            // Inner canvas is the icon's first child if it is a Canvas, otherwise its second.
            Canvas rect = Icon.Children[0] as Canvas ?? Icon.Children[1] as Canvas;
            TransformGroup group = (TransformGroup)rect.RenderTransform;
            foreach (Transform t in group.Children)
            {
                if (t is ScaleTransform)
                {
                    ScaleTransform st = (ScaleTransform)t;
                    st.ScaleX = scale;
                    // ScaleY keeps its sign so a vertically mirrored icon stays mirrored; for
                    // example, ScaleY -1 with scale 1.5 becomes -1.5.
                    if (st.ScaleY < 0)
                    {
                        st.ScaleY = -scale;
                    }
                    else
                    {
                        st.ScaleY = scale;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Rotation preview writes the angle into the first transform of the icon's own
        /// RenderTransform, not the inner canvas that holds the scale.
        /// </summary>
        private void DragRotate(double angle)
        {
            TransformGroup group = (TransformGroup)Icon.RenderTransform;
            if (group.Children.Count == 4)//shrink applied
            {
                Transform t = group.Children[0];
                if (t is RotateTransform)
                {
                    ((RotateTransform)t).Angle = angle;
                }
            }
        }

        /// <summary>
        /// Flip preview writes into the second transform of the icon's own RenderTransform; values
        /// such as -0.5 mirror the icon and draw it at half size.
        /// </summary>
        private void DragFlip(double scalex, double scaley)
        {
            TransformGroup group = (TransformGroup)Icon.RenderTransform;
            if (group.Children.Count == 4)//shrink applied
            {
                Transform t = group.Children[1];
                if (t is ScaleTransform)
                {
                    ((ScaleTransform)t).ScaleX = scalex;
                    ((ScaleTransform)t).ScaleY = scaley;
                }
            }
        }

        /// <summary>
        /// Get current scale factor
        /// </summary>
        /// <returns>sclae factor</returns>
        public double GetScale()
        {
            // Returns ScaleX of the first ScaleTransform on the inner canvas, or 1 when the group
            // has no ScaleTransform.
            Canvas rect = Icon.Children[0] as Canvas ?? Icon.Children[1] as Canvas;
            TransformGroup group = (TransformGroup)rect.RenderTransform;
            double scale=1;
            foreach (Transform t in group.Children)
            {
                if (t is ScaleTransform)
                {
                    ScaleTransform st = (ScaleTransform)t;
                    scale = st.ScaleX;
                    break;
                }
            }
            return scale;
        }

        /// <summary>
        /// Update this block with all streams connecting to it
        /// </summary>
        internal virtual void UpdateAll(List<string> ExcludedStreams = null)
        {
            // Old handles leave the command panel first, connected streams are redrawn before the
            // block, then handles are regenerated from the new geometry and tags refreshed.
            ClearHandles();
            UpdateStreams(ExcludedStreams);
            Update();
            GetHandles();
            UpdateTags();
        }

        /// <summary>
        /// Update all streams connecting to this block
        /// </summary>
        internal virtual void UpdateStreams(List<string> ExcludedStreams = null)
        {
            // Inlet and outlet streams are looked up by name; names in ExcludedStreams are
            // skipped, and names with no control in the container are ignored.
            for (int i = 0; i < m_pfsBlock.Inlets; i++)
            {
                string name = m_pfsBlock.InletStreamName(i);
                if(ExcludedStreams != null)
                {
                    if (ExcludedStreams.Contains(name))
                        continue;
                }
                Pfsobj obj = m_container.SearchObject(name);
                if (obj != null)
                {
                    obj.Update();
                }
            }

            for (int i = 0; i < m_pfsBlock.Outlets; i++)
            {
                string name = m_pfsBlock.OutletStreamName(i);
                if (ExcludedStreams != null)
                {
                    if (ExcludedStreams.Contains(name))
                        continue;
                }
                Pfsobj obj = m_container.SearchObject(name);
                if (obj != null)
                {
                    obj.Update();
                }
            }
        }
        internal override void SetupContextMenu()
        {
            string resource;
            // Knowledge-base flowsheets use separate menus for terminals and other blocks;
            // ordinary flowsheets use BlockMenu for every block.
            if (Container.CurrentFlowsheet.KBaseFlowsheet)
            {
                resource = (this is Terminal) ? "KBaseTerminalMenu" : "KBaseBlockMenu";
            }
            else
            {
                resource = "BlockMenu";
            }
            MakeContextMenu(resource);
        }
        internal override void ShowHandles(bool bShow)
        {
            // Smart icons have handles of their own that follow the block's; hiding handles also
            // hides the block command panel.
            base.ShowHandles(bShow);
            if (Icon != null)
            {
                if (Icon.SmartIcon)
                {
                    Icon.ShowHandles(bShow);
                }
            }
            if (!bShow)
            {
                m_container.ShowBlockCommandPanel(bShow, this);
            }
        }
        /// <summary>
        /// Set seleted state or not
        /// </summary>
        /// <param name="on">true if this block is selected</param>
        public void SetCurrent(bool on)
        {
            if (Icon == null)
            {
                return;
            }
            if (on)
            {
                // The selected state is shown only through the icon's shadow; a block without an
                // icon is ignored.
                Icon.ShadowColor(true);
            }
            else
            {
                Icon.ShadowColor(false);
            }
        }
        /// <summary>
        /// Set highlight color (only for panorama link color)
        /// </summary>
        /// <param name="color">2:cyan,1:blue,other:no color</param>
        public void Highlight(int color)
        {
            // Fills the rectangle that is the first child of the icon's first canvas: 1 gives
            // blue, 2 gives cyan, any other value transparent. If that child is not a rectangle,
            // nothing happens.
            if (Icon.Children.Count > 0)
            {
                Canvas canvas = (Canvas)Icon.Children[0];
                if (canvas.Children[0] is Rectangle)
                {
                    Rectangle rect = (Rectangle)canvas.Children[0];
                    if (color == 1)
                    {
                        rect.Fill = Brushes.Blue;
                    }
                    else if (color == 2)
                    {
                        rect.Fill = Brushes.Cyan;
                    }
                    else
                    {
                        rect.Fill = Brushes.Transparent;
                    }
                }
            }
        }
        /// <summary>
        /// Highlight this block
        /// </summary>
        /// <param name="color">Color to be highlighted or null to clear</param>
        public void Highlight(string color)
        {
            if (Icon == null)
                return;
            // A null color calls PopColor; any other string is passed to PushColor.
            if (color == null)
                Icon.PopColor();
            else
                Icon.PushColor(color);
        }
        internal override void Highlight(int mode, bool bToggle)//mode: 1:red, 2:cyan, 3:path of flow, 4:gold (path of heat)
        {
            // With bToggle the highlight flips, otherwise it is forced on. Example: mode 2 with
            // the toggle and the block not highlighted sets it on and passes 2 to the model.
            if (bToggle)
            {
                m_bHighlighted = (!m_bHighlighted);
            }
            else
            {
                m_bHighlighted = true;
            }
            // Only modes 1 and 2 reach the model as a highlight value while highlighted; mode 3
            // and an unhighlighted block pass 0.
            int hlt = 0;
            if (m_bHighlighted && mode > 0 && mode < 3)
            {
                hlt = mode;
            }
            // Mode 4 only changes the icon's color and returns before the model highlight and
            // Update.
            if (mode == 4)
            {//for Heat path
                if (m_bHighlighted)
                {
                    Icon.PushColor("Gold");
                }
                else
                {
                    Icon.PopColor();
                }
                return;
            }
            PfsBlock.Highlight(hlt);
            Update();
            // Mode 3 colors the icon after Update, so the rebuilt icon keeps red or black.
            if (mode == 3)
            {//for Mass/Heat path
                if (m_bHighlighted)
                {
                    Icon.SetColor("Red");
                }
                else
                {
                    Icon.SetColor("Black");
                }
            }
        }
        /// <summary>
        /// No handles for terminals, for blocks that already have handles, for blocks without a
        /// model, or for model blocks flagged with a terminal. Handles are generated as XAML and
        /// moved into the container's CommandPanel.
        /// </summary>
        internal override void GetHandles(bool refresh=false)
        {
            if (this is Terminal)
            {
                return;
            }
            if (m_handles.Count > 0)
            {
                return;
            }
            if (m_pfsBlock == null)
            {
                return;
            }
            if (m_pfsBlock.m_nTerminal != (int)TerminalFlag.None)
            {
                return;
            }

            // The generated canvas is a temporary holder; each Handle is taken out of it and
            // placed in the command panel instead of this control.
            m_handles = new List<Handle>();
            //Generate dubugging canvas node in order to get the target of select
            MemoryStream stream = new MemoryStream();
            StreamWriter streamWriter = new StreamWriter(stream);
            m_pfsBlock.GenHandleXaml(m_container.CurrentFlowsheet.Env, streamWriter, "PfsCtrl");
            streamWriter.Flush();
            stream.Position = 0;
            Canvas canvas = XamlReader.Load(stream) as Canvas;

            // n is fixed before the loop; each Handle found at index 0 is removed from the holder,
            // so the next child moves to index 0.
            int n = canvas.Children.Count;
            for (int i = 0; i < n; i++)
            {
                UIElement ce = canvas.Children[0];
                if (ce is Handle)
                {
                    Handle handle = ce as Handle;
                    canvas.Children.Remove(handle);
                    // Rotate and flip handles get the container's matching cursors; the resize
                    // handle is kept so it can be found later.
                    switch (handle.Type)
                    {
                        case Handle.HandleType.ROTATE:
                            handle.Cursor = m_container.m_RotateCursor;
                            break;
                        case Handle.HandleType.FLIPX:
                            handle.Cursor = m_container.m_FlipxCursor;
                            break;
                        case Handle.HandleType.FLIPY:
                            handle.Cursor = m_container.m_FlipyCursor;
                            break;
                        case Handle.HandleType.RESIZE:
                            m_resizeHandle = handle;
                            break;
                    }
                    handle.Owner = this;
                    // A z-index of 50 draws the handle above command panel children with a lower
                    // z-index.
                    handle.SetValue(Canvas.ZIndexProperty, 50);
                    m_handles.Add(handle);
                    m_container.CommandPanel.Children.Add(handle);
                }
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (m_container == null)
            {
                return;
            }
            // Nothing happens on a locked container or outside Selection cursor mode.
            if (m_container.Locked || m_container.CursorMode != (int)CursorModeEnum.Selection)
            {
                return;
            }
            if (Label != null)
            {
                // When the mouse is over the label, the label is dragged instead of the block.
                if (Label.Entered)
                {
                    m_container.DragLabel(Label, 0, 0);
                    return;
                }
            }
            if (m_curHandle >= 0)
            {
                // Handle 4 resizes the icon through the icon's own selected handle, RESIZE resizes
                // the block, and any other handle index goes to ModifyBlock shifted by one.
                if (m_curHandle == 4)
                {
                    Handle h = m_icons[0].SelectedHandle();
                    m_container.ResizeIcon(h);
                }
                else if (m_curHandle == Handle.HandleType.RESIZE)
                {
                    m_container.ResizeBlock(this);
                }
                else
                {
                    m_container.ModifyBlock(this, m_curHandle + 1);
                }
            }
            else
            {
                // Starts a container drag and marks a click, so the release can tell a click from
                // a drag. The event is handled only when nothing is selected.
                m_container.DragBlock(this,e);
                m_bDragged = false;
                m_bClicked = true;
                if (m_container.Selected.Count == 0)
                {
                    e.Handled = true;
                }
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (m_container.Locked || m_container.CursorMode != (int)CursorModeEnum.Selection)
            {
                return;
            }
            // A release that ends a terminal drag over this block (m_bBrowsed) only clears that
            // flag and doesn't select.
            if (m_bBrowsed)
            {
                m_bBrowsed = false;
            }
            else if (!m_bDragged && !m_container.NoCommandPopup && !(this is Tee) && m_bClicked)
            {
                ShowHandles(true);
                m_container.ObjSelected(this);
            }
            // All click flags are reset on every release that gets past the lock check, so the
            // next press starts clean.
            m_bClicked = false;
            m_bDragged = false;
            m_bTouchDown = false;
        }
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            // A pending object is escaped and released first; the check below then passes, so the
            // block is selected in the same click.
            if (m_container.CurObject != null)
            {
                m_container.Escape();
                m_container.UnsetCurObject();
            }
            if (m_container.CurObject == null)
            {
                // On an unlocked container, a pending connection is cancelled, the cursor returns
                // to Selection, and the block is selected with its command panel.
                if (!m_container.Locked)
                {
                    if (m_container.CursorMode == (int)CursorModeEnum.Connect)
                    {
                        m_container.CancelConnection();
                    }
                    m_container.SetCursorMode((int)CursorModeEnum.Selection);
                    m_container.ShowBlockCommandPanel(true, this);
                    m_container.ObjSelected(this);
                }
                e.Handled = ContextMenu == null;//Avoid the action of parent grid; an annotation's ContextMenu opens on an unhandled release
            }
        }
        /// <summary>
        /// While a stream terminal is dragged over a block that can take it, the icon turns red and
        /// a PortSelector for the stream's model name and end is added as the first child.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            if (m_container != null)
            {
                if (m_container.DraggingTerminal != null)
                {
                    if (m_container.CanAutoConnect() ||
                        m_container.CanPickUp(this))
                    {
                        m_bBrowsed = true;
                        Icon.SetColor("Red");
                        m_portselector = new PortSelector();
                        string streamtype = m_container.DraggingTerminal.Stream.PfsStream.m_ModelName;
                        m_portselector.SetIcon(this, m_container.DraggingTerminal.EndType,
                            streamtype, Flowsheet.Env);
                        // Inserted at index 0, so among children with the same z-index the
                        // selector is drawn first, beneath the rest.
                        Children.Insert(0, m_portselector);
                    }
                }
            }
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (m_container != null)
            {
                // Undoes the hover highlight only when OnMouseEnter set m_bBrowsed.
                if (m_container.CanAutoConnect() || m_container.CanPickUp(this, false))
                {
                    if (m_bBrowsed)
                    {
                        m_bBrowsed = false;
                        UnHighlight();
                    }
                }
            }
        }

        /// <summary>
        /// Drops a dragged terminal on this block. A port picked in the PortSelector is connected
        /// directly; with no port picked, the connection dialog asks for one.
        /// </summary>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            if (m_container.CanAutoConnect())
            {
                if (m_portselector != null)
                {
                    Terminal t = m_container.DraggingTerminal;
                    Stream pstream = t.Stream;
                    int endtype = t.EndType;
                    bool bok = false;
                    pfslib.Port port = m_portselector.PortSelected();
                    if (port != null)
                    {
                        // The old connection is written to history before Reconnect changes it.
                        pfslib.StrConn sc = pstream.PfsStream.m_pPort[endtype];
                        m_container.Flowsheet.AddToHistory(pfslib.HistoryCode.CONNECTION_CHANGED,
                            pfslib.HistorySubcode.CENTER_CONNECTION, sc);
                        pstream.PfsStream.Reconnect(endtype, PfsBlock, port);
                        if (pstream.PfsStream is pfslib.Edge)
                        {
                            ((pfslib.Edge)pstream.PfsStream).ConnectKBase(endtype, PfsBlock);
                        }
                        // The event names the port by its moniker when it has one, otherwise by
                        // its icon port name.
                        string portname = (port.IconPort.Moniker == null) ? port.IconPortName : port.IconPort.Moniker;
                        // Event payload: stream ID, opposite end (1 - endtype, so end 0 reports
                        // 1), the block's object path and the port name, joined by commas.
                        m_container.FireEvent("Connect", pstream.PfsStream.GetID() + "," + (1 - endtype).ToString() + "," +
                            PfsBlock.ObjectPath + "," + portname);
                        bok = true;
                    }
                    else
                    {
                        bok = ConnectStream(pstream, endtype);
                    }
                    // After a successful connection the dragged terminal is deleted and the stream
                    // rerouted; ResetDrag receives the outcome either way.
                    if (bok)
                    {
                        t.Delete(false);
                        pstream.Reroute(m_container.Flowsheet, false);
                    }
                    m_container.ResetDrag(bok);
                }
                // The hover highlight is cleared on every release while auto-connect is possible,
                // connected or not.
                UnHighlight();
            }
        }
        internal override void UnHighlight()
        {
            if (m_portselector != null)
            {
                this.Children.Remove(m_portselector);
                m_portselector = null;
            }
            // Icon is dereferenced without a check, so this runs only for blocks that have an
            // icon.
            Icon.SetColor("Black");
        }

        /// <summary>
        /// Update icon if PFS is changed
        /// </summary>
        internal override void Update()
        {
            // Rebuilds every child from fresh XAML: old icons are collected, and connectors are
            // reset on tees and terminals. New icons copy the old ones' state, nozzles, label and
            // connectors are re-registered, and then the children are replaced.
            m_pfsBlock.SaveAds();
            MemoryStream stream = new MemoryStream();
            StreamWriter streamWriter = new StreamWriter(stream);
            m_pfsBlock.GenXaml2(m_container.CurrentFlowsheet.Env, streamWriter, 2, false, false, true);
            streamWriter.Flush();
            stream.Position = 0;
            Canvas canvas = XamlReader.Load(stream) as Canvas;

            // Current icons are collected before the children are cleared, so the n-th new icon
            // can copy the state of the n-th old one.
            List<Icon> iclist = new List<Icon>();
            Icon oldic=null;
            for (int i = 0; i < this.Children.Count; i++)
            {
                UIElement ce = this.Children[i];
                if (ce is Icon)
                {
                    iclist.Add((Icon)ce);
                }
            }
            if (this is Tee)
            {
                ((Tee)this).ResetConnectors();
            }
            if (this is Terminal)
            {
                ((Terminal)this).ResetConnectors();
            }
            int n = canvas.Children.Count;
            int ic = 0;
            // Nozzles are rebuilt completely from the new XAML, so Disconnect and DragMove see
            // only the current nozzles.
            m_nozzles.Clear();
            for (int i = 0; i < n; i++)
            {
                UIElement ce = canvas.Children[i];
                if (ce is Icon)
                {
                    Icon newIcon = ce as Icon;
                    ic++;
                    // Example: with two old icons and three new ones, the first two replace
                    // m_icons[0] and [1] and the third is appended.
                    if (ic <= iclist.Count)
                    {
                        oldic = iclist[ic - 1];
                        newIcon.Copy(oldic);
                        m_icons[ic-1] = newIcon;
                    }
                    else
                    {
                        AddIcon(newIcon);
                    }
                    if (PfsBlock.Icon != null)
                    {
                        if (PfsBlock.Icon.SmartIcon)
                        {
                            // The smart icon is loaded into Icon, the first icon, only when there
                            // is no old icon at this position or it wasn't smart; otherwise the
                            // copied state is kept.
                            if (oldic == null || !oldic.SmartIcon)
                            {
                                Icon.SmartIconContext = PfsBlock.Icon.Context;
                                Icon.LoadSmartIcon(PfsBlock.Icon.XmlNode, Flowsheet.IconLib.GradientsNode, PfsBlock);
                            }
                        }
                    }
                    newIcon.Owner = this;
                }
                else if (ce is Label)
                {
                    Label = (Label)ce;
                    Label.Container = m_container;
                }
                else if (ce is Nozzle)
                {
                    Nozzle nozzle = (Nozzle)ce;
                    // Each nozzle is loaded before its icon gets the container's icon context, and
                    // only then added to m_nozzles.
                    nozzle.Load();
                    if (nozzle.Icon != null)
                        nozzle.Icon.Context = m_container.IconContext;
                    AddNozzle(nozzle);
                }
                else if (ce is Connector)
                {
                    if (this is Tee)
                    {
                        ((Tee)this).AddConnector((Connector)ce);
                    }
                    if (this is Terminal)
                    {
                        ((Terminal)this).AddConnector((Connector)ce);
                    }
                }
            }
            if (canvas.ToolTip != null)
            {
                this.ToolTip = canvas.ToolTip;
            }
            // The old children are removed only after the new canvas has been walked; each element
            // is then taken from index 0, because removing it shifts the next one there.
            this.Children.Clear();
            for (int i = 0; i < n; i++)
            {
                UIElement ce = canvas.Children[0];
                canvas.Children.Remove(ce);
                this.Children.Add(ce);
            }
            if (this is Annotation)
            {
                Annotation annotation = (Annotation)this;
                if (annotation.IsAttached)
                {
                    annotation.UpdateAdsContext();
                }
            }
            // The inner canvas was replaced, so the cached scale transform is looked up again.
            GetTransform();
        }

        /// <summary>
        /// Appends detail elements from the model's detail XAML without clearing existing children;
        /// if several labels arrive, the last one becomes Label.
        /// </summary>
        internal override void GetDetail()
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter streamWriter = new StreamWriter(stream);
            m_pfsBlock.GenDetailXaml(m_container.CurrentFlowsheet.Env, streamWriter);
            streamWriter.Flush();
            stream.Position = 0;
            Canvas canvas = XamlReader.Load(stream) as Canvas;

            int n = canvas.Children.Count;
            for (int i = 0; i < n; i++)
            {
                UIElement ce = canvas.Children[0];
                if (ce is Label)
                {
                    Label = (Label)ce;
                    Label.Container = m_container;
                }
                canvas.Children.Remove(ce);
                this.Children.Add(ce);
            }
        }
        internal void ClearHandles()
        {
            // Handles live in the command panel, not in this control, so they are removed there
            // before the list is emptied; the resize and current-handle state are reset too.
            foreach (Handle h in m_handles)
            {
                m_container.CommandPanel.Children.Remove(h);
            }
            m_handles.Clear();
            m_resizeHandle = null;
            m_curHandle = -1;
        }
        /// <summary>
        /// Connect a stream with this block
        /// </summary>
        /// <param name="stream">stream to be connected</param>
        /// <param name="endtype">connection type of stream input=0/output=1</param>
        /// <returns></returns>
        internal virtual bool ConnectStream(Stream stream, int endtype)
        {
            // Opens the modal dialog for the stream's model name; if no port is chosen, or the
            // name doesn't match a model port, it returns false and the model is unchanged.
            CreateConnectionDialog(endtype, null, false, stream.PfsStream.m_ModelName);
            m_dialog.ShowDialog();
            if (m_dialog.SelectedPort != null)
            {
                pfslib.Port port = PfsBlock.SearchPort(m_dialog.SelectedPort);
                if (port != null)
                {
                    pfslib.StrConn sc = stream.PfsStream.m_pPort[endtype];
                    m_container.Flowsheet.AddToHistory(pfslib.HistoryCode.CONNECTION_CHANGED,
                        pfslib.HistorySubcode.CENTER_CONNECTION, sc);
                    double dx, dy;
                    char dm;
                    int side;
                    // Index -1 asks whether the chosen port itself was moved in the dialog; if so,
                    // the connection location and the port offset both take the new position
                    // before reconnecting.
                    if (m_dialog.PortMoved(-1, out dx, out dy, out dm, out side))
                    {
                        float x, y;
                        port.GetOffset((float)dx, (float)dy, out x, out y);
                        sc.SetLocation(x, y, dm);
                        port.SetOffset((float)dx, (float)dy, dm);
                        int ix, iy;
                        port.GetLocation(m_container.CurrentFlowsheet.Env, out ix, out iy);
                    }
                    // Reconnect comes after the history entry and the offset update, so the
                    // recorded state is the one from before the change.
                    stream.PfsStream.Reconnect(endtype, PfsBlock, port);
                    string portname = (port.IconPort.Moniker == null) ? port.IconPortName : port.IconPort.Moniker;
                    m_container.FireEvent("Connect", stream.PfsStream.GetID() + "," + (1 - endtype).ToString() + "," +
                        PfsBlock.ObjectPath + "," + portname);
                    return true;
                }
            }
            return false;
        }
        internal void MoveConnections()
        {
            if (Icon == null)
            {
                return;
            }
            // An endtype of -1 opens the dialog in moving mode with no stream; every stream whose
            // port was moved is shifted, rerouted and redrawn.
            CreateConnectionDialog(-1, null, false, null);
            m_dialog.ShowDialog();
            if (m_dialog.MovedPorts.Count > 0)
            {
                for (int i = 0; i < m_dialog.MovedPorts.Count; i++)
                {
                    Stream s = (Stream)m_container.SearchObject(m_dialog.MovedPorts[i]);
                    if (s != null)
                    {
                        double dx, dy;
                        char dm;
                        int side;
                        // The result index matches the index in MovedPorts; 1 - side turns the
                        // dialog's side into the stream end that is moved.
                        if (m_dialog.PortMoved(i, out dx, out dy, out dm, out side))
                        {
                            s.PfsStream.MoveConnection(m_container.CurrentFlowsheet, 1 - side, dx, dy, dm);
                            s.Reroute(m_container.CurrentFlowsheet, false);
                            s.Update();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Moves the connection of one given stream, with the dialog selecting its port
        /// automatically; only the first moved port is used.
        /// </summary>
        internal void MoveConnection(Stream stream)
        {
            CreateConnectionDialog(-1, stream, true, stream.PfsStream.m_ModelName);
            m_dialog.ShowDialog();
            if (m_dialog.MovedPorts.Count > 0)
            {
                double dx, dy;
                char dm;
                int side;
                if (m_dialog.PortMoved(0, out dx, out dy, out dm, out side))
                {
                    // Tees relocate the model tee instead of the stream end; offsets under 1 unit
                    // become 0, so 0.6 and -0.4 both give no shift.
                    if (this is Tee)
                    {
                        if (Math.Abs(dx) < 1)//ad hock value for stability
                        {
                            dx = 0;
                        }
                        if (Math.Abs(dy) < 1)//ad hock
                        {
                            dy = 0;
                        }
                        ((pfslib.Tee)PfsBlock).Relocate(dx, dy, stream.PfsStream, dm, side);
                        UpdateAll();
                        return;
                    }
                    stream.PfsStream.MoveConnection(m_container.CurrentFlowsheet, 1 - side, dx, dy, dm);
                    stream.Reroute(m_container.CurrentFlowsheet, false);
                    stream.Update();
                }
            }

        }
        /// <summary>
        /// Create and show connection dialog to add or move a connection
        /// </summary>
        /// <param name="endtype">type to be connected</param>
        /// <param name="stream">stream to be connected</param>
        /// <param name="autoselect">true to automatically select a matching port</param>
        /// <param name="streamtype">type of stream</param>
        protected void CreateConnectionDialog(int endtype, Stream stream, bool autoselect, string streamtype)
        {
            // Places a borderless, transparent dialog over the block on screen, scaled like the
            // block and padded by a margin so its edges stay reachable.
            double z = m_container.GetScale();
            double margin = 100.0;//margin for scroll accessability
            double x, y;
            // The block's reference point in device units comes from the P&ID position, or from
            // the block's first corner converted from world units.
            if (PfsBlock is pfslib.PIDBlock)
            {
                ((pfslib.PIDBlock)PfsBlock).GetPosition(out x, out y);
            }
            else
            {
                m_container.CurrentFlowsheet.Env.WcToDvc(PfsBlock.m_bx[0], PfsBlock.m_by[0], out x, out y);
            }
            Point pt = new Point(x, y);
            Point screenpt = this.PointToScreen(pt);
            // An endtype of -1 makes the dialog move existing connections instead of adding one.
            m_dialog = new BlockConnection(endtype==-1, stream, autoselect);
            m_dialog.WindowStyle = System.Windows.WindowStyle.None;
            m_dialog.AllowsTransparency = true;
            m_dialog.Background = Brushes.Transparent;
            if (autoselect)
            {
                m_dialog.Border.BorderThickness = new Thickness(0);
            }
            m_dialog.Border.Background = new SolidColorBrush(ColorFromString("#55ccccff"));
            if (PfsBlock is pfslib.PIDBlock)
            {
                m_dialog.ScaleX = m_container.ScaleFactor;
                m_dialog.ScaleY = m_container.ScaleFactor;
            }
            else if (PfsBlock is pfslib.Tee)
            {
                // Tee dialogs take the tee's own scale times the control zoom.
                m_dialog.ScaleX = PfsBlock.ScaleX * m_container.ScaleFactor;
                m_dialog.ScaleY = PfsBlock.ScaleY * m_container.ScaleFactor;
            }
            else
            {
                // Ordinary blocks divide by the environment scale factor because MyCursor draws
                // their icon and ports at that scale. P&ID blocks use only the control zoom.
                m_dialog.ScaleX = PfsBlock.ScaleX * m_container.ScaleFactor / m_container.CurrentFlowsheet.Env.ScaleFactor;
                m_dialog.ScaleY = PfsBlock.ScaleY * m_container.ScaleFactor / m_container.CurrentFlowsheet.Env.ScaleFactor;
            }
            m_dialog.Margin = (int)margin;
            m_dialog.SetIcon(m_container.IconLibrary, this, endtype, m_container.CurrentFlowsheet.Env, streamtype);
            System.Drawing.Rectangle r = PfsBlock.Region;
            if (this is Tee)
            {
                // For a tee, the dialog covers the combined region of its owner stream instead of
                // the tee's own region.
                r = m_dialog.OwnerStream.PfsStream.CombinedRegion();
            }
            // Example: a 200 by 100 region at zoom 1.5 with margin 100 gives a 400 by 250 dialog.
            m_dialog.Width = r.Width * z + margin;
            m_dialog.Height = r.Height * z + margin;
            // The dialog is shifted so the region's corner lines up with the reference point: with
            // x - r.Left = 20 and zoom 1.5, Left is the screen X minus 30 minus 50.
            m_dialog.Left = screenpt.X - (x - r.Left) * z - margin / 2;
            m_dialog.Top = screenpt.Y - (y - r.Top) * z - margin / 2;
        }
        internal void Modify(string operation)
        {

        }
        internal void CheckOrientation(char attrib)
        {
            // Hands the orientation attribute straight to the model block; this control is not
            // redrawn here.
            PfsBlock.CheckOrientation(attrib);
        }
        private void m_popup_MouseLeave(object sender, MouseEventArgs e)
        {
            // The popup closes as soon as the mouse leaves it.
            m_popup.IsOpen = false;
        }
    }
}
