/*
 * A terminal whose block is a PIDBlock, reading its stream from the component's own inlet and
 * outlet lists. Both constructors chain to Terminal's parameterless constructor, which builds the
 * connector list, hooks Loaded and sets Enabled.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using pfslib;

namespace PfsCtrl
{
    public class Terminator : Terminal
    {
        public Terminator()
        {
        }

        public Terminator(PfsCtrl ctrl)
        {
            Container = ctrl;
            Enabled = true;
        }

        public string ComponentClass { get; set; }

        internal override Stream Stream
        {
            get
            {
                Pfsobj stream;
                // EndType 1 takes the first inlet stream and any other value the first outlet; the
                // cast requires the block to be a PIDBlock.
                pfslib.PIDBlock component = (pfslib.PIDBlock)PfsBlock;
                string streamname;
                if (EndType == 1)
                    streamname = component.InletStreams[0].Name;
                else
                    streamname = component.OutletStreams[0].Name;

                stream = m_container.SearchObject(streamname, (int)Pfsobj.PfsType.Stream);
                return (Stream)stream;
            }
        }

        internal override void UpdateAll(List<String> ExcludedStreams = null)
        {
            Update();
            UpdateStreams(ExcludedStreams);
        }

        /// <summary>
        /// Each inlet and outlet name is looked up as a stream and updated unless it is listed in
        /// ExcludedStreams; names with no stream found are skipped. An inline component also
        /// updates the stream named by its owner, and that update ignores the exclusion list.
        /// </summary>
        internal override void UpdateStreams(List<String> ExcludedStreams = null)
        {
            pfslib.PIDBlock comp = (pfslib.PIDBlock)PfsBlock;
            foreach (String item in comp._inlets)
            {
                if (ExcludedStreams == null || !ExcludedStreams.Contains(item))
                {
                    Pfsobj pobj = m_container.SearchObject(item, (int)Pfsobj.PfsType.Stream);
                    if (pobj != null)
                        pobj.Update();
                }
            }

            foreach (String item in comp._outlets)
            {
                if (ExcludedStreams == null || !ExcludedStreams.Contains(item))
                {
                    Pfsobj pobj = m_container.SearchObject(item, (int)Pfsobj.PfsType.Stream);
                    if (pobj != null)
                        pobj.Update();
                }
            }

            if (comp is pfslib.InlineComponent)
            {
                pfslib.InlineComponent inline = (pfslib.InlineComponent)comp;
                if (inline.Owner != null)
                {
                    Pfsobj stream = m_container.SearchObject(inline.Owner.Name, (int)Pfsobj.PfsType.Stream);
                    if (stream != null)
                        stream.Update();
                }
            }
        }


    }
}
