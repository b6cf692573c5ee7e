using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using BelneLia.Adb.Acs;

namespace pfslib
{
    /// <summary>
    /// A stream between two block ports: its two ends, its route, its splits and its labels.
    /// </summary>
    public partial class Stream : Block
    {
        public StrConn[] m_pPort = new StrConn[2];
        public List<int>[] m_Route = new List<int>[] { new List<int>(), new List<int>() };
        public Stream m_baseStream;
        public List<Stream> m_splitStreams;
        public List<Tee> m_tees = new List<Tee>();

        protected List<Text> m_texts = new List<Text>();
        // World route, and the section boxes that stand in for ends in sections not shown.
        internal List<double> m_wx = new List<double>();
        internal List<double> m_wy = new List<double>();
        internal StrConn[] m_box = new StrConn[2];

        public AcsStream AcsStream { get; set; }
        public string Marked { get; set; }
        public bool HasSolid
        {
            get { return Solids(); }
        }

        public bool IsControlStream { get; set; }
        public int ShownProperty { get; set; }
        public int StreamIndex { get; set; }

        public List<Text> Texts
        {
            get { return m_texts; }
        }

        public string SourceBlock
        {
            get { return m_pPort[0].m_BlockName; }
        }

        public string SinkBlock
        {
            get { return m_pPort[1].m_BlockName; }
        }

        public int RouteNodeCount
        {
            get { return m_Route[0].Count; }
        }

        public Text SearchText(int index)
        {
            return Text.Search(m_texts, index);
        }

        /// <summary>
        /// 0 or 1 for the end of the stream at the port, -1 when neither end is there.
        /// </summary>
        public int GetPortSide(Port port)
        {
            if (m_pPort[0] != null && m_pPort[0].Port == port)
                return 0;
            return m_pPort[1] != null && m_pPort[1].Port == port ? 1 : -1;
        }

        /// <summary>
        /// How many streams share the port at the given end: 0 when the end is open (a terminal).
        /// </summary>
        public int IsConnected(int side)
        {
            Port port = m_pPort[side].Port;
            return port.Block.m_nTerminal != 0 ? 0 : port.m_connections.Count;
        }

        public Vector GetVector(int ith)
        {
            Vector v = new Vector();
            v.m_nX = m_Route[0][ith];
            v.m_nY = m_Route[1][ith];
            return v;
        }

        /// <summary>
        /// The connection the drawing uses at an end: the section box while the block at that end
        /// is in a section not shown, else the stream's own end.
        /// </summary>
        internal StrConn EndConn(int side)
        {
            return StreamIndex == side + 1 && m_box[side] != null ? m_box[side] : m_pPort[side];
        }

        /// <summary>
        /// The device route from the world route, the region around it and the field (the route's
        /// box about its centre, in world units).
        /// </summary>
        public override void CalcField(Pfsenv env)
        {
            m_Route[0].Clear();
            m_Route[1].Clear();
            int minx = int.MaxValue, miny = int.MaxValue, maxx = int.MinValue, maxy = int.MinValue;
            for (int i = 0; i < m_wx.Count; i++)
            {
                int x, y;
                env.WcToDvc((float)m_wx[i], (float)m_wy[i], out x, out y);
                m_Route[0].Add(x);
                m_Route[1].Add(y);
                minx = Math.Min(minx, x);
                maxx = Math.Max(maxx, x);
                miny = Math.Min(miny, y);
                maxy = Math.Max(maxy, y);
            }
            if (m_wx.Count == 0)
                return;
            m_region = new System.Drawing.Rectangle(minx - 3, miny - 3, maxx - minx + 6, maxy - miny + 6);
            float w = (maxx - minx) / env.ScaleFactor, h = (maxy - miny) / env.ScaleFactor;
            m_field = new float[] { -w / 2, w / 2, h / 2, -h / 2 };
        }

        public void GetLabelLocation(Pfsenv env, out int x, out int y)
        {
            if (!float.IsNaN(m_lx))
            {
                env.WcToDvc(m_lx, m_ly, out x, out y);
                return;
            }
            CalcField(env);
            int k = (RouteNodeCount - 2) / 2;
            x = (m_Route[0][k] + m_Route[0][k + 1]) / 2 + 8;
            y = (m_Route[1][k] + m_Route[1][k + 1]) / 2 - 10;
        }

        internal override void LabelPoint(Pfsenv env, out int x, out int y)
        {
            GetLabelLocation(env, out x, out y);
        }

        /// <summary>
        /// Whether the stream shows in the section being viewed, which it does when either end's
        /// block shows. StreamIndex says which end then needs a section box: 1 the source, 2 the
        /// sink, 0 neither; when it changes the stream is routed again.
        /// </summary>
        public override bool IsVisible(Pfsenv env)
        {
            bool source = m_pPort[0].Port.Block.IsVisible(env), sink = m_pPort[1].Port.Block.IsVisible(env);
            int index = source && !sink ? 2 : !source && sink ? 1 : 0;
            if (index != StreamIndex)
            {
                StreamIndex = index;
                m_bUnplaced = true;
            }
            return source || sink;
        }

        /// <summary>
        /// Where the section box of the hidden end goes: 60 device units out from the shown end's
        /// port. Returns the side that port faces, which is where the box lies from the stream.
        /// </summary>
        public char SectionBoxPosition(Pfsenv env, out int x, out int y)
        {
            Port port = m_pPort[StreamIndex == 1 ? 1 : 0].Port;
            port.GetLocation(env, out x, out y);
            char attrib = port.Attrib2;
            x += 60 * Dir(attrib, 0);
            y += 60 * Dir(attrib, 1);
            return attrib;
        }

        /// <summary>
        /// The section of the block at the given end.
        /// </summary>
        public string TerminalSection(Pfsenv env, int side)
        {
            return m_pPort[side].Port.Block.m_section;
        }

        /// <summary>
        /// The device step of a side letter: x (axis 0) or y (axis 1).
        /// </summary>
        internal static int Dir(char attrib, int axis)
        {
            int i = "lrud".IndexOf(attrib);
            return i < 0 ? 0 : axis == 0 ? new[] { -1, 1, 0, 0 }[i] : new[] { 0, 0, -1, 1 }[i];
        }

        /// <summary>
        /// The side letter of a device step.
        /// </summary>
        private static char DirLetter(int dx, int dy)
        {
            return Math.Abs(dx) >= Math.Abs(dy) ? (dx < 0 ? 'l' : 'r') : (dy < 0 ? 'u' : 'd');
        }

        /// <summary>
        /// Routes the stream afresh between the ports at its ends: out of the source port and into
        /// the sink port along the sides they face, joined by horizontal and vertical segments.
        /// bStandAlone: a reroute of its own, recorded as one entry.
        /// </summary>
        public void Reroute(Flowsheet flowsheet, int index, bool bFull, bool bStandAlone)
        {
            if (bStandAlone)
                flowsheet.BeginEdit("Reroute " + m_ID);
            Route(flowsheet.Env);
            if (bStandAlone)
                flowsheet.EndEdit();
        }

        internal virtual void Route(Pfsenv env)
        {
            int x0, y0, x3, y3;
            StrConn c0 = EndConn(0), c1 = EndConn(1);
            c0.GetLocation(env, out x0, out y0);
            c1.GetLocation(env, out x3, out y3);
            char a0 = c0.Direction2, a1 = c1.Direction2;
            if ("lrud".IndexOf(a0) < 0)
                a0 = 'r';
            if ("lrud".IndexOf(a1) < 0)
                a1 = 'l';
            int ax = x0 + 20 * Dir(a0, 0), ay = y0 + 20 * Dir(a0, 1);
            int bx = x3 + 20 * Dir(a1, 0), by = y3 + 20 * Dir(a1, 1);
            List<int> xs = new List<int>(), ys = new List<int>();
            AddNode(xs, ys, x0, y0);
            AddNode(xs, ys, ax, ay);
            bool h0 = Dir(a0, 0) != 0, h1 = Dir(a1, 0) != 0;
            // Forward: the middle can go on from the first stub and into the second. Else it goes round,
            // across the stubs' lines (parallel ones: halfway between, or 60 past both where close).
            bool forward = (bx - ax) * Dir(a0, 0) + (by - ay) * Dir(a0, 1) >= 0 && (ax - bx) * Dir(a1, 0) + (ay - by) * Dir(a1, 1) >= 0;
            if (!forward && h0 == h1)
            {
                int p = h0 ? ay : ax, q = h0 ? by : bx, m = Math.Abs(p - q) < 80 ? Math.Max(p, q) + 60 : (p + q) / 2;
                AddNode(xs, ys, h0 ? ax : m, h0 ? m : ay);
                AddNode(xs, ys, h0 ? bx : m, h0 ? m : by);
            }
            else if (h0 && h1)
            {
                AddNode(xs, ys, (ax + bx) / 2, ay);
                AddNode(xs, ys, (ax + bx) / 2, by);
            }
            else if (!h0 && !h1)
            {
                AddNode(xs, ys, ax, (ay + by) / 2);
                AddNode(xs, ys, bx, (ay + by) / 2);
            }
            else
                AddNode(xs, ys, h0 == forward ? bx : ax, h0 == forward ? ay : by);
            AddNode(xs, ys, bx, by);
            AddNode(xs, ys, x3, y3);
            SetRoute(env, xs, ys);
        }

        /// <summary>
        /// Adds a route node, dropping repeats and merging a node that continues a straight run the
        /// same way (a reversal stays a node).
        /// </summary>
        private static void AddNode(List<int> xs, List<int> ys, int x, int y)
        {
            int n = xs.Count;
            if (n > 0 && xs[n - 1] == x && ys[n - 1] == y)
                return;
            if (n > 1 && ((xs[n - 2] == xs[n - 1] && xs[n - 1] == x) || (ys[n - 2] == ys[n - 1] && ys[n - 1] == y))
                && (x - xs[n - 1]) * (xs[n - 1] - xs[n - 2]) + (y - ys[n - 1]) * (ys[n - 1] - ys[n - 2]) > 0)
            {
                xs.RemoveAt(n - 1);
                ys.RemoveAt(n - 1);
                AddNode(xs, ys, x, y);
                return;
            }
            xs.Add(x);
            ys.Add(y);
        }

        /// <summary>
        /// Joins an end to a block's port. A section box only stands in for the end while the block
        /// there is in a section not shown; any other block takes the end over.
        /// </summary>
        public void Reconnect(int side, Block block, Port port)
        {
            m_bUnplaced = true;
            if (block.SectionBox != null)
            {
                m_box[side] = new StrConn();
                m_box[side].m_side = side;
                m_box[side].Stream = this;
                m_box[side].Port = port;
                m_box[side].m_BlockName = block.GetID();
                return;
            }
            if (m_pPort[side] != null && m_pPort[side].Port != null)
                m_pPort[side].Port.m_connections.Remove(m_pPort[side]);
            Join(side, block, port);
        }

        private void Join(int side, Block block, Port port)
        {
            StrConn conn = m_pPort[side] != null && m_pPort[side].Port == null ? m_pPort[side] : new StrConn();
            conn.m_side = side;
            conn.Stream = this;
            conn.Port = port;
            conn.m_BlockName = block.GetID();
            conn.m_PortName = port.IconPortName;
            port.m_connections.Add(conn);
            m_pPort[side] = conn;
            if (block.m_nTerminal != 0)
                m_nTerminal |= 1 << side;
            else
                m_nTerminal &= ~(1 << side);
        }

        /// <summary>
        /// Joins the ends read from XML to the named blocks' ports: the named port, else the first
        /// free port of the right IO type. An end marked as a terminal whose block does not exist
        /// gets a new terminal block of that name at the route's end; a terminal end takes that
        /// free port also when the named one is not there (a pasted end keeps the port of the block
        /// it was copied from). An end with no such block or port is an error of the file.
        /// </summary>
        public virtual void ConnectPorts(Flowsheet flowsheet)
        {
            for (int side = 0; side < 2; side++)
            {
                StrConn conn = m_pPort[side];
                Block block = flowsheet.SearchBlock(conn.m_BlockName, 1);
                if (block == null && (m_nTerminal & (1 << side)) != 0)
                    block = flowsheet.AddTerminal(this, side, conn.m_BlockName);
                Port port = null;
                if (block != null)
                    port = conn.m_PortName != null ? block.SearchPort(conn.m_PortName) : FreePort(block, 1 - side);
                if (port == null && (m_nTerminal & (1 << side)) != 0)
                    port = FreePort(block, 1 - side);
                if (port == null)
                    throw new XmlException("Stream " + m_ID + ": no port " + conn.m_PortName + " on " + (side == 0 ? "source " : "sink ") + conn.m_BlockName);
                Join(side, block, port);
            }
            // A route that does not meet the ports (another icon library, a hand-written file) is
            // made again.
            int n = m_wx.Count;
            if (n < 2)
            {
                m_bUnplaced = true;
                return;
            }
            for (int side = 0; side < 2; side++)
            {
                float x, y;
                m_pPort[side].Port.GetLocation(out x, out y, false);
                int i = side == 0 ? 0 : n - 1;
                if (Math.Abs(m_wx[i] - x) > 0.02 || Math.Abs(m_wy[i] - y) > 0.02)
                    m_bUnplaced = true;
            }
        }

        internal static Port FreePort(Block block, int iotype)
        {
            Port found = null;
            foreach (Port port in block.Ports)
            {
                if ((port.IOtype != iotype && port.IOtype != -1) || port.m_hidden)
                    continue;
                if (!port.Connected)
                    return port;
                if (found == null)
                    found = port;
            }
            return found;
        }

        /// <summary>
        /// The end of the route at a side, and the side letter pointing from the route there.
        /// </summary>
        internal bool RouteEnd(Pfsenv env, int side, out int x, out int y, out char attrib)
        {
            CalcField(env);
            int n = RouteNodeCount, i = side == 0 ? 0 : n - 1, j = side == 0 ? 1 : n - 2;
            x = y = 0;
            attrib = ' ';
            if (n < 2)
                return false;
            x = m_Route[0][i];
            y = m_Route[1][i];
            attrib = DirLetter(x - m_Route[0][j], y - m_Route[1][j]);
            return true;
        }

        /// <summary>
        /// The stream for a tooltip (item -1): its ID with its source and sink; an item from 0 is
        /// that shown property of the stream, empty when the stream does not have it.
        /// </summary>
        public string ToolTipText(Pfsenv env, int item)
        {
            if (item >= 0)
                return double.IsNaN(StreamProperty(item)) ? "" : StreamProperty(item).ToString("G4", System.Globalization.CultureInfo.InvariantCulture);
            return m_ID + ": " + SourceBlock + " -> " + SinkBlock;
        }

        internal string PointsText()
        {
            string text = "";
            for (int i = 0; i < RouteNodeCount; i++)
                text += (i > 0 ? " " : "") + m_Route[0][i] + "," + m_Route[1][i];
            return text;
        }

        /// <summary>
        /// The stream as a Stream element of the flowsheet XML: name, model, terminal bits and
        /// groups, Location (the route's start), LabelAt, LabelBox, StreamRoute (device points),
        /// SourceBlock and SinkBlock (block and port names) and its Text labels (world units, a
        /// copy's from the route's start; see Text.GenXml).
        /// </summary>
        public override XmlNode GenXml(XmlDocument doc, string ns, Pfsenv env, bool bCopy)
        {
            if (m_bUnplaced || m_wx.Count < 2)
                Route(env);
            else
                CalcField(env);
            XmlElement e = doc.CreateElement("Stream", ns);
            e.SetAttribute("name", m_ID);
            SetAttr(e, "model", m_ModelName);
            if (m_nTerminal != 0)
                e.SetAttribute("terminal", m_nTerminal.ToString());
            if (!bCopy)
            {
                SetAttr(e, "pipeline", GroupName(m_pipeline));
                SetAttr(e, "loop", GroupName(m_loop));
            }
            AddPoint(e, "Location", m_Route[0][0], m_Route[1][0]);
            AddLabelXml(e, env);
            XmlElement route = doc.CreateElement("StreamRoute", ns);
            route.SetAttribute("points", PointsText());
            e.AppendChild(route);
            for (int side = 0; side < 2; side++)
            {
                XmlElement end = doc.CreateElement(side == 0 ? "SourceBlock" : "SinkBlock", ns);
                end.SetAttribute("name", m_pPort[side].m_BlockName);
                SetAttr(end, "port", m_pPort[side].m_PortName);
                e.AppendChild(end);
            }
            AddDataXml(e);
            foreach (Text text in m_texts)
                e.AppendChild(text.GenXml(doc, ns, bCopy ? m_wx[0] : 0, bCopy ? m_wy[0] : 0));
            return e;
        }

        /// <summary>
        /// Routes the line if it has no route yet (else measures it), opens its XAML (a root canvas
        /// when standalone, else openTag with the points) and writes the wide transparent line for
        /// highlights; returns the points.
        /// </summary>
        internal string BeginLineXaml(Pfsenv env, TextWriter writer, bool bStandAlone, string openTag)
        {
            if (m_bUnplaced || m_wx.Count < 2)
                Route(env);
            else
                CalcField(env);
            string points = PointsText();
            if (bStandAlone)
                Xaml.Begin(writer);
            else
                writer.WriteLine(openTag + " Points=\"" + points + "\">");
            writer.WriteLine("<Polyline Points=\"" + points + "\" Stroke=\"Transparent\" StrokeThickness=\"8\"/>");
            return points;
        }

        /// <summary>
        /// The stream's XAML: a wide transparent line for highlights, a band for solids, the line
        /// itself (dashed, so that the control can animate it; see LineStyle), an arrowhead at the
        /// sink, the labels from level 2 on, in a flowsheet its charts and, when editable, the
        /// Source and Sink connection marks last.
        /// </summary>
        public override void GenXaml2(Pfsenv env, TextWriter writer, int level, bool bPreview, bool bHandle, bool bStandAlone)
        {
            string points = BeginLineXaml(env, writer, bStandAlone, "<yy:Stream ID=\"" + Xaml.Esc(m_ID) + "\"" + (IsControlStream ? "" : " Speed=\"6\""));
            if (HasSolid)
                writer.WriteLine("<Polyline Points=\"" + points + "\" Stroke=\"SaddleBrown\" StrokeThickness=\"6\" Opacity=\"0.4\"/>");
            writer.WriteLine("<Polyline Points=\"" + points + "\"" + LineStyle() +
                (IsControlStream ? "" : " StrokeDashArray=\"4 1\"") + "/>");
            int n = RouteNodeCount, x = m_Route[0][n - 1], y = m_Route[1][n - 1];
            int dx = Math.Sign(x - m_Route[0][n - 2]), dy = Math.Sign(y - m_Route[1][n - 2]);
            writer.WriteLine("<Polygon Points=\"" + x + "," + y + " " + (x - 8 * dx - 4 * dy) + "," + (y - 8 * dy - 4 * dx) + " " +
                (x - 8 * dx + 4 * dy) + "," + (y - 8 * dy + 4 * dx) + "\" Fill=\"Black\"/>");
            if (level > 1)
                GenDetail(env, writer);
            if (!bStandAlone && !bPreview)
                GenChartsXaml(env, writer);
            if (!bPreview)
                GenConnectionXaml(writer);
            writer.WriteLine(bStandAlone ? "</Canvas>" : "</yy:Stream>");
        }

        /// <summary>
        /// The Source and Sink connection marks at the route's ends.
        /// </summary>
        internal void GenConnectionXaml(TextWriter writer)
        {
            for (int side = 0; side < 2; side++)
            {
                int i = side == 0 ? 0 : RouteNodeCount - 1;
                writer.WriteLine("<yy:Connection Side=\"" + (side == 0 ? "Source" : "Sink") + "\"" + Xaml.At(m_Route[0][i], m_Route[1][i]) +
                    "><Rectangle Width=\"10\" Height=\"10\"" + Xaml.At(-5, -5) + " Fill=\"Transparent\"/>" +
                    "<Polygon Points=\"-5,0 0,-5 5,0 0,5\" Fill=\"Transparent\"/></yy:Connection>");
            }
        }

        /// <summary>
        /// The ID label, or for a KBase edge its own labels instead, as src/ binds every plain
        /// label of an edge to its text by index (and edits them in the drawing layer). Then the
        /// stream's global data.
        /// </summary>
        internal override void GenDetail(Pfsenv env, TextWriter writer)
        {
            int x, y;
            GetLabelLocation(env, out x, out y);
            if (this is Edge)
                foreach (Text text in m_texts)
                    text.GenXaml(env, writer, false, false, false, false);
            else
                Xaml.IDLabel(writer, m_ID, x, y);
            if (HasData)
                GenGlobalDataXaml(m_flowsheet, writer, false, false);
        }

        /// <summary>
        /// The stream drawn about the centre of its route's box, for the connection dialog, in a
        /// child canvas (BlockConnection.GenPathGeometry reads the shapes there).
        /// </summary>
        public string GenXamlForConnection(Pfsenv env)
        {
            CalcField(env);
            int cx = m_region.Left + m_region.Width / 2, cy = m_region.Top + m_region.Height / 2;
            string points = "";
            for (int i = 0; i < RouteNodeCount; i++)
                points += (i > 0 ? " " : "") + (m_Route[0][i] - cx) + "," + (m_Route[1][i] - cy);
            return "<Canvas><Canvas><Polyline Points=\"" + points + "\" Stroke=\"Black\" StrokeThickness=\"2\"/></Canvas></Canvas>";
        }

        /// <summary>
        /// A handle on each inner segment (neither end at a port): type 1 moves a horizontal
        /// segment up and down, type 2 a vertical one sideways; Index is the segment's end node.
        /// </summary>
        public void GenHandleXaml(TextWriter writer, string ns)
        {
            writer.WriteLine(Xaml.Root("Canvas", ns) + ">");
            for (int i = 1; i + 2 < RouteNodeCount; i++)
            {
                int x = (m_Route[0][i] + m_Route[0][i + 1]) / 2, y = (m_Route[1][i] + m_Route[1][i + 1]) / 2;
                writer.WriteLine("<yy:Handle Type=\"" + (m_Route[1][i] == m_Route[1][i + 1] ? 1 : 2) + "\" Index=\"" + (i + 1) +
                    "\" StreamIndex=\"0\" Stream=\"" + Xaml.Esc(m_ID) + "\"" + Xaml.At(x, y) + "><Rectangle Width=\"6\" Height=\"6\"" +
                    Xaml.At(-3, -3) + " Fill=\"Blue\"/></yy:Handle>");
            }
            writer.WriteLine("</Canvas>");
        }

    }
}
