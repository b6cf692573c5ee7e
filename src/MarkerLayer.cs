/*
 * A canvas overlay that adds itself to the given parent canvas on construction and tracks its
 * markers in a list beside its visual children. Add first deletes any marker with the same ID, so
 * IDs stay unique as long as markers go through Add.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PfsCtrl
{
public class MarkerLayer : Canvas
{
    PfsCtrl _container = null;
    Canvas _parent = null;
    List<Marker> _markers = null;

    public MarkerLayer(Canvas parent, PfsCtrl ctrl)
        : base()
    {
        _container = ctrl;
        _parent = parent;
        parent.Children.Add(this);
        _markers = new List<Marker>();
    }
    public void Add(Marker marker)
    {
        Delete(marker.ID);
        Children.Add(marker);
        _markers.Add(marker);
    }
    /// <summary>
    /// Removes only the first match, and an unknown ID does nothing. Breaking right after the
    /// removal also stops enumeration of a list that was just changed.
    /// </summary>
    public void Delete(string id)
    {
        foreach(Marker m in _markers)
        {
            if (m.ID == id)
            {
                Children.Remove(m);
                _markers.Remove(m);
                break;
            }
        }
    }
}
}
