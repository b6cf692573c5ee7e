/*
 * A Canvas with no behavior of its own, carrying a string ID plus a RefType and RefID reference.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace PfsCtrl
{
public class Link : Canvas
{
    public Link()
        : base()
    {
    }
    public string ID { get; set; }
    public string RefType { get; set; }
    public string RefID { get; set; }
}
}
