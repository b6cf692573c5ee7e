/*
 * Shows an icon's outline in a window and lets the user drag a small green marker that snaps onto
 * it. On load, the icon's XAML shape list becomes one geometry group, drawn as a gray Path with
 * the marker canvas on top. Pressing the left button starts a drag, moving repositions the marker
 * while dragging, and releasing ends it. Each reposition probes the outline with a horizontal and
 * a vertical line through the pointer and keeps the closer crossing.
 */
using pfsicon;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace PfsCtrl
{

    public partial class IconTester : Window
    {
        private pfsicon.Icon       _icon       = null;
        private Path               _path;
        /// <summary>
        /// Thin pen used only to widen geometries for the intersection tests, not to draw the
        /// outline.
        /// </summary>
        private Pen                _pen;
        private Canvas             _canvas;
        private bool               _dragged    = false;
        /// <summary>
        /// Shared by the drawn path's RenderTransform and the widened outline in GetIntersection,
        /// so hit tests run in the same coordinates as what is shown.
        /// </summary>
        private TransformGroup     _xg;

        public IconTester(Icon icon)
        {
            InitializeComponent();
            // The icon drawn is taken from the argument's Owner.PfsBlock.Icon, not from the
            // argument itself.
            _icon = icon.Owner.PfsBlock.Icon;
            _pen  = new Pen(Brushes.Black, 0.1);
            Loaded            += IconTester_Loaded;
            MouseLeftButtonDown += IconTester_MouseLeftButtonDown;
            MouseLeftButtonUp   += IconTester_MouseLeftButtonUp;
            MouseMove         += IconTester_MouseMove;
        }

        private void IconTester_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragged)
                SetCursor(e);
        }

        private void IconTester_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _dragged = false;
        }

        private void IconTester_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragged = true;
            SetCursor(e);
        }

        /// <summary>
        /// Snaps the marker to the outline crossing nearest the pointer along its row or column.
        /// mindelta is shared by both probes, so the vertical probe reports a hit only if it beats
        /// the horizontal one's best distance. Example: pointer (10,10), horizontal crossing at
        /// x=12 (delta 2), vertical crossing at y=11 (delta 1) gives centre (10,11); with the
        /// vertical crossing at y=15, the horizontal one wins and the centre is (12,10).
        /// </summary>
        private void SetCursor(MouseEventArgs e)
        {
            Point p = e.GetPosition(IconField);
            double mindelta = 1000;
            double x = p.X;
            bool hitx = GetIntersection(-Width, p.Y, Width, p.Y, ref x, false, ref mindelta);
            double y = p.Y;
            bool hity = GetIntersection(p.X, Height, p.X, -Height, ref y, true, ref mindelta);
            if (hity)
            {
                // Subtracting 3, half the marker's size, centres the marker on the snapped point.
                Canvas.SetLeft(_canvas, p.X - 3);
                Canvas.SetTop(_canvas, y - 3);
            }
            else if (hitx)
            {
                Canvas.SetLeft(_canvas, x - 3);
                Canvas.SetTop(_canvas, p.Y - 3);
            }
        }

        private void IconTester_Loaded(object sender, RoutedEventArgs e)
        {
            GenPathGeometry(_icon.Xaml);
            _xg = new TransformGroup();
            // A scale of 1 in both axes about (20,30) leaves the drawing unchanged; any other
            // factor here also moves where hit tests find the outline.
            _xg.Children.Add(new ScaleTransform(1.0, 1.0, 20.0, 30.0));
            _path.RenderTransform = _xg;
            IconField.Children.Add(_path);
            _canvas = new Canvas();
            Ellipse el = new Ellipse();
            el.Width  = 6;
            el.Height = 6;
            el.Fill   = Brushes.Green;
            _canvas.Children.Add(el);
            Canvas.SetLeft(_canvas, 0);
            Canvas.SetTop(_canvas, 0);
            IconField.Children.Add(_canvas);
        }

        /// <summary>
        /// Finds where the line from (x1,y1) to (x2,y2) crosses the outline and keeps the crossing
        /// whose top edge (ypos) or left edge is closest to p. p and mindelta change only for a
        /// crossing strictly closer than mindelta; otherwise it returns false and leaves both
        /// untouched.
        /// </summary>
        private bool GetIntersection(double x1, double y1, double x2, double y2, ref double p, bool ypos, ref double mindelta)
        {
            LineGeometry e = new LineGeometry();
            e.StartPoint = new Point(x1, y1);
            e.EndPoint   = new Point(x2, y2);

            // An area intersection of bare lines would be empty, so both the outline and the probe
            // are widened by the 0.1 pen; the outline also gets _xg to match its rendered
            // position.
            PathGeometry gp = _path.Data.GetWidenedPathGeometry(_pen);
            gp.Transform = _xg;
            PathGeometry ep = e.GetWidenedPathGeometry(_pen);

            CombinedGeometry cg = new CombinedGeometry(GeometryCombineMode.Intersect, gp, ep);
            PathGeometry inter = cg.GetFlattenedPathGeometry();
            if (inter.Figures.Count == 0)
                return false;
            double fp = double.NaN;
            // Each figure of the flattened result is one separate overlap region, so each is a
            // candidate crossing.
            for (int i = 0; i < inter.Figures.Count; i++)
            {
                PathGeometry x = new PathGeometry(new PathFigure[] { inter.Figures[i] });
                Rect b = x.Bounds;
                double v;
                if (ypos)
                    v = b.Top;
                else
                    v = b.Left;
                if (Math.Abs(v - p) < mindelta)
                {
                    fp = v;
                    mindelta = Math.Abs(v - p);
                }
            }
            if (double.IsNaN(fp))
                return false;
            p = fp;
            return true;
        }

        /// <summary>
        /// Wrapping the text in a root element lets a fragment with several top-level shapes load
        /// as one XML document; malformed text makes LoadXml throw.
        /// </summary>
        private void GenPathGeometry(string xamlcode)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<root>" + xamlcode + "</root>");
            GeometryGroup gg = new GeometryGroup();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                // Elements with other names fall through the switch and are ignored.
                switch (node.Name)
                {
                    case "Polygon":
                        AddPolygon(gg, node);
                        break;
                    case "Rectangle":
                        AddRectangle(gg, node);
                        break;
                    case "Line":
                        AddLine(gg, node);
                        break;
                    case "Ellipse":
                        AddEllipse(gg, node);
                        break;
                    case "Path":
                        AddPath(gg, node);
                        break;
                }
            }

            _path             = new Path();
            _path.Stroke      = Brushes.Black;
            _path.StrokeThickness = 0.2;
            _path.Fill        = Brushes.Gray;
            _path.Data        = gg;
        }

        private void AddLine(GeometryGroup gg, XmlNode root)
        {
            LineGeometry lg = new LineGeometry();
            // Invariant culture reads a period as the decimal separator whatever the system
            // locale; each attribute must be present and numeric or an exception is thrown.
            double x1 = double.Parse(root.Attributes["X1"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            double y1 = double.Parse(root.Attributes["Y1"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            double x2 = double.Parse(root.Attributes["X2"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            double y2 = double.Parse(root.Attributes["Y2"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            lg.StartPoint = new Point(x1, y1);
            lg.EndPoint   = new Point(x2, y2);
            gg.Children.Add(lg);
        }

        private void AddRectangle(GeometryGroup gg, XmlNode root)
        {
            RectangleGeometry rg = new RectangleGeometry();
            double left   = double.Parse(root.Attributes["Canvas.Left"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            double top    = double.Parse(root.Attributes["Canvas.Top"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            double width  = double.Parse(root.Attributes["Width"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            double height = double.Parse(root.Attributes["Height"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            rg.Rect = new Rect(left, top, width, height);
            gg.Children.Add(rg);
        }

        private void AddEllipse(GeometryGroup gg, XmlNode root)
        {
            EllipseGeometry eg = new EllipseGeometry();
            double left   = double.Parse(root.Attributes["Canvas.Left"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            double top    = double.Parse(root.Attributes["Canvas.Top"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
            // Width and height are halved into radii, which also offset the centre from the
            // top-left corner: Left 2, Top 4, Width 10, Height 6 gives radii 5 and 3 and centre
            // (7,7).
            double width  = double.Parse(root.Attributes["Width"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 2.0;
            double height = double.Parse(root.Attributes["Height"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat) / 2.0;
            eg.Center     = new Point(left + width, top + height);
            eg.RadiusX    = width;
            eg.RadiusY    = height;
            gg.Children.Add(eg);
        }

        private void AddPolygon(GeometryGroup gg, XmlNode root)
        {
            // Points are separated by spaces and each is an x,y pair; empty entries from repeated
            // spaces are skipped below.
            string[] points = root.Attributes["Points"].Value.Split(' ');
            double x, y;
            double px = 0;
            double py = 0;
            double fx = 0;
            double fy = 0;
            int count = 0;
            foreach (string p in points)
            {
                if (!string.IsNullOrEmpty(p))
                {
                    string[] coords = p.Split(',');
                    x = double.Parse(coords[0], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    y = double.Parse(coords[1], System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    // The first point only sets the start; each later point adds a segment from
                    // the previous one. The closing segment back to the first point follows the
                    // loop.
                    if (count++ > 0)
                    {
                        LineGeometry lg = new LineGeometry();
                        lg.StartPoint = new Point(px, py);
                        lg.EndPoint   = new Point(x, y);
                        gg.Children.Add(lg);
                    }
                    else
                    {
                        fx = x;
                        fy = y;
                    }
                    px = x;
                    py = y;
                }
            }
            // The closing edge is added only with three or more points, since with two it would
            // retrace the single edge; 0,0 4,0 4,3 yields edges to (4,0), to (4,3), then back to
            // (0,0).
            if (count > 2)
            {
                LineGeometry lg = new LineGeometry();
                lg.StartPoint = new Point(px, py);
                lg.EndPoint   = new Point(fx, fy);
                gg.Children.Add(lg);
            }
        }

        private void AddPath(GeometryGroup gg, XmlNode root)
        {
            // The element is placed inside a Canvas carrying the WPF presentation namespace so
            // XamlReader can build the Path and its Data geometry.
            string code = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">";
            code += root.OuterXml;
            code += "</Canvas>";
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            System.IO.StreamWriter sw = new System.IO.StreamWriter(ms);
            sw.Write(code);
            sw.Flush();
            ms.Position = 0;
            Canvas can = System.Windows.Markup.XamlReader.Load(ms) as Canvas;
            Path p = can.Children[0] as Path;
            System.Windows.Media.Geometry g = p.Data;
            gg.Children.Add(g);
        }
    }
}
