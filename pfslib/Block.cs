using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using BelneLia.Adb.Acs;

namespace pfslib
{
    /// <summary>
    /// A unit of the flowsheet with its icon, ports, labels and group membership. Its place is the
    /// world point (m_bx[0], m_by[0]) of the icon origin; Modifier turns the icon (0 none, 1 mirror x,
    /// 2 mirror y, 3 -90 degrees, 4 90, 5 180, 6 mirror x then -90, 7 mirror y then -90).
    /// </summary>
    public partial class Block : Pfsobj
    {
        // Icon transform per modifier, in the order src/'s Icon applies it: rotate, then flip.
        internal static readonly int[] s_angle = { 0, 0, 0, -90, 90, 180, 90, 90 };
        private static readonly int[] s_flipX = { 1, -1, 1, 1, 1, 1, -1, 1 };
        private static readonly int[] s_flipY = { 1, 1, -1, 1, 1, 1, 1, -1 };

        public bool m_bUnplaced;
        public float[] m_bx = new float[1];
        public float[] m_by = new float[1];
        public string m_ModelName;
        public int m_nTerminal;
        public string m_StreamType;

        protected Port[] m_ports = new Port[0];
        protected GroupObj m_pipeline;
        protected GroupObj m_loop;

        internal Flowsheet m_flowsheet;
        internal string m_IconName;
        internal string m_section;
        internal float m_sx = 1;
        internal float m_sy = 1;
        // Label position relative to the block's place, in world units; NaN until placed.
        internal float m_lx = float.NaN;
        internal float m_ly = float.NaN;
        internal int m_highlight;
        // Icon field relative to the icon origin, unscaled: left, right, top, bottom.
        internal float[] m_field = new float[4];
        private float[] m_smartField;

        public AcsBlock AcsBlock { get; set; }
        public pfsicon.Icon Icon { get; set; }
        public XmlNode SmartIconContext { get; set; }
        public XmlNode KBaseRoot { get; set; }
        public string CurrentXaml { get; set; }
        public string AttachTarget { get; set; }
        public string SectionBox { get; set; }
        public string SubflowsheetName { get; set; }
        public bool Cloned { get; set; }
        public bool IsPipingComponent { get; set; }
        public bool NoDetail { get; set; }
        public bool NoModel { get; set; }
        public int Modifier { get; set; }
        /// <summary>
        /// The turn in pfsicon.IOPort.ConvAttrib's terms, which the modifiers 0 to 5 share.
        /// </summary>
        public int PortModifier
        {
            get { return Modifier; }
        }
        /// <summary>The block's own scale (1 unscaled), set by CalcField.</summary>
        public float ScaleX { get; set; }
        public float ScaleY { get; set; }

        public Port[] Ports
        {
            get { return m_ports; }
        }

        public GroupObj Pipeline
        {
            get { return m_pipeline; }
        }

        public GroupObj Loop
        {
            get { return m_loop; }
        }

        /// <summary>
        /// "Pipeline" or "Loop" for the group the block is in (the pipeline first), else null.
        /// </summary>
        public string GroupType
        {
            get
            {
                if (m_pipeline != null)
                    return "Pipeline";
                return m_loop != null ? "Loop" : null;
            }
        }

        public string GroupID
        {
            get
            {
                GroupObj group = m_pipeline != null ? m_pipeline : m_loop;
                return group == null ? null : group.ID;
            }
        }

        /// <summary>
        /// The dotted path of the block: its flowsheet's full name, then its ID.
        /// </summary>
        public string ObjectPath
        {
            get
            {
                string path = m_flowsheet == null ? "" : m_flowsheet.FullName;
                return path == "" ? m_ID : path + "." + m_ID;
            }
        }

        public int Inlets
        {
            get { return StreamNames(1).Count; }
        }

        public int Outlets
        {
            get { return StreamNames(0).Count; }
        }

        public void SetID(string id)
        {
            m_ID = id;
        }

        public Port SearchPort(string name)
        {
            foreach (Port port in m_ports)
            {
                if (port.IconPortName == name)
                    return port;
            }
            return null;
        }

        public string InletStreamName(int index)
        {
            return StreamNames(1)[index];
        }

        public string OutletStreamName(int index)
        {
            return StreamNames(0)[index];
        }

        /// <summary>
        /// The streams joined to the block by their end side: 1 the sink ends (inlets), 0 the
        /// source ends (outlets).
        /// </summary>
        private List<string> StreamNames(int side)
        {
            List<string> names = new List<string>();
            foreach (Port port in m_ports)
            {
                foreach (StrConn conn in port.m_connections)
                {
                    if (conn.m_side == side)
                        names.Add(conn.Stream.GetID());
                }
            }
            return names;
        }

        public void SetPipeline(GroupObj group, bool bAddMember)
        {
            m_pipeline = group;
            if (bAddMember && group != null)
                group.AddMember(this);
        }

        public void SetLoop(GroupObj group, bool bAddMember)
        {
            m_loop = group;
            if (bAddMember && group != null)
                group.AddMember(this);
        }

        /// <summary>
        /// Takes the icon, its field and its ports.
        /// </summary>
        internal void SetIcon(pfsicon.Icon icon, string iconName)
        {
            Icon = icon;
            m_IconName = iconName;
            m_ModelName = iconName.Substring(0, iconName.IndexOf('.'));
            m_ports = new Port[icon.NumberOfPorts];
            for (int i = 0; i < m_ports.Length; i++)
            {
                pfsicon.IOPort ioport = icon.GetPort(i);
                Port port = this is PIDBlock ? new PIDPort() : new Port();
                port.Block = this;
                port.IconPort = ioport;
                port.IconPortName = ioport.PortName;
                port.PortType = ioport.PortType;
                port.IOtype = ioport.IOtype;
                port.DefaultPort = ioport.DefPort;
                port.GroupPort = ioport.Group;
                port.Attrib = ioport.Attribute;
                m_ports[i] = port;
            }
            GetIconSize();
        }

        /// <summary>
        /// Turns an offset from the icon origin (world units, y down) as the modifier says.
        /// </summary>
        internal void Turn(double x, double y, out double tx, out double ty)
        {
            double a = s_angle[Modifier] * Math.PI / 180;
            double cos = Math.Round(Math.Cos(a)), sin = Math.Round(Math.Sin(a));
            tx = s_flipX[Modifier] * (x * cos - y * sin);
            ty = s_flipY[Modifier] * (x * sin + y * cos);
        }

        /// <summary>
        /// The side letter (l, r, u, d) turned as the modifier says; other letters stay.
        /// </summary>
        internal char TurnAttrib(char attrib)
        {
            int i = "lrud".IndexOf(char.ToLower(attrib));
            if (i < 0)
                return attrib;
            double tx, ty;
            Turn(new[] { -1, 1, 0, 0 }[i], new[] { 0, 0, -1, 1 }[i], out tx, out ty);
            return tx < 0 ? 'l' : tx > 0 ? 'r' : ty < 0 ? 'u' : 'd';
        }

        /// <summary>
        /// Works out the device region, the scales and the port locations for the environment.
        /// </summary>
        public virtual void CalcField(Pfsenv env)
        {
            ScaleX = m_sx;
            ScaleY = m_sy;
            float[] f = m_smartField != null ? m_smartField : m_field;
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            for (int i = 0; i < 4; i++)
            {
                double tx, ty;
                Turn(f[i / 2] * m_sx, -f[2 + i % 2] * m_sy, out tx, out ty);
                minx = Math.Min(minx, tx);
                maxx = Math.Max(maxx, tx);
                miny = Math.Min(miny, ty);
                maxy = Math.Max(maxy, ty);
            }
            int px, py;
            env.WcToDvc(m_bx[0], m_by[0], out px, out py);
            float s = env.ScaleFactor;
            m_region = new System.Drawing.Rectangle(px + (int)Math.Floor(minx * s), py + (int)Math.Floor(miny * s),
                (int)Math.Ceiling((maxx - minx) * s), (int)Math.Ceiling((maxy - miny) * s));
            foreach (Port port in m_ports)
            {
                int ix, iy;
                port.GetLocation(env, out ix, out iy);
                port.Direction = "lr".IndexOf(port.Attrib2) >= 0 ? 1 : 2;
            }
        }

        /// <summary>
        /// Places the label under the icon unless it already has a place.
        /// </summary>
        public void DrawLabelBox(Pfsenv env)
        {
            if (!float.IsNaN(m_lx))
                return;
            double x, y;
            env.DvcToWc(m_region.Left + m_region.Width / 2.0, m_region.Bottom + 10.0, out x, out y);
            m_lx = (float)(x - m_bx[0]);
            m_ly = (float)(y - m_by[0]);
        }

        /// <summary>
        /// Reads the icon field again (the smart field once the smart icon has given one).
        /// </summary>
        public void GetIconSize()
        {
            Icon.getField(out m_field[0], out m_field[1], out m_field[2], out m_field[3]);
        }

        public void GetIconField(out float x0, out float x1, out float y0, out float y1)
        {
            x0 = m_field[0];
            x1 = m_field[1];
            y0 = m_field[2];
            y1 = m_field[3];
        }

        public void GetSmartIconField(out float x0, out float x1, out float y0, out float y1)
        {
            float[] f = m_smartField != null ? m_smartField : m_field;
            x0 = f[0];
            x1 = f[1];
            y0 = f[2];
            y1 = f[3];
        }

        public void GetRegion(out double top, out double left, out double bottom, out double right)
        {
            top = m_region.Top;
            left = m_region.Left;
            bottom = m_region.Bottom;
            right = m_region.Right;
        }

        public void UpdateRegion(Flowsheet flowsheet)
        {
            CalcField(flowsheet.Env);
            DrawLabelBox(flowsheet.Env);
        }

        /// <summary>
        /// Whether the block shows in the section being viewed; a block of no section always shows
        /// and a terminal shows with the block at the other end of its stream.
        /// </summary>
        public virtual bool IsVisible(Pfsenv env)
        {
            if (env.ViewAllSections)
                return true;
            if (m_nTerminal != 0 && SectionBox == null)
            {
                foreach (Port port in m_ports)
                {
                    foreach (StrConn conn in port.m_connections)
                    {
                        Block other = conn.Stream.m_pPort[1 - conn.m_side].Port.Block;
                        return other.m_nTerminal != 0 || other.IsVisible(env);
                    }
                }
            }
            return m_section == null || m_section == env.m_section;
        }

        /// <summary>
        /// The field of a smart icon, from its drawn size (world units relative to the icon origin).
        /// </summary>
        public void SetSize(Pfsenv env, float left, float bottom, float right, float top)
        {
            m_smartField = new float[] { left, right, top, bottom };
            CalcField(env);
        }

        /// <summary>
        /// Marks the block for drawing: 0 plain, 1 red, 2 cyan.
        /// </summary>
        public void Highlight(int mode)
        {
            m_highlight = mode;
        }

        /// <summary>
        /// A smart icon moved or hid a port: x and y in icon units (100 to a world unit), y up.
        /// </summary>
        public void UpdateSmartPort(string name, double x, double y, bool visible)
        {
            Port port = SearchPort(name);
            if (port == null)
                return;
            port.m_bSmart = true;
            port.m_ox = (float)(x / 100);
            port.m_oy = (float)(y / 100);
            port.m_hidden = !visible;
            foreach (StrConn conn in port.m_connections)
                conn.Stream.m_bUnplaced = true;
        }

        /// <summary>
        /// Writes the block (or stream) back to its database record as its flowsheet XML in the
        /// default view, which a database-linked open then reads instead of the document's; an
        /// object with no record has nothing to write.
        /// </summary>
        public void SaveAds()
        {
            AcsRecord record = AdsRecord;
            if (record == null)
                return;
            record.PfsObject = GenXml(new XmlDocument(), Xaml.PfsNs, new Pfsenv(), false).OuterXml;
        }

        /// <summary>
        /// The label's device point.
        /// </summary>
        internal virtual void LabelPoint(Pfsenv env, out int x, out int y)
        {
            if (float.IsNaN(m_lx))
                DrawLabelBox(env);
            env.WcToDvc(m_bx[0] + m_lx, m_by[0] + m_ly, out x, out y);
        }

        /// <summary>
        /// The block as a Block element of the flowsheet XML: its attributes, Location (device),
        /// LabelAt and LabelBox. A copy leaves out the groups, which the paste does not join.
        /// </summary>
        public virtual XmlNode GenXml(XmlDocument doc, string ns, Pfsenv env, bool bCopy)
        {
            CalcField(env);
            XmlElement e = doc.CreateElement("Block", ns);
            e.SetAttribute("name", m_ID);
            e.SetAttribute("icon", m_IconName);
            if (Modifier != 0)
                e.SetAttribute("modifier", Modifier.ToString());
            if (m_sx != 1 || m_sy != 1)
            {
                e.SetAttribute("scalex", Xaml.F(m_sx));
                e.SetAttribute("scaley", Xaml.F(m_sy));
            }
            SetAttr(e, "section", m_section);
            SetAttr(e, "subflowsheet", SubflowsheetName);
            SetAttr(e, "attach", AttachTarget);
            SetAttr(e, "display", m_displayName);
            if (this is PipeConnectorSymbol)
                SetAttr(e, "destination", ((PipeConnectorSymbol)this).Destination);
            if (!bCopy)
            {
                SetAttr(e, "pipeline", GroupName(m_pipeline));
                SetAttr(e, "loop", GroupName(m_loop));
            }
            int x, y;
            env.WcToDvc(m_bx[0], m_by[0], out x, out y);
            AddPoint(e, "Location", x, y);
            AddLabelXml(e, env);
            return e;
        }

        internal static string GroupName(GroupObj group)
        {
            return group == null ? null : group.ID;
        }

        internal static void SetAttr(XmlElement e, string name, string value)
        {
            if (value != null)
                e.SetAttribute(name, value);
        }

        internal static XmlElement AddPoint(XmlElement parent, string name, int x, int y)
        {
            XmlElement e = parent.OwnerDocument.CreateElement(name, parent.NamespaceURI);
            e.SetAttribute("x", x.ToString());
            e.SetAttribute("y", y.ToString());
            parent.AppendChild(e);
            return e;
        }

        /// <summary>
        /// LabelAt (the label's device point) and LabelBox (the box of its text around it).
        /// </summary>
        internal void AddLabelXml(XmlElement parent, Pfsenv env)
        {
            int x, y;
            LabelPoint(env, out x, out y);
            AddPoint(parent, "LabelAt", x, y);
            int half = 4 * (m_ID == null ? 0 : m_ID.Length) + 2;
            XmlElement box = parent.OwnerDocument.CreateElement("LabelBox", parent.NamespaceURI);
            box.SetAttribute("left", (x - half).ToString());
            box.SetAttribute("top", (y - 8).ToString());
            box.SetAttribute("right", (x + half).ToString());
            box.SetAttribute("bottom", (y + 8).ToString());
            parent.AppendChild(box);
        }

        /// <summary>
        /// The src/ class that draws the block.
        /// </summary>
        internal virtual string ElementName()
        {
            if (this is Tee)
                return "Tee";
            if (SectionBox != null)
                return "SectionBox";
            if (m_nTerminal != 0)
                return "Terminal";
            if (this is Annotation)
                return "Annotation";
            return SubflowsheetName != null ? "SubflowsheetBlock" : "Block";
        }

        /// <summary>
        /// The block's XAML: a highlight rectangle when highlighted (always for a tee), the Icon
        /// (rotate, flip, place and drag transforms around the library's icon canvas), the label
        /// from level 2 on, and a Connector per port for tees and terminals. Standalone, the
        /// children come in a root Canvas for Block.Update; otherwise in the block's own element.
        /// </summary>
        public virtual void GenXaml2(Pfsenv env, TextWriter writer, int level, bool bPreview, bool bHandle, bool bStandAlone)
        {
            CalcField(env);
            string name = ElementName();
            if (bStandAlone)
                Xaml.Begin(writer);
            else
                writer.WriteLine("<yy:" + name + " ID=\"" + Xaml.Esc(m_ID) + "\"" +
                    (m_nTerminal != 0 ? " EndType=\"" + (m_nTerminal == 1 ? 0 : 1) + "\"" : "") + ">");
            if (m_highlight != 0 || this is Tee)
                writer.WriteLine("<Rectangle" + Xaml.At(m_region.Left, m_region.Top) + " Width=\"" + m_region.Width + "\" Height=\"" +
                    m_region.Height + "\" Fill=\"" + (m_highlight == 1 ? "Red" : m_highlight == 2 ? "Cyan" : "Transparent") + "\" Opacity=\"0.4\"/>");
            if (Icon != null)
                WriteIcon(env, writer);
            if (level > 1)
                GenDetail(env, writer);
            if ((this is Tee || m_nTerminal != 0) && !bPreview)
            {
                foreach (Port port in m_ports)
                {
                    // A terminal's connectors take its stream type where one is set; a tee's port of
                    // any type takes the type of the streams at it.
                    Xaml.Connector(writer, port, m_nTerminal != 0 && m_StreamType != null ? m_StreamType :
                        port.PortType ?? (this is Tee && port.m_connections.Count > 0 ? port.m_connections[0].Stream.m_ModelName : null));
                }
            }
            writer.WriteLine(bStandAlone ? "</Canvas>" : "</yy:" + name + ">");
        }

        internal virtual void WriteIcon(Pfsenv env, TextWriter writer)
        {
            int px, py;
            env.WcToDvc(m_bx[0], m_by[0], out px, out py);
            // The field in device units sets the library's scale of the shapes; m_sx and m_sy add the
            // block's own. IconName is the icon's name within its model, as src/Icon compares it.
            float s = env.ScaleFactor;
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle((int)(m_field[0] * s), (int)(-m_field[2] * s),
                (int)((m_field[1] - m_field[0]) * s), (int)((m_field[2] - m_field[3]) * s));
            writer.WriteLine("<yy:Icon IconName=\"" + Xaml.Esc(m_IconName.Substring(m_IconName.IndexOf('.') + 1)) + "\"" + (Icon.SmartIcon ? " SmartIcon=\"True\"" : "") +
                (Icon.KBaseIcon() ? " KBaseIcon=\"True\"" : "") + "><yy:Icon.RenderTransform><TransformGroup><RotateTransform Angle=\"" +
                s_angle[Modifier] + "\"/><ScaleTransform ScaleX=\"" + s_flipX[Modifier] + "\" ScaleY=\"" + s_flipY[Modifier] +
                "\"/><TranslateTransform X=\"" + px + "\" Y=\"" + py + "\"/><TranslateTransform/></TransformGroup></yy:Icon.RenderTransform>");
            writer.WriteLine(m_flowsheet.IconLib.GenXaml(Icon, 0, 0, rect, false, m_sx, m_sy));
            writer.WriteLine("</yy:Icon>");
        }

        /// <summary>
        /// The detail that is left out while labels are too small to read: the label.
        /// </summary>
        internal virtual void GenDetail(Pfsenv env, TextWriter writer)
        {
            int x, y;
            LabelPoint(env, out x, out y);
            Xaml.IDLabel(writer, SectionBox != null ? SectionBox : m_displayName ?? m_ID, x, y);
        }

        public void GenDetailXaml(Pfsenv env, TextWriter writer)
        {
            Xaml.Begin(writer);
            GenDetail(env, writer);
            writer.WriteLine("</Canvas>");
        }

        /// <summary>
        /// The block's handles at the corners and edges of its region: rotate (top right), flip x
        /// (left), flip y (top) and resize (bottom right).
        /// </summary>
        public void GenHandleXaml(Pfsenv env, TextWriter writer, string ns)
        {
            CalcField(env);
            System.Drawing.Rectangle r = m_region;
            int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
            int[] xs = { r.Right, r.Left, cx, r.Right };
            int[] ys = { r.Top, cy, r.Top, r.Bottom };
            writer.WriteLine(Xaml.Root("Canvas", ns) + ">");
            for (int i = 0; i < 4; i++)
            {
                writer.WriteLine("<yy:Handle Type=\"" + i + "\"" + Xaml.At(xs[i], ys[i]) + "><Rectangle Width=\"8\" Height=\"8\"" +
                    Xaml.At(-4, -4) + " Fill=\"White\" Stroke=\"Blue\"/></yy:Handle>");
            }
            writer.WriteLine("</Canvas>");
        }
    }
}
