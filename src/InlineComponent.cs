/*
 * Deletes a P&ID inline component: it records a history entry when deleted on its own, disconnects
 * branch components from their centre line, then removes the object and refreshes the parent
 * segment.
 */
using pfslib;

namespace PfsCtrl
{
    public class InlineComponent : PIDBlock
    {
        public InlineComponent() : base()
        {
        }

        public override void Delete(bool standalone)
        {
            if (standalone)
                m_container.Flowsheet.AddToHistory(HistoryCode.DELETE_OBJ, HistorySubcode.PID, PfsBlock, null);
            if (ComponentClass == "PipingNetworkBranch")
            {
                int i;
                // GetBranch also returns the connection index used to disconnect.
                CenterLine cl = (CenterLine)m_container.SearchObject(((pfslib.InlineComponent)PfsBlock).GetBranch(out i).GetID(), (int)Pfsobj.PfsType.Stream);
                m_container.Disconnect(cl, i, true);
            }
            m_container.CurrentFlowsheet.PID.DeleteObject(PfsBlock);
            ((PipingSegment)Parent).Update();
        }

    }
}
