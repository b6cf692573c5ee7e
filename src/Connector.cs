/*
 * A clickable connection point drawn above stream markers at z-index 250. On load it finds its
 * scale and position in its TransformGroup, grows by 1.6 and turns red while hovered, and starts a
 * connection from its owner block or stream when a click both starts and ends on it.
 */
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;

namespace PfsCtrl
{
    public class Connector : Canvas
    {
	private ScaleTransform	m_sxform = null;	// for mouse enter ani
	private bool		m_clicked = false;

	public Connector() : base()
	{
	    Loaded += Connector_Loaded;
	    SetZIndex(this, 250);
	}

	private void Connector_Loaded(object sender, RoutedEventArgs e)
	{
	    // RenderTransform must be a TransformGroup; the scale is kept for the hover effect and the
	    // translation gives XPos and YPos.
	    foreach (Transform tr in (RenderTransform as TransformGroup).Children)
	    {
		if (tr is ScaleTransform)
		{
		    m_sxform = tr as ScaleTransform;
		}
		else if (tr is TranslateTransform)
		{
		    var xlate = tr as TranslateTransform;
		    XPos = xlate.X;
		    YPos = xlate.Y;
		}
	    }
	}

	public string ID { get; set; }
	public int IOtype { get; set; }		//kind of PIDPort or this is for IN_CONN or OUT_CONN
	public string PortType { get; set; }
	public Pfsobj Owner { get; set; }
	public bool Occupied { get; set; }
	public double XPos { get; set; }
	public double YPos { get; set; }
	public int Modifier { get; set; }

        public void SetConnected(bool connect)
        {
            Occupied = connect;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
	{
	    // Multiplying by 1/0.625 grows the connector 1.6 times; leave divides by the same factor,
	    // so a scale of 1 goes to 1.6 and back to 1.
	    m_sxform.ScaleX *= 1.0 / 0.625;
	    m_sxform.ScaleY *= 1.0 / 0.625;
	    // may change color to red assuming selectable condition
	    if (Children[0] is Polygon)
	    {
		(Children[0] as Polygon).Fill = Brushes.Red;
	    }
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
	    m_sxform.ScaleX /= 1.0 / 0.625;
	    m_sxform.ScaleY /= 1.0 / 0.625;
	    if (Children[0] is Polygon)
	    {
		(Children[0] as Polygon).Fill = Brushes.Green;
	    }
	}

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
	    // Switches the container to cursor mode 7 before the release starts the connection.
	    Owner.Container.SetCursorMode(7);
	    m_clicked = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
	    // Ignores a release that did not begin with a press on this connector.
	    if (!m_clicked) return;
	    m_clicked = false;

	    if (Owner is Block)
	    {
		Owner.Container.StartConnect(Owner as Block, this);
	    }
	    else if (Owner is Stream)
	    {
		Owner.Container.StartConnect(Owner as Stream, this);
	    }
        }
    }
}
