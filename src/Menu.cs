/*
 * A Grid that keeps its own list of MenuItems, separate from its visual children, and enables the
 * "Edit Icon..." entry according to the block it is shown for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace PfsCtrl
{
public class Menu : Grid
{
    private List<MenuItem> _items = null;

    public Menu()
        : base()
    {
        _items = new List<MenuItem>();
    }

    public List<MenuItem> Items
    {
        get { return _items; }
    }

    public void AddItem(MenuItem item)
    {
        _items.Add(item);
    }
    public void RemoveItem(MenuItem item)
    {
        if (_items.Contains(item))
        {
            _items.Remove(item);
        }
    }
    /// <summary>
    /// Items are matched by header text, so changing that header disables this rule. The entry is
    /// enabled only when the block's PfsBlock has no GroupType and the block is not a Terminal.
    /// Other items are left as they are.
    /// </summary>
    public void CheckItems(Block block)
    {
        foreach (MenuItem item in _items)
        {
            if ((string)item.Header == "Edit Icon...")
            {
                item.IsEnabled = (block.PfsBlock.GroupType == null && !(block is Terminal)) ?
                true : false;
            }
        }
    }
}
}
