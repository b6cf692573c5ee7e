/*
 * A stream's connection marker, hidden by default and drawn at z-index 200, that lights its
 * second-child polygon green while hovered in selection mode. Its parent must be a Stream or the
 * Stream property throws.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Input;

namespace PfsCtrl
{
    public class Connection : Canvas
    {
	public Connection() : base()
	{
	    // default setting is hidden
	    Displayed = false;
	    SetZIndex(this, 200);
	}

	public string Side { get; set; }
	public bool Displayed { get; set; }
	public Stream Stream { get { return (Stream)Parent; } }

	protected override void OnMouseEnter(MouseEventArgs e)
	{
	    // Hover feedback applies only in selection mode; with no parent stream it always applies.
	    if (Stream != null && Stream.Container.CursorMode != (int)CursorModeEnum.Selection) return;
	    Displayed = true;
	    if (Children[1] is Polygon)
	    {
		(Children[1] as Polygon).Fill = Brushes.Green;
	    }
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
	    if (Stream != null && Stream.Container.CursorMode != (int)CursorModeEnum.Selection) return;
	    Displayed = false;
	    if (Children[1] is Polygon)
	    {
		(Children[1] as Polygon).Fill = Brushes.Transparent;
	    }
	}
    }
}
