using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using WEllipse = System.Windows.Shapes.Ellipse;
using WLine = System.Windows.Shapes.Line;
using WPath = System.Windows.Shapes.Path;
using WPolygon = System.Windows.Shapes.Polygon;
using WPolyline = System.Windows.Shapes.Polyline;
using WRectangle = System.Windows.Shapes.Rectangle;

namespace IconCtrl
{
    /// <summary>
    /// A box: its points are two opposite corners; handles at the four corners.
    /// </summary>
    public class Rectangle : Element
    {
        public Rectangle(WRectangle rect)
        {
            SetShape(rect);
        }

        /// <summary>
        /// outline: the polyline is the rubber-band outline that the user dragged (corners 0 and 2).
        /// </summary>
        public Rectangle(WPolyline shape, bool outline)
        {
            Start(new WRectangle(), shape.Stroke, new Point[] { shape.Points[0], shape.Points[2] });
        }

        /// <summary>
        /// The box of a label or text whose base point is (x, y): the rectangle's coordinates are
        /// local to the label, which is placed at the base point.
        /// </summary>
        public Rectangle(WRectangle rect, double x, double y, bool onLabel)
        {
            OnLabel = onLabel;
            _base = new Point(x, y);
            SetShape(rect);
        }

        public override void AddHandles()
        {
            AddBoxHandles();
        }

        public void SetBase(double x, double y)
        {
            _base = new Point(x, y);
        }

        /// <summary>
        /// The top left corner of the box relative to the base point.
        /// </summary>
        public void GetBasePoint(out double x, out double y)
        {
            Rect box = Box();
            x = box.Left;
            y = box.Top;
        }

        public void SetPosition(double x, double y)
        {
            Rect box = Box();
            SetBox(x, y, x + box.Width, y + box.Height);
            Redraw();
        }

        public void SetDimension(double width, double height)
        {
            Rect box = Box();
            SetBox(box.Left, box.Top, box.Left + width, box.Top + height);
            Redraw();
        }

        public void GetDimension(out double width, out double height)
        {
            Rect box = Box();
            width = box.Width;
            height = box.Height;
        }
    }

    public class Line : Element
    {
        public Line(WLine line)
        {
            SetShape(line);
        }

        protected Line(Shape shape)
        {
            SetShape(shape);
        }

        /// <summary>
        /// Takes an arrowhead canvas of the saved XAML (Tag "ArrowAtStart 2" or "ArrowAtEnd 2");
        /// update draws it at once.
        /// </summary>
        public void AddArrow(Canvas arrow, bool update)
        {
            TakeArrow(arrow);
            if (update)
                BuildArrows();
        }
    }

    /// <summary>
    /// A line with arrowheads; the arrowhead canvases are handled by Line.
    /// </summary>
    public class Arrow : Line
    {
        public Arrow(Shape shape) : base(shape)
        {
        }

        /// <summary>
        /// Sets the brush and size ("1" to "5") of the arrowhead at the start (true) or end.
        /// </summary>
        public void SetupArrow(bool start, Brush brush, string size)
        {
            int k = start ? 0 : 1;
            _sizes[k] = size;
            BuildArrows();
            if (_heads[k] != null)
                ((WPolygon)_heads[k].Children[0]).Fill = brush;
        }
    }

    public class Ellipse : Element
    {
        public Ellipse(WEllipse ellipse)
        {
            SetShape(ellipse);
        }

        public Ellipse(WPolyline shape, bool outline)
        {
            Start(new WEllipse(), shape.Stroke, new Point[] { shape.Points[0], shape.Points[2] });
        }

        public override void AddHandles()
        {
            AddBoxHandles();
        }
    }

    /// <summary>
    /// An arc: half an ellipse from its first point through its third (the apex) to its second; a
    /// closed arc (Path2) also joins its ends.
    /// </summary>
    public class Path : Element
    {
        private bool _closed;

        public Path(WPath path)
        {
            SetShape(path);
        }

        /// <summary>
        /// The arc previewed while the outline is dragged.
        /// </summary>
        public Path(WPolyline outline)
        {
            Start(new WPath(), Brushes.Black, Arc(outline));
        }

        public Path(WPolyline shape, bool closed, bool outline)
        {
            _closed = closed;
            Start(new WPath(), Brushes.Black, Arc(shape));
        }

        public void Resize(WPolyline outline)
        {
            _points.Clear();
            _points.AddRange(Arc(outline));
            Build();
        }

        /// <summary>
        /// The arc of a rubber-band outline: from its corner 2 through its anchor 0 to its corner 3.
        /// </summary>
        private static Point[] Arc(WPolyline outline)
        {
            return new Point[] { outline.Points[2], outline.Points[3], outline.Points[0] };
        }

        protected override void Build()
        {
            if (_points.Count < 3)
                return;
            Point a = _points[0], b = _points[1], c = _points[2];
            Point m = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            Size size = new Size(Math.Max(Math.Abs(a.X - m.X), Math.Abs(c.X - m.X)), Math.Max(Math.Abs(a.Y - m.Y), Math.Abs(c.Y - m.Y)));
            SweepDirection sweep = (a.X - m.X) * (c.Y - m.Y) - (a.Y - m.Y) * (c.X - m.X) > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
            PathFigure figure = new PathFigure();
            figure.StartPoint = a;
            figure.IsClosed = _closed;
            figure.Segments.Add(new ArcSegment(c, size, 0, false, sweep, true));
            figure.Segments.Add(new ArcSegment(b, size, 0, false, sweep, true));
            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            ((WPath)_shape).Data = geometry;
        }

        /// <summary>
        /// Takes the arc's points from a geometry of two arcs; any other path (an icon's) keeps its
        /// geometry and has no points.
        /// </summary>
        protected override void ReadPoints(Shape shape)
        {
            _points.Clear();
            Geometry data = ((WPath)shape).Data;
            PathGeometry geometry = data != null ? PathGeometry.CreateFromGeometry(data) : null;
            if (geometry != null && geometry.Figures.Count == 1 && geometry.Figures[0].Segments.Count == 2 &&
                geometry.Figures[0].Segments[0] is ArcSegment && geometry.Figures[0].Segments[1] is ArcSegment)
            {
                PathFigure figure = geometry.Figures[0];
                _closed = figure.IsClosed;
                _points.Add(figure.StartPoint);
                _points.Add(((ArcSegment)figure.Segments[1]).Point);
                _points.Add(((ArcSegment)figure.Segments[0]).Point);
            }
        }

        protected override void WriteGeometry(XmlWriter w)
        {
            Geometry data = ((WPath)_shape).Data;
            if (data != null)
                w.WriteAttributeString("Data", data.ToString(CultureInfo.InvariantCulture));
        }

        protected override void WriteXmlExtra(XmlWriter w)
        {
            if (_closed)
                w.WriteAttributeString("Closed", "True");
        }

        protected override void ReadXmlExtra(XmlElement e)
        {
            _closed = e.GetAttribute("Closed") == "True";
        }
    }

    public class Polygon : Element
    {
        public Polygon(WPolygon polygon)
        {
            SetShape(polygon);
        }

        /// <summary>
        /// outline: the polygon is a rubber band whose points a new shape takes; otherwise it
        /// becomes the element's shape.
        /// </summary>
        public Polygon(WPolygon shape, bool outline)
        {
            if (outline)
                Start(new WPolygon(), shape.Stroke, shape.Points);
            else
                SetShape(shape);
        }
    }

    public class Polyline : Element
    {
        public Polyline(WPolyline polyline)
        {
            SetShape(polyline);
        }

        public Polyline(WPolyline shape, bool outline)
        {
            if (outline)
                Start(new WPolyline(), shape.Stroke, shape.Points);
            else
                SetShape(shape);
        }
    }

    public class Group : Element
    {
    }
}
