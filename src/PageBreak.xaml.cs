/*
 * Shows a draggable, resizable frame over the flowsheet that is split into a grid of paper pages,
 * and uses it for print preview and printing. LoadPageSetting sizes the grid from a paper-setting
 * document and the flowsheet's device size. A corner press captures the current edges, and Resize
 * then moves them while keeping the grid's aspect ratio. SetPageFrame saves the scroll offsets and
 * the panel transforms, rescales the flowsheet panel so one page spans m_width by m_height units,
 * and builds the surrounding geometries; ResetPageFrame must follow it to restore what it saved.
 * SetPage, NextPage and GetPageOffset share a row-major page numbering, and PfsPagenator hands
 * those pages to WPF through DocumentPaginator.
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

namespace PfsCtrl
{
    /// <summary>
    /// Page breaker for two kinds of printing windows:
    /// 1. In Print Preview
    /// 2. In Size Paper
    /// In size paper mode, it's only visible when user begins setting up print copies.
    /// In print preview mode, it's always visible.
    /// </summary>
    public partial class PageBreak : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Owning control; it supplies the flowsheet, the panels whose transforms are changed, the
        /// attribute document to restore and the drag and resize handling.
        /// </summary>
        private PfsCtrl m_container;
        /// <summary>
        /// Copy of the resource attribute XML whose LabelScale and StrokeThickness values
        /// SetPageFrame rewrites to suit the preview scale.
        /// </summary>
        private XmlDocument m_pfsattrib;
        /// <summary>
        /// Taken from this control's TranslateTransform when a corner is pressed, so Resize can
        /// turn pointer positions into local coordinates.
        /// </summary>
        private double m_hx; // record current x position of handle
        private double m_hy;
        /// <summary>
        /// Printable size of one page in paper units, 200 until LoadPageSetting reads PaperWidth
        /// and PaperHeight; the margin is added on each side only for the full paper size.
        /// </summary>
        private double m_width;
        private double m_height;
        private double m_margin;
        /// <summary>
        /// Size of the whole page grid; after LoadPageSetting it is in flowsheet device units,
        /// scaled so the grid covers the flowsheet.
        /// </summary>
        private double m_totalw;
        private double m_totalh;
        /// <summary>
        /// Flowsheet extent read from its device size when the page setting is loaded.
        /// </summary>
        private double m_flowsheetwidth;
        private double m_flowsheetheight;
        /// <summary>
        /// Left, right, top and bottom edges of the frame in local coordinates, captured on a
        /// corner press and kept current by Resize.
        /// </summary>
        private double m_xl;
        private double m_xr;
        private double m_yt;
        private double m_yb;
        /// <summary>
        /// Zero-based index of the page shown, in row-major order.
        /// </summary>
        private int m_curPage;
        /// <summary>
        /// Name of the pressed corner polyline; Resize compares it against the four corner names.
        /// </summary>
        private string m_selectedcorner;
        /// <summary>
        /// Flowsheet panel scale and translation saved by SetPageFrame and put back by
        /// ResetPageFrame.
        /// </summary>
        private double m_savedsx;
        private double m_savedsy;
        private double m_savedhx;
        private double m_savedhy;
        private double m_savedhoroffset; // record ScrollViewer pfsContainer's H offset for returning back
        private double m_savedveroffset; // record ScrollViewer pfsContainer's V offset for returning back
        /// <summary>
        /// Translation that shows page 0 after SetPageFrame; SetPage offsets every other page from
        /// it.
        /// </summary>
        private double m_homex;
        private double m_homey;
        /// <summary>
        /// Root panel scale used in print preview, and 1 otherwise.
        /// </summary>
        private double m_previewscale;
        /// <summary>
        /// Page counts across and down; they start at 1, and LoadPageSetting sets them to the
        /// stored value plus one.
        /// </summary>
        private int m_horizontal = 1;
        private int m_vertical = 1;
        /// <summary>
        /// Divider lines are kept so they can be removed when the setting is reloaded and moved
        /// when the frame is resized.
        /// </summary>
        private List<Polyline> m_horizontalboundaries;
        private List<Polyline> m_verticalboundaries;

        public PageBreak(PfsCtrl ctrl)
        {
            m_container = ctrl;
            this.InitializeComponent();

            // initial the paper size, no margin
            m_width = m_height = 200;

            // The corner handlers set Handled, so a corner press does not also reach this body
            // handler and start a drag.
            this.MouseLeftButtonDown += PageBreak_MouseLeftButtonDown;
            NWCorner.MouseLeftButtonDown += Corner_MouseLeftButtonDown;
            SWCorner.MouseLeftButtonDown += Corner_MouseLeftButtonDown;
            SECorner.MouseLeftButtonDown += Corner_MouseLeftButtonDown;
            NECorner.MouseLeftButtonDown += Corner_MouseLeftButtonDown;

            // A fresh document is parsed from the resource, so the edits made for the preview stay
            // out of the container's own attribute document.
            m_pfsattrib = new XmlDocument();
            string rootstr = Properties.Resources.Attributes;
            m_pfsattrib.LoadXml(rootstr);

            m_horizontalboundaries = new List<Polyline>();
            m_verticalboundaries = new List<Polyline>();
        }

        /// <summary>
        /// number of horizontal pages * number of vertical pages
        /// </summary>
        public int PageCount
        {
            get
            {
                // Example: 3 pages across and 2 down give 6.
                return m_horizontal * m_vertical;
            }
        }

        /// <summary>
        /// Get the current preview scale
        /// </summary>
        public double PreviewScale
        {
            get
            {
                return m_previewscale;
            }
        }

        /// <summary>
        /// resize page break area
        /// </summary>
        private void Corner_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The sender must be one of the four corner polylines; its name selects the branch
            // that Resize takes.
            Polyline touched = sender as Polyline;
            m_selectedcorner = touched.Name;

            // get handling position
            TranslateTransform tt = this.RenderTransform as TranslateTransform;
            // The drag translation is saved so Resize can subtract it from pointer positions.
            m_hx = tt.X;
            m_hy = tt.Y;

            // Rect points 0 and 2 are the top-left and bottom-right vertices, which give the edges
            // that stay fixed during the resize.
            PointCollection pc = this.Rect.Points;
            m_xl = pc[0].X;
            m_yt = pc[0].Y;
            m_xr = pc[2].X;
            m_yb = pc[2].Y;

            // The container takes over the resize and is passed the corner's own cursor.
            m_container.ResizePageBreak(this, touched.Cursor);
            e.Handled = true;
        }

        /// <summary>
        /// drag page break area
        /// </summary>
        private void PageBreak_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging is left to the container, which receives the event arguments; the event is
            // not marked handled here.
            m_container.DragPageBreak(this, e);
        }
        
        /// <summary>
        /// Paper Setting change page break size
        /// </summary>
        public void LoadPageSetting(XmlDocument doc)
        {
            // The stored counts are one less than the number of pages, so a value of 0 means a
            // single page; int.Parse throws on text that is not an integer.
            XmlNode node = doc.DocumentElement.SelectSingleNode("Horizontal");
            if (node != null)
            {
                m_horizontal = int.Parse(node.InnerText) + 1;
            }

            node = doc.DocumentElement.SelectSingleNode("Vertical");
            if (node != null)
            {
                m_vertical = int.Parse(node.InnerText) + 1;
            }

            XmlNode paperwnode = doc.DocumentElement.SelectSingleNode("PaperWidth");
            if (paperwnode != null)
            {
                // Invariant culture makes a decimal point parse the same way under any system
                // locale.
                m_width = double.Parse(paperwnode.InnerText, CultureInfo.InvariantCulture.NumberFormat);
            }
            XmlNode paperhnode = doc.DocumentElement.SelectSingleNode("PaperHeight");
            if (paperhnode != null)
            {
                m_height = double.Parse(paperhnode.InnerText, CultureInfo.InvariantCulture.NumberFormat);
            }
            XmlNode marginnode = doc.DocumentElement.SelectSingleNode("PaperMargin");
            if (marginnode != null)
            {
                m_margin = double.Parse(marginnode.InnerText, CultureInfo.InvariantCulture.NumberFormat);
            }

            // Grid size in paper units, before it is scaled to the flowsheet.
            m_totalw = m_width * m_horizontal;
            m_totalh = m_height * m_vertical;

            Double x1, x2, y1, y2;
            m_container.CurrentFlowsheet.GetDeviceSize(out x1, out x2, out y1, out y2);
            m_flowsheetwidth = x2 - x1;
            m_flowsheetheight = y2 - y1;

            // re is the larger of the two ratios, so the scaled grid covers the flowsheet in both
            // directions and matches it in one. Example: pages 800 by 600, 2 across and 1 down,
            // with a 1000 by 900 flowsheet give rw 0.625, rh 1.5 and re 1.5, so the grid is 2400
            // by 900.
            double rw = (x2 - x1) / m_totalw;
            double rh = (y2 - y1) / m_totalh;
            double re = rw > rh ? rw : rh;

            m_totalw = m_width * m_horizontal * re;
            m_totalh = m_height * m_vertical * re;

            // Half the spare room on each axis centres the grid on the flowsheet; in the example
            // mw is 700 and mh is 0.
            double mw = (m_totalw - (x2 - x1)) / 2;         // margin left/right
            double mh = (m_totalh - (y2 - y1)) / 2;         // margin top/bottom

            double rx = (x1 - mw);
            double ry = (y1 - mh);

            // Only the NW corner is placed first; its vertex, Points[1], then anchors the
            // rectangle and the other three corners.
            this.SetCorner(NWCorner, rx, ry);

            double nwx = NWCorner.Points[1].X;
            double nwy = NWCorner.Points[1].Y;

            // set each corner (top-left, bottom-right)
            this.Rect.Points.Clear();
            // Five points close the outline, the last repeating the first; Resize relies on
            // indexes 0 to 4 being NW, NE, SE, SW, NW.
            this.Rect.Points.Add(new Point(nwx, nwy));
            this.Rect.Points.Add(new Point(nwx + m_totalw, nwy));
            this.Rect.Points.Add(new Point(nwx + m_totalw, nwy + m_totalh));
            this.Rect.Points.Add(new Point(nwx, nwy + m_totalh));
            this.Rect.Points.Add(new Point(nwx, nwy));

            this.SetCorner(SECorner, nwx + m_totalw, nwy + m_totalh);
            this.SetCorner(NECorner, nwx + m_totalw, nwy);
            this.SetCorner(SWCorner, nwx, nwy + m_totalh);

            // Old dividers are removed from the panel before rebuilding, otherwise a reload would
            // leave duplicate lines.
            foreach (Polyline line in m_horizontalboundaries)
            {
                this.handle.Children.Remove(line);
            }

            m_horizontalboundaries.Clear();
            // m_horizontal - 1 vertical lines split the columns, each one page width times re
            // apart; no lines are made for a single column.
            for (int i = 1; i < m_horizontal; i++)
            {
                Polyline line = new Polyline();
                line.Style = this.Resources["boundarystyle"] as Style;
                line.Cursor = System.Windows.Input.Cursors.SizeAll;
                line.Points.Add(new Point(nwx + m_width * re * i, nwy));
                line.Points.Add(new Point(nwx + m_width * re * i, nwy + m_totalh));
                m_horizontalboundaries.Add(line);
                this.handle.Children.Add(line);
            }

            foreach (Polyline line in m_verticalboundaries)
            {
                this.handle.Children.Remove(line);
            }

            m_verticalboundaries.Clear();
            // Rows are split the same way, with horizontal lines one page height times re apart.
            for (int i = 1; i < m_vertical; i++)
            {
                Polyline line = new Polyline();
                line.Style = this.Resources["boundarystyle"] as Style;
                line.Cursor = System.Windows.Input.Cursors.SizeAll;
                line.Points.Add(new Point(nwx, nwy + m_height * re * i));
                line.Points.Add(new Point(nwx + m_totalw, nwy + m_height * re * i));
                m_verticalboundaries.Add(line);
                this.handle.Children.Add(line);
            }
        }

        /// <summary>
        /// Page break dimensions
        /// </summary>
        public void GetDimension(out double xl, out double yt, out double xr, out double yb)
        {
            // The values are in the parent's coordinates: the drag translation plus the corner
            // vertices.
            TranslateTransform tt = this.RenderTransform as TranslateTransform;
            xl = tt.X + this.NWCorner.Points[1].X;
            yt = tt.Y + this.NWCorner.Points[1].Y;
            // Right and bottom come from the SE corner, so they follow a corner resize as
            // GetPageOffset does.
            xr = tt.X + this.SECorner.Points[1].X;
            yb = tt.Y + this.SECorner.Points[1].Y;
        }

        /// <summary>
        /// Get paper size
        /// </summary>
        public System.Windows.Size PaperSize()
        {
            // Example: 800 by 600 with a margin of 20 gives 840 by 640.
            return new Size(m_width + m_margin * 2, m_height + m_margin * 2);
        }

        /// <summary>
        /// Set current page
        /// </summary>
        public void SetPage(int pageno)
        {
            // Pages are numbered row-major: with 3 pages across, page 4 is row 1, column 1.
            m_curPage = pageno;
            int row = pageno / m_horizontal;
            int col = pageno % m_horizontal;

            // Children[0] of the flowsheet panel's group is its scale and Children[1] its
            // translation. The translation is applied after the scale, so it is in the scaled
            // output's units. SetPageFrame makes one page m_width wide in those units, so each
            // column step is one page.
            TransformGroup tg = this.m_container.PfsRootPanel.RenderTransform as TransformGroup;
            TranslateTransform tt = tg.Children[1] as TranslateTransform;
            tt.X = m_homex - col * m_width;
            tt.Y = m_homey - row * m_height;
        }

        /// <summary>
        /// Go for previous or next page
        /// </summary>
        public void NextPage(bool forward)
        {
            // Paging wraps at both ends; with one page nothing happens and no event is raised.
            int pagecount = m_horizontal * m_vertical;
            if (pagecount > 1)
            {
                int newpage = m_curPage;
                if (forward)
                {
                    newpage++;
                    if (newpage >= pagecount)
                    {
                        newpage = 0;
                    }
                }
                else
                {
                    newpage--;
                    if (newpage < 0)
                    {
                        newpage = pagecount - 1;
                    }
                }
                
                SetPage(newpage);
                // The event reports the page as a 1-based number.
                this.m_container.FireEvent("PreviewPage", (newpage + 1).ToString());
            }
        }

        /// <summary>
        /// Show paper frame on flowsheet
        /// </summary>
        public void SetPageFrame(Path path, Path path2, Path path3, bool bPrintPreview)
        {
            // These hold half the spare viewport room when the content is smaller than the
            // viewport and not scrolled; outside print preview the root panel is shifted back by
            // them.
            double xoffset = 0;
            double yoffset = 0;

            m_savedhoroffset = 0;
            m_savedveroffset = 0;
            // make ScrollViewer H offset and V offset zero
            ScrollViewer sv = this.m_container.Parent as ScrollViewer;
            // A zero extent skips all scroll handling and leaves both the saved offsets and the
            // centring offsets at 0.
            if (sv.ExtentWidth != 0)
            {
                // A nonzero offset is saved and scrolled to 0 so ResetPageFrame can scroll back;
                // in that case no centring offset is taken.
                if (sv.ContentHorizontalOffset != 0)
                {
                    m_savedhoroffset = sv.ContentHorizontalOffset;
                    sv.ScrollToHorizontalOffset(0);
                }
                else if (sv.ViewportWidth > sv.ExtentWidth)
                {
                    xoffset = (sv.ViewportWidth - sv.ExtentWidth) / 2;
                }

                if (sv.ContentVerticalOffset != 0)
                {
                    m_savedveroffset = sv.ContentVerticalOffset;
                    sv.ScrollToVerticalOffset(0);
                }
                else if (sv.ViewportHeight > sv.ExtentHeight)
                {
                    yoffset = (sv.ViewportHeight - sv.ExtentHeight) / 2;
                }
            }

            // shift to 0,0 origin, while graphic panel will be resized during printing
            TransformGroup pfscontainer = this.m_container.PfsRootPanel.RenderTransform as TransformGroup;
            ScaleTransform pfsscale = pfscontainer.Children[0] as ScaleTransform;
            m_savedsx = pfsscale.ScaleX;
            m_savedsy = pfsscale.ScaleY;
            TranslateTransform pfshandle = pfscontainer.Children[1] as TranslateTransform;
            m_savedhx = pfshandle.X;
            m_savedhy = pfshandle.Y;

            // vratio converts frame units into paper units. Translating by the frame's scaled
            // top-left minus the margin puts the first page's printable area at (margin, margin).
            double vratio = this.GetRatio();
            TranslateTransform tt = this.RenderTransform as TranslateTransform;
            double x = (tt.X + this.NWCorner.Points[1].X) * vratio - this.m_margin;
            double y = (tt.Y + this.NWCorner.Points[1].Y) * vratio - this.m_margin;
            pfsscale.ScaleX = vratio;
            pfsscale.ScaleY = vratio;
            pfshandle.X = -x;
            pfshandle.Y = -y;
            // This position shows page 0, and SetPage offsets the other pages from it.
            m_homex = pfshandle.X;
            m_homey = pfshandle.Y;
            m_curPage = 0;

            m_previewscale = 1;
            TransformGroup rootpanel = m_container.RootPanel.RenderTransform as TransformGroup;
            if (bPrintPreview)
            {
                double width, height;
                m_container.ViewportSize(out width, out height);
                double viewratio;
                // The page is fitted on the axis that limits it, with 80 units of room around the
                // paper. Example: paper 800 by 600 with no margin in a 1000 by 500 viewport: 1.33
                // is below 2, so the scale is 500 / 680, about 0.735.
                if ((m_width / m_height) > (width / height))
                {
                    viewratio = width / (m_width + m_margin * 2 + 80);
                }
                else
                {
                    viewratio = height / (m_height + m_margin * 2 + 80);
                }
                ScaleTransform rootscale = rootpanel.Children[0] as ScaleTransform;
                rootscale.ScaleX = viewratio;
                rootscale.ScaleY = viewratio;
                m_previewscale = viewratio;
            }
            TranslateTransform roothandle = rootpanel.Children[1] as TranslateTransform;
            if (bPrintPreview)
            {
                // Preview shifts the root panel 20 units in from the corner; otherwise the
                // centring offset is removed.
                roothandle.X = 20;
                roothandle.Y = 20;
            }
            else
            {
                roothandle.X = -xoffset;
                roothandle.Y = -yoffset;
            }

            // Even-odd filling of an outer rectangle and the inner printable rectangle paints
            // everything outside the printable area, margins included, and leaves that area open.
            StreamGeometry geo = new StreamGeometry();
            geo.FillRule = FillRule.EvenOdd;

            using (StreamGeometryContext context = geo.Open())
            {
                // The values -20 and 40 are divided by the preview scale, as are the control's
                // actual sizes; the right and bottom edges grow to the paper plus offset when the
                // paper reaches past them.
                double left = -20 / m_previewscale;
                double offset = 40 / m_previewscale;
                double right = m_container.ActualWidth / m_previewscale + offset;
                if ((m_width + m_margin * 2 + offset) > right)
                {
                    right = m_width + m_margin * 2 + offset;
                }
                double bottom = m_container.ActualHeight / m_previewscale + offset;
                if ((m_height + m_margin * 2 + offset) > bottom)
                {
                    bottom = m_height + m_margin * 2 + offset;
                }

                context.BeginFigure(new Point(left, left), true, true);
                context.LineTo(new Point(right, left), true, true);
                context.LineTo(new Point(right, bottom), true, true);
                context.LineTo(new Point(left, bottom), true, true);

                context.BeginFigure(new Point(m_margin, m_margin), true, true);
                context.LineTo(new Point(m_width + m_margin, m_margin), true, true);
                context.LineTo(new Point(m_width + m_margin, m_height + m_margin), true, true);
                context.LineTo(new Point(m_margin, m_height + m_margin), true, true);
            }
            geo.Freeze();
            path.Data = geo;

            // Outline of the whole paper, margins included, drawn from the origin.
            StreamGeometry geo2 = new StreamGeometry();
            geo2.FillRule = FillRule.EvenOdd;
            double offset2 = 10;
            using (StreamGeometryContext context = geo2.Open())
            {
                double right = m_width + m_margin * 2;
                double bottom = m_height + m_margin * 2;

                context.BeginFigure(new Point(0, 0), true, true);
                context.LineTo(new Point(right, 0), true, true);
                context.LineTo(new Point(right, bottom), true, true);
                context.LineTo(new Point(0, bottom), true, true);
                context.LineTo(new Point(0, 0), true, true);
            }
            geo2.Freeze();
            path2.Data = geo2;

            // An L-shaped band offset2 units wide along the right and bottom edges of the paper,
            // shifted offset2 units down and right.
            StreamGeometry geo3 = new StreamGeometry();
            geo3.FillRule = FillRule.EvenOdd;
            using (StreamGeometryContext context = geo3.Open())
            {
                double right = m_width + m_margin * 2;
                double bottom = m_height + m_margin * 2;

                context.BeginFigure(new Point(right, offset2), true, true);
                context.LineTo(new Point(right + offset2, offset2), true, true);
                context.LineTo(new Point(right + offset2, bottom + offset2), true, true);
                context.LineTo(new Point(offset2, bottom + offset2), true, true);
                context.LineTo(new Point(offset2, bottom), true, true);
                context.LineTo(new Point(right, bottom), true, true);

                context.LineTo(new Point(right, offset2), true, true);
            }
            geo3.Freeze();
            path3.Data = geo3;

            // Labels are divided by vratio when it enlarges, so after the panel scale they keep
            // their original size; a vratio of 2 gives a LabelScale of 0.5. At a vratio of 1 or
            // less the value stays at 1.
            XmlNode scalenode = m_pfsattrib.SelectSingleNode("/root/LabelScale");
            if (scalenode != null)
            {
                // to keep tag's original size
                double s = 1;
                if (vratio > 1)
                {
                    s = 1 / vratio;
                }
                scalenode.InnerText = s.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }

            // The stroke is held the same way from a base of 2, so a vratio of 2 gives 1.
            XmlNode thicknode = m_pfsattrib.SelectSingleNode("/root/StrokeThickness");
            if (thicknode != null)
            {
                // to keep shape's original size
                double s = 2;
                if (vratio > 1)
                {
                    s = 2 / vratio;
                }
                thicknode.InnerText = s.ToString(CultureInfo.InvariantCulture.NumberFormat);
            }
            // The canvas binds to the edited copy until ResetPageFrame puts back the container's
            // attributes.
            m_container.PfsCanvas.DataContext = m_pfsattrib.DocumentElement;
        }

        /// <summary>
        /// Reset current page situation just before printing
        /// </summary>
        public void ResetPageFrame()
        {
            // This must follow SetPageFrame: the saved scale and translation are only set there,
            // and fields still at 0 would give a zero scale.
            m_container.PfsCanvas.DataContext = this.m_container.PfsAttrib.DocumentElement;

            // return to original zoom and position
            TransformGroup pfscontainer = this.m_container.PfsRootPanel.RenderTransform as TransformGroup;
            ScaleTransform pfsscale = pfscontainer.Children[0] as ScaleTransform;
            pfsscale.ScaleX = m_savedsx;
            pfsscale.ScaleY = m_savedsy;
            TranslateTransform pfshandle = pfscontainer.Children[1] as TranslateTransform;
            pfshandle.X = m_savedhx;
            pfshandle.Y = m_savedhy;

            TransformGroup rootpanel = m_container.RootPanel.RenderTransform as TransformGroup;
            ScaleTransform rootscale = rootpanel.Children[0] as ScaleTransform;
            // The root panel goes back to identity whether or not print preview changed it.
            rootscale.ScaleX = 1;
            rootscale.ScaleY = 1;
            TranslateTransform roothandle = rootpanel.Children[1] as TranslateTransform;
            roothandle.X = 0;
            roothandle.Y = 0;

            // Only offsets that SetPageFrame scrolled away from are restored.
            ScrollViewer sv = this.m_container.Parent as ScrollViewer;
            // return back ScrollViewer Offset
            if (m_savedhoroffset != 0)
            {
                sv.ScrollToHorizontalOffset(m_savedhoroffset);
            }
            if (m_savedveroffset != 0)
            {
                sv.ScrollToVerticalOffset(m_savedveroffset);
            }
        }

        /// <summary>
        /// Get page size
        /// </summary>
        public void GetPageSize(ref double width, ref double height, out double scale, out double margin)
        {
            // The target size is cut down on one axis to the paper's aspect ratio, margins
            // included, and is never enlarged. Example: paper 1000 by 500 into 800 by 600 gives a
            // fitted width of 1200, which is not below 800, so the height becomes 400.
            double pagew = m_width + m_margin * 2;
            double pageh = m_height + m_margin * 2;
            if (width > height) // landscape
            {
                double h = height * (pagew / pageh);
                if (h < width)
                {
                    width = h;
                }
                else
                {
                    height = width * (pageh / pagew);
                }
            }
            else // portrait
            {
                double w = width * (pageh / pagew);
                if (w < height)
                {
                    height = w;
                }
                else
                {
                    width = height * (pagew / pageh);
                }
            }
            // r1 maps paper units to the output, so the margin is scaled by it; multiplying by
            // GetRatio also covers frame units, giving a scale from frame units to the output.
            double r1 = height / pageh;
            double r2 = this.GetRatio();
            
            margin = m_margin * r1;
            scale = r1 * r2;
        }

        /// <summary>
        /// Get x and y offset for out print simulation
        /// </summary>
        public void GetPageOffset(int pageno, double scale, out double x, out double y)
        {
            // Uses the same row-major numbering as SetPage.
            int row = pageno / m_horizontal;
            int col = pageno % m_horizontal;

            TranslateTransform tt = this.RenderTransform as TranslateTransform;
            // The page size in frame units comes from the current corners, so it follows a resize.
            double dw = (this.SECorner.Points[1].X - this.NWCorner.Points[1].X) / m_horizontal;
            double dh = (this.SECorner.Points[1].Y - this.NWCorner.Points[1].Y) / m_vertical;

            // Negating the page's top-left in parent coordinates and scaling it gives the shift
            // that brings that page to the origin.
            x = -(tt.X + NWCorner.Points[1].X + dw * col) * scale; 
            y = -(tt.Y + NWCorner.Points[1].Y + dh * row) * scale; 
        }

        /// <summary>
        /// The saved drag translation is subtracted from the pointer x and y, and the edges
        /// opposite the pressed corner stay fixed. An unknown corner name leaves tx and ty at 0 and
        /// moves no corner, but the outline is still rebuilt from the saved edges.
        /// </summary>
        public void Resize(double x, double y)
        {
            double tx = 0;
            double ty = 0;

            // tx and ty are the requested width and height, measured from the fixed opposite
            // edges.
            if (m_selectedcorner == "SECorner")
            {
                tx = x - m_hx - m_xl;
                ty = y - m_hy - m_yt;
            }
            else if (m_selectedcorner == "NWCorner")
            {
                tx = m_xr - (x - m_hx);
                ty = m_yb - (y - m_hy);
            }
            else if (m_selectedcorner == "NECorner")
            {
                tx = x - m_hx - m_xl;
                ty = m_yb - (y - m_hy);
            }
            else if (m_selectedcorner == "SWCorner")
            {
                tx = m_xr - (x - m_hx);
                ty = y - m_hy - m_yt;
            }

            // resize page break area
            double w1 = m_width * m_horizontal;
            // The larger request is cut to the grid's aspect ratio, so the frame shrinks to fit
            // rather than stretching. Example: a 1600 by 600 grid and a request of 800 by 400 give
            // 800 * 600 / 1600 = 300, which is below 400, so ty becomes 300.
            double h1 = m_height * m_vertical;
            if (tx * h1 / w1 < ty)
            {
                ty = tx * h1 / w1;
            }
            else if (ty * w1 / h1 < tx)
            {
                tx = ty * w1 / h1;
            }

            double dx = 0;
            double dy = 0;

            // reset corner position
            if (m_selectedcorner == "SECorner")
            {
                // Each branch moves the pressed corner fully and each of its two neighbours along
                // one axis; dx and dy are measured from the outline's current vertex for that
                // corner.
                m_xr = m_xl + tx;
                m_yb = m_yt + ty;
                dx = m_xl + tx - this.Rect.Points[2].X;
                dy = m_yt + ty - this.Rect.Points[2].Y;

                this.MoveCorner(SECorner, dx, dy);
                this.MoveCorner(NECorner, dx, 0);
                this.MoveCorner(SWCorner, 0, dy);
            }
            else if (m_selectedcorner == "NWCorner")
            {
                m_xl = m_xr - tx;
                m_yt = m_yb - ty;
                dx = m_xr - tx - this.Rect.Points[0].X;
                dy = m_yb - ty - this.Rect.Points[0].Y;

                this.MoveCorner(NWCorner, dx, dy);
                this.MoveCorner(SWCorner, dx, 0);
                this.MoveCorner(NECorner, 0, dy);
            }
            else if (m_selectedcorner == "NECorner")
            {
                m_xr = m_xl + tx;
                m_yt = m_yb - ty;
                dx = m_xl + tx - this.Rect.Points[1].X;
                dy = m_yb - ty - this.Rect.Points[1].Y;

                this.MoveCorner(NECorner, dx, dy);
                this.MoveCorner(SECorner, dx, 0);
                this.MoveCorner(NWCorner, 0, dy);
            }
            else if (m_selectedcorner == "SWCorner")
            {
                m_xl = m_xr - tx;
                m_yb = m_yt + ty;
                dx = m_xr - tx - this.Rect.Points[3].X;
                dy = m_yt + ty - this.Rect.Points[3].Y;

                this.MoveCorner(SWCorner, dx, dy);
                this.MoveCorner(NWCorner, dx, 0);
                this.MoveCorner(SECorner, 0, dy);
            }

            // draw break lines' position
            Rect.Points.RemoveAt(0);
            // Each vertex is replaced at its index, keeping the five-point order NW, NE, SE, SW,
            // NW that the corner branches read.
            Rect.Points.Insert(0, new Point(m_xl, m_yt));
            Rect.Points.RemoveAt(1);
            Rect.Points.Insert(1, new Point(m_xr, m_yt));
            Rect.Points.RemoveAt(2);
            Rect.Points.Insert(2, new Point(m_xr, m_yb));
            Rect.Points.RemoveAt(3);
            Rect.Points.Insert(3, new Point(m_xl, m_yb));
            Rect.Points.RemoveAt(4);
            Rect.Points.Insert(4, new Point(m_xl, m_yt));

            // Dividers are respaced evenly between the new edges; both points of each line are
            // replaced, which swaps their order but draws the same segment.
            double dw = (m_xr - m_xl) / m_horizontal;
            double linex = m_xl;
            foreach (Polyline line in m_horizontalboundaries)
            {
                linex += dw;
                line.Points.RemoveAt(0);
                line.Points.Insert(0, new Point(linex, m_yt));
                line.Points.RemoveAt(1);
                line.Points.Insert(0, new Point(linex, m_yb));
            }

            // Row dividers are respaced the same way between the top and bottom edges.
            double dh = (m_yb - m_yt)/m_vertical;
            double liney = m_yt;
            foreach (Polyline line in m_verticalboundaries)
            {
                liney += dh;
                line.Points.RemoveAt(0);
                line.Points.Insert(0, new Point(m_xl, liney));
                line.Points.RemoveAt(1);
                line.Points.Insert(0, new Point(m_xr, liney));
            }
        }

        /// <summary>
        /// Shifts the first three points of a corner polyline; any later points are not moved.
        /// </summary>
        private void MoveCorner(Polyline pl, double dx, double dy)
        {
            PointCollection pc = pl.Points;
            for (int i = 0; i < 3; i++)
            {
                Point p1 = new Point(pc[i].X + dx, pc[i].Y + dy);
                pl.Points.RemoveAt(i);
                pl.Points.Insert(i, p1);
            }
        }

        /// <summary>
        /// Moves a corner so its vertex, Points[1], lands on (x, y), shifting its first three
        /// points by the same amount.
        /// </summary>
        private void SetCorner(Polyline pl, double x, double y)
        {
            PointCollection pc = pl.Points;
            double dx = x - pc[1].X;
            double dy = y - pc[1].Y;
            for (int i = 0; i < 3; i++)
            {
                Point p1 = new Point(pc[i].X + dx, pc[i].Y + dy);
                pl.Points.RemoveAt(i);
                pl.Points.Insert(i, p1);
            }
        }

        /// <summary>
        /// Paper units per frame unit, measured along the width when pages are wider than tall and
        /// along the height otherwise. Example: pages 800 wide, 2 across, in a frame 400 wide give
        /// 4.
        /// </summary>
        private double GetRatio()
        {
            double ratio = 1;
            if (m_width > m_height)
            {
                double w = this.SECorner.Points[1].X - this.NWCorner.Points[1].X;
                ratio = (m_width * m_horizontal) / w;
            }
            else
            {
                double h = this.SECorner.Points[1].Y - this.NWCorner.Points[1].Y;
                ratio = (m_height * m_vertical) / h;
            }

            return ratio;
        }
    }

    /// <summary>
    /// Serves pages in two modes: a fixed document, which yields its first page's first child for
    /// any page number, or the flowsheet canvas repositioned for each page by a PageBreak.
    /// </summary>
    public class PfsPagenator : System.Windows.Documents.DocumentPaginator
    {
        private System.Windows.Size m_pagesize;
        private System.Windows.Documents.FixedDocument m_doc;
        private Canvas m_canvas;
        private PageBreak m_pagebreak;
        private System.Windows.Rect m_bleedBox;
        private System.Windows.Rect m_contentBox;

        /// <summary>
        /// Constructor for simulation to create Pagenator instance
        /// </summary>
        public PfsPagenator(System.Windows.Documents.FixedDocument doc)
        {
            m_doc = doc;
            // Simulation pages use this fixed size.
            m_pagesize = new System.Windows.Size(1056, 816);
        }

        /// <summary>
        /// Constructor for print to create Pagenator instance
        /// </summary>
        public PfsPagenator(Canvas cv, PageBreak pagebreak)
        {
            m_canvas = cv;
            m_pagebreak = pagebreak;
            // Print pages use the full paper size, margins included.
            m_pagesize = pagebreak.PaperSize();
        }

        public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
        {
            if (m_doc != null)
            {
                return new System.Windows.Documents.DocumentPage(m_doc.Pages[0].Child.Children[0] as System.Windows.Media.Visual); 
            }
            else
            {
                // Page 0 is not repositioned, so the canvas must already show page 0 when it is
                // requested, as SetPageFrame leaves it.
                if (pageNumber != 0)
                {
                    m_pagebreak.SetPage(pageNumber);
                }
                return new System.Windows.Documents.DocumentPage(m_canvas, PageSize, m_bleedBox, m_contentBox); 
            }
        }

        public override bool IsPageCountValid
        {
            get { return true; }
        }

        public override int PageCount
        {
            get 
            {
                // A simulation always reports one page; print mode reports the frame's grid count.
                if (m_doc != null)
                {
                    return 1;
                }

                return m_pagebreak.PageCount; 
            }
        }

        public override System.Windows.Size PageSize
        {
            get { return m_pagesize; }
            set { this.m_pagesize = value; }
        }

        public override System.Windows.Documents.IDocumentPaginatorSource Source
        {
            get { return m_doc; }
        }
    }
}
