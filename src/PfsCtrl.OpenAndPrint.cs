/*
 * Loads flowsheets from files, XML documents or a live model into the control, prints them,
 * previews pages and switches between subflowsheets. Each open path follows the same order: clear
 * the panels and the model, load the model, call RenderFlowsheet to turn it into XAML-built WPF
 * elements, then add the display and connector canvases on top and return to selection mode.
 * Printing and single-page preview share TogglePageFrame, which shows the page frame, scrolls to
 * the origin and later restores the saved scroll offsets. Multi-page preview instead builds
 * separate page canvases in PreviewPanel and hides RootPanel. FireEvent reports opens, locks and
 * preview exits to the host.
 */
namespace PfsCtrl {
    using System.Printing;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Shapes;
    using System.Xml;
    using System.IO;

    using pfslib;
    using System.Collections.Generic;
    using System.Windows.Markup;
    using ISOParser;
    using Path = System.Windows.Shapes.Path;

    public partial class PfsCtrl : UserControl {
        /// <summary>
        /// Ends or cancels the current cursor action on a right-button release and deselects
        /// whatever is selected.
        /// </summary>
        private void OnMouseRightUp(object sender, MouseButtonEventArgs e) {
            // While a batch print is running, m_batchPrintDialog stays set from the first
            // BatchPrint call until the call with a null description, so right clicks are ignored
            // for that whole time.
            if (m_batchPrintDialog!=null) {
                return;
            }
            // Deselecting also closes the block and stream command panels, because they act on the
            // object that was just deselected.
            if (m_curObject!=null) {
                UnsetCurObject();
                if (m_blockCommandPanel.SelectedBlock!=null) {
                    ShowBlockCommandPanel(false, null);
                }
                if (m_bStreamCommandPanelOn) {
                    HideStreamCommandPanel();
                }
            }
            // In these cursor modes a right click leaves the mode and returns to Selection. The
            // plain numbers 9 and 20 are compared as they stand, beside the named modes.
            if (m_curCursorMode<=3||m_curCursorMode==(int)CursorModeEnum.AutoStream||m_curCursorMode==(int)CursorModeEnum.Dropper||m_curCursorMode==(int)CursorModeEnum.Connect||m_curCursorMode==9
                ||m_curCursorMode==(int)CursorModeEnum.InsertElement||m_curCursorMode==20||m_curCursorMode==(int)CursorModeEnum.ZoomArea) {
                if (m_curCursorMode==(int)CursorModeEnum.Connect) {
                    CancelConnection();
                }else if(m_curCursorMode==(int)CursorModeEnum.InsertElement) {
                    // Polygons and polylines take points until the right click, which adds the
                    // last point at the release position in PfsPanel coordinates. Other element
                    // kinds only leave insert mode.
                    if (m_inInsert!=null&&m_drawingLayer!=null) {
                        if (m_inInsert=="Polygon"||m_inInsert=="Polyline") {
                            Point pt = e.GetPosition(PfsPanel);
                            m_drawingLayer.EndInsertElement(m_inInsert, pt);
                        }
                    }
                    // The insert name is cleared and the host is told in every case, even when the
                    // drawing layer is missing.
                    m_inInsert = null;
                    FireEvent("InsertOff","");
                }
                SetCursorMode((int)CursorModeEnum.Selection);
                e.Handled = true;
            }else {
                // In any other mode the right click only ends a drag in progress and records the
                // release point. That point is relative to the control itself, not to PfsPanel.
                m_bInDrag = false;
                m_bDragGroup = false;

                m_curPoint = e.GetPosition(this);
            }
        }
        /// <summary>
        /// Creates a block in the current flowsheet at (100, 100) and builds its view element. The
        /// model name gets a trailing "." before it is passed to the model, and NaN sizes are
        /// passed for the width and height.
        /// </summary>
        public void AddBlock(string model, string name) {
            Block block = new Block();
            block.Style = Resources["Block"] as Style;
            block.Container = this;

            block.PfsBlock = m_curFlowsheet.AddBlock(100, 100, model+".", null, 0, name, float.NaN, float.NaN);
            block.ID = block.PfsBlock.GetID();
            // The field and label box are computed before the element is added and updated, so the
            // first draw already has them.
            block.PfsBlock.CalcField(m_curFlowsheet.Env);
            block.PfsBlock.DrawLabelBox(m_curFlowsheet.Env);

            AddToPfsPanel(block);
            Objects.Add(block);

            block.Update();
            // The creation is recorded in history only after the view is up to date, so an undo
            // finds both the model block and its element in place.
            m_curFlowsheet.AddToHistory(HistoryCode.CREATE, HistorySubcode.BLOCK, block.PfsBlock, null, false);
            block.Icon.Context = m_iconattrib.DocumentElement;
        }
        /// <summary>
        /// Turning thumbnail mode on fixes the base size at 300 by 250 and resizes the main
        /// flowsheet to it. Turning it off only clears the flag and leaves the size as it is.
        /// </summary>
        public void SetThumbnailMode(bool bOn) {
            m_bThumbnail = bOn;
            if (bOn) {
                m_basewidth = 300;
                m_baseheight = 250;
                m_flowsheet.Resize((int)m_basewidth, (int)m_baseheight);
            }
        }

        /// <summary>
        /// Loads a document whose root is read by LoadKBaseXml into the main flowsheet, after
        /// clearing all views and leaving any lock or print preview.
        /// </summary>
        public void OpenXml(XmlDocument doc) {
            m_bReadOnly = false;
            if (m_bLocked) {
                LockFlowsheet(false);
                FireEvent("LockFlowsheet", "False");
            }
            // A saved scale of 0 drops any zoom kept from the previous document.
            m_savedScale = 0;
            PfsPanel.Children.Clear();
            m_displaycanvas.Children.Clear();
            // The first entry of m_flowsheets always wraps the main flowsheet, so it becomes the
            // active wrapper again and the current flowsheet is reset to the main one.
            m_activeFlowsheet = m_flowsheets[0];
            m_activeFlowsheet.Clear();
            m_flowsheet.Clear();
            m_curFlowsheet = m_flowsheet;
            ResetPanel();
            if (m_bPrintPreview) {
                ResetPrintPreview();
            }

            // For the kinetic reaction icon type, fresh marker and drawing layers are made before
            // loading, because RenderFlowsheet later stacks the drawing layer above the flowsheet
            // canvas and draws it.
            if(m_icontype == (int)Block.IconTypeEnum.KineticReaction) {
                m_markerLayer = new MarkerLayer(PfsPanel, this);
                m_drawingLayer = new Drawing(PfsPanel, this, m_curFlowsheet);
                m_drawingLayer.DataContext = m_iconattrib.DocumentElement;
                m_drawingLayer.SetSize(PfsRootPanel.ActualWidth, PfsRootPanel.ActualHeight);
            }
            m_flowsheet.LoadKBaseXml(doc.DocumentElement);

            // The zoom is fitted to the whole document before rendering, so the new elements are
            // built at that zoom.
            ZoomFull(true);
            RenderFlowsheet(m_flowsheet);
            PfsPanel.Children.Add(m_displaycanvas);
            PfsPanel.Children.Add(m_connectorcanvas);
            SetCursorMode((int)CursorModeEnum.Selection);
        }
        /// <summary>
        /// Opens a file by its extension and, for XML, by its root element name, and loads it into
        /// the main flowsheet. The extension test is an exact string match, so ".BKP" is read as
        /// XML.
        /// </summary>
        public void OpenFile(string sFilename) {
            // The folder is kept for ReopenFile, which resolves bare file names against it.
            m_folder = System.IO.Path.GetDirectoryName(sFilename);
            FireEvent("FileOpened", sFilename);

            PfsPanel.Children.Clear();
            m_displaycanvas.Children.Clear();
            m_flowsheet.Clear();
            ResetPanel();

            string ext = System.IO.Path.GetExtension(sFilename);
            // A ".bkp" file is read twice: BkpParser turns it into an XmlDocument, and a
            // PfsStreamReader on the same file is passed beside it to LoadPFD. The reader is
            // disposed as soon as loading ends.
            if (ext==".bkp") {
                FireEvent("IconType", "0");
                BkpParser parser = new BkpParser();
                XmlDocument txtDoc = parser.Open(sFilename);
                using (PfsStreamReader pfsReader = new PfsStreamReader(sFilename)) {
                    m_flowsheet.LoadPFD(pfsReader, txtDoc, ext);
                }
            }else if(ext==".ads"){
                m_flowsheet.OpenAdsFile(sFilename);
            }else {
                XmlDocument doc = new XmlDocument();
                doc.Load(sFilename);
                // Root names are tested in this order, so a "PFD" root goes to LoadHysysXml even
                // if it also carries a schema-location attribute. Only a root that matches none of
                // the names but has xsi:noNamespaceSchemaLocation goes to LoadKBaseXml.
                if (doc.DocumentElement.Name=="PFD") {
                    FireEvent("IconType", "1");
                    m_flowsheet.LoadHysysXml(doc, null, false);
                }else if (doc.DocumentElement.Name=="PlantModel") {
                    // A "PlantModel" document is converted by the ISO parser into the control's
                    // own XML and loaded with LoadXml. The converted document is also saved as
                    // "<name>-iso-out.xml", and because the path has no folder it is written to
                    // the working directory.
                    Parser parser = new Parser(); //iso parser
                    parser.Load(doc);
                    XmlDocument newdoc = parser.GenXml(false);
                    string fileonly = System.IO.Path.GetFileNameWithoutExtension(sFilename);
                    newdoc.Save(fileonly + "-iso-out.xml");
                    m_flowsheet.LoadXml(newdoc.DocumentElement);
                }else if (doc.DocumentElement.Name=="Schematic") {
                    m_flowsheet.LoadABEXml(doc.DocumentElement);
                }else if(doc.DocumentElement.Attributes["xsi:noNamespaceSchemaLocation"] != null) {
                    // As in OpenXml, the kinetic reaction icon type needs a new drawing layer
                    // bound to the icon attributes before the KBase load. Here no new marker layer
                    // is made.
                    if(m_icontype==(int)Block.IconTypeEnum.KineticReaction) {
                        m_drawingLayer = new Drawing(PfsPanel, this, m_curFlowsheet);
                        m_drawingLayer.DataContext = m_iconattrib.DocumentElement;
                        m_drawingLayer.SetSize(PfsRootPanel.ActualWidth, PfsRootPanel.ActualHeight);
                    }
                    m_flowsheet.LoadKBaseXml(doc.DocumentElement);
                }else {
                    m_flowsheet.LoadXml(doc.DocumentElement);
                }
            }
            // The main wrapper becomes active again before rendering, whatever subflowsheet was
            // active before.
            m_activeFlowsheet = m_flowsheets[0];
            RenderFlowsheet(m_flowsheet);
            PfsPanel.Children.Add(m_displaycanvas);
            PfsPanel.Children.Add(m_connectorcanvas);

            SetCursorMode((int)CursorModeEnum.Selection);
        }
        /// <summary>
        /// Joins the folder of the last OpenFile call and a bare file name with a backslash, then
        /// opens the result. For example, folder "C:\\work" and "a.xml" give "C:\\work\\a.xml".
        /// </summary>
        public void ReopenFile(string filename) {
            filename = m_folder+"\\"+filename;
            OpenFile(filename);
        }
        public void RenderAPlusFlowsheet(pfslib.Flowsheet curSheet) {
            // Setting this flag makes OpenSubflowsheet pass requests to the host as events instead
            // of switching the view itself.
            m_bInAspenPlus = true;
            // The model raises its events on its main flowsheet, which the host made.
            curSheet.Root.FlowsheetEvent -= m_flowsheet_FlowsheetEvent;
            curSheet.Root.FlowsheetEvent += m_flowsheet_FlowsheetEvent;
            PfsPanel.Children.Clear();
            m_displaycanvas.Children.Clear();
            ResetPanel();
            // As in the other open paths, the display and connector canvases go above the
            // flowsheet canvas.
            RenderFlowsheet(curSheet);
            PfsPanel.Children.Add(m_displaycanvas);
            PfsPanel.Children.Add(m_connectorcanvas);
            SetCursorMode((int)CursorModeEnum.Selection);
        }
        /// <summary>
        /// Copies the smart icon context of every block whose icon is a smart icon from its view
        /// element back to its model block, so the model carries the current context when it is
        /// saved. Other objects and blocks are skipped.
        /// </summary>
        public void SaveSmartIconContext() {
            foreach (Pfsobj pfsobj in Objects) {
                if (pfsobj is Block) {
                    Block blk = (Block)pfsobj;
                    if (blk.Icon!=null&&blk.Icon.SmartIcon) {
                        blk.PfsBlock.SmartIconContext = blk.Icon.SmartIconContext;
                    }
                }
            }
        }
        /// <summary>
        /// Writes the flowsheet canvas as a PNG at 96 DPI, so one device-independent unit becomes
        /// one pixel. For example, a base size of 800.7 by 600.2 gives an 800 by 600 image, because
        /// the sizes are truncated.
        /// </summary>
        public void SaveBitmap(string filename) {
            // The canvas is measured and arranged at the base size first, so its layout is current
            // even when the view is scrolled or zoomed.
            PfsCanvas.Measure(new Size((int)(BaseWidth),(int)(BaseHeight)));
            PfsCanvas.Arrange(new Rect(new Size((int)(BaseWidth), (int)(BaseHeight))));
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)(BaseWidth),(int)(BaseHeight),96,96, PixelFormats.Pbgra32);
            rtb.Render(PfsCanvas);
            // The drawing layer is rendered into the same bitmap after the canvas, so it appears
            // on top of the flowsheet.
            if (m_drawingLayer!=null) {
                rtb.Render(m_drawingLayer);
            }
            PngBitmapEncoder pe = new PngBitmapEncoder();
            pe.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = System.IO.File.Create(filename)) {
                pe.Save(fs);
            }
        }
        /// <summary>
        /// Writes the ADS data pulled from the main flowsheet to a new document under an empty
        /// root. It writes nothing unless an ADS top object was given to OpenHysysXml.
        /// </summary>
        public void CreateAdsMetadata(string filename) {
            if (m_adbtop!=null) {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<root></root>");
                m_flowsheet.ExtractAds(doc);
                doc.Save(filename);
            }
        }
        /// <summary>
        /// Unlike CreateAdsMetadata, this adds to "Ads-Metadata.xml" in the working directory if
        /// that file exists, and otherwise starts from an empty root. It then saves the result back
        /// to the same file.
        /// </summary>
        public void ExtractAdsMetadata() {
            XmlDocument doc = new XmlDocument();
            string filepath = "Ads-Metadata.xml";
            if (File.Exists(filepath)) {
                doc.Load(filepath);
            } else {
                doc.LoadXml("<root></root>");
            }
            m_flowsheet.ExtractAds(doc);
            doc.Save(filepath);
        }
        /// <summary>
        /// Loads the document with LoadHysysXml and, when an ADS top object is given, links the
        /// model to that database first.
        /// </summary>
        public void OpenHysysXml(XmlDocument doc, BelneLia.Adb.Interfaces.IAdbTop adbtop) {
            PfsPanel.Children.Clear();
            m_displaycanvas.Children.Clear();
            m_flowsheet.Clear();

            bool bExist = false;
            if (adbtop!=null) {
                m_adbtop = adbtop;
                m_adbtoprec = new BelneLia.Adb.Acs.AcsTopRecord(m_adbtop);
                m_flowsheet.AdbTop = m_adbtop;
                m_flowsheet.AcsFlowsheet = m_adbtoprec.Flowsheet;

                // Whether the database already holds this flowsheet's objects is checked before
                // loading, and the result is passed to LoadHysysXml. Units and components are
                // loaded before the document that uses them.
                bExist = m_flowsheet.AdsPfsObjectExists(m_adbtoprec.Flowsheet);
                m_flowsheet.LoadDefaultUnits(m_adbtoprec.Case);
                m_flowsheet.LoadComponents(m_adbtoprec.ComponentList);
            }
            ResetPanel();

            m_flowsheet.LoadHysysXml(doc, null, bExist);
            m_activeFlowsheet = m_flowsheets[0];
            RenderFlowsheet(m_flowsheet);
            // The ADS objects are linked only after RenderFlowsheet, because LoadAdsObjects
            // searches m_curFlowsheet, which RenderFlowsheet sets.
            if (adbtop!=null) LoadAdsObjects();
            PfsPanel.Children.Add(m_displaycanvas);
            PfsPanel.Children.Add(m_connectorcanvas);
            SetCursorMode((int)CursorModeEnum.Selection);
        }
        /// <summary>
        /// Prints the flowsheet as pages after leaving any print preview. The page-break marks are
        /// hidden so they do not print, and the page frame is shown for the time of the dialog.
        /// </summary>
        public void Print() {
            if (m_bPrintPreview) {
                // Page "0" makes PrintPreview leave the preview, so the page frame below starts
                // from the normal view.
                PrintPreview("0");
                FireEvent("PrintPreviewExit", null);
            }
            if(m_pagebreak!=null) {
                m_pagebreak.Visibility = Visibility.Hidden;
            }
            TogglePageFrame(true, false);
            CheckViewport(true);
            PrintDialog dlg = new PrintDialog();
            // The orientation comes from the Landscape node of the page settings and is set before
            // the dialog opens, so the dialog shows it as the default.
            dlg.PrintTicket.PageOrientation = IsLandscapeMode() ? PageOrientation.Landscape : PageOrientation.Portrait;
            if (dlg.ShowDialog() == true) {
                PfsPagenator pagenator = new PfsPagenator(RootPanel, m_pagebreak);
                dlg.PrintDocument(pagenator, "pfs panel");
            }
            // The frame is hidden and the scroll position restored whether or not the dialog was
            // confirmed.
            TogglePageFrame(false, false);
            if(m_pagebreak!=null) {
                m_pagebreak.Visibility = Visibility.Visible;
            }
        }
        public void BatchPrint(string description) {
            // A null description ends the batch, so the next batch shows the print dialog again;
            // the dialog is otherwise shown once and reused for every page, and when it was
            // cancelled no page of the batch is printed.
            if (description==null) {
                m_batchPrintDialog = null;
                return;
            }
            if (m_pagebreak!=null) {
                m_pagebreak.Visibility = Visibility.Hidden;
            }
            TogglePageFrame(true, false);
            CheckViewport(true);
            if (m_batchPrintDialog == null) {
                m_batchPrintDialog = new PrintDialog();
                // The orientation and the chosen printer come from the first call of the batch;
                // later calls reuse the same dialog without asking again.
                m_batchPrintDialog.PrintTicket.PageOrientation = IsLandscapeMode() ? PageOrientation.Landscape : PageOrientation.Portrait;
                // The cancel flag is only set when the dialog is created, so it holds for every
                // later page of the same batch.
                m_bBatchPrintCancelled = m_batchPrintDialog.ShowDialog() != true;
            }
            if (!m_bBatchPrintCancelled) {
                PfsPagenator pagenator = new PfsPagenator(RootPanel, m_pagebreak);
                // The description becomes the print job name, so each call of the batch is a
                // separate job.
                m_batchPrintDialog.PrintDocument(pagenator, description);
            }
            TogglePageFrame(false, false);
            if (m_pagebreak!=null) {
                m_pagebreak.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Reads the Landscape node of the page settings without regard to case, so "true" or
        /// "TRUE" both mean landscape. A missing node or any other text means portrait. The page
        /// settings document must be loaded before this is called.
        /// </summary>
        private bool IsLandscapeMode() {
            XmlNode node = m_pagesetting.DocumentElement.SelectSingleNode("Landscape");
            if (node!=null&&node.InnerText.ToUpper()=="TRUE") return true;
            return false;
        }
        /// <summary>
        /// The page string chooses the preview. "0" leaves preview, a single number n shows page n
        /// in the page frame, and a string with "," or "-" shows several pages at once in
        /// PreviewPanel.
        /// </summary>
        public void PrintPreview(string page) {
            if (page.Contains(",")||page.Contains("-")) {
                if (m_bPrintPreview) {
                    ResetPrintPreview();
                }
                // Mode 2 lays out two pages side by side; a "-" gives mode 3, a two-by-two grid.
                int pagemode = 2;
                string[] sPages;
                if (page.Contains("-")) {
                    pagemode = 3;
                    sPages = page.Split(new char[] { ' ' });
                } else {
                    sPages = page.Split(new char[] { ',' });
                }
                // The first number is one-based, so "3,4" starts the layout at page index 2. The
                // multi-page preview locks the flowsheet as well.
                ShowPreviewPanel(pagemode, int.Parse(sPages[0])-1);
                m_bPrintPreview = true;
                m_bMultiPagePreview = true;
                LockFlowsheet(true);
                FireEvent("LockFlowsheet", "True");
                return;
            }

            int n = int.Parse(page);
            // When coming from a multi-page preview, its panel is hidden first. Clearing the flag
            // for a non-zero page lets the single-page setup below run again.
            if(PreviewPanel.IsVisible) {
                PreviewPanel.Visibility = Visibility.Hidden;
                RootPanel.Visibility = Visibility.Visible;
                if (n!=0) {
                    m_bPrintPreview = false;
                }
            }
            if(n==0) {
                if (m_bPrintPreview) {
                    ResetPrintPreview();
                }
                return;
            }
            // The single-page setup runs only on entry into preview. Later calls with another page
            // number only move the frame through SetPage.
            if (!m_bPrintPreview) {
                if(m_pagebreak!=null) {
                    m_pagebreak.Visibility = Visibility.Hidden;
                }
                ((Path)PageFrame.Children[1]).Stroke = Brushes.Black;
                ((Path)PageFrame.Children[2]).Fill = Brushes.Gray;
                TogglePageFrame(true, true);
                m_bPrintPreview = true;
                m_bMultiPagePreview = false;
                LockFlowsheet(true);
                FireEvent("LockFlowsheet", "True");
                CheckViewport(true);
            }
            m_pagebreak.SetPage(n-1);
        }
        /// <summary>
        /// Leaves either kind of preview and returns the control to normal editing.
        /// </summary>
        private void ResetPrintPreview() {
            // A read-only flowsheet stays locked, but the host is still told "False".
            if (!m_bReadOnly)
                LockFlowsheet(false);
            FireEvent("LockFlowsheet", "False");
            // A multi-page preview only hid RootPanel behind PreviewPanel; it showed no page frame.
            if (m_bMultiPagePreview) {
                PreviewPanel.Visibility = Visibility.Hidden;
                RootPanel.Visibility = Visibility.Visible;
            } else {
                TogglePageFrame(false, true);
            }
            m_bPrintPreview = false;
            if(m_pagebreak!=null) {
                m_pagebreak.Visibility = Visibility.Visible;
            }
            ((Path)PageFrame.Children[1]).Stroke = Brushes.White;
            ((Path)PageFrame.Children[2]).Fill = Brushes.White;
            // The grid is rebuilt with SetupGrid(false, false), the same call RenderFlowsheet
            // makes, because ShowPreviewPanel set it up with SetupGrid(true, true).
            SetupGrid(false, false);
        }
        /// <summary>
        /// Scaling is applied before translating, so the offsets are in output units. For example,
        /// point (10, 10) with scale 0.5 and offsets (5, 5) ends at (10, 10).
        /// </summary>
        private void SetTransform(Canvas cv, double scale, double offx, double offy) {
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform(scale, scale));
            tg.Children.Add(new TranslateTransform(offx, offy));
            cv.RenderTransform = tg;
        }
        /// <summary>
        /// Builds one preview page: a bordered box at (left, top) with a clipped inner canvas inset
        /// by the margin on each side, plus a gray shadow. The inner canvas is returned so the page
        /// content can be put into it.
        /// </summary>
        private Canvas CreatePreviewCanvas(double left, double top, double width, double height, double margin) {
            Canvas result = new Canvas();
            Border border = new Border(); //Create the Border for the page
            Canvas.SetTop(border, top);
            Canvas.SetLeft(border, left);
            border.Width = width;
            border.Height = height;
            border.BorderBrush = new SolidColorBrush(Colors.Black);
            border.BorderThickness = new Thickness(2);
            result.Children.Add(border);
            PreviewPanel.Children.Add(result);

            // Clipping keeps the page content inside the page box, since the content is a whole
            // flowsheet moved and scaled onto this page.
            Canvas child = new Canvas();
            border.Child = child;
            child.Width = width-margin*2;
            child.Height = height-margin*2;
            child.ClipToBounds = true;

            Path framepath = new Path();
            result.Children.Add(framepath);
            framepath.Fill = new SolidColorBrush(Colors.Gray);

            // The shadow is an L-shape 10 units wide along the right and bottom edges, shifted 10
            // units down and right. For left 30, top 30, width 200 and height 300, it spans x
            // 230–240 from y 40 to 340, and y 330–340 from x 40 to 240.
            StreamGeometry shadowGeometry = new StreamGeometry();
            shadowGeometry.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext ctx = shadowGeometry.Open()) {
                double shadowmargin = 10;
                ctx.BeginFigure(new Point(left+width, top+shadowmargin), true, true);
                ctx.LineTo(new Point(left+width+shadowmargin, top+shadowmargin), true, true);
                ctx.LineTo(new Point(left+width+shadowmargin, top+height+shadowmargin), true, true);
                ctx.LineTo(new Point(left+shadowmargin, top+height+shadowmargin), true, true);
                ctx.LineTo(new Point(left+shadowmargin, top+height), true, true);
                ctx.LineTo(new Point(left+width, top+height), true, true);
                ctx.LineTo(new Point(left+width, top+shadowmargin), true, true);
            }
            // Freezing makes the geometry read-only, which WPF lets it share and render at lower
            // cost.
            shadowGeometry.Freeze();
            framepath.Data = shadowGeometry;
            return child;
        }

        /// <summary>
        /// Links each model block and stream to the database object with the same ID. Blocks are
        /// searched with kind 1 and streams with kind 2, and database objects with no matching
        /// model object are skipped.
        /// </summary>
        private void LoadAdsObjects() {
            var flowsheet = m_adbtoprec.Flowsheet;
            var blocks = flowsheet.Blocks;
            for(int i=0; i<blocks.Length; i++) {
                var adsblock = blocks.ValueAtLocation(i);
                var block = m_curFlowsheet.SearchBlock(adsblock.ID, 1) as pfslib.Block;
                if(block!=null) {
                    block.AcsBlock = adsblock;
                }
            }
            var streams = flowsheet.Streams;
            for(int i=0; i<streams.Length; i++) {
                var adsstream = streams.ValueAtLocation(i);
                var stream = m_curFlowsheet.SearchBlock(adsstream.ID, 2) as pfslib.Stream;
                if(stream!=null) {
                    stream.AcsStream = adsstream;
                }
            }
        }
        /// <summary>
        /// Shows or hides the page frame used by printing and single-page preview. Calls must
        /// alternate on and off, because turning it on overwrites the saved scroll offsets that
        /// turning it off restores.
        /// </summary>
        private void TogglePageFrame(bool bOn, bool bPrintPreview) {
            if (bOn) {
                // The PageBreak object is made on first use and loads the page settings once.
                // After that the same object is reused, so the settings are not read again.
                if(m_pagebreak==null) {
                    m_pagebreak = new PageBreak(this);
                    if(m_pagesetting!=null) {
                        m_pagebreak.LoadPageSetting(m_pagesetting);
                    }
                }
                // PageFrame's first three children are used as the background, frame line and
                // shadow paths, in this order.
                Path background = PageFrame.Children[0] as Path;
                Path framepath = PageFrame.Children[1] as Path; 
                Path shadowpath = PageFrame.Children[2] as Path;
                m_pagebreak.SetPageFrame(background, framepath, shadowpath, bPrintPreview);
                PageFrame.Visibility = Visibility.Visible;
                XmlNode node = m_pagesetting.DocumentElement.SelectSingleNode("Title");
                if(node!=null) {
                    PageTitle.Text = node.InnerText;
                }
                PageBackground.Visibility = Visibility.Visible;
                XmlNode wnode = m_pagesetting.DocumentElement.SelectSingleNode("Watermark");
                if (wnode!=null) {
                    double left;
                    double top;
                    // The watermark is placed at (300, 500) in landscape and (200, 600) in
                    // portrait. With no Watermark node, the box keeps its last position and text.
                    if (IsLandscapeMode()) {
                        left = 300;
                        top = 500;
                    } else {
                        left = 200;
                        top = 600;
                    }
                    Canvas.SetTop(WatermarkBox, top);
                    Canvas.SetLeft(WatermarkBox, left);
                    Watermark.Text = wnode.InnerText;
                }
                // The control must sit directly in a ScrollViewer. The view is scrolled to the
                // origin so the first page lines up with the viewport.
                ScrollViewer viewer = this.Parent as ScrollViewer;
                m_savedxoffset = viewer.HorizontalOffset;
                m_savedyoffset = viewer.VerticalOffset;
                viewer.ScrollToHorizontalOffset(0);
                viewer.ScrollToVerticalOffset(0);
            } else {
                PageFrame.Visibility = Visibility.Hidden;
                PageBackground.Visibility = Visibility.Hidden;
                // Turning the frame off assumes the PageBreak object was already made by an
                // earlier call that turned it on.
                m_pagebreak.ResetPageFrame();
                ScrollViewer viewer = this.Parent as ScrollViewer;
                viewer.ScrollToHorizontalOffset(m_savedxoffset);
                viewer.ScrollToVerticalOffset(m_savedyoffset);
            }
        }
        /// <summary>
        /// Builds the multi-page preview. Page canvases are laid out in PreviewPanel, each page
        /// gets its own copy of the flowsheet moved to that page, and then RootPanel is hidden.
        /// </summary>
        private void ShowPreviewPanel(int pagemode, int firstpage) {
            if (m_pagebreak==null) {
                m_pagebreak = new PageBreak(this);
                if (m_pagesetting!=null) {
                    m_pagebreak.LoadPageSetting(m_pagesetting);
                }
            }
            PreviewPanel.Children.Clear();
            double margin = 30;
            // Mode 1 gives one page, mode 2 two pages in one row, and mode 3 a two-by-two grid.
            int nx = pagemode==1 ? 1 : 2;
            int ny = pagemode==3 ? 2 : 1;
            ScrollViewer viewer = (ScrollViewer)this.Parent;
            // Each page gets an equal share of the viewport after 30-unit gaps. For example, a
            // 1000 by 700 viewport in mode 3 gives pages (1000-90)/2 = 455 wide and (700-90)/2 =
            // 305 high.
            double initwidth = (viewer.ViewportWidth-margin*(nx+1))/nx;
            double initheight = (viewer.ViewportHeight-margin*(ny+1))/ny;
            double width, height;
            // GetPageSize may change the proposed page size through its ref arguments. The width
            // and height it returns are used below as the content scale and as
            // CreatePreviewCanvas's margin.
            m_pagebreak.GetPageSize(ref initwidth, ref initheight, out width, out height);
            double offsetx, offsety;
            m_pagebreak.GetPageOffset(firstpage, width, out offsetx, out offsety);
            List<Canvas> pagelist = new List<Canvas>();
            // Pages are made row by row, so list index n is page firstpage+n.
            for (int i = 0; i<ny; i++) {
                for (int j = 0; j<nx; j++) {
                    Canvas pages = CreatePreviewCanvas(margin+j*(initwidth+margin), margin+i*(initheight+margin), initwidth, initheight, height);
                    pagelist.Add(pages);
                }
            }

            // The grid is set up for preview before the XAML is made, and the string SetupGrid
            // returns is passed to the XAML writer.
            string svc = SetupGrid(true, true);
            MemoryStream stream1 = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream1);
            m_flowsheet.GenXamlFile(writer, false, true, false, svc);
            writer.Flush();
            stream1.Position = 0;
            // The XAML text is kept, because a WPF element can have only one parent; every other
            // page parses its own copy from this text.
            string srcTxt = new StreamReader(stream1).ReadToEnd();
            stream1.Position = 0;
            Canvas pageItem = XamlReader.Load(stream1) as Canvas;
            SetTransform(pageItem, width, offsetx, offsety);
            pagelist[0].Children.Clear();
            pagelist[0].Children.Add(pageItem);
            pageItem.DataContext = m_pfsattrib.DocumentElement;
            if (nx*ny>1) {
                int n = 0;
                for (int i = 0; i<ny; i++) {
                    for (int j = 0; j<nx; j++) {
                        if (i!=0||j!=0) {
                            // n counts the pages after the first in row order, so each copy gets
                            // the offset of page firstpage+n and goes into the matching page
                            // canvas.
                            m_pagebreak.GetPageOffset(++n+firstpage, width, out offsetx, out offsety);
                            MemoryStream stream2 = new MemoryStream();
                            writer = new StreamWriter(stream2);
                            writer.Write(srcTxt);
                            writer.Flush();
                            stream2.Position = 0;
                            Canvas pageItem2 = XamlReader.Load(stream2) as Canvas;
                            SetTransform(pageItem2, width, offsetx, offsety);
                            pageItem2.DataContext = m_pfsattrib.DocumentElement;
                            pagelist[n].Children.Add(pageItem2);
                        }
                    }
                }
            }
            PreviewPanel.Visibility = Visibility.Visible;
            RootPanel.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Rebuilds the view of a flowsheet from scratch. The model is drawn, written out as XAML
        /// and read back as a canvas of elements, and then those elements are wired to the control.
        /// </summary>
        public void RenderFlowsheet(pfslib.Flowsheet flowsheet) {
            Objects.Clear();
            // The main flowsheet is sized to the root panel, even when the flowsheet passed in is
            // a subflowsheet.
            m_flowsheet.Resize((int)PfsRootPanel.Width, (int)PfsRootPanel.Height);
            m_curFlowsheet = flowsheet;
            // The control's snap and grid hold for every flowsheet it shows.
            flowsheet.Env.SnapOn = m_bSnapOn;
            flowsheet.Env.Grid = m_grid;
            SetupGrid(false, false);
            flowsheet.Draw0();
            // Keeps the label and line sizes of the current zoom (a redraw keeps the zoom).
            SetVisibility(false);
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            StreamWriter writer = new StreamWriter(memoryStream);

            // The label flag is inverted here, so labels are turned off in the XAML when
            // m_bLabelVisibility is false.
            flowsheet.GenXaml(writer, false, false, null, !m_bLabelVisibility ,true);
            writer.Flush();
            memoryStream.Position = 0;
            m_pfscanvas = System.Windows.Markup.XamlReader.Load(memoryStream) as System.Windows.Controls.Canvas;

            // Stream charts are moved out to the display canvas before the canvas joins the panel,
            // so they draw above every block and stream.
            foreach (UIElement elem in m_pfscanvas.Children) {
                if (elem is Stream) {
                    StreamAttachment((Stream)elem);
                }
            }

            PfsPanel.Children.Add(m_pfscanvas);
            // The drawing layer is removed and added again so it stays above the new flowsheet
            // canvas.
            if(m_drawingLayer!=null) {
                PfsPanel.Children.Remove(m_drawingLayer);
                PfsPanel.Children.Add(m_drawingLayer);
            }
            // Elements are mapped to their model objects before the drawing layer renders, and
            // before FilterObject runs on the mapped objects.
            MapPfsObjects(m_pfscanvas);
            if(m_drawingLayer!=null) {
                m_drawingLayer.RenderDrawing(flowsheet.Env, false);
            }
            // Every block is drawn: while one section is viewed, the others are hidden again.
            if (!flowsheet.Env.ViewAllSections)
                FilterObject();
        }
        /// <summary>
        /// Adds the elements for objects queued in the model since the last render, without
        /// rebuilding the whole canvas, and then empties the queue.
        /// </summary>
        public void RenderQueued(pfslib.Flowsheet flowsheet) {
            MemoryStream memoryStream = new MemoryStream();
            StreamWriter writer = new StreamWriter(memoryStream);
            flowsheet.GenXamlQueued(writer);
            writer.Flush();
            memoryStream.Position = 0;
            Canvas panel = System.Windows.Markup.XamlReader.Load(memoryStream) as System.Windows.Controls.Canvas;
            int cnt = panel.Children.Count;
            // The loop always takes the first child and removes it from the parsed panel, because
            // an element must leave its parent before it can join another. Running cnt times
            // empties the panel.
            for(int i=0; i<cnt; i++) {
                UIElement child = panel.Children[0];
                panel.Children.Remove(child);
                // Only an element of exactly type Canvas is taken as a wrapper for a group member,
                // so types derived from Canvas go to the other branch. Its tag is split on ".",
                // and tag "a.b" gives SearchGroup("b", "a").
                if (child.GetType() == typeof(Canvas)) {
                    Canvas cv = (Canvas)child;
                    string[] s = ((string)cv.Tag).Split(new char[] { '.' });
                    UIElement elem= cv.Children[0];
                    cv.Children.Remove(elem);
                    Group group = SearchGroup(s[1], s[0]);
                    // If no group matches, the wrapped element is dropped and not shown.
                    if (group!=null) {
                        group.Children.Add(elem);
                        group.LoadObject(this, elem);
                    }
                } else {
                    if (child is Stream) {
                        StreamAttachment((Stream)child);
                    }
                    AddToPfsPanel((Pfsobj)child);
                    MapObject(child);
                }
            }
            flowsheet.ClearQueue();
        }
        /// <summary>
        /// Moves a stream's pie chart, PSD chart and global data elements to the display canvas,
        /// and keeps references to them on the stream so they can still be reached.
        /// </summary>
        internal void StreamAttachment(Stream stream) {
            // Going backward keeps the loop correct when children are removed during the loop.
            for (int i=stream.Children.Count-1; i>=0; i--) {
                UIElement child = stream.Children[i];
                if (child is Piechart || child is PSDchart || child is StreamGlobal) {
                    stream.Children.Remove(child);
                    m_displaycanvas.Children.Add(child);
                    if (child is Piechart) {
                        stream.PieChart = (Piechart)child;
                        // The charts are made visible only when the main flowsheet shows
                        // compositions; otherwise they keep the visibility given in the XAML.
                        if (m_flowsheet.ViewComposition) {
                            stream.PieChart.Visibility = Visibility.Visible;
                        }
                    } else if (child is PSDchart) {
                        stream.PSDchart = (PSDchart)child;
                        if (m_flowsheet.ViewComposition) {
                            stream.PSDchart.Visibility = Visibility.Visible;
                        }
                    } else if (child is StreamGlobal) {
                        StreamGlobal streamGlobal = (StreamGlobal)child;
                        streamGlobal.PfsCtrl = this;
                        stream.StreamGlobal = streamGlobal;
                    }
                }
            }
        }
        /// <summary>
        /// Switches the view to another flowsheet of the same model. Nothing happens if that
        /// flowsheet is already active or its name does not resolve.
        /// </summary>
        public void OpenSubflowsheet(string flowsheetname, bool bRelative) {
            if (m_activeFlowsheet.Name==flowsheetname)
                return;
            bool bNew = false;
            pfslib.Flowsheet flowsheet;
            // "MAIN" means the main flowsheet. Dotted names and non-relative requests are resolved
            // from the main flowsheet, and other names from the current one.
            if(flowsheetname=="MAIN") {
                flowsheet = m_flowsheet;
            } else if(!bRelative || flowsheetname.Contains(".")) {
                flowsheet = m_flowsheet.Subflowsheet(flowsheetname);
            } else {
                flowsheet = m_curFlowsheet.Subflowsheet(flowsheetname);
            }

            if(flowsheet==null) { return; }

            // When the view shows a host-made model, the host is asked to switch, and the control
            // changes nothing.
            if(m_bInAspenPlus) {
                FireEvent("OpenSubflowsheet", flowsheet.FullName);
                return;
            }

            Flowsheet activeFlowsheet = null;

            // Each flowsheet has at most one wrapper in m_flowsheets, which keeps its viewport and
            // attributes between visits. A wrapper is made on the first visit.
            foreach(Flowsheet f in m_flowsheets) {
                if(f._flowsheet == flowsheet) {
                    activeFlowsheet = f; break;
                }
            }
            PfsPanel.Children.Remove(m_pfscanvas);
            PfsPanel.Children.Remove(m_displaycanvas);

            ScrollViewer viewer = this.Parent as ScrollViewer;
            // The viewport and attributes are saved on the outgoing wrapper before the canvases
            // are replaced.
            m_activeFlowsheet.SaveViewport(PfsRootPanel, viewer);
            m_activeFlowsheet.PfsAttrib = m_pfsattrib;

            if (activeFlowsheet==null) {
                activeFlowsheet = new Flowsheet(flowsheet);
                m_flowsheets.Add(activeFlowsheet);
            }

            // New flowsheet and display canvases are made and bound to the current attributes,
            // because the old ones stay with the outgoing view.
            m_pfscanvas = new Canvas();
            m_pfscanvas.DataContext = m_pfsattrib.DocumentElement;
            PfsPanel.Children.Add(m_pfscanvas);
            m_displaycanvas = new Canvas();
            m_displaycanvas.DataContext = m_pfsattrib.DocumentElement;

            m_activeFlowsheet = activeFlowsheet;

            if(!bNew) {
                ResetPanel();
                int Width = (int)PfsRootPanel.Width;
                int Height = (int)PfsRootPanel.Height;
                flowsheet.Resize(Width, Height);
                RenderFlowsheet(flowsheet);
            } else {
                m_activeFlowsheet.RestoreViewport(PfsRootPanel, viewer);
                m_pfsattrib = m_activeFlowsheet.PfsAttrib;
                RootPanel.Width = PfsRootPanel.Width;
                RootPanel.Height = PfsRootPanel.Height;
                BasePanel.Width = PfsRootPanel.Width;
                BasePanel.Height = PfsRootPanel.Height;
                m_curFlowsheet = flowsheet;

                PfsPanel.Children.Add(m_pfscanvas);
            }
            PfsPanel.Children.Add(m_displaycanvas);

            if (!bNew) {
                ApplyProperty();
                if (m_bShowStreamGlobal) {
                    UpdateStreamGlobal(true, true);
                }
            }
            // Returning to selection drops any unfinished cursor action that belonged to the
            // previous flowsheet.
            SetCursorMode((int)CursorModeEnum.Selection);

            // The host is told only of relative opens.
            if (bRelative) {
                FireEvent("SubflowsheetOpened", "");
            }
        }
        /// <summary>
        /// Raising the event with no subscriber is allowed and does nothing.
        /// </summary>
        internal void FireEvent(string EventName, string Value) {
            FlowsheetEventArgs arg = new FlowsheetEventArgs(EventName, Value);
            if (FlowsheetEvent!=null) {
                FlowsheetEvent(this, arg);
            }
        }
        /// <summary>
        /// Resolves a flowsheet name by the same rules as OpenSubflowsheet, but does not switch the
        /// view.
        /// </summary>
        public pfslib.Flowsheet GetSubflowsheet(string flowsheetname, bool bRelative) {
            pfslib.Flowsheet flowsheet;
            if (flowsheetname=="MAIN") {
                flowsheet = m_flowsheet;
            } else if (!bRelative || flowsheetname.Contains(".")) {
                flowsheet = m_flowsheet.Subflowsheet(flowsheetname);
            } else {
                flowsheet = m_curFlowsheet.Subflowsheet(flowsheetname);
            }
            return flowsheet;
        }
    }
}
