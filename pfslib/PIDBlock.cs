using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace pfslib
{
    /// <summary>
    /// A block of a P&amp;ID flowsheet, drawn with a P&amp;ID icon, with the names of its inlet
    /// and outlet streams: the piping segments that end (inlets) or start (outlets) at it or at a
    /// nozzle on it, and the plain streams at its ports. Its ports are PIDPorts; a nozzle (model
    /// objectType "Nozzle") is drawn inside the block that its AttachTarget names.
    /// </summary>
    public class PIDBlock : Block
    {
        internal string m_objectType;
        // A nozzle's place relative to the block it is attached to; NaN until that block is placed.
        internal float m_ax = float.NaN;
        internal float m_ay;

        public List<string> _inlets
        {
            get { return Names(1); }
        }

        public List<string> _outlets
        {
            get { return Names(0); }
        }

        public new Icon Icon
        {
            get { return new Icon(base.Icon); }
        }

        public List<PipingSegment> InletStreams
        {
            get { return Segments(1); }
        }

        public List<PipingSegment> OutletStreams
        {
            get { return Segments(0); }
        }

        internal bool IsNozzle
        {
            get { return m_objectType == "Nozzle" && AttachTarget != null; }
        }

        /// <summary>
        /// The segments of the flowsheet whose end at side (0 source, 1 sink) is this block or a
        /// nozzle on it.
        /// </summary>
        private List<PipingSegment> Segments(int side)
        {
            List<PipingSegment> list = new List<PipingSegment>();
            foreach (Stream stream in m_flowsheet.m_streams)
            {
                PipingSegment segment = stream as PipingSegment;
                PIDBlock end = segment == null ? null : side == 0 ? segment.Source : segment.Sink;
                if (end == this || (end != null && end.IsNozzle && end.AttachTarget == m_ID))
                    list.Add(segment);
            }
            return list;
        }

        private List<string> Names(int side)
        {
            List<string> names = Segments(side).ConvertAll(s => s.Name);
            foreach (Port port in m_ports)
            {
                foreach (StrConn conn in port.m_connections)
                {
                    if (conn.m_side == side && !(conn.Stream is CenterLine))
                        names.Add(conn.Stream.GetID());
                }
            }
            return names;
        }

        internal List<Block> Nozzles(List<Block> blocks)
        {
            return blocks.FindAll(b => b is PIDBlock && ((PIDBlock)b).IsNozzle && b.AttachTarget == m_ID);
        }

        /// <summary>
        /// Also keeps the nozzles where they sit on the block: once the block moved, they move with
        /// it and their lines are routed again.
        /// </summary>
        public override void CalcField(Pfsenv env)
        {
            CalcField(env, m_flowsheet.m_blocks);
        }

        /// <summary>
        /// As CalcField, with the nozzles looked for among blocks (Flowsheet.CalcAll gives the
        /// flowsheet's nozzles, found once for all its blocks).
        /// </summary>
        internal void CalcField(Pfsenv env, List<Block> blocks)
        {
            base.CalcField(env);
            foreach (PIDBlock nozzle in Nozzles(blocks))
            {
                if (float.IsNaN(nozzle.m_ax))
                {
                    nozzle.m_ax = nozzle.m_bx[0] - m_bx[0];
                    nozzle.m_ay = nozzle.m_by[0] - m_by[0];
                }
                else if (nozzle.m_bx[0] != m_bx[0] + nozzle.m_ax || nozzle.m_by[0] != m_by[0] + nozzle.m_ay)
                {
                    nozzle.m_bx[0] = m_bx[0] + nozzle.m_ax;
                    nozzle.m_by[0] = m_by[0] + nozzle.m_ay;
                    foreach (Port port in nozzle.m_ports)
                        port.m_connections.ForEach(c => c.Stream.m_bUnplaced = true);
                }
            }
        }

        /// <summary>
        /// The block for the icon "Model.Icon": an InlineComponent for a terminator or a model of
        /// objectType InlineComponent, a PIDBlock for any other model with an objectType, else a
        /// plain Block.
        /// </summary>
        internal static Block New(Flowsheet flowsheet, string iconName)
        {
            int i = iconName.IndexOf('.');
            string model = flowsheet.IconLib.GetMappedType(i < 0 ? iconName : iconName.Substring(0, i));
            XmlElement e = flowsheet.IconLib.SearchModel(model) as XmlElement;
            string type = e == null ? "" : e.GetAttribute("objectType");
            if (model == "Terminator" || type == "InlineComponent")
                return new InlineComponent();
            if (type == "")
                return new Block();
            PIDBlock block = new PIDBlock();
            block.m_objectType = type;
            return block;
        }

        /// <summary>
        /// The device point of the block's place.
        /// </summary>
        public void GetPosition(out double x, out double y)
        {
            m_flowsheet.Env.WcToDvc(m_bx[0], m_by[0], out x, out y);
        }

        /// <summary>
        /// Device units per world unit of the icon (the block's scale in the flowsheet's
        /// environment) and the angle its modifier turns it by.
        /// </summary>
        public void GetScale(out double sx, out double sy, out double angle)
        {
            sx = m_sx * m_flowsheet.Env.ScaleFactor;
            sy = m_sy * m_flowsheet.Env.ScaleFactor;
            angle = s_angle[Modifier];
        }

        /// <summary>
        /// A new port where the connection dialog put it: (x, y) is GetPosition plus the offset in
        /// world units, y down, in the icon's own unturned frame. The end side of line (0 its
        /// source, 1 its sink) joins the port, whose Side is the block's side of it: 1 outlet, 0
        /// inlet.
        /// </summary>
        public PIDPort AddPort(double x, double y, CenterLine line, int side, char attrib)
        {
            double px, py;
            GetPosition(out px, out py);
            PIDPort port = new PIDPort();
            port.Block = this;
            port.m_bSmart = true;
            port.m_ox = (float)((x - px) / m_sx);
            port.m_oy = (float)((py - y) / m_sy);
            port.Attrib = attrib;
            port.Side = 1 - side;
            port.IconPortName = "#" + (m_ports.Length + 1);
            List<Port> ports = new List<Port>(m_ports);
            ports.Add(port);
            m_ports = ports.ToArray();
            if (line != null)
                line.Owner.Join(line, side, this, port);
            return port;
        }

        /// <summary>
        /// The block becomes the segment's end at side (0 source, 1 sink) in place of the block
        /// there; the line end joins a port of it later (AddPort).
        /// </summary>
        public void SetConnection(int side, PipingSegment segment)
        {
            if (side == 0)
                segment.Source = this;
            else
                segment.Sink = this;
            segment.m_bUnplaced = true;
        }

        /// <summary>
        /// Moves the joint of the segment at the block's side (0 inlet: the segment's sink end,
        /// 1 outlet: its source end) to port; a null port frees the joint from the block's port.
        /// </summary>
        public void Reconnect(int side, PipingSegment segment, PIDPort port)
        {
            CenterLine line = segment.GetLine(1 - side);
            if (port != null)
                segment.Join(line, 1 - side, this, port);
            else
                line.m_pPort[1 - side].Disconnect(m_flowsheet);
        }

        /// <summary>
        /// The block's own element in a P&amp;ID (a flowsheet with piping segments): Terminator for
        /// a terminal, InlineComponent for a component that may sit on a line, PIDBlock for the
        /// rest. Elsewhere (e.g. a plant model of plain streams) it is drawn as any block.
        /// </summary>
        internal override string ElementName()
        {
            if (!m_flowsheet.m_streams.Exists(s => s is PipingSegment))
                return base.ElementName();
            if (m_nTerminal != 0)
                return "Terminator";
            return this is InlineComponent ? "InlineComponent" : "PIDBlock";
        }

        /// <summary>
        /// The icon, then each nozzle attached to the block as a Nozzle holding the nozzle's icon.
        /// </summary>
        internal override void WriteIcon(Pfsenv env, TextWriter writer)
        {
            base.WriteIcon(env, writer);
            foreach (Block nozzle in Nozzles(m_flowsheet.m_blocks))
            {
                writer.WriteLine("<yy:Nozzle ID=\"" + Xaml.Esc(nozzle.m_ID) + "\">");
                nozzle.CalcField(env);
                nozzle.WriteIcon(env, writer);
                writer.WriteLine("</yy:Nozzle>");
            }
        }
    }
}
