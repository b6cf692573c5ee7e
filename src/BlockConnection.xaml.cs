/*
 * Shows a block's icon enlarged in a dialog so the user can pick a port or drag connection points
 * along the icon's outline. SetIcon must run before the window loads, because the Loaded handler
 * reads the block, environment and owner stream it stores. Loaded fits the icon into the field,
 * applies the block's mirror or rotation and adds cursor ports and stream lines for existing
 * connections. ContentRendered then builds the outline geometry, which MovePort needs before any
 * port can follow the mouse. Callers read the results through SelectedPort, MovedPorts and
 * PortMoved after the window closes.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Shapes = System.Windows.Shapes;		// to distinguich Shapes.Path and Shapes.Polyline
using Point = System.Windows.Point;
using Path = System.Windows.Shapes.Path;
using Pen = System.Windows.Media.Pen;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

using pfslib;
using pfsicon;

namespace PfsCtrl
{
    public partial class BlockConnection : Window
    {
	/// <summary>
	/// Pixels kept free around the icon; half of it goes on each side when the origin is placed in
	/// Loaded.
	/// </summary>
	private int m_margin = 120;
	private pfsicon.PfsIcon m_iconlib;
	private Block m_block = null;
	private Stream m_stream = null;
	private Stream m_ownerStream = null;
	private pfslib.Pfsenv m_env = null;
	private int m_endtype = 0;
	private string m_streamtype = null;
	private string m_selected = null;

	private MyCursorPort	m_port = null;
	private MyCursorPort	m_highlightedport = null;
	private Path		m_path = null;
	private Pen		m_pen = null;
	private TransformGroup	m_transformgroup = null;
	private double		m_scalex;
	private double		m_scaley;
	private double		m_px;
	private double		m_py;
	private UserControl	m_icon;
	/// <summary>
	/// When set, the last cursor port created in Loaded becomes the active port, and dragging
	/// starts once the content has rendered.
	/// </summary>
	private bool		m_bAutoSelect;
	private bool		m_bMoveMode;
	private bool		m_dragged = false;
	private bool		m_bSmartIcon = false;
	/// <summary>
	/// Set by the ScaleX and ScaleY setters; when true, Loaded keeps the given scale and draws no
	/// stream lines for existing connections.
	/// </summary>
	private bool		m_bRealScale = false;
	/// <summary>
	/// Names and ports recorded in matching order by SelectPort; both lists exist only in move
	/// mode, so m_moved is null otherwise.
	/// </summary>
	private List<string>	m_moved;
	private List<MyCursorPort>	m_movedports;
	private System.Windows.Point? m_entryPoint = null;

	private int		m_portside = -1;

	public BlockConnection(bool movemode, Stream stream, bool autoselect)
	{
	    m_bMoveMode = movemode;
	    m_stream = stream;
	    m_ownerStream = null;
	    m_bAutoSelect = autoselect;
	    InitializeComponent();

	    // Move mode hides the name list, and the buttons show only in move mode with no stream
	    // given.
	    if (movemode) listarea.Visibility = Visibility.Hidden;
	    if (!movemode || stream != null) buttons.Visibility = Visibility.Hidden;

	    // defines events handler
	    SizeChanged += BlockConnection_SizeChanged;
	    Loaded += BlockConnection_Loaded;
	    ContentRendered += BlockConnection_ContentRendered;
	    MouseLeftButtonDown += BlockConnection_MouseLeftButtonDown;
	    MouseLeftButtonUp += BlockConnection_MouseLeftButtonUp;
	    MouseMove += BlockConnection_MouseMove;

	    m_pen = new Pen(Brushes.Black, 0.1);
	    if (movemode)
	    {
		m_moved = new List<string>();
		m_movedports = new List<MyCursorPort>();
	    }
	}

	private void BlockConnection_SizeChanged(object sender, SizeChangedEventArgs e)
	{
	    if (!m_bMoveMode) return;
	    Canvas.SetLeft(apply, 5);
	    // Keeps the close button 24 pixels from the right edge as the window is resized.
	    Canvas.SetLeft(close, this.ActualWidth - 24);
	}

	public double ScaleX { get { return m_scalex; } set { m_scalex = value; m_bRealScale = true; } }
	public double ScaleY { get { return m_scaley; } set { m_scaley = value; m_bRealScale = true; } }

	public double ScaleFactor { get { return m_env.ScaleFactor; } }

	public int Margin { set { m_margin = value; } }
	public Stream OwnerStream { get { return m_ownerStream; } }

	private void BlockConnection_ContentRendered(object sender,System.EventArgs e)
	{
	    // The outline geometry can only be built once the icon has been laid out, and MovePort
	    // cannot run before it exists.
	    GenPathGeometry(m_icon, m_bSmartIcon);
	    if (m_bAutoSelect && m_port != null) m_dragged = true;
	    if (m_entryPoint != null)
	    {
		var p = m_entryPoint.Value;
		// The entry point is relative to the icon origin, so it is shifted by the origin's pixel
		// position before placing the port.
		p.X += m_px; p.Y += m_py;
		MovePort(p);
	    }
	}

	private void BlockConnection_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
	{
	    if (m_port != null && m_dragged)
	    {
		Point apoint = e.GetPosition(IconField);
		MovePort(apoint);
	    }
	}

	/// <summary>
	/// Casts a horizontal line through p.Y and a vertical line through p.X against the icon outline
	/// and snaps the active port to whichever hit is nearest. mindelta is shared by both calls, so
	/// the vertical test succeeds only if it finds a hit closer than the best horizontal one, which
	/// is why it wins when both succeed. Sides are 1 left, 2 right, 3 up, 4 down, the same codes
	/// PortMoved and SelectPort read. Nothing moves if neither line meets the outline within 1000
	/// units.
	/// </summary>
	private void MovePort(System.Windows.Point p)
	{
	    double mindelta = 1000;
	    bool lefthalf, uphalf;
	    double posx = p.X; 
	    bool bx = GetIntersection(-this.Width, p.Y, this.Width, p.Y,
				      ref posx, out lefthalf, false, ref mindelta);
	    double posy = p.Y;
	    bool by = GetIntersection(p.X, this.Height, p.X, -this.Height,
				      ref posy, out uphalf, true, ref mindelta);
	    if (by || bx)
	    {
		int port_side = 0;
		if (by) port_side = uphalf ? 3 : 4;
		else if (bx) port_side = lefthalf ? 1 : 2;
		if (by)
		{
		    SetPortLocation(p.X, posy);
		    m_port.AccessSide = port_side;
		}
		else if (bx)
		{
		    SetPortLocation(posx, p.Y);
		    m_port.AccessSide = port_side;
		}
		m_port.Moved = true;
	    }
	}

	// x, y are in screen
	private void SetPortLocation(double x, double y)
	{
	    // Converts field pixels back into the cursor's own units by removing the origin offset and
	    // dividing by the scale. Example: x 260 with m_px 160 and scale 2 gives 50. The port's
	    // RenderTransform must be a TransformGroup holding a TranslateTransform.
	    foreach (Transform tr in (m_port.RenderTransform as TransformGroup).Children)
	    {
		if (tr is TranslateTransform)
		{
		    (tr as TranslateTransform).X = (x - m_px) / m_scalex;
		    (tr as TranslateTransform).Y = (y - m_py) / m_scaley;
		    break;
		}
	    }
	}

	private void BlockConnection_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
	    // A click without a drag closes the dialog in selection mode, and in move mode with a
	    // stream any release closes it.
	    if (!m_dragged && (!m_bMoveMode || m_stream != null)) Close();
	    if (m_bMoveMode && m_stream != null) Close();

	    m_dragged = false;
	    // The active port is kept after the release only while the mouse still highlights it.
	    if (m_port != null && !m_port.Highlighted) m_port = null;
	}

	private void BlockConnection_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
	    if (m_port != null) m_dragged = true;
	}

	public string SelectedPort
	{
	    get { return m_selected; }
	}

	public List<string> MovedPorts { get { return m_moved; } }

	public void InitialPortLocation(System.Windows.Point p)
	{
	    m_entryPoint = p;
	}

	// (x, y) are in pseudo world or global coordinate if ownerStream is not nil
	public bool PortMoved(int ith, out double x, out double y, out char direction, out int iotype)
	{
	    x = 0; y = 0; direction = 'l'; iotype = -1;
	    MyCursorPort port;
	    if (ith < 0)
		port = m_port;
	    else
		port = m_movedports[ith];
	    if (port != null && port.Moved)
	    {
		double dx, dy;
		int side = port.GetPos(out dx, out dy, true);
		// zoom factor of the cursor port to the actual icon
		if (m_ownerStream == null)
		{
		    dx /= ScaleFactor;	// screen->wc
		    dy /= ScaleFactor;
		}

		if (side == 2) direction = 'r';
		else if (side == 3) direction = 'u';
		else if (side == 4) direction = 'd';

		// For these cases the offset is returned without any device-to-world conversion.
		if (m_stream is PipingSegment || m_block is PIDBlock || m_ownerStream != null)
		{
		    // conversion of port moved is canceled. because that is already performed.
		    x = dx; y = dy;
		}
		else
		{
		    m_env.DvcToWcDelta((int)dx, out x);
		    // Each sign is applied again after conversion, and y is negated for positive dy,
		    // mirroring the sign handling Loaded uses in the other direction.
		    if (dx < 0) x = -x;
		    m_env.DvcToWcDelta((int)dy, out y);
		    if (dy > 0) y = -y;
		}

		iotype = port.IOtype;
		return true;
	    }
	    return false;
	}

	public void Selected(MyCursorPort port)
	{
	    m_port = port;
	}

	public void Highlighted(MyCursorPort port)
	{
	    m_highlightedport = port;
	}

	public void SelectPort(string text)
	{
	    m_selected = text;
	    // In move mode a moved port is recorded, its old stream line is removed and a new one is
	    // drawn from the port's new position toward the field edge on its side.
	    if (m_bMoveMode)
	    {
		if (m_port.Moved)
		{
		    m_moved.Add(text);
		    m_movedports.Add(m_port);
		    if (m_stream != null) Close();
		    IconField.Children.Remove(m_port.Polyline);
		    double x, y;
		    int s = m_port.GetPos(out x, out y, false);
		    int x1 = (int)(x * m_scalex), y1 = (int)(y * m_scaley);
		    System.Drawing.Point dir = new System.Drawing.Point();
		    dir.X = dir.Y = 0;
		    if (s == 1)  dir.X = -1;
		    if (s == 2) dir.X = 1;
		    if (s == 3)    dir.Y = 1;
		    if (s == 4)  dir.Y = -1;
		    var pl = DrawStream(x1, y1, dir, m_port.IOtype);
		    m_port.Polyline = pl;
		}
	    }
	    else
	    {
		// In selection mode the highlighted port, when there is one, becomes the result before
		// closing.
		if (m_highlightedport != null) m_port = m_highlightedport;
		Close();
	    }
	}

	private void BlockConnection_Loaded(object sender, RoutedEventArgs e)
	{
	    // calculate center for transformation
	    double	w = IconField.ActualHeight - m_margin;
	    // h spans the field's width and w its height, each less the margin.
	    double	h = IconField.ActualWidth - m_margin;
	    float		sx,   sy,   ex,   ey;

	    if (m_ownerStream != null)
	    {
		m_ownerStream.PfsStream.GetIconField(out sx, out ex, out ey, out sy);
	    }
	    else
	    {
		m_block.PfsBlock.GetIconField(out sx, out ex, out ey, out sy);
	    }

	    // Places the world origin inside the field in pixels. Example: margin 120, h 400, sx -10,
	    // ex 30 gives m_px = 60 + 400 * 0.25 = 160; ey 20, sy -20 and w 300 give m_py = 60 + 150 =
	    // 210.
	    m_px = m_margin / 2.0 + h * (-sx / (ex - sx));
	    m_py = m_margin / 2.0 + w * (ey / (ey - sy));

	    // transformation
	    double rx = 1, ry = 1, angle = 0;
	    // Modifier values map to a mirror, a rotation or both, always pivoting on the origin; any
	    // other value leaves the icon unchanged.
	    switch (m_block.PfsBlock.Modifier)
	    {
	    case 1:		rx =  -1;		break;
	    case 2:		ry =  -1;		break;
	    case 3:		angle = -90;		break;
	    case 4:		angle = 90;		break;
	    case 5:		angle = 180;		break;
	    case 6:	rx = -1;	angle = -90;	break;
	    case 7:	ry = -1;	angle = -90;	break;
	    }

	    if (!m_bRealScale)
	    {
		// calculates initial scale factor to fit the icon
		int viewwidth, viewheight;
		m_env.WcToDvcDelta(ex - sx, out viewwidth);
		m_env.WcToDvcDelta(ey - sy, out viewheight);
		// Example: h 400 over a 100-pixel icon width gives 4, w 300 over 150 gives 2, so the scale
		// is 2.
		double rw = h / viewwidth;
		double rh = w / viewheight;
		// Takes the smaller ratio, so the whole icon fits in both dimensions.
		double scale = rw < rh ? rw : rh;
		m_scalex = m_scaley = scale;
	    }
	    TransformGroup tg;

	    ScaleTransform st = new ScaleTransform(rx, ry, m_px, m_py);
	    tg = new TransformGroup();
	    tg.Children.Add(st);

	    RotateTransform rt = new RotateTransform(angle, m_px, m_py);
	    tg.Children.Add(rt);
	    IconField.RenderTransform = tg;

	    MyCursor cursor = new MyCursor();

	    if (m_ownerStream != null)
	    {
		cursor.SetIcon(m_ownerStream, m_env);
	    }
	    else
	    {
		cursor.SetIcon(this, m_iconlib, m_block, m_env, m_endtype, m_streamtype);
	    }
	    m_bSmartIcon = cursor.SmartIcon;
	    m_icon = cursor.Children[0] as UserControl;
	    // This group maps icon units to field pixels; GetIntersection reuses it for the outline
	    // and SetPortLocation undoes it.
	    m_transformgroup = new TransformGroup();
	    m_transformgroup.Children.Add(new ScaleTransform(m_scalex, m_scaley));
	    m_transformgroup.Children.Add(new TranslateTransform(m_px, m_py));
	    cursor.RenderTransform = m_transformgroup;
	    IconField.Children.Add(cursor);

	    // draw current connection
	    foreach (var port in m_block.PfsBlock.Ports)
	    {
		if (port.Connected)
		{
		    if (port is pfslib.PIDPort)
		    {
			pfslib.PIDPort pidport = (pfslib.PIDPort)port;
			// For PID ports only the connection belonging to this dialog's stream gets a cursor
			// port.
			if (m_stream != null && pidport.Line.Owner == m_stream.PfsStream)
			{
			    double dx, dy;
			    char dir = pidport.ConvForCursorPort(out dx, out dy);
			    //Note: success of the cast operation (as Port typed object <-visual object) depends on 
			    //		MyCursor Constructor which fills children with instance of MyCursorPort.
			    MyCursorPort cport = new MyCursorPort(
				dx, dy, pidport.Side, dir, m_stream.ID, false, false, m_stream.ID, this, false);
			    cursor.Children.Add(cport);
			    if (m_bAutoSelect) m_port = cport;
			}
		    }
		    else
		    {
			// Each connection of an ordinary port gets a stream line and, in move mode, a cursor
			// port, restricted to this dialog's stream when one is given.
			foreach (pfslib.StrConn conn in port.m_connections)
			{
			    System.Drawing.Point dirpt = new System.Drawing.Point();
			    float fx, fy;
			    conn.GetLocation(out fx, out fy);	// symbol position relative to Port
			    char dir = conn.GetDirection(ref dirpt);
			    float sfx = fx * (float)m_scalex;	// zooming
			    float sfy = fy * (float)m_scaley;
			    int x, y;
			    m_env.WcToDvcDelta(sfx, out x);
			    m_env.WcToDvcDelta(sfy, out y);	// relative position in screen
			    // Screen y grows downward while world y grows upward, so the sign of y is
			    // inverted; x keeps the sign of the world offset.
			    if (sfx < 0) x = -x;
			    if (sfy > 0) y = -y;
			    Polyline pl = null;
			    if (!m_bRealScale)
				pl = DrawStream(x, y, dirpt, port.IOtype);
			    if (m_bMoveMode)
			    {
				if (m_stream == null || conn.Stream == m_stream.PfsStream)
				{
				    // In the cursor's units, as MyCursor.AddPort: world times ScaleFactor, in DVC;
				    // from fx, fy, since x, y are rounded after the dialog's scale.
				    double dx = fx * ScaleFactor * ScaleFactor;
				    double dy = -fy * ScaleFactor * ScaleFactor;

				    if (m_ownerStream != null)
				    {
					int stx, sty;
					m_env.WcToDvc(m_block.PfsBlock.m_bx[0], m_block.PfsBlock.m_by[0],
					    out stx, out sty);
					var owner = m_ownerStream.PfsStream.CombinedRegion();
					// convert back to relative coordinates.
					dx = stx - (owner.Left + owner.Width / 2);
					dy = sty - (owner.Top + owner.Height / 2);
				    }
				    MyCursorPort cport = new MyCursorPort(
					dx, dy, port.IOtype, dir, conn.Stream.GetID(), false, false, conn.Stream.GetID(), 
					this, m_ownerStream != null);
				    cursor.Children.Add(cport);
				    if (m_bAutoSelect)
				    {
					m_port = cport;
					m_portside = m_port.AccessSide;
				    }
				    if (!m_bRealScale)
					cport.Polyline = pl;
				}
			    }
			}
		    }
		}
	    }
	}

	/// <summary>
	/// Draws a two-point line from the field edge on the port's side to the port. Example: a
	/// direction of X -1 starts the line at x 0 on the port's row. Inserting it at index 0 places
	/// it before the icon among the field's children, so the icon draws over it.
	/// </summary>
	private Polyline DrawStream(int ix, int iy, System.Drawing.Point direct, int iotype)
	{
	    Polyline pl = new Polyline();

	    if (iotype == (int)EndType.INLET)
		pl.Style = Resources["ConnectDown"] as Style;
	    else
		pl.Style = Resources["ConnectUp"] as Style;
	    pl.Points = new PointCollection();

	    ix += (int)m_px;
	    iy += (int)m_py;

	    int x = ix;
	    int y = iy;
	    if      (direct.X == -1)	{ x = 0; }
	    else if (direct.X == 1)	{ x = (int)IconField.ActualWidth; }
	    if	    (direct.Y == 1)	{ y = 0; }
	    else if (direct.Y == -1)	{ y = (int)IconField.ActualHeight; }
	    Point p0 = new Point(x, y);
	    pl.Points.Add(p0);
	    Point p1 = new Point(ix, iy);
	    pl.Points.Add(p1);

	    IconField.Children.Insert(0, pl);

	    return pl;
	}

	public void SetIcon(pfsicon.PfsIcon iconlib, Block block, int endtype, pfslib.Pfsenv env, string streamtype)
	{
	    m_iconlib = iconlib;
	    m_block = block;
	    // A Tee block works in its owner stream's coordinates, so that stream is looked up in the
	    // block's container by its ID.
	    if (block is Tee)
	    {
		var owner = ((pfslib.Tee)block.PfsBlock).Owner;
		string ownerid = owner.GetID();
		m_ownerStream = block.Container.SearchObject(ownerid, (int)Pfsobj.PfsType.Stream) as Stream;
	    }
	    m_endtype = endtype;
	    m_streamtype = streamtype;
	    m_env = env;
	}

	private void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
	    TextBlock text = (list.SelectedItem as Grid).Children[0] as TextBlock;
	    // Rows tagged "Connected" are already in use and are ignored.
	    if ((string)text.Tag == "Connected")
	    {
		return;
	    }
	    else
	    {
		SelectPort(text.Text);
	    }
	}

	/// <summary>
	/// Intersects a widened line with the widened outline, drawn with a 0.1-thick pen, in field
	/// coordinates. Each resulting figure gives a position from its bounding box (Top when ypos,
	/// else Left), and the one nearest p replaces p when it beats mindelta, which is lowered to
	/// match. side is true when that hit lies nearer the smallest position than the largest,
	/// meaning the left or upper half.
	/// </summary>
	private bool GetIntersection(double x1, double y1, double x2, double y2, ref double p, out bool side, bool ypos, ref double mindelta)
	{
	    side = false;
	    LineGeometry lg = new LineGeometry();
	    lg.StartPoint = new Point(x1, y1);
	    lg.EndPoint = new Point(x2, y2);
	    PathGeometry pg1 = m_path.Data.GetWidenedPathGeometry(m_pen);
	    pg1.Transform = m_transformgroup;
	    PathGeometry pg2 = lg.GetWidenedPathGeometry(m_pen);
	    CombinedGeometry cg =
		new CombinedGeometry(GeometryCombineMode.Intersect, pg1, pg2);
	    PathGeometry pg3 = cg.GetFlattenedPathGeometry();

	    // evaluate nearest to m_port and position of it
	    if (pg3.Figures.Count == 0) return false;
	    double nearestpos = System.Double.NaN;
	    double minx = 1000;
	    double maxx = -1000;
	    for(int j=0; j<pg3.Figures.Count; j++){
		PathGeometry pg = new PathGeometry(new PathFigure[]{pg3.Figures[j]});
		var r = pg.Bounds;
		double pos = 0;
		if (ypos)
		{
		    pos = r.Top;
		}
		else
		{
		    pos = r.Left;
		}
		if (pos > maxx) maxx = pos;
		if (pos < minx) minx = pos;
		if (System.Math.Abs(pos - p) < mindelta)
		{
		    nearestpos = pos;
		    mindelta = System.Math.Abs(pos - p);
		}
	    }
	    if (System.Double.IsNaN(nearestpos)) return false;

	    p = nearestpos;
	    side = System.Math.Abs(nearestpos - minx) < System.Math.Abs(nearestpos - maxx);
	    return true;
	}

	/// <summary>
	/// The icon's shapes are expected in the first Canvas inside its content Canvas, one level
	/// deeper for smart icons; that canvas's transform is kept on the whole group.
	/// </summary>
	private void GenPathGeometry(UserControl uc, bool bSmartIcon)
	{
	    var c = uc.Content as Canvas;
	    c = c.Children[0] as Canvas;
	    if (bSmartIcon)
	    {
		c = c.Children[0] as Canvas;
	    }
	    GeometryGroup gg = new GeometryGroup();
	    gg.Transform = c.RenderTransform;
	    GenCanvasGeometry(c, gg);
	    m_path = new Path();
	    m_path.Stroke = Brushes.Red;
	    m_path.StrokeThickness = 1;
	    m_path.Data = gg;
	}

	/// <summary>
	/// Collects each shape's geometry recursively, skipping Port elements and hidden canvases and
	/// keeping each nested canvas's transform. Shapes whose Canvas.Top is NaN get no translation.
	/// </summary>
	private void GenCanvasGeometry(Canvas root, GeometryGroup gg)
	{
	    foreach (UIElement ue in root.Children)
	    {
		if (ue is Port) continue;
		if (ue is Canvas)
		{
		    Canvas c = (Canvas)ue;
		    if (c.IsVisible)
		    {
			GeometryGroup gg2 = new GeometryGroup();
			gg2.Transform = c.RenderTransform;
			GenCanvasGeometry(c, gg2);
			gg.Children.Add(gg2);
		    }
		}
		else if (ue is Shape)
		{
		    Shape s = (Shape)ue;
		    double dy = Canvas.GetTop(s);
		    double dx = Canvas.GetLeft(s);
		    Geometry g = s.RenderedGeometry;
		    if (!System.Double.IsNaN(dy))
			g.Transform = new TranslateTransform(dx, dy);
		    gg.Children.Add(g);
		}
	    }
	}

	private void Button_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
	{
	    list.Visibility = Visibility.Visible;
	}

	private void list_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
	{
	    list.Visibility = Visibility.Hidden;
	}

	private void close_Click(object sender, RoutedEventArgs e)
	{
	    // Clearing the list makes MovedPorts report no moves after a cancel, while apply closes
	    // with the list intact.
	    m_moved.Clear();
	    Close();
	}

	private void apply_Click(object sender, RoutedEventArgs e)
	{
	    Close();
	}
    }
}
