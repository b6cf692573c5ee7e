/*
 * Draws a port marker on a Canvas as an arrowhead path, a short bar and a transparent hit
 * rectangle, placed by a rotate, then scale, then translate transform group built in the
 * constructor. The side code 1 to 4 and the starting angle come from the attrib character, can
 * later change through AccessSide or Rotate(double, int), and are read back with the translation
 * by GetPos. A cursor port stays hidden and only appears while hovered. A real port grows on hover
 * and, while unconnected, passes mouse presses and releases to its BlockConnection. Hover state
 * also reaches the Buddy port and the list entry made by AddToList.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media.Animation;

using System.Windows.Threading;

namespace PfsCtrl
{
    public class MyCursorPort : Canvas
    {
        private int m_IOtype;
        private string m_group;
        private MyCursorPort m_buddyport;
        private BlockConnection m_dialog;
        private TextBlock m_textblock;
        private bool m_bUseAsCursor;
        private bool m_bConnected;
        private bool m_bMoved;
        private bool m_bHighlighted;
        /// <summary>
        /// Replaced in the constructor for non-cursor ports. Show scales around this value.
        /// </summary>
        double m_scale = 0.3;
        /// <summary>
        /// Side code: 1 for l, 2 for r, 3 for u, 4 for d. It stays 0 for any other attrib
        /// character.
        /// </summary>
        private int m_side;
        private RotateTransform m_rxform;
        private ScaleTransform m_sxform;
        private TranslateTransform m_txform;
        private ToolTip m_tooltip;
        /// <summary>
        /// Constructor position, subtracted by GetPos for stream ports when final is requested.
        /// </summary>
        private double m_x;
        private double m_y;
        private bool m_streamport;

        public MyCursorPort(double x, double y, int IOtype, char attrib, string group, bool bUseAsCursor, bool bConnected, string tooltip = null, BlockConnection dialog = null, bool streamport = false)
        {
            m_IOtype = IOtype;
            m_group = group;
            m_bUseAsCursor = bUseAsCursor;
            m_bConnected = bConnected;
            m_dialog = dialog;
            m_x = x;
            m_y = y;
            m_streamport = streamport;

            // GetAngle also sets m_side as a side effect, so the side is known before any
            // transform exists.
            int angle = GetAngle(attrib);

            TransformGroup tg = new TransformGroup();

            tg.Children.Add(m_rxform = new RotateTransform(angle));

            if (bUseAsCursor)
            {
                tg.Children.Add(m_sxform = new ScaleTransform(0.6, 0.6));
            }
            else
            {
                if (dialog != null)
                {
                    // Cancels the dialog's own scale, e.g. a ScaleX of 2 gives 0.25, so ports keep
                    // a steady on-screen size.
                    m_scale = 0.5 / dialog.ScaleX;
                }
                else
                {
                    m_scale = 0.6;
                }
                tg.Children.Add(m_sxform = new ScaleTransform(m_scale, m_scale));
            }

            // Rotation and scaling act about the canvas origin before the move to (x, y), so the
            // shapes turn about their own anchor point.
            tg.Children.Add(m_txform = new TranslateTransform(x, y));
            RenderTransform = tg;

            // Outlets shift every shape 50 units left. An inlet's arrow point sits at the origin
            // with the bar at 20..50, while an outlet's shapes span -50..0.
            int i = (IOtype == (int)EndType.INLET ? 0 : 50);

            Rectangle r = new Rectangle();
            SetTop(r, -3);
            SetLeft(r, 20 - i);
            r.Width = 30;
            r.Height = 6;

            Rectangle tip = new Rectangle();
            SetTop(tip, -15);
            SetLeft(tip, 10 - i);
            tip.Width = 40;
            tip.Height = 30;
            tip.Fill = Brushes.Transparent;

            Path pa = new Path();
            PathGeometry pg = new PathGeometry();
            PathFigureCollection col = new PathFigureCollection();
            PathFigure pf = new PathFigure();
            pf.StartPoint = new Point(0 - i, 0);

            PathSegmentCollection ps = new PathSegmentCollection();
            ps.Add(new LineSegment(new Point(30 - i, -10), false));
            ps.Add(new LineSegment(new Point(20 - i, 0), false));
            ps.Add(new LineSegment(new Point(30 - i, 10), false));
            pf.Segments = ps;

            col.Add(pf);

            pg.Figures = col;

            // Cursor ports are blue and start hidden, connected ports are red and free ports are
            // green.
            if (bUseAsCursor)
            {
                r.Fill = Brushes.Blue;
                pa.Fill = Brushes.Blue;
                this.Visibility = Visibility.Hidden;                   
            }
            else
            {
                if (bConnected)
                {
                    r.Fill = Brushes.Red;
                    pa.Fill = Brushes.Red;
                }
                else
                {
                    r.Fill = Brushes.Green;
                    pa.Fill = Brushes.Green;
                }
            }
            pa.Data = pg;

            Children.Add(tip);
            Children.Add(r);
            Children.Add(pa);

            if (!m_bUseAsCursor && tooltip != null)
            {
                // The plain ToolTip property is set as well as a separate ToolTip that the hover
                // handlers open and close directly.
                ToolTip = tooltip;
                m_tooltip = new ToolTip();
                m_tooltip.Content = tooltip;            
            }
            m_bMoved = false;
            m_bHighlighted = false;
        }
        public string Group
        {
            get { return m_group; }
        }
        internal MyCursorPort Buddy
        {
            get { return m_buddyport; }
            set { m_buddyport = value; }
        }
        public bool Moved
        {
            get { return  m_bMoved; }
            set { m_bMoved = value; }
        }
        public bool Highlighted
        {
            get { return m_bHighlighted; }
        }
        public int AccessSide
        {
            get
            {
                return m_side;
            }
            set
            {
                // Rotate(int) runs only when the side really changes, and it sets an absolute
                // angle rather than adding one.
                if (value != m_side)
                {
                    Rotate(value);
                }
                m_side = value;
            }
        }
        public int IOtype
        {
            get { return m_IOtype; }
        }
        public Polyline Polyline { get; set; }

        /// <summary>
        /// Returns the side code and writes out the current translation. For a stream port with
        /// final set, the position is relative to the constructor point, e.g. X 120 with a start of
        /// 100 gives 20.
        /// </summary>
        public int GetPos(out double x, out double y, bool final=false)
        {
            x = m_txform.X;
            y = m_txform.Y;
            if (final && m_streamport)
            {
                x = x - m_x;
                y = y - m_y;
            }
            return m_side;
        }
        public void Rotate(double dangle, int side)
        {
            // Adds to the current angle, truncates to int and wraps, e.g. 270 + 180 gives 90. C# %
            // keeps the sign, so -390 becomes -30.
            int new_angle = (int)(m_rxform.Angle + dangle) % 360;
            m_rxform.Angle = new_angle;

            // Inlets store the opposite side: 3 and 4 swap, 1 becomes 2, and any other value, 2
            // included, becomes 1. Outlets store the side as given.
            if(m_IOtype == (int)EndType.INLET)
            {
                if (side == 4)
                    side = 3;
                else if (side == 3)
                    side = 4;
                else if (side == 1)
                    side = 2;
                else
                    side = 1;
            }

            m_side = side;

        }
        /// <summary>
        /// The text block is not kept in m_textblock, so Highlight has nothing to recolour for this
        /// entry unless AddToList(BlockConnection) was also called. PortSelection reads Group back
        /// from the Grid's first child.
        /// </summary>
        public void AddToList(PortSelection dialog)
        {
            Grid g = new Grid();
            g.Width = 100;
            TextBlock tb = new TextBlock();
            g.Style = dialog.Resources["listitem"] as System.Windows.Style;
            tb.MouseEnter += new MouseEventHandler(item_MouseEnter);
            tb.MouseLeave += new MouseEventHandler(item_MouseLeave);

            tb.Text = Group;
            g.Children.Add(tb);
            dialog.list.Items.Add(g);
        }
        /// <summary>
        /// Replaces the dialog given to the constructor and keeps the text block, so Highlight can
        /// recolour this entry.
        /// </summary>
        public void AddToList(BlockConnection dialog)
        {
            m_dialog = dialog;
            Grid g = new Grid();
            m_textblock = new TextBlock();
            m_textblock.MouseEnter += new MouseEventHandler(item_MouseEnter);
            m_textblock.MouseLeave += new MouseEventHandler(item_MouseLeave);

            m_textblock.Text = Group;
            if (m_bConnected)
            {
                m_textblock.Tag = "Connected";
            }
            m_textblock.Margin = new Thickness(10, 0, 10, 0);
            g.Children.Add(m_textblock);
            dialog.list.Items.Add(g);
        }
        /// <summary>
        /// m_bHighlighted is set even for cursor ports, but Highlight and the tooltip are used only
        /// for real ports.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            if (!m_bUseAsCursor)
            {
                Highlight(true);
                if (m_tooltip != null)
                {
                    m_tooltip.IsOpen = true;                
                }
            }
            m_bHighlighted = true;
            Show(true);
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (!m_bUseAsCursor)
            {
                if (m_tooltip != null)
                {
                    m_tooltip.IsOpen = false;
                }
                Highlight(false);
            }
            m_bHighlighted = false;
            Show(false);
        }
        /// <summary>
        /// Only a free, non-cursor port with a dialog reports itself. A press passes the port
        /// object, and a release passes its Group name.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            if (!m_bUseAsCursor && !m_bConnected && m_dialog != null)
            {
                m_dialog.Selected(this);
            }

        }
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (!m_bUseAsCursor && !m_bConnected && m_dialog != null)
            {
                m_dialog.SelectPort(this.Group);
            }
        }
        /// <summary>
        /// Hovering the list entry mirrors hovering the port itself, but leaves the tooltip and
        /// m_bHighlighted unchanged.
        /// </summary>
        void item_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!m_bUseAsCursor)
            {
                Highlight(true);
            }
            Show(true);
        }
        void item_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!m_bUseAsCursor)
            {
                Highlight(false);
            }
            Show(false);

        }
        /// <summary>
        /// A cursor port toggles visibility. Other ports scale to 1.5 times m_scale, e.g. 0.6
        /// becomes 0.9. The same state is passed on to the buddy port.
        /// </summary>
        internal void Show(bool bOn)
        {
            if (m_bUseAsCursor)
            {
                Visibility = bOn ? Visibility.Visible : Visibility.Hidden;
            }
            else
            {
                if (bOn)
                {
                    m_sxform.ScaleX = m_scale * 1.5;
                    m_sxform.ScaleY = m_scale * 1.5;

                }
                else
                {
                    m_sxform.ScaleX = m_scale;
                    m_sxform.ScaleY = m_scale;
                }
            }
            if (m_buddyport != null)
            {
                m_buddyport.Show(bOn);
            }
        }
        void Highlight(bool bOn)
        {
            // Does nothing for ports that were never added to a BlockConnection list.
            if (m_textblock == null)
                return;

            // Passes this port while on and null while off.
            m_dialog.Highlighted(bOn ? this : null);

            // Relies on AddToList having placed the text block inside a Grid.
            Grid g = (Grid)m_textblock.Parent;

            if (bOn)
            {
                m_textblock.Foreground = Brushes.White;
                g.Background = Brushes.Blue;
            }
            else
            {
                m_textblock.Foreground = Brushes.Black;
                g.Background = Brushes.White;
            }
        }
        /// <summary>
        /// Sets an absolute angle from the side, with inlets facing the opposite way to outlets,
        /// e.g. side 3 gives -90 for an inlet and 90 for an outlet. Any other side gives 0.
        /// </summary>
        void Rotate(int side)
        {
            int angle = 0;
            switch (side)
            {
                case 1:
                    angle = (m_IOtype == (int)EndType.INLET ? 180 : 0);
                    break;
                case 2:
                    angle = (m_IOtype == (int)EndType.INLET ? 0 : 180);
                    break;
                case 3:
                    angle = (m_IOtype == (int)EndType.INLET ? -90 : 90);
                    break;
                case 4:
                    angle = (m_IOtype == (int)EndType.INLET ? 90 : -90);
                    break;
                default:
                    break;
            }

            m_rxform.Angle = angle;
        }
        int GetAngle(char attrib)
        {            
            int angle=0;

            // Case matters for the angle: R and l give 180, U and d give 90, D and u give -90, and
            // L, r or anything else gives 0.
            switch (attrib)
            {
                case 'R':
                case 'l':
                    angle = 180;
                    break;
                case 'U':
                case 'd':
                    angle = 90;
                    break;
                case 'D':
                case 'u':
                    angle = -90;
                    break;
                default:
                    break;
		    }
            // The side ignores case, so L and l both give side 1.
            switch (char.ToLower(attrib))
		    {
                case 'l':
                    m_side = 1;
                    break;
                case 'r':
                    m_side = 2;
                    break;
                case 'u':
                    m_side = 3;
                    break;
                case 'd':
                    m_side = 4;
                    break;
                default:
                    break;
            }
            return angle;
        }
    }
}
