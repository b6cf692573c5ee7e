using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using BelneLia.Adb.Acs;
using BelneLia.Adb.Interfaces;

namespace pfslib
{
    /// <summary>
    /// The flowsheet model: its blocks, streams, groups and drawing, its environment, its history
    /// and its subflowsheets and sections.
    /// </summary>
    public partial class Flowsheet
    {
        public bool m_bTouchEnabled;

        protected internal List<Block> m_blocks = new List<Block>();
        protected internal List<Stream> m_streams = new List<Stream>();
        protected List<GroupObj> m_pipelines = new List<GroupObj>();
        protected List<GroupObj> m_loops = new List<GroupObj>();
        protected Pfsenv m_env = new Pfsenv();
        protected Drawing m_drawing = new Drawing();
        protected PIDModel m_pid = new PIDModel();
        protected List<Flowsheet> m_subflowsheets = new List<Flowsheet>();
        protected List<string> m_sections = new List<string>();
        private pfsicon.PfsIcon m_iconlib;

        public event FlowsheetEventHandler FlowsheetEvent;

        public string Name { get; set; }
        public Flowsheet ParentFlowsheet { get; set; }
        public IAdbTop AdbTop { get; set; }
        public AcsFlowsheet AcsFlowsheet { get; set; }
        public bool ABEFlowsheet { get; set; }
        public bool HysysFlowsheet { get; set; }
        public bool KBaseFlowsheet { get; set; }
        public bool OnAdsAdd { get; set; }
        public bool ShowMass { get; set; }
        public bool ViewComposition { get; set; }
        public bool ViewGlobalData { get; set; }
        public int GlobalDataFlag { get; set; }
        public int CurrentComponent { get; set; }

        /// <summary>
        /// The icon library: the main flowsheet loads the default one, of the icon type of its
        /// kind (3 when KBaseFlowsheet, 4 when ABEFlowsheet, else 1), when it is first asked for it or its kind has changed
        /// (nothing in src/ sets it); a subflowsheet uses its parent's.
        /// </summary>
        public pfsicon.PfsIcon IconLib
        {
            get
            {
                if (m_iconlib == null && ParentFlowsheet != null)
                    return ParentFlowsheet.IconLib;
                int type = KBaseFlowsheet ? 3 : ABEFlowsheet ? 4 : 1;
                if (m_iconlib == null || m_iconlib.IconType != type)
                    m_iconlib = new pfsicon.PfsIcon(type);
                return m_iconlib;
            }
            set { m_iconlib = value; }
        }

        public Pfsenv Env
        {
            get { return m_env; }
        }

        public Drawing Drawing
        {
            get { return m_drawing; }
        }

        public PIDModel PID
        {
            get { return m_pid; }
        }

        /// <summary>
        /// The dotted path of names from the main flowsheet, which itself has "".
        /// </summary>
        public string FullName
        {
            get
            {
                if (ParentFlowsheet == null)
                    return "";
                string parent = ParentFlowsheet.FullName;
                return parent == "" ? Name : parent + "." + Name;
            }
        }

        public int SectionsCount
        {
            get { return m_sections.Count; }
        }

        /// <summary>
        /// Finds a block (kind 1) or a stream (kind 2) by ID.
        /// </summary>
        public Block SearchBlock(string id, int kind)
        {
            return SearchObject(id, kind) as Block;
        }

        /// <summary>
        /// Finds an object by ID: kind 1 blocks, 2 streams, 8 pipeline groups, 9 other groups,
        /// 10 drawing texts.
        /// </summary>
        public Pfsobj SearchObject(string id, int kind)
        {
            IEnumerable<Pfsobj> list = kind == 1 ? m_blocks : kind == 2 ? m_streams : kind == 8 ? m_pipelines : kind == 9 ? m_loops :
                kind == 10 ? m_drawing.m_texts : (IEnumerable<Pfsobj>)new Pfsobj[0];
            foreach (Pfsobj obj in list)
            {
                if (obj.GetID() == id)
                    return obj;
            }
            return null;
        }

        /// <summary>
        /// Raises FlowsheetEvent on the main flowsheet, the one the control listens to.
        /// </summary>
        internal void Fire(string name, string value)
        {
            Flowsheet root = Root;
            if (root.FlowsheetEvent != null)
                root.FlowsheetEvent(this, new FlowsheetEventArgs(name, value));
        }

        /// <summary>
        /// Empties the flowsheet, drops its name and puts the environment back to its default view.
        /// </summary>
        public void Clear()
        {
            Name = null;
            m_blocks.Clear();
            m_streams.Clear();
            m_pipelines.Clear();
            m_loops.Clear();
            m_subflowsheets.Clear();
            if (m_kbase != null)
                KBaseFlowsheet = false;
            m_kbase = null;
            m_sections.Clear();
            m_env.Reset();
            m_drawing.Clear();
            m_pid.Clear(this);
            ResetHistory();
        }

        /// <summary>
        /// Reads the control's own flowsheet XML (elements by local name, usually in the
        /// "http://localhost/pfs" namespace): Block and Stream elements as GenXml writes them, Group
        /// elements (type Pipeline or Loop, name, description), the Components of the stream data
        /// and nested Flowsheet elements (name) for subflowsheets. Coordinates are device units of
        /// the flowsheet's environment. The streams' ends are joined to the blocks' ports once
        /// everything is read.
        /// </summary>
        public void LoadXml(XmlNode root)
        {
            XmlElement top = (XmlElement)root;
            if (top.HasAttribute("name"))
                Name = top.GetAttribute("name");
            LoadComponentsXml(Child(top, "Components"));
            List<Stream> streams = new List<Stream>();
            foreach (XmlNode node in root.ChildNodes)
            {
                XmlElement e = node as XmlElement;
                if (e == null)
                    continue;
                if (e.LocalName == "Block")
                    LoadBlockXml(e, false);
                else if (e.LocalName == "Stream")
                    streams.Add(LoadStreamXml(e, false));
                else if (e.LocalName == "Group")
                    Group(e.GetAttribute("type") == "Loop" ? m_loops : m_pipelines, e.GetAttribute("name")).Description = e.GetAttribute("description");
                else if (e.LocalName == "Flowsheet")
                {
                    Flowsheet sub = new Flowsheet();
                    sub.Name = e.GetAttribute("name");
                    sub.ParentFlowsheet = this;
                    sub.CurrentComponent = CurrentComponent;
                    m_subflowsheets.Add(sub);
                    sub.LoadXml(e);
                }
            }
            foreach (Stream stream in streams)
                stream.ConnectPorts(this);
            m_drawing.LoadXml(root);
            m_pid.LoadXml(this, root);
            CalcResult(0);
        }

        private static XmlElement Child(XmlElement e, string name)
        {
            foreach (XmlNode node in e.ChildNodes)
            {
                if (node is XmlElement && node.LocalName == name)
                    return (XmlElement)node;
            }
            return null;
        }

        private static float Number(XmlElement e, string name, float value)
        {
            return e.HasAttribute(name) ? float.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture) : value;
        }

        /// <summary>
        /// A pipeline or loop by name, made when it does not exist yet.
        /// </summary>
        private GroupObj Group(List<GroupObj> list, string name)
        {
            foreach (GroupObj group in list)
            {
                if (group.ID == name)
                    return group;
            }
            GroupObj newgroup = new GroupObj();
            newgroup.m_ID = name;
            list.Add(newgroup);
            return newgroup;
        }

        private void JoinGroups(Block block, XmlElement e)
        {
            if (e.HasAttribute("pipeline"))
                block.SetPipeline(Group(m_pipelines, e.GetAttribute("pipeline")), true);
            if (e.HasAttribute("loop"))
                block.SetLoop(Group(m_loops, e.GetAttribute("loop")), true);
        }

        /// <summary>
        /// The world point of a Location-like element (device x and y).
        /// </summary>
        private void Point(XmlElement e, out float x, out float y)
        {
            m_env.DvcToWc((int)Number(e, "x", 0), (int)Number(e, "y", 0), out x, out y);
        }

        /// <summary>
        /// Reads a Block element: name, icon ("Model.Icon"), modifier, scalex, scaley, section,
        /// subflowsheet, attach, display, destination, pipeline, loop; Location and LabelAt.
        /// </summary>
        public Block LoadBlockXml(XmlNode node, bool bPaste)
        {
            XmlElement e = (XmlElement)node;
            XmlElement location = Child(e, "Location");
            if (!e.HasAttribute("name") || location == null)
                throw new XmlException("A Block needs a name and a Location");
            string icon = e.GetAttribute("icon");
            Block block;
            if (e.HasAttribute("destination"))
            {
                block = new PipeConnectorSymbol();
                ((PipeConnectorSymbol)block).Destination = e.GetAttribute("destination");
            }
            else
                block = NewBlock(icon);
            float x, y;
            Point(location, out x, out y);
            InitBlock(block, icon, e.GetAttribute("name"), (int)Number(e, "modifier", 0), Number(e, "scalex", 1), Number(e, "scaley", 1), x, y);
            if (e.HasAttribute("section"))
            {
                block.m_section = e.GetAttribute("section");
                if (!m_sections.Contains(block.m_section))
                    m_sections.Add(block.m_section);
            }
            if (e.HasAttribute("subflowsheet"))
                block.SubflowsheetName = e.GetAttribute("subflowsheet");
            if (e.HasAttribute("attach"))
                block.AttachTarget = e.GetAttribute("attach");
            if (e.HasAttribute("display"))
                block.m_displayName = e.GetAttribute("display");
            XmlElement label = Child(e, "LabelAt");
            if (label != null)
            {
                float lx, ly;
                Point(label, out lx, out ly);
                block.m_lx = lx - x;
                block.m_ly = ly - y;
            }
            JoinGroups(block, e);
            return block;
        }

        /// <summary>
        /// Reads a Stream element: name, model, terminal (1 the source end, 2 the sink end ends at a
        /// terminal), pipeline, loop; StreamRoute, SourceBlock and SinkBlock (name, port), LabelAt
        /// and Text labels (see Text.GenXml; a paste's are from the route's start), Data (see
        /// Stream.LoadDataXml). The ends are joined later by ConnectPorts.
        /// </summary>
        public Stream LoadStreamXml(XmlNode node, bool bPaste)
        {
            XmlElement e = (XmlElement)node;
            XmlElement[] ends = { Child(e, "SourceBlock"), Child(e, "SinkBlock") };
            if (!e.HasAttribute("name") || ends[0] == null || ends[1] == null)
                throw new XmlException("A Stream needs a name, a SourceBlock and a SinkBlock");
            Stream stream = PipingSegment.New(this, e);
            stream.m_flowsheet = this;
            stream.SetID(e.GetAttribute("name"));
            if (e.HasAttribute("model"))
                stream.m_ModelName = e.GetAttribute("model");
            stream.m_nTerminal = (int)Number(e, "terminal", 0);
            stream.LoadDataXml(Child(e, "Data"));
            XmlElement route = Child(e, "StreamRoute");
            if (route != null)
            {
                foreach (string point in route.GetAttribute("points").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] xy = point.Split(',');
                    double x, y;
                    m_env.DvcToWc(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture), out x, out y);
                    stream.m_wx.Add(x);
                    stream.m_wy.Add(y);
                }
            }
            for (int side = 0; side < 2; side++)
            {
                StrConn conn = new StrConn();
                conn.m_side = side;
                conn.Stream = stream;
                conn.m_BlockName = ends[side].GetAttribute("name");
                if (ends[side].HasAttribute("port"))
                    conn.m_PortName = ends[side].GetAttribute("port");
                stream.m_pPort[side] = conn;
            }
            XmlElement label = Child(e, "LabelAt");
            if (label != null)
                Point(label, out stream.m_lx, out stream.m_ly);
            foreach (XmlNode child in e.ChildNodes)
            {
                if (child is XmlElement && child.LocalName == "Text")
                {
                    Text text = new Text(child);
                    if (bPaste)
                    {
                        text.m_x += stream.m_wx[0];
                        text.m_y += stream.m_wy[0];
                    }
                    text.Owner = stream;
                    stream.Texts.Add(text);
                }
            }
            JoinGroups(stream, e);
            m_streams.Add(stream);
            return stream;
        }

        /// <summary>
        /// Keeps the size of the view in device units; says whether it changed.
        /// </summary>
        public bool Resize(int width, int height)
        {
            bool changed = width != m_env.m_width || height != m_env.m_height;
            m_env.m_width = width;
            m_env.m_height = height;
            return changed;
        }

        /// <summary>
        /// The blocks' fields and labels and the streams' routes (made for streams that have none)
        /// in the current view.
        /// </summary>
        private void CalcAll()
        {
            List<Block> nozzles = m_blocks.FindAll(b => b is PIDBlock && ((PIDBlock)b).IsNozzle);
            foreach (Block block in m_blocks)
            {
                if (block is PIDBlock)
                    ((PIDBlock)block).CalcField(m_env, nozzles);
                else
                    block.CalcField(m_env);
                block.DrawLabelBox(m_env);
            }
            foreach (Stream stream in m_streams)
            {
                if (stream.m_bUnplaced || stream.m_wx.Count < 2)
                    stream.Route(m_env);
                else
                    stream.CalcField(m_env);
            }
        }

        /// <summary>
        /// Zoom full, the one view mode there is: scales and centres the whole flowsheet in the view
        /// (never above the default scale) and says whether the view changed.
        /// </summary>
        public bool ZoomView(int mode)
        {
            CalcAll();
            double minX, maxX, minY, maxY;
            GetDeviceSize(out minX, out maxX, out minY, out maxY);
            if (m_env.m_width <= 0 || m_env.m_height <= 0 || maxX <= minX || maxY <= minY)
                return false;
            double left, top, right, bottom;
            m_env.DvcToWc(minX, minY, out left, out top);
            m_env.DvcToWc(maxX, maxY, out right, out bottom);
            double w = right - left, h = top - bottom;
            float scale = (float)Math.Min(Pfsenv.DefaultScaleFactor, 0.9 * Math.Min(m_env.m_width / w, m_env.m_height / h));
            double ox = left - (m_env.m_width / scale - w) / 2, oy = top + (m_env.m_height / scale - h) / 2;
            // Less than a device unit (or 1% of the scale) is no change.
            if (Math.Abs(scale / m_env.ScaleFactor - 1) < 0.01 && Math.Abs(ox - m_env.m_offsetX) * scale < 1 && Math.Abs(oy - m_env.m_offsetY) * scale < 1)
                return false;
            m_env.SetView(scale, ox, oy);
            CalcAll();
            return true;
        }

        /// <summary>
        /// How many times the world rectangle (left, right, top, bottom) is as large as the view in
        /// device units; the zoom that fills the view with it is the inverse.
        /// </summary>
        public float ZoomScale(float left, float right, float top, float bottom)
        {
            return (float)Math.Max((right - left) * m_env.ScaleFactor / m_env.m_width, (top - bottom) * m_env.ScaleFactor / m_env.m_height);
        }

        /// <summary>
        /// The device extent of the blocks and streams (all 0 for an empty flowsheet).
        /// </summary>
        public void GetDeviceSize(out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            List<Block> objects = m_blocks.FindAll(Shown);
            objects.AddRange(m_streams);
            foreach (Block obj in objects)
            {
                minX = Math.Min(minX, obj.Region.Left);
                maxX = Math.Max(maxX, obj.Region.Right);
                minY = Math.Min(minY, obj.Region.Top);
                maxY = Math.Max(maxY, obj.Region.Bottom);
            }
            if (objects.Count == 0)
                minX = maxX = minY = maxY = 0;
        }

        /// <summary>
        /// Places everything for drawing: the blocks' fields and labels, the routes of streams that
        /// have none, then tells the control the drawing's size ("Size").
        /// </summary>
        public void Draw0()
        {
            CalcAll();
            Fire("Size", "");
        }

        /// <summary>
        /// Lays the blocks out again in columns along the flow (a block one column right of the
        /// furthest block feeding it), keeping their top-to-bottom order in each column, and
        /// routes the streams of the moved blocks again. Only unplaced blocks move unless bAll.
        /// </summary>
        public void Regenerate(bool bAll = true)
        {
            Dictionary<Block, int> column = new Dictionary<Block, int>();
            foreach (Block block in m_blocks)
                column[block] = 0;
            for (int pass = 0; pass < m_blocks.Count; pass++)
            {
                foreach (Stream stream in m_streams)
                {
                    Block source = stream.m_pPort[0].Port.Block, sink = stream.m_pPort[1].Port.Block;
                    if (column[sink] <= column[source] && column[source] + 1 < m_blocks.Count)
                        column[sink] = column[source] + 1;
                }
            }
            // Section boxes take no place in the columns; one in use goes by the port of its shown end.
            List<Block> order = m_blocks.FindAll(b => b.SectionBox == null);
            order.Sort((a, b) => b.m_by[0].CompareTo(a.m_by[0]));
            Dictionary<int, int> rows = new Dictionary<int, int>();
            List<Block> moved = new List<Block>();
            double x0, y0;
            m_env.DvcToWc(60.0, 60.0, out x0, out y0);
            foreach (Block block in order)
            {
                int col = column[block];
                int row = rows.ContainsKey(col) ? rows[col] : 0;
                rows[col] = row + 1;
                if (!bAll && !block.m_bUnplaced)
                    continue;
                block.m_bx[0] = (float)(x0 + 2 * col);
                block.m_by[0] = (float)(y0 - 1.5 * row);
                block.m_bUnplaced = false;
                moved.Add(block);
            }
            foreach (Stream stream in m_streams)
            {
                Block box = stream.StreamIndex > 0 ? stream.EndConn(stream.StreamIndex - 1).Port.Block : null;
                if (box != null && box.SectionBox != null && moved.Contains(stream.m_pPort[2 - stream.StreamIndex].Port.Block))
                {
                    int x, y;
                    stream.SectionBoxPosition(m_env, out x, out y);
                    m_env.DvcToWc(x, y, out box.m_bx[0], out box.m_by[0]);
                }
                if (bAll || stream.m_bUnplaced || moved.Contains(stream.m_pPort[0].Port.Block) || moved.Contains(stream.m_pPort[1].Port.Block))
                    stream.Route(m_env);
            }
            CalcAll();
        }

        /// <summary>
        /// Routes the streams again: all, or only those that need it, which the control is then
        /// told to draw again ("UpdateStream").
        /// </summary>
        public void RerouteStreams(bool bAll = true)
        {
            foreach (Stream stream in m_streams)
            {
                if (!bAll && !stream.m_bUnplaced)
                    continue;
                stream.Route(m_env);
                if (!bAll)
                    Fire("UpdateStream", stream.GetID());
            }
        }

        /// <summary>
        /// The flowsheet's XAML for RenderFlowsheet: a root Canvas of Groups (pipelines, then loops,
        /// holding their members, or a Link to a member drawn in another group), then the other
        /// streams and blocks. With names, only those objects, outside groups. Without labels
        /// (bNoLabel) each object is marked NoDetail so that the control adds them later.
        /// </summary>
        public void GenXaml(TextWriter writer, bool bPrint, bool bPreview, List<string> names, bool bNoLabel, bool bEditable)
        {
            Xaml.Begin(writer);
            WriteObjects(writer, bPrint || bPreview || !bEditable, names, bNoLabel ? 1 : 2);
            writer.WriteLine("</Canvas>");
            History.Start();
        }

        private void WriteObjects(TextWriter writer, bool bPreview, List<string> names, int level)
        {
            List<Block> grouped = new List<Block>();
            List<GroupObj> groups = new List<GroupObj>(m_pipelines);
            groups.AddRange(m_loops);
            foreach (GroupObj group in names == null ? groups : new List<GroupObj>())
            {
                string type = m_pipelines.Contains(group) ? "Pipeline" : "Loop";
                writer.WriteLine("<yy:Group ID=\"" + Xaml.Esc(group.ID) + "\" type=\"" + type + "\">");
                foreach (Block member in group.Members)
                {
                    GroupObj owner = member.Pipeline != null ? member.Pipeline : member.Loop;
                    if (owner == group)
                        WriteObject(writer, member, bPreview, level);
                    else
                        writer.WriteLine("<yy:Link ID=\"" + Xaml.Esc(member.GetID()) + "\" RefID=\"" + Xaml.Esc(owner.ID) + "\" RefType=\"" +
                            (owner == member.Pipeline ? "Pipeline" : "Loop") + "\"/>");
                    grouped.Add(member);
                }
                writer.WriteLine("</yy:Group>");
            }
            List<Block> objects = new List<Block>(m_streams);
            objects.AddRange(m_blocks);
            foreach (Block obj in objects)
            {
                if (!grouped.Contains(obj) && !PIDModel.Inner(obj) && (names == null || names.Contains(obj.GetID())) && Shown(obj))
                    WriteObject(writer, obj, bPreview, level);
            }
            if (names == null)
                m_pid.GenXaml(this, writer, bPreview, level);
        }

        /// <summary>
        /// False for a section box that no stream end is on: it is neither drawn nor in the extent.
        /// </summary>
        private bool Shown(Block block)
        {
            return block.SectionBox == null || m_streams.Exists(s => s.StreamIndex > 0 && s.EndConn(s.StreamIndex - 1).Port.Block == block);
        }

        private void WriteObject(TextWriter writer, Block obj, bool bPreview, int level)
        {
            obj.NoDetail = level < 2;
            obj.GenXaml2(m_env, writer, level, bPreview, false, false);
        }

        /// <summary>
        /// The flowsheet as one standalone page for print preview: the grid lines given, then the
        /// objects, not editable.
        /// </summary>
        public void GenXamlFile(TextWriter writer, bool bPrint, bool bPreview, bool bNoLabel, string grid)
        {
            Xaml.Begin(writer);
            writer.Write(grid);
            WriteObjects(writer, true, null, bNoLabel ? 1 : 2);
            writer.WriteLine("</Canvas>");
        }

        /// <summary>
        /// A subflowsheet by dotted path below this flowsheet ("A" or "A.B"), or null.
        /// </summary>
        public Flowsheet Subflowsheet(string name)
        {
            Flowsheet flowsheet = this;
            foreach (string part in name.Split('.'))
            {
                flowsheet = flowsheet.m_subflowsheets.Find(f => f.Name == part);
                if (flowsheet == null)
                    return null;
            }
            return flowsheet;
        }

        /// <summary>
        /// The direct subflowsheets, or with bAll every one below, depth first.
        /// </summary>
        private List<Flowsheet> Subflowsheets(bool bAll)
        {
            List<Flowsheet> list = new List<Flowsheet>();
            foreach (Flowsheet sub in m_subflowsheets)
            {
                list.Add(sub);
                if (bAll)
                    list.AddRange(sub.Subflowsheets(true));
            }
            return list;
        }

        public int SubflowsheetsCount(bool bAll)
        {
            return Subflowsheets(bAll).Count;
        }

        /// <summary>
        /// The name of a direct subflowsheet, or with bFull the full name of one of all below (in
        /// the order SubflowsheetsCount(true) counts them).
        /// </summary>
        public string SubflowsheetName(int index, bool bFull)
        {
            Flowsheet sub = Subflowsheets(bFull)[index];
            return bFull ? sub.FullName : sub.Name;
        }

        /// <summary>
        /// The full name of the subflowsheet after (or before) the one named current, going round.
        /// </summary>
        public string NextFlowsheet(bool bBackward, string current)
        {
            int n = m_subflowsheets.Count;
            int i = m_subflowsheets.FindIndex(f => f.Name == current);
            return m_subflowsheets[((i + (bBackward ? -1 : 1)) % n + n) % n].FullName;
        }

        /// <summary>
        /// The section after (or before) the one viewed, going round; the first (or last) when none
        /// is viewed.
        /// </summary>
        public string NextSection(bool bBackward)
        {
            int n = m_sections.Count;
            if (n == 0)
                return null;
            int i = m_sections.IndexOf(m_env.m_section);
            if (i < 0)
                return m_sections[bBackward ? n - 1 : 0];
            return m_sections[((i + (bBackward ? -1 : 1)) % n + n) % n];
        }

        /// <summary>
        /// Views one section: only its blocks (and the streams reaching them) show.
        /// </summary>
        public void ViewSection(string name)
        {
            m_env.m_section = name;
            m_env.ViewAllSections = false;
        }

        /// <summary>
        /// A new block at device point (x, y) (snapped to the grid when snapping is on) with the icon
        /// "Model.Icon" ("Model." takes the model's first icon), the modifier angle and the scales
        /// (NaN for 1); name null gives a new name. A FEED or PROD icon makes a terminal.
        /// </summary>
        public Block AddBlock(int x, int y, string iconName, string adsType, int angle, string name, float scaleX, float scaleY)
        {
            Block block = NewBlock(iconName);
            float wx, wy;
            m_env.DvcToWc(x, y, out wx, out wy);
            if (m_env.SnapOn && m_env.Grid > 0)
            {
                wx = (float)m_env.Snap(wx);
                wy = (float)m_env.Snap(wy);
            }
            InitBlock(block, iconName, name, angle, float.IsNaN(scaleX) ? 1 : scaleX, float.IsNaN(scaleY) ? 1 : scaleY, wx, wy);
            if (!m_env.ViewAllSections)
                block.m_section = m_env.m_section;
            return block;
        }

        private void InitBlock(Block block, string iconName, string name, int modifier, float scaleX, float scaleY, float x, float y)
        {
            pfsicon.Icon icon = FindIcon(ref iconName);
            if (icon == null)
                throw new ArgumentException("No icon " + iconName + " in the icon library");
            block.m_flowsheet = this;
            block.SetIcon(icon, iconName);
            // A model that sits in a line (a valve, a line tee) makes a piping component.
            block.IsPipingComponent = ((XmlElement)icon.XmlNode.ParentNode).GetAttribute("objectType") == "InlineComponent";
            block.SetID(name != null ? name : NewBlockName("B"));
            block.Modifier = modifier;
            block.m_sx = scaleX;
            block.m_sy = scaleY;
            block.m_bx[0] = x;
            block.m_by[0] = y;
            string upper = iconName.ToUpperInvariant();
            if (upper.StartsWith("FEED.") || upper.EndsWith(".FEED"))
                block.m_nTerminal = 1;
            else if (upper.StartsWith("PROD.") || upper.EndsWith(".PRODUCT") || upper.EndsWith(".PROD"))
                block.m_nTerminal = 2;
            m_blocks.Add(block);
        }

        /// <summary>
        /// The icon "Model.Icon" of the library (the model may be an alias; "Model." is the model's
        /// first icon); iconName becomes the model's own name and the icon's. Null when missing.
        /// </summary>
        private pfsicon.Icon FindIcon(ref string iconName)
        {
            int i = iconName.IndexOf('.');
            pfsicon.PfsIcon lib = IconLib;
            if (i < 0 || lib == null)
                return null;
            string model = lib.GetMappedType(iconName.Substring(0, i));
            pfsicon.Icon icon = lib.SelectIcon(model, iconName.Substring(i + 1));
            if (icon.XmlNode == null)
                return null;
            iconName = model + "." + ((XmlElement)icon.XmlNode).GetAttribute("name");
            return icon;
        }

        /// <summary>
        /// A terminal block named name, of the stream's type, for an open end of the stream: at the
        /// route's end, turned to face it, with its port on that end; with no route, 80 device units
        /// out from the port at the other end.
        /// </summary>
        internal Block AddTerminal(Stream stream, int side, string name)
        {
            int x, y;
            char attrib;
            if (!stream.RouteEnd(m_env, side, out x, out y, out attrib))
            {
                StrConn end = stream.m_pPort[1 - side];
                Block other = SearchBlock(end.m_BlockName, 1);
                Port port = other == null ? null : end.m_PortName != null ? other.SearchPort(end.m_PortName) : other.Ports.Length > 0 ? other.Ports[0] : null;
                attrib = side == 0 ? 'l' : 'r';
                if (port != null)
                {
                    other.CalcField(m_env);
                    if ("lrud".IndexOf(port.Attrib2) >= 0)
                        attrib = port.Attrib2;
                    x = port.IX + 80 * Stream.Dir(attrib, 0);
                    y = port.IY + 80 * Stream.Dir(attrib, 1);
                }
            }
            // The turns that make a product terminal face a stream arriving towards r, u, d, l, and
            // a feed terminal face one leaving from l, d, u, r.
            int orient = (side == 1 ? "rudl" : "ldur").IndexOf(attrib);
            Block terminal = AddBlock(x, y, side == 0 ? "FEED.MATERIAL" : "PROD.MATERIAL", null, orient <= 0 ? 0 : orient + 2, name, float.NaN, float.NaN);
            float px, py, wx, wy;
            Stream.FreePort(terminal, 1 - side).GetLocation(out px, out py, false);
            m_env.DvcToWc(x, y, out wx, out wy);
            terminal.m_bx[0] += wx - px;
            terminal.m_by[0] += wy - py;
            terminal.m_StreamType = stream.m_ModelName;
            return terminal;
        }

        /// <summary>
        /// The first name prefix + n (n from 1) that no block has.
        /// </summary>
        public string NewBlockName(string prefix)
        {
            return NewName(prefix, 1);
        }

        public string NewStreamName()
        {
            return NewName("S", 2);
        }

        /// <summary>
        /// The first name prefix + n (n from 1) that no object of the kind (see SearchObject) has.
        /// </summary>
        private string NewName(string prefix, int kind)
        {
            int n = 1;
            while (SearchObject(prefix + n, kind) != null)
                n++;
            return prefix + n;
        }

    }
}
