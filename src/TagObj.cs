/*
 * Keeps the annotations attached to an object and refreshes them together. Attach points the
 * annotation at this object before listing it, while Detach only removes it from the list.
 * UpdateTags rebuilds each tag's handles around its Update call.
 */
using System.Collections.Generic;
using pfslib;

namespace PfsCtrl
{
    public class TagObj : Pfsobj
    {
        protected List<Annotation>  m_tags;
        protected bool              m_bBrowsed;

        public TagObj()
        {
            m_tags = new List<Annotation>();
        }

        public void Attach(Annotation obj)
        {
            obj.AttachTarget(this);
            m_tags.Add(obj);
        }

        public void Detach(Annotation obj)
        {
            m_tags.Remove(obj);
        }

        internal void UpdateTags()
        {
            foreach (Annotation tag in m_tags)
            {
                tag.ClearHandles();
                tag.Update();
                tag.GetHandles(false);
            }
        }

        internal void RefreshTags()
        {
            foreach (Annotation tag in m_tags)
            {
                tag.UpdateAdsContext();
            }
        }

    }
}
