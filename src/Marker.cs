/*
 * A Canvas with no behavior of its own, carrying a string ID that MarkerLayer matches on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace PfsCtrl
{
public class Marker : Canvas
{
    public Marker()
        : base()
    {
    }
    public string ID { get; set; }
}
}
