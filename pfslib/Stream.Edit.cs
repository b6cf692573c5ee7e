using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using BelneLia.Adb.Acs;

namespace pfslib
{
    public partial class Stream
    {
        // The route nodes pinned by their handles.
        internal List<int> m_pins = new List<int>();

        /// <summary>
        /// Whether the stream is split by tees into parts (its split streams).
        /// </summary>
        public bool IsComposite()
        {
            return m_splitStreams != null && m_splitStreams.Count > 0;
        }

        /// <summary>
        /// The stream and the others split off the same base stream.
        /// </summary>
        internal List<Stream> Family()
        {
            Stream root = m_baseStream ?? this;
            List<Stream> family = new List<Stream>();
            family.Add(root);
            if (root.m_splitStreams != null)
                family.AddRange(root.m_splitStreams);
            return family;
        }

        /// <summary>
        /// The device region of the stream and the others split off the same base stream.
        /// </summary>
        public System.Drawing.Rectangle CombinedRegion()
        {
            System.Drawing.Rectangle region = System.Drawing.Rectangle.Empty;
            foreach (Stream stream in Family())
            {
                stream.CalcField(m_flowsheet.Env);
                region = region.IsEmpty ? stream.m_region : System.Drawing.Rectangle.Union(region, stream.m_region);
            }
            return region;
        }

        /// <summary>
        /// The device end of the route at a side, and the side letter pointing out of the stream there.
        /// </summary>
        public char GetEndLocation(Pfsenv env, int side, out int x, out int y)
        {
            char attrib;
            RouteEnd(env, side, out x, out y, out attrib);
            return attrib;
        }

        /// <summary>
        /// The point of the route nearest the device point (x, y): its device place, its distance
        /// and the segment's first node (-1 with no route).
        /// </summary>
        internal double Nearest(int x, int y, out double px, out double py, out int segment)
        {
            CalcField(m_flowsheet.Env);
            double best = double.MaxValue;
            px = py = 0;
            segment = -1;
            for (int i = 0; i + 1 < RouteNodeCount; i++)
            {
                double ax = m_Route[0][i], ay = m_Route[1][i], bx = m_Route[0][i + 1], by = m_Route[1][i + 1];
                double len = (bx - ax) * (bx - ax) + (by - ay) * (by - ay);
                double t = len == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * (bx - ax) + (y - ay) * (by - ay)) / len));
                double qx = ax + t * (bx - ax), qy = ay + t * (by - ay);
                double d = Math.Sqrt((x - qx) * (x - qx) + (y - qy) * (y - qy));
                if (d < best)
                {
                    best = d;
                    px = qx;
                    py = qy;
                    segment = i;
                }
            }
            return best;
        }

        /// <summary>
        /// The world point (wx, wy) of the stream nearest the device point (x, y); index is its
        /// distance in device units. False when the stream has no route.
        /// </summary>
        public bool GetLocationOnStream(int x, int y, ref float wx, ref float wy, out int index)
        {
            double px, py;
            int segment;
            double d = Nearest(x, y, out px, out py, out segment);
            index = segment < 0 ? int.MaxValue : (int)Math.Round(d);
            if (segment < 0)
                return false;
            m_flowsheet.Env.DvcToWc((int)Math.Round(px), (int)Math.Round(py), out wx, out wy);
            return true;
        }

        /// <summary>
        /// Snaps (wx, wy) onto the stream or one split off the same base stream, when the device
        /// point (x, y) lies within 10 device units of it.
        /// </summary>
        public bool GetLocationOnSuperStream(int x, int y, ref float wx, ref float wy)
        {
            foreach (Stream stream in Family())
            {
                float u = 0, v = 0;
                int d;
                if (stream.GetLocationOnStream(x, y, ref u, ref v, out d) && d <= 10)
                {
                    wx = u;
                    wy = v;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For a block put on the stream at the device point (x, y): snaps the point onto the
        /// stream and returns the modifier that turns a block's flow (in at its side l, out at r,
        /// which inDir and outDir give) along the stream there.
        /// </summary>
        public int GetOrientation(ref int x, ref int y, out char inDir, out char outDir, int endtype)
        {
            inDir = 'l';
            outDir = 'r';
            double px, py;
            int i;
            Nearest(x, y, out px, out py, out i);
            if (i < 0)
                return 0;
            x = (int)Math.Round(px);
            y = (int)Math.Round(py);
            char flow = SegmentDirection(i);
            return new[] { 0, 5, 3, 4 }["rlud".IndexOf(flow)];
        }

        /// <summary>
        /// The side letter of the flow along the device route's segment k.
        /// </summary>
        internal char SegmentDirection(int k)
        {
            return DirLetter(m_Route[0][k + 1] - m_Route[0][k], m_Route[1][k + 1] - m_Route[1][k]);
        }

        /// <summary>
        /// Whether the ends line up (level for a stream leaving its source sideways, else plumb);
        /// (dx, dy) is the world step that would bring the source end in line with the sink end.
        /// </summary>
        public bool PortAligned(out double dx, out double dy)
        {
            float x0, y0, x1, y1;
            m_pPort[0].World(out x0, out y0);
            m_pPort[1].World(out x1, out y1);
            bool level = "lr".IndexOf(m_pPort[0].Direction2) >= 0;
            dx = level ? 0 : x1 - x0;
            dy = level ? y1 - y0 : 0;
            return Math.Abs(dx + dy) * m_flowsheet.Env.ScaleFactor < 0.5;
        }

        /// <summary>
        /// Where the end at a side would be after a world step (dx, dy) (device x, y), and a device
        /// point (cx, cy) into its block from there, across the block's middle.
        /// </summary>
        public void GetAlignedPortPosition(Pfsenv env, int side, double dx, double dy, out double x, out double y, out double cx, out double cy)
        {
            StrConn conn = m_pPort[side];
            float wx, wy;
            conn.World(out wx, out wy);
            env.WcToDvc(wx + dx, wy + dy, out x, out y);
            Block block = conn.Port.Block;
            block.CalcField(env);
            bool level = "lr".IndexOf(conn.Direction2) >= 0;
            cx = level ? block.m_region.Left + block.m_region.Width / 2.0 : x;
            cy = level ? y : block.m_region.Top + block.m_region.Height / 2.0;
        }

        /// <summary>
        /// Lines the stream up by moving the terminal at an end (the source's first), which is
        /// returned; null when neither end is a terminal.
        /// </summary>
        public Block AlignTerminal(Flowsheet flowsheet, double dx, double dy, bool bStandAlone)
        {
            Block source = m_pPort[0].Port.Block, sink = m_pPort[1].Port.Block;
            Block moved = source.m_nTerminal != 0 ? source : sink.m_nTerminal != 0 ? sink : null;
            if (moved == null)
                return null;
            double sign = moved == source ? 1 : -1;
            flowsheet.BeginEdit("Align " + m_ID);
            moved.MoveBy((float)(sign * dx), (float)(sign * dy), null);
            flowsheet.EndEdit();
            return moved;
        }

        /// <summary>
        /// Moves the end at a side along its block by the world step (dx, dy).
        /// </summary>
        public void AlignPort(Flowsheet flowsheet, int side, double dx, double dy)
        {
            StrConn conn = m_pPort[side];
            Block block = conn.Port.Block;
            double ax, ay, bx, by;
            block.Turn(1, 0, out ax, out ay);
            block.Turn(0, 1, out bx, out by);
            // The turn is orthogonal: its transpose takes the device step (dx, -dy) back to the icon.
            double u = ax * dx - ay * dy, v = bx * dx - by * dy;
            flowsheet.BeginEdit("Align " + m_ID);
            conn.SetLocation(conn.m_x + (float)(u / block.m_sx), conn.m_y - (float)(v / block.m_sy), conn.m_dir);
            Route(flowsheet.Env);
            flowsheet.EndEdit();
        }

        /// <summary>
        /// Lines the stream up by moving the block at its sink, which is returned.
        /// </summary>
        public Block AlignBlock(Flowsheet flowsheet, double dx, double dy)
        {
            Block sink = m_pPort[1].Port.Block;
            flowsheet.BeginEdit("Align " + m_ID);
            sink.MoveBy((float)-dx, (float)-dy, null);
            flowsheet.EndEdit();
            return sink;
        }

        /// <summary>
        /// Takes a tee that sits on the stream.
        /// </summary>
        public void AddTee(Tee tee)
        {
            if (!m_tees.Contains(tee))
                m_tees.Add(tee);
            tee.Owner = this;
        }

        /// <summary>
        /// Joins a stream dropped with its terminal end on a terminal end of this one: this stream
        /// runs on to where the other ran, takes its labels, and the other stream and both terminals
        /// leave the flowsheet.
        /// </summary>
        public void MergeStream(Flowsheet flowsheet, Stream stream)
        {
            for (int side = 1; side >= 0; side--)
            {
                Block mine = m_pPort[side].Port.Block, dropped = stream.m_pPort[1 - side].Port.Block;
                if (mine.m_nTerminal == 0 || dropped.m_nTerminal == 0)
                    continue;
                flowsheet.BeginEdit("Merge " + m_ID);
                StrConn end = stream.m_pPort[side];
                Reconnect(side, end.Port.Block, end.Port);
                Append(stream, false);
                Route(flowsheet.Env);
                flowsheet.DeleteObject(stream);
                flowsheet.DeleteObject(mine);
                flowsheet.DeleteObject(dropped);
                flowsheet.EndEdit();
                return;
            }
        }

        /// <summary>
        /// Takes over outlet, the stream that runs on from this one's sink: this stream runs on to
        /// outlet's sink with its route and labels, and outlet leaves the flowsheet.
        /// </summary>
        internal void Absorb(Flowsheet flowsheet, Stream outlet)
        {
            StrConn sink = outlet.m_pPort[1];
            Reconnect(1, sink.Port.Block, sink.Port);
            Append(outlet, true);
            flowsheet.DeleteObject(outlet);
        }

        /// <summary>
        /// Takes over another stream's labels and, with bRoute, its route after this one's end.
        /// </summary>
        internal void Append(Stream other, bool bRoute)
        {
            for (int i = bRoute ? 1 : other.m_wx.Count; i < other.m_wx.Count; i++)
            {
                m_wx.Add(other.m_wx[i]);
                m_wy.Add(other.m_wy[i]);
            }
            foreach (Text text in other.m_texts)
            {
                if (SearchText(int.Parse(text.GetID())) != null)
                    text.m_ID = NextTextIndex().ToString();
                text.ChangeOwner(this, false);
                m_texts.Add(text);
            }
            other.m_texts.Clear();
        }

        internal int NextTextIndex()
        {
            int n = 1;
            while (SearchText(n) != null)
                n++;
            return n;
        }

        /// <summary>
        /// Moves the route nodes of the stream and the others split off its base that lie on the
        /// dragged device points (vectors) by the device step (dx, dy), with the tees there; ends on
        /// other blocks stay. updated gets the streams and tees moved.
        /// </summary>
        public void Move(Flowsheet flowsheet, int dx, int dy, ref List<Vector> vectors, ref List<string> updated)
        {
            Pfsenv env = flowsheet.Env;
            flowsheet.BeginEdit("Move " + m_ID);
            Stream root = m_baseStream ?? this;
            foreach (Tee tee in root.m_tees)
            {
                int tx, ty;
                env.WcToDvc(tee.m_bx[0], tee.m_by[0], out tx, out ty);
                if (vectors.Exists(v => v.m_nX == tx && v.m_nY == ty))
                {
                    tee.m_bx[0] += dx / env.ScaleFactor;
                    tee.m_by[0] -= dy / env.ScaleFactor;
                    updated.Add(tee.GetID());
                }
            }
            foreach (Stream stream in Family())
            {
                stream.CalcField(env);
                List<int> xs = new List<int>(stream.m_Route[0]), ys = new List<int>(stream.m_Route[1]);
                bool moved = false;
                for (int i = 0; i < xs.Count; i++)
                {
                    bool end = i == 0 || i == xs.Count - 1;
                    if ((end && !(stream.m_pPort[i == 0 ? 0 : 1].Port.Block is Tee)) || !vectors.Exists(v => v.m_nX == xs[i] && v.m_nY == ys[i]))
                        continue;
                    xs[i] += dx;
                    ys[i] += dy;
                    moved = true;
                }
                if (moved)
                {
                    stream.SetRoute(env, xs, ys);
                    updated.Add(stream.m_ID);
                }
            }
            flowsheet.EndEdit();
        }

        /// <summary>
        /// Drags a route handle to the device point (x, y): with nextNode -1 the segment ending at
        /// node moves across (a level one up or down, a plumb one sideways); else node goes to the
        /// point and its neighbours keep their straight lines to it. streamIndex 0 is this stream,
        /// k its k-th split stream. updated gets the stream.
        /// </summary>
        public void Move(Flowsheet flowsheet, int x, int y, int node, int nextNode, int streamIndex, ref List<string> updated)
        {
            Stream stream = streamIndex > 0 && m_splitStreams != null && streamIndex <= m_splitStreams.Count ? m_splitStreams[streamIndex - 1] : this;
            Pfsenv env = flowsheet.Env;
            stream.CalcField(env);
            List<int> xs = new List<int>(stream.m_Route[0]), ys = new List<int>(stream.m_Route[1]);
            int last = xs.Count - 1;
            if (node < 1 || node > last)
                return;
            flowsheet.BeginEdit("Move " + stream.m_ID);
            if (nextNode < 0)
            {
                bool level = ys[node - 1] == ys[node];
                for (int i = node - 1; i <= node; i++)
                {
                    if (i == 0 || i == last)
                        continue;
                    if (level)
                        ys[i] = y;
                    else
                        xs[i] = x;
                }
            }
            else if (node < last)
            {
                foreach (int j in new[] { node - 1, nextNode })
                {
                    if (j <= 0 || j >= last)
                        continue;
                    if (ys[j] == ys[node])
                        ys[j] = y;
                    else if (xs[j] == xs[node])
                        xs[j] = x;
                }
                xs[node] = x;
                ys[node] = y;
            }
            stream.SetRoute(env, xs, ys);
            updated.Add(stream.m_ID);
            flowsheet.EndEdit();
        }

        private void SetRoute(Pfsenv env, List<int> xs, List<int> ys)
        {
            m_wx.Clear();
            m_wy.Clear();
            for (int i = 0; i < xs.Count; i++)
            {
                double wx, wy;
                env.DvcToWc(xs[i], ys[i], out wx, out wy);
                m_wx.Add(wx);
                m_wy.Add(wy);
            }
            m_bUnplaced = false;
            CalcField(env);
        }

        /// <summary>
        /// Moves the end at a side to the place (dx, dy) on its block's icon (as the connection
        /// dialog gives it), leaving by side dm, and routes the stream again.
        /// </summary>
        public virtual void MoveConnection(Flowsheet flowsheet, int side, double dx, double dy, char dm, bool bHistory = true)
        {
            StrConn conn = m_pPort[side];
            float x, y;
            conn.Port.GetOffset((float)dx, (float)dy, out x, out y);
            if (bHistory)
                flowsheet.BeginEdit("Move Connection " + m_ID);
            conn.SetLocation(x, y, dm);
            Route(flowsheet.Env);
            if (bHistory)
                flowsheet.EndEdit();
        }

        /// <summary>
        /// Moves the stream's charts, which are drawn at its label, by a world step: the label point
        /// moves.
        /// </summary>
        public void MoveAttachment(Flowsheet flowsheet, float dx, float dy)
        {
            int x, y;
            float wx, wy;
            GetLabelLocation(flowsheet.Env, out x, out y);
            flowsheet.Env.DvcToWc(x, y, out wx, out wy);
            flowsheet.BeginEdit("Move " + m_ID);
            m_lx = wx + dx;
            m_ly = wy + dy;
            flowsheet.EndEdit();
        }

        /// <summary>
        /// Moves the whole route and the labels by the world step (wdx, wdy) (the device step dx, dy
        /// of the drag); NaN moves nothing and only works out the route in the view again.
        /// </summary>
        public void Shift(Flowsheet flowsheet, int dx, int dy, float wdx, float wdy)
        {
            if (!float.IsNaN(wdx))
            {
                flowsheet.BeginEdit("Move " + m_ID);
                for (int i = 0; i < m_wx.Count; i++)
                {
                    m_wx[i] += wdx;
                    m_wy[i] += wdy;
                }
                if (!float.IsNaN(m_lx))
                {
                    m_lx += wdx;
                    m_ly += wdy;
                }
                foreach (Text text in m_texts)
                    text.SetLocation(flowsheet, text.m_x + wdx, text.m_y + wdy, true);
                flowsheet.EndEdit();
            }
            if (m_wx.Count < 2)
                m_bUnplaced = true;
            CalcField(flowsheet.Env);
        }

        /// <summary>
        /// Pins (or unpins) a route node by its handle.
        /// </summary>
        public void PushPinNode(int index, bool bPin)
        {
            m_pins.Remove(index);
            if (bPin)
                m_pins.Add(index);
        }
    }
}
