/*
 * Handles the editing commands, object lookups, one-time setup and pointer input of the flowsheet
 * user control. OnPfsPanelLoaded runs once and builds what the other members depend on: the panel
 * sizes and transforms, three canvases, custom cursors and the block, stream and group command
 * panels. Escape, Delete and the cursor-mode checks in OnMouseMove all branch on m_curCursorMode
 * and on the Selected list. Deleted objects are kept in Deleted, newest first, so SearchDeleted
 * can find them again. Touch input runs as one gesture: TouchDown collects points,
 * ManipulationStarting resets the scale and flick state, ManipulationDelta zooms or scrolls, and
 * ManipulationCompleted acts on a flick or two-finger tap and then clears the points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;

using pfslib;
using pfsicon;

namespace PfsCtrl
{
    public partial class PfsCtrl : System.Windows.Controls.UserControl
    
    {
        /// <summary>
        /// Stores the stream in m_splittingStream and changes no other state.
        /// </summary>
        internal void SetSplittingStream(Stream stream)
        {
            m_splittingStream = stream;
        }

        /// <summary>
        /// Hides the block command panel, and the stream command panel only if it is showing.
        /// Unlike Escape, it leaves the cursor mode and print preview as they are.
        /// </summary>
        public void Closing()
        {
            ShowBlockCommandPanel(false);
            if (m_bStreamCommandPanelOn)
                HideStreamCommandPanel();
        }

        /// <summary>
        /// Backs out of any transient state in a fixed order: first the command panels, then the
        /// cursor mode, then print preview.
        /// </summary>
        public void Escape()
        {
            ShowBlockCommandPanel(false);
            if (m_bStreamCommandPanelOn)
                HideStreamCommandPanel();
            // The numbered cursor modes here, together with the named ones, are the transient
            // modes that Escape cancels back to Selection. Any other mode is left as it is.
            if (m_curCursorMode <= 3 || m_curCursorMode == (int)CursorModeEnum.AutoStream || m_curCursorMode == (int)CursorModeEnum.Dropper ||
                m_curCursorMode == (int)CursorModeEnum.Connect || m_curCursorMode == 9 || m_curCursorMode == 20 ||
                m_curCursorMode == (int)CursorModeEnum.ZoomArea || m_curCursorMode == (int)CursorModeEnum.Find) {
                // Connect mode keeps a half-drawn connection: the start port, the rubber-band line,
                // the dragged flag and the stream being reconnected. All are cleared together so
                // the next click starts a new connection.
                if (m_curCursorMode == (int)CursorModeEnum.Connect) {
                    CancelConnection();
                }
                else if (m_curCursorMode == (int)CursorModeEnum.Find)
                    FireEvent("HighlightOff", "True");
                // Every mode that passes the check above ends in Selection, whatever extra cleanup
                // it needed first.
                SetCursorMode((int)CursorModeEnum.Selection);
            }
            // Print preview is closed separately from the cursor mode, so Escape can leave a
            // transient mode and preview in the same call.
            if (m_bPrintPreview) {
                FireEvent("PreviewOff", "True");
                // The panels are swapped back only while the preview panel is visible.
                // ResetPrintPreview runs in either case.
                if (PreviewPanel.IsVisible) {
                    PreviewPanel.Visibility = System.Windows.Visibility.Hidden;
                    RootPanel.Visibility = System.Windows.Visibility.Visible;
                }
                ResetPrintPreview();
            }
        }

        /// <summary>
        /// When Locked it returns at once and nothing changes. Otherwise the current object is
        /// deleted first, then the drawing layer's items, then the selection.
        /// </summary>
        public void Delete()
        {
            if (Locked)
                return;

            // The command panels are hidden after the current object goes, so they are not left
            // open over an object that was removed.
            if (m_curObject != null) {
                m_curObject.Delete();
                m_curObject = null;
                if (m_blockCommandPanel.SelectedBlock != null)
                    ShowBlockCommandPanel(false);
                if (m_bStreamCommandPanelOn)
                    HideStreamCommandPanel();
            }
            // The GroupDelete history entry is added only when something is selected. The drawing
            // layer's Delete runs whether or not anything is selected.
            if (Selected.Count > 0)
            m_curFlowsheet.AddToHistory(HistoryCode.Edit, HistorySubcode.GroupDelete, null, "Group Delete");
            if (m_drawingLayer != null)
                m_drawingLayer.Delete();
            // The first pass only records a Separate history entry for each selected stream that
            // has a base stream. It runs before any deletion, while those streams are still
            // intact.
            if (Selected.Count > 0) {                
                foreach (Pfsobj obj in Selected) {
                    if (obj is Stream) {
                        Stream stream = (Stream)obj;
                        if (stream.PfsStream.m_baseStream != null)
                            m_curFlowsheet.AddToHistory(HistoryCode.Attrib, HistorySubcode.Separate, 
                                                        stream.PfsStream, null);
                    }
                }
                // Only streams without a base stream are deleted here. Streams that do have one
                // are recorded above but are not deleted by any of these loops.
                foreach (Pfsobj obj in Selected) {
                    if (obj is Stream && ((Stream)obj).PfsStream.m_baseStream == null)
                        obj.Delete();
                }
                // Tees and terminals are never deleted directly here (terminals go with their
                // streams), and neither are streams.
                foreach (Pfsobj obj in Selected) {
                    if (!(obj is Stream) && !(obj is Tee) && !(obj is Terminal))
                        obj.Delete();
                }
                // PasteEnd closes the history group that GroupDelete opened. The selection is
                // cleared only after all three passes are done.
                m_curFlowsheet.AddToHistory(HistoryCode.Edit, HistorySubcode.PasteEnd);
                UnselectObjects();
            }
        }

        /// <summary>
        /// Removes the object from the flowsheet model, from Objects and from the panel. It then
        /// puts the object at the front of Deleted, so SearchDeleted returns the most recently
        /// deleted object when IDs repeat.
        /// </summary>
        internal void DeleteObject(Pfsobj obj)
        {
            // Only blocks and streams have an underlying flowsheet object to remove. Other kinds
            // skip straight to the list removal.
            if (obj is Block)
                m_curFlowsheet.DeleteObject(((Block)obj).PfsBlock);
            else if (obj is Stream)
            {
                m_curFlowsheet.DeleteObject(((Stream)obj).PfsStream);
                // Its charts and global data sit on the display canvas, so they go with it.
                RefreshStreamCharts((Stream)obj, null, null);
                if (((Stream)obj).StreamGlobal != null)
                    m_displaycanvas.Children.Remove(((Stream)obj).StreamGlobal);
            }
            Objects.Remove(obj);
            // A piping segment gets its own Delete with this control passed in, after it has left
            // Objects.
            if (obj is PipingSegment)
                ((PipingSegment)obj).Delete(this);
            RemoveFromPfsPanel(obj);
            Deleted.Insert(0, obj);
        }

        /// <summary>
        /// Builds a piping system bound to this control, registers it, and shows it on the panel.
        /// </summary>
        internal PipingSystem CreatePipingSystem(string id)
        {
            PipingSystem system = new PipingSystem();
            system.Container = this;
            system.ID = id;
            PipingSystems.Add(system);
            // PipeSysUpdate is incremented both here and in RemovePipingSystem, so it changes
            // every time the set of piping systems changes.
            PipeSysUpdate++;
            AddToPfsPanel(system);
            return system;
        }

        internal void RemovePipingSystem(PipingSystem system)
        {
            PipingSystems.Remove(system);
            PipeSysUpdate++;
            RemoveFromPfsPanel(system);
        }

        /// <summary>
        /// Splits at the first dot only. For "A.B.C" the model is "A" and the variable is "B.C".
        /// m_curIconName keeps the full name even when false is returned.
        /// </summary>
        public bool SetCurIcon(string fullname, string adstype = null) 
        {
            int i = fullname.IndexOf('.');
            // With no dot the name is still stored, m_curIcon is cleared so no other icon stands
            // for it, and false is returned.
            if (i < 0) {
                m_curIconName = fullname;
                m_curIcon = null;
                return false;
            }
            string modelname = fullname.Substring(0, i);
            string varname = fullname.Substring(i+1);

            m_curIconName = fullname;
            // A read-only model also clears m_curIcon and leaves m_curAdsType unchanged.
            if (m_flowsheet.IconLib.IsModelReadOnly(modelname)) {
                m_curIcon = null;
                return false;
            }

            // An empty icon is a failure like the read-only case. m_curAdsType is updated only
            // when an icon is actually selected.
            pfsicon.Icon icon = m_flowsheet.IconLib.SelectIcon(modelname, varname);
            if (icon.IsEmpty) {
                m_curIcon = null;
                return false;
            }
            else {
                m_curIcon = icon;
                m_curAdsType = adstype;
                return true;
            }
        }

        /// <summary>
        /// When locked it fires InsertOff and leaves the cursor mode unchanged. Otherwise
        /// OnMouseMove later passes m_inInsert to the drawing layer while the InsertElement mode is
        /// active.
        /// </summary>
        public void InsertElement(String element)
        {
            if (m_bLocked) {
                FireEvent("InsertOff", "");
                return;
            }
            m_inInsert = element;
            Cursor = System.Windows.Input.Cursors.Cross;
            SetCursorMode((int)CursorModeEnum.InsertElement);
        }

        /// <summary>
        /// Does nothing when there is no drawing layer.
        /// </summary>
        public void OpenAttribSelector()
        {
            if (m_drawingLayer != null)
                m_drawingLayer.OpenAttribSelector();
        }

        /// <summary>
        /// Re-selects the icon only when the name differs from m_curIconName. SetCurIcon stores the
        /// name even when it fails, so a second call with the same failing name is not retried and
        /// returns an empty string again.
        /// </summary>
        public String GenXamlForIcon(string iconname, int px, int py, System.Drawing.Rectangle rect, ref XmlNode context)
        {
            if (iconname != m_curIconName) 
                SetCurIcon(iconname);
            if (m_curIcon == null) {
                return "";
            }
            
            // context is written only when an icon was found. On the empty-string path, the
            // caller's ref keeps its value.
            context = m_curIcon.Context;

            // The icon library builds the XAML for the current icon from the given position and
            // rectangle.
            return m_flowsheet.IconLib.GenXamlForPanel(m_curIcon, px, py, rect);
        }

        /// <summary>
        /// Builds a menu from the named ContextMenu resource once and caches it by name. Building
        /// moves the items out of the resource menu, which leaves it empty, so the cache is what
        /// lets later calls return the same items. If the name is not a ContextMenu resource,
        /// mymenu is null and the loop throws.
        /// </summary>
        internal Menu SearchContextMenu(string menuname)
        {
            if (m_contextMenus.ContainsKey(menuname))
                return m_contextMenus[menuname];
            ContextMenu mymenu = Resources[menuname] as ContextMenu;
            Menu panelmenu = new Menu();
            ScaleTransform transform = new ScaleTransform(1.0, 1.0);
            panelmenu.RenderTransform = transform;
            Border panelborder = new Border();
            panelborder.Background = new SolidColorBrush(Color.FromRgb(240,240,240));
            panelborder.BorderBrush = Brushes.Black;
            panelborder.BorderThickness = new Thickness(1.0);
            panelmenu.Children.Add(panelborder);
            StackPanel panelpanel = new StackPanel();
            panelpanel.Orientation = System.Windows.Controls.Orientation.Vertical;
            panelborder.Child = panelpanel;
            // Walks backwards and inserts each item at index 0, so the stack panel keeps the
            // resource order. For [a,b,c] the panel goes [c], then [b,c], then [a,b,c]. AddItem
            // receives the items in reverse order.
            for (int i = mymenu.Items.Count-1; i >= 0; i--) {
                MenuItem item = (MenuItem)mymenu.Items[i];
                mymenu.Items.Remove(item);
                panelmenu.AddItem(item);
                panelpanel.Children.Insert(0, item);
            }
            m_contextMenus.Add(menuname, panelmenu);
            return panelmenu;
        }

        /// <summary>
        /// Returns the first object in Objects whose ID or TagName equals name. The Block and
        /// Stream codes filter by kind, and a type of 2 lets every object through.
        /// </summary>
        internal Pfsobj SearchObject(string name, int type = (int)Pfsobj.PfsType.Stream) 
        {
            foreach (Pfsobj obj in Objects) {
                if ((type == (int)Pfsobj.PfsType.Block && obj is Block) || (type == (int)Pfsobj.PfsType.Stream && obj is Stream) ||
                    type == 2)
                    if (obj.ID == name || obj.TagName == name)
                        return obj;
            }
            return null;
        }

        /// <summary>
        /// Matches by reference against the wrapped library object. Only blocks and streams can
        /// match; other kinds are skipped.
        /// </summary>
        internal Pfsobj SearchObject(pfslib.Pfsobj pfsobj)
        {
            foreach (Pfsobj obj in Objects) {
                if (obj is Block) {
                    if (((Block)obj).PfsBlock != pfsobj)
                        continue;
                    return obj;
                }
                else if (obj is Stream && ((Stream)obj).PfsStream == pfsobj) {
                    return obj;
                }
            }
            return null;
        }

        /// <summary>
        /// Both the ID and the type string must match. The first such group in Groups wins.
        /// </summary>
        internal Group SearchGroup(string id, string type)
        {
            foreach (Group grp in Groups) {
                if (grp.ID == id && grp.type == type)
                    return grp;
            }
            return null;
        }

        /// <summary>
        /// Unlike SearchObject, this matches on ID only, not TagName, and searches newest-first
        /// through Deleted.
        /// </summary>
        internal Pfsobj SearchDeleted(string name, int type)
        {
            foreach (Pfsobj obj in Deleted) {
                if ((type == (int)Pfsobj.PfsType.Block && obj is Block) || (type == (int)Pfsobj.PfsType.Stream && obj is Stream) ||
                    ((type == PfsGroup.Pipeline || type == PfsGroup.Loop) && obj is Group)) {
                    // A "Pipeline" group is skipped when the Loop code is asked for, and a "Loop"
                    // group when the Pipeline code is asked for. A group with any other type
                    // string passes this check for either code.
                    if (obj is Group) {
                        Group group = (Group)obj;
                        if ((group.type == "Pipeline" && type != PfsGroup.Pipeline) ||
                            (group.type == "Loop" && type != PfsGroup.Loop))
                            continue;
                    }
                    if (obj.ID == name)
                        return obj;
                }
            }
            return null;
        }

        /// <summary>
        /// m_bLoaded makes the setup run only once, even if Loaded is raised again. "Loaded" is
        /// fired before the setup and "Ready" after it.
        /// </summary>
        private void OnPfsPanelLoaded(object sender, RoutedEventArgs e)
        {
            if (m_bLoaded)
                return;
            FireEvent("Loaded", "");

            m_bLoaded = true;
            // Touch handlers are attached only if touch was enabled when the control loaded.
            if (m_bTouchEnabled) {
                BackgroundPanel.IsManipulationEnabled = true;
                BackgroundPanel.ManipulationStarting += new EventHandler<ManipulationStartingEventArgs>(BackgroundPanel_ManipulationStarting);
                BackgroundPanel.ManipulationCompleted += new EventHandler<ManipulationCompletedEventArgs>(BackgroundPanel_ManipulationCompleted);
                BackgroundPanel.ManipulationDelta += new EventHandler<ManipulationDeltaEventArgs>(BackgroundPanel_ManipulationDelta);
                BackgroundPanel.ManipulationInertiaStarting += new EventHandler<ManipulationInertiaStartingEventArgs>(BackgroundPanel_ManipulationInertiaStarting);
                BackgroundPanel.TouchDown += new EventHandler<TouchEventArgs>(BackgroundPanel_TouchDown);
            }

            // The parent is taken to be a ScrollViewer, and all four panels start at its viewport
            // size. ScrollView_SizeChanged keeps them in step later on.
            if (RootPanel != null) {
                ScrollViewer view = this.Parent as ScrollViewer;
                RootPanel.Width = view.ViewportWidth;
                RootPanel.Height = view.ViewportHeight;
                PfsRootPanel.Width = RootPanel.Width;
                PfsRootPanel.Height = RootPanel.Height;
                PfsPanel.Width = RootPanel.Width;
                PfsPanel.Height = RootPanel.Height;
                PreviewPanel.Width = RootPanel.Width;
                PreviewPanel.Height = RootPanel.Height;
                
                view.SizeChanged += new SizeChangedEventHandler(ScrollView_SizeChanged);
            }

            // The scale must stay at index 0. ScrollView_SizeChanged reads Children[0] as a
            // ScaleTransform.
            TransformGroup transforms = new TransformGroup();
            transforms.Children.Add(new ScaleTransform(1.0, 1.0));
            transforms.Children.Add(new TranslateTransform(0.0, 0.0));
            PfsRootPanel.RenderTransform = transforms;

            // The size the control has at load becomes the base size for both the flowsheet model
            // and the drawing layer.
            m_basewidth = ActualWidth;
            m_baseheight = ActualHeight;
            m_flowsheet.Resize((int)m_basewidth, (int)m_baseheight);

            if (m_drawingLayer != null)
                m_drawingLayer.SetSize(m_basewidth, m_baseheight);
            // The canvases are added in this order, so with equal Z index the connector canvas
            // draws above the display canvas, which draws above the pfs canvas. All three bind to
            // the root element of the attribute document.
            m_pfscanvas = new Canvas();
            m_pfscanvas.DataContext = m_pfsattrib.DocumentElement;
            PfsPanel.Children.Add(m_pfscanvas);
            m_displaycanvas = new Canvas();
            m_displaycanvas.DataContext = m_pfsattrib.DocumentElement;
            PfsPanel.Children.Add(m_displaycanvas); 

            m_connectorcanvas = new Canvas();
            m_connectorcanvas.DataContext = m_pfsattrib.DocumentElement;
            PfsPanel.Children.Add(m_connectorcanvas);

            SetupGrid(true, false);

            Assembly asm = Assembly.GetExecutingAssembly();
            m_FlipxCursor = new System.Windows.Input.Cursor(asm.GetManifestResourceStream("PfsCtrl.flipx.cur"));
            m_FlipyCursor = new System.Windows.Input.Cursor(asm.GetManifestResourceStream("PfsCtrl.flipy.cur"));
            m_RotateCursor = new System.Windows.Input.Cursor(asm.GetManifestResourceStream("PfsCtrl.rotate.cur"));
            m_ConnectCursor = new System.Windows.Input.Cursor(asm.GetManifestResourceStream("PfsCtrl.connect.cur"));
            m_ZoomInCursor = new System.Windows.Input.Cursor(asm.GetManifestResourceStream("PfsCtrl.zoomin.cur"));
            m_ZoomOutCursor = new System.Windows.Input.Cursor(asm.GetManifestResourceStream("PfsCtrl.zoomout.cur"));

            // The panel gets a rotate then a scale transform. Its content must be a Canvas whose
            // RenderTransform is a TranslateTransform, or the cast below throws.
            m_blockCommandPanel = new BlockCommandPanel(this);
            TransformGroup blkTransforms = new TransformGroup();
            blkTransforms.Children.Add(new RotateTransform(0));
            blkTransforms.Children.Add(new ScaleTransform(1,1));
            m_blockCommandPanel.RenderTransform = blkTransforms;
            ((TranslateTransform)((Canvas)m_blockCommandPanel.Content).RenderTransform).Y = 0;
            m_streamCommandPanel = new StreamCommandPanel(this);
            m_groupCommandPanel = new GroupCommandPanel(this);

            (this.Parent as ScrollViewer).ScrollChanged += new ScrollChangedEventHandler(scrview_ScrollChanged);
            ContextMenu = Resources["PfsMenu"] as ContextMenu;

            m_coverRect = new Rectangle();
            m_coverRect.Width = ActualWidth;
            m_coverRect.Height = ActualHeight;
            m_coverRect.Fill = Brushes.Transparent;

            // Clipboard.Clear empties the system clipboard, not only this control's data.
            System.Windows.Clipboard.Clear();

            FireEvent("Ready", "");
            // With the ABEProcess icon type the grid is turned on at start.
            if (IconType == (int)Block.IconTypeEnum.ABEProcess)
                ToggleGrid(true);
        }

        /// <summary>
        /// Saves the scroll offsets and viewport size before the layout pass, then restores the
        /// offsets so the pass does not move the view. The panels only grow: a viewport that goes
        /// from 800 to 1000 wide turns a 1200 root panel into 1400, but a shrink from 1000 to 800
        /// leaves it at 1200.
        /// </summary>
        private void ScrollView_SizeChanged(object sender, SizeChangedEventArgs e)
        {            
            // The scale is read before the layout pass, from index 0 as set up in
            // OnPfsPanelLoaded.
            ScaleTransform transform = (ScaleTransform)((TransformGroup)PfsRootPanel.RenderTransform).Children[0];
            ScrollViewer view = this.Parent as ScrollViewer;
            double translatex = view.HorizontalOffset;
            double translatey = view.VerticalOffset;
            double vieww = view.ViewportWidth;
            double viewh = view.ViewportHeight;
            view.UpdateLayout();
            view.ScrollToHorizontalOffset(translatex);
            view.ScrollToVerticalOffset(translatey);
            if (view.ViewportWidth - vieww > 0.0) {
                RootPanel.Width = RootPanel.Width + (view.ViewportWidth - vieww);
            }
            if (view.ViewportHeight - viewh > 0.0) {
                RootPanel.Height = RootPanel.Height + (view.ViewportHeight - viewh);
            }
            PfsRootPanel.Width = RootPanel.Width;
            PfsRootPanel.Height = RootPanel.Height;
            PfsPanel.Width = RootPanel.Width;
            PfsPanel.Height = RootPanel.Height;
            PreviewPanel.Width = RootPanel.Width;
            PreviewPanel.Height = RootPanel.Height;            
            // Reapplies the current scale so the zoom stays the same over the new panel size,
            // after a layout pass, since Zoom sizes the panels from their actual sizes.
            PfsRootPanel.UpdateLayout();
            Zoom(transform.ScaleX);
            SetupGrid(true, false);
            if (m_bScaleOn)
                SetupScale();
        }

        /// <summary>
        /// Only a one-finger gesture whose speed reaches 0.4 on either axis counts as a flick.
        /// ManipulationCompleted reads m_touchFlick to decide what to do.
        /// </summary>
        private void BackgroundPanel_ManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            if(m_touchPoints.Count == 1) {
                if (Math.Abs(e.InitialVelocities.LinearVelocity.X) >= 0.4 ||
                    Math.Abs(e.InitialVelocities.LinearVelocity.Y) >= 0.4) {
                    m_touchFlick = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Each finger that goes down is added to the list. The count tells ManipulationCompleted
        /// whether the gesture used one or two fingers.
        /// </summary>
        private void BackgroundPanel_TouchDown(object sender, TouchEventArgs e)
        {
            m_touchPoints.Add(e.GetTouchPoint(this));
        }

        /// <summary>
        /// The cumulative scale is compared with the last scale applied, so zoom happens in steps
        /// of more than 5%. From 1.0, a cumulative 1.08 zooms by 1.08 and stores 1.08. A following
        /// 1.12 gives about 1.037 and does not zoom.
        /// </summary>
        private void BackgroundPanel_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            double scale = e.CumulativeManipulation.Scale.X;
            double delta = scale/m_touchScale;
            if (delta > 1.05 || delta < 0.95) {
                // The zoom centres on the midpoint of the first two touch points, which assumes at
                // least two were recorded.
                double zoomx = (m_touchPoints[0].Position.X + m_touchPoints[1].Position.X) / 2.0;
                double zoomy = (m_touchPoints[0].Position.Y + m_touchPoints[1].Position.Y) / 2.0;
                Point center = new Point(zoomx, zoomy);
                Zoom(scale / m_touchScale, center);
                m_touchScale = scale;
            }
            else if (Math.Abs(e.Velocities.LinearVelocity.X) < 0.4) {
                if (Math.Abs(e.Velocities.LinearVelocity.Y) < 0.4) {
                    double scrollx = e.DeltaManipulation.Translation.X;
                    double scrolly = e.DeltaManipulation.Translation.Y;
                    Scroll(-scrollx, -scrolly);
                }
            }
        }

        /// <summary>
        /// Clears the current object and the stream panel first. A flick is then used by the first
        /// case that applies: print preview pages, sections, then subflowsheets.
        /// </summary>
        private void BackgroundPanel_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (m_curObject != null)
                UnsetCurObject();
            if (m_bStreamCommandPanelOn)
                HideStreamCommandPanel();
            if (m_touchPoints.Count > 0) {
                if (m_touchFlick) {
                    bool bFlickDone = false;
                    if (m_bPrintPreview) {
                        if (Math.Abs(e.TotalManipulation.Translation.X) > Math.Abs(e.TotalManipulation.Translation.Y)) {
                            // A leftward flick (negative X) passes true.
                            m_pagebreak.NextPage(e.TotalManipulation.Translation.X < 0);
                            bFlickDone = true;
                        }
                    }
                    // Section flicks are ignored when all sections are viewed together, or when
                    // there is only one section.
                    if (!bFlickDone && Flowsheet.SectionsCount > 1 && !Flowsheet.Env.ViewAllSections) {
                        if (Math.Abs(e.TotalManipulation.Translation.X) > Math.Abs(e.TotalManipulation.Translation.Y)) {
                            string sectionname = Flowsheet.NextSection(e.TotalManipulation.Translation.X < 0);
                            if (!string.IsNullOrEmpty(sectionname))
                                SectionSelected(sectionname);
                            bFlickDone = true;
                        }
                    }
                    if (!bFlickDone && Flowsheet.SubflowsheetsCount(false) > 0) {
                        // In a vertical flick, a downward motion (positive Y) opens the parent,
                        // named "MAIN" when that parent has no parent of its own. An upward motion
                        // opens the first subflowsheet.
                        if (Math.Abs(e.TotalManipulation.Translation.X) < Math.Abs(e.TotalManipulation.Translation.Y)) {
                            if(e.TotalManipulation.Translation.Y > 0) {
                                if (m_curFlowsheet.ParentFlowsheet != null) {
                                    string name = m_curFlowsheet.ParentFlowsheet.ParentFlowsheet == null ? "MAIN" : m_curFlowsheet.ParentFlowsheet.FullName;
                                    OpenSubflowsheet(name, false);
                                }
                            }
                            else {
                                if (m_curFlowsheet.SubflowsheetsCount(false) > 0) {
                                    string name = m_curFlowsheet.SubflowsheetName(0, false);
                                    OpenSubflowsheet(name, true);
                                }
                            }
                        }
                        else {
                            // A horizontal flick moves to the next sibling under the same parent,
                            // and only when that parent has more than one subflowsheet.
                            if (m_curFlowsheet.ParentFlowsheet != null &&
                                m_curFlowsheet.ParentFlowsheet.SubflowsheetsCount(false) > 1) {
                                string name = m_curFlowsheet.ParentFlowsheet.NextFlowsheet(e.TotalManipulation.Translation.X < 0, m_curFlowsheet.Name);
                                OpenSubflowsheet(name, false);
                                FireEvent("SubflowsheetOpened", "");
                            }
                        }
                    }
                }
                // A two-finger tap is a gesture with no step zoom, since m_touchScale stays 1.0
                // unless ManipulationDelta zoomed. Such a tap toggles between restoring the saved
                // zoom and zooming in on the box between the fingers.
                if (m_touchPoints.Count == 2 && m_touchScale == 1.0) {
                    if (m_btouchZoomed) {
                        m_btouchZoomed = false;
                        ResetZoom(m_savedScale * m_curFlowsheet.Env.Scale, m_savedOffsetX, m_savedOffsetY, m_savedWidth, m_savedHeight);
                    }
                    else {
                        SaveZoom();
                        double zoomx = (m_touchPoints[0].Position.X + m_touchPoints[1].Position.X)/2.0;
                        double zoomy = (m_touchPoints[0].Position.Y + m_touchPoints[1].Position.Y)/2.0;
                        Point center = new Point(zoomx, zoomy);
                        ScrollViewer view = (ScrollViewer)this.Parent;
                        // The smaller of the two ratios is used so the finger box fits both ways.
                        // On an 800x600 viewport with fingers 200 apart in X and 300 in Y, the
                        // ratios are 4 and 2, so the zoom is 2.
                        double deltax = view.ViewportWidth/(Math.Abs(m_touchPoints[0].Position.X-m_touchPoints[1].Position.X));
                        double deltay = view.ViewportHeight / (Math.Abs(m_touchPoints[0].Position.Y - m_touchPoints[1].Position.Y));
                        Zoom(deltax > deltay ? deltay : deltax, center);
                        m_btouchZoomed = true;
                    }
                }
                // The points are cleared so the next gesture starts counting from zero.
                m_touchPoints.Clear();
            }
        }

        /// <summary>
        /// Positions are reported relative to the parent scroll viewer. The scale and flick state
        /// are reset for each gesture.
        /// </summary>
        private void BackgroundPanel_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            e.ManipulationContainer = (ScrollViewer)this.Parent;
            e.Handled = true;
            m_touchScale = 1.0;
            m_touchFlick = false;
        }

        private void scrview_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // When the extent equals the viewport, nothing can scroll, so the grid is rebuilt only
            // if an offset actually changed.
            if (Math.Abs(e.ExtentHeight - e.ViewportHeight) < 0.00001 && Math.Abs(e.ExtentWidth - e.ViewportWidth) < 0.00001) {
                if (e.HorizontalChange != 0 || e.VerticalChange != 0) {
                    SetupGrid(true, false);
                    if (m_bScaleOn)
                        SetupScale();
                }
            }
            else {
                // Otherwise the grid is rebuilt on every change. The cached offsets and viewport
                // size are refreshed only when one of them differs, and labels are checked against
                // the viewport only while label visibility is on.
                SetupGrid(false, false);
                if (m_bScaleOn)
                    SetupScale();
                if (e.HorizontalOffset != m_viewporthorizontaloffset || 
                    e.VerticalOffset != m_viewportverticaloffset ||
                    e.ViewportWidth != m_viewportWidth || e.ViewportHeight != m_viewportheight) {
                    if (m_bLabelVisibility)
                        CheckViewport(false);
                    m_viewporthorizontaloffset = e.HorizontalOffset;
                    m_viewportverticaloffset = e.VerticalOffset;
                    m_viewportWidth = e.ViewportWidth;
                    m_viewportheight = e.ViewportHeight;
                }
            }
        }

        /// <summary>
        /// Moves are ignored while the batch print dialog is open. Any exception thrown while
        /// handling a move is caught and dropped.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (m_batchPrintDialog != null)
                return;

            try {
                Point pt = e.GetPosition(PfsPanel);
                // The preview timer stops once the pointer moves more than 5 px from where the
                // timer started, on either axis.
                if (m_previewObject != null) {
                    if (Math.Abs(pt.X - m_timerPos.X) > 5 || Math.Abs(pt.Y - m_timerPos.Y) > 5)
                        StopTimer();
                }
                if (m_curCursorMode == (int)CursorModeEnum.Connect && m_dragConnections != null)
                    MoveDragLine(pt, true);
                // Insert mode only moves the element being inserted. It returns before any drag,
                // resize or pan handling.
                if (m_curCursorMode == (int)CursorModeEnum.InsertElement) {
                    if (m_inInsert != null && m_drawingLayer != null) {
                        m_drawingLayer.MoveInsertElement(m_inInsert, pt);
                    }
                    return;
                }
                else if (m_curCursorMode == (int)CursorModeEnum.AutoStream && m_myCursor != null) 
                    m_myCursor.MoveTo(pt);
                // Cursor modes 1 to 3 and AutoStream move the custom cursor along with the
                // pointer.
                if (m_curCursorMode >= 1 && m_curCursorMode <= 3 && m_myCursor != null)
                    m_myCursor.MoveTo(pt);
                // A visible drawing layer gets the move first. If it handles the move, nothing
                // else runs.
                if (m_drawingLayer != null && m_drawingLayer.Visible && m_drawingLayer.OnMouseMove(pt))
                    return;

                // Only one kind of drag is handled per move, checked in this order: handle,
                // empty-area pan, area rubber band, object drag, resize, then panning in a
                // non-Selection mode.
                if (m_dragHandle != null) {
                    m_dragHandle.SetPosition(e);
                }
                else if (m_bEmptyDrag) {
                    // Empty-area drag measures in scroll viewer coordinates, so its own scrolling
                    // does not shift the reference point. It needs a 2 px move before it scrolls.
                    Point newpt = e.GetPosition(this.Parent as ScrollViewer);
                    double deltax = newpt.X - m_curX;
                    double deltay = newpt.Y - m_curY;
                    if (Math.Abs(deltax) >= 2.0 || Math.Abs(deltay) >= 2.0) {
                        m_curX = newpt.X;
                        m_curY = newpt.Y;
                        Scroll(-deltax, -deltay);
                    }
                }
                else if (m_bDragArea) {
                    if (m_curCursorMode == (int)CursorModeEnum.ZoomArea) {
                        // The zoom area keeps the control's aspect ratio once the drag is wider
                        // than 10 px. On an 800x600 control with dx=100 and dy=150, 1.5 exceeds
                        // 0.75, so X becomes the anchor plus 150*800/600, which is 200.
                        double deltax = pt.X - m_dragArea.Points[0].X;
                        double deltay = pt.Y - m_dragArea.Points[0].Y;
                        if (Math.Abs(deltax) > 10.0) {
                            if ((Math.Abs(deltay)/Math.Abs(deltax)) > (ActualHeight/ActualWidth)) {
                                if (deltax > 0.0)
                                    pt.X = m_dragArea.Points[0].X + Math.Abs(deltay) * ActualWidth / ActualHeight;
                                else
                                    pt.X = m_dragArea.Points[0].X - Math.Abs(deltay) * ActualWidth / ActualHeight;
                            }
                            else {
                                if (deltay > 0.0)
                                    pt.Y = m_dragArea.Points[0].Y + Math.Abs(deltax) * ActualHeight / ActualWidth;
                                else
                                    pt.Y = m_dragArea.Points[0].Y - Math.Abs(deltax) * ActualHeight / ActualWidth;
                            }
                        }
                    }
                    // Point 0 is the anchor and point 2 the opposite corner. Point 1 takes the
                    // pointer's X and point 3 its Y. Because Point is a struct, each point is
                    // copied, changed, and put back at the same index.
                    Point point = m_dragArea.Points[1];
                    point.X = pt.X;
                    m_dragArea.Points.RemoveAt(1);
                    m_dragArea.Points.Insert(1, point);
                    point = m_dragArea.Points[2];
                    point.X = pt.X;
                    point.Y = pt.Y;
                    m_dragArea.Points.RemoveAt(2);
                    m_dragArea.Points.Insert(2, point);
                    point = m_dragArea.Points[3];
                    point.Y = pt.Y;
                    m_dragArea.Points.RemoveAt(3);
                    m_dragArea.Points.Insert(3, point);
                }
                else if (m_bInDrag) {
                    // The move must be more than 1 px on some axis. Offsets are measured from
                    // m_baseX/m_baseY, not from the last move.
                    double deltax = Math.Abs(pt.X - m_curX);
                    double deltay = Math.Abs(pt.Y - m_curY);
                    double delta = 1.0;
                    if (deltax > delta || deltay > delta) {
                        // When unlocked with a selection, all selected blocks and streams move
                        // together. Otherwise a single dragged item is handled in the order below.
                        if (!Locked && Selected.Count > 0) {
                            foreach (Pfsobj obj in Selected) {                                
                                if (obj is Block)
                                    ((Block)obj).DragMove(pt.X - m_baseX, pt.Y - m_baseY);
                                else if(obj is Stream)
                                    ((Stream)obj).DragMove(pt.X - m_baseX, pt.Y - m_baseY, true);
                            }                            
                            if(m_drawingLayer != null)
                                m_drawingLayer.DragGroup(pt.X-m_baseX, pt.Y-m_baseY);
                            m_bDragged = true;
                        }
                        else if (m_dragPopup != null) {
                            // For the popup, the base is added to the pointer position rather than
                            // subtracted.
                            m_dragPopup.HorizontalOffset = m_baseX + pt.X;
                            m_dragPopup.VerticalOffset = m_baseY + pt.Y;
                        }
                        else if (m_dragLabel != null) {
                            // Labels and attachments keep their TranslateTransform at index 1 of
                            // their transform group.
                            TranslateTransform transform = (TranslateTransform)((TransformGroup)m_dragLabel.RenderTransform).Children[1];
                            transform.X = pt.X - m_baseX;
                            transform.Y = pt.Y - m_baseY;
                            if (m_dragLabel.Parent is Block)
                                ((Block)m_dragLabel.Parent).Dragged = true;
                            m_bDragged = true;
                        }
                        else if (m_dragAttachment != null) {
                            TranslateTransform transform = (TranslateTransform)((TransformGroup)m_dragAttachment.RenderTransform).Children[1];
                            transform.X = pt.X - m_baseX;
                            transform.Y = pt.Y - m_baseY;
                        }
                        else if(m_dragBlock != null) {
                            m_dragBlock.DragMove(pt.X - m_baseX, pt.Y - m_baseY);
                            m_dragBlock.Dragged = true;
                            m_bDragged = true;
                            if (m_dragConnections != null)
                                MoveDragLine(pt, false);
                        }
                        else if(m_dragLine != null) {
                            // Type 0 moves a corner. Points 1 to 3 follow the pointer on any axis
                            // they share with point 2's original position. For points (10,50),
                            // (10,80), (40,80) and a pointer at (25,90), the result is (25,50),
                            // (25,90), (40,90).
                            if (m_dragType == 0) {
                                Point pt2 = m_dragLine.Points[2];
                                for (int i = 1; i <= 3; i++) {
                                    Point pt1 = m_dragLine.Points[i];
                                    if (pt1.Y == pt2.Y)
                                        pt1.Y = pt.Y;
                                    if (pt1.X == pt2.X)
                                        pt1.X = pt.X;
                                    m_dragLine.Points.RemoveAt(i);
                                    m_dragLine.Points.Insert(i, pt1);
                                }
                            }
                            else {
                                // Type 1 moves the Y of points 1 and 2, and any other type moves
                                // their X, dragging one segment straight across.
                                for (int i = 1; i <= 2; i++) {
                                    Point pt1 = m_dragLine.Points[i];
                                    if (m_dragType == 1)
                                        pt1.Y = pt.Y;
                                    else
                                        pt1.X = pt.X;
                                    m_dragLine.Points.RemoveAt(i);
                                    m_dragLine.Points.Insert(i, pt1);
                                }
                            }
                            m_bDragged = true;
                        }
                        else if (m_dragPageBreak != null) {
                            TranslateTransform transform = m_dragPageBreak.RenderTransform as TranslateTransform;
                            if (transform != null) {
                                transform.X = pt.X - m_baseX;
                                transform.Y = pt.Y - m_baseY;
                            }
                        }
                        // The last position is updated only after the threshold is passed, so
                        // small moves add up until one exceeds it.
                        m_curX = pt.X;
                        m_curY = pt.Y;
                    }
                }
                else if (m_bInResize) {                    
                    // A resize needs more than 2 px of movement. The block's new scale comes from
                    // the model for the pointer position, multiplied by m_curScale.
                    double deltax = Math.Abs(pt.X - m_curX);
                    double deltay = Math.Abs(pt.Y - m_curY);
                    if (deltax > 2.0 || deltay > 2.0) {
                        if (m_dragBlock != null) {
                            double newscale = m_dragBlock.PfsBlock.GetScale(m_curFlowsheet.Env, pt.X, pt.Y);
                            m_dragBlock.DragResize(newscale * m_curScale);
                        }
                        else if(m_dragPageBreak != null) {
                            m_dragPageBreak.Resize(pt.X, pt.Y);
                        }
                        m_curX = pt.X;
                        m_curY = pt.Y;
                    }                    
                }
                else if (m_curCursorMode != (int)CursorModeEnum.Selection && e.LeftButton == MouseButtonState.Pressed) {
                    ScrollViewer view = this.Parent as ScrollViewer;
                    double deltax = pt.X - m_curX;
                    double deltay = pt.Y - m_curY;
                    if (deltax != 0) {
                        double x = view.HorizontalOffset - deltax;
                        if (x < 0.0) x = 0.0;
                        view.ScrollToHorizontalOffset(x);
                    }
                    if (deltay != 0) {
                        double y = view.VerticalOffset - deltay;
                        if (y < 0.0) y = 0.0;
                        view.ScrollToVerticalOffset(y);
                    }
                    m_curX = pt.X;
                    m_curY = pt.Y;
                }
            }
            catch(Exception) { }
        }
    }

}
