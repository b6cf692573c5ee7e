/*
 * Groups the objects belonging to an instrument loop so they can be highlighted together. Load
 * resolves each Association child to a live object through the control, storing it and giving it a
 * back-reference to this loop; Highlight then colours those blocks and signal lines.
 */
using System.Collections.Generic;
using System.Windows.Media;
namespace PfsCtrl
{
    public class InstrumentLoop : Pfsobj
    {
        private List<Pfsobj>            _associations;
        public InstrumentLoop() : base()
        {
            _associations = new List<Pfsobj>();
        }

        public void Load(PfsCtrl ctrl)
        {
            foreach (object c in Children)
            {
                if (c is Association)
                {
                    Association a = c as Association;
                    Pfsobj p = ctrl.SearchObject(a.ID, 2);
                    if (p != null) // Could be an old association or pointing to a file that has been closed.
                    {
                        _associations.Add(p);
                        p.InstrumentLoopMember = this;
                    }
                }
            }
        }

        /// <summary>
        /// Types other than Block and SignalLine are skipped.
        /// </summary>
        public void Highlight(bool on)
        {
            foreach (Pfsobj p in _associations)
            {
                if (p is Block)
                    ((Block)p).Highlight(on ? 1 : 0);
                else if (p is SignalLine)
                    ((SignalLine)p).Highlight(on ? Brushes.Blue : Brushes.Transparent);
            }
        }
    }
}
