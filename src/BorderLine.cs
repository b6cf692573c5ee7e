/*
 * Plain Canvas subclass that adds no behaviour of its own.
 */
using pfslib;
using System.Windows;
using System.Windows.Controls;

namespace PfsCtrl
{
    public class BorderLine : Canvas
    {
	public BorderLine() : base()
	{
	}
    }
}
