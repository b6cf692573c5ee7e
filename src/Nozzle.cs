/*
 * Nozzle is a Pfsobj whose Load scans Children and keeps the last Icon found, exposed through
 * Icon. Icon stays null if there is none or before Load runs.
 */
using System.Windows;

namespace PfsCtrl
{
    public class Nozzle : Pfsobj
    {
        private Icon _icon;

        public Nozzle()
        {
        }

        public Icon Icon
        {
            get { return _icon; }
        }

        public void Load()
        {
            foreach (UIElement c in Children)
            {
                if (c is Icon)
                {
                    _icon = (Icon) c;
                }
            }
        }
    }
}
