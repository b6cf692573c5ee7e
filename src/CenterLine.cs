/*
 * A stream whose base mouse handling is suppressed, so pressing or releasing on it can only offer
 * it to the container as the stream to split. It can recolour its first child polyline, restyle
 * its second, and align the block attached to it.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Input;

namespace PfsCtrl
{
    public class CenterLine : Stream
    {
	public CenterLine() : base()
	{
	}

	public PIDStream Owner { get; set; }

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
	}

	protected override void OnMouseEnter(MouseEventArgs e)
	{
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
	}

	protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
	{
	    // Only when the container allows an automatic connection does this line become the
	    // splitting stream; press and release pass 0 and -1 respectively.
	    if (m_container.CanAutoConnect(0, false))
	    {
		m_container.SetSplittingStream(this);
	    }
	}

	protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
	{
	    if (m_container.CanAutoConnect(-1, false))
	    {
		m_container.SetSplittingStream(this);
	    }
	}

	public void Highlight(System.Windows.Media.SolidColorBrush color)
	{
	    // Only the first child is recoloured, and only when it is a Polyline.
	    var pl = Children[0] as Polyline;
	    if (pl != null) pl.Stroke = color;
	}

	internal override void Preview()
	{
	}

	internal override void Align(pfslib.Flowsheet flowsheet)
	{
	    double dx, dy;
	    // Nothing changes when the ports already line up; otherwise the offsets drive the block
	    // alignment.
	    if (PfsStream.PortAligned(out dx, out dy))
	    {
		return;
	    }

	    var aligned = PfsStream.AlignBlock(flowsheet, dx, dy);
		if (aligned != null)
		{
			// The aligned block is found in the container and fully redrawn so it shows its new
			// position.
			var alignedblock = m_container.SearchObject(aligned) as Block;
			if (alignedblock != null)
			{
				alignedblock.UpdateAll(null);
			}
		}
	}

	internal void SetColorAndWidth(string color, double width)
	{
	    if (Children[1] is Polyline)
	    {
		Polyline pl = Children[1] as Polyline;
		// The color string must be one ColorConverter can parse; only a Polyline in the second
		// child slot is restyled.
		pl.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
		pl.StrokeThickness = width;
	    }
	}
    }
}
