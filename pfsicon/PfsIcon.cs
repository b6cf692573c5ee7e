using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace pfsicon
{
    /// <summary>
    /// The icon library: an XML document of IconLibrary/Category/Model/Icon elements in the
    /// "http://localhost/pfs" namespace, and the node holding the gradients its icons use. The
    /// user's own categories (customFolder="True") are kept in the file UserLibrary.
    /// </summary>
    public class PfsIcon
    {
        private const string m_ns = "http://localhost/pfs";
        private const string m_wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private XmlDocument m_iconDoc;
        private XmlNode m_gradientsNode;
        private int m_iconType;

        public PfsIcon(XmlDocument iconDoc, XmlNode gradientsNode, int iconType)
        {
            m_iconDoc = iconDoc;
            m_gradientsNode = gradientsNode;
            m_iconType = iconType;
        }

        /// <summary>
        /// The default library shipped in this assembly, with the user's library merged in.
        /// </summary>
        public PfsIcon(int iconType = 1)
        {
            m_iconDoc = new XmlDocument();
            using (System.IO.Stream s = typeof(PfsIcon).Assembly.GetManifestResourceStream("pfsicon.IconLibrary.xml"))
                m_iconDoc.Load(s);
            m_gradientsNode = m_iconDoc.DocumentElement["Gradients", m_ns];
            m_iconType = iconType;
            ReloadUserLibrary();
        }

        public XmlDocument IconDoc
        {
            get { return m_iconDoc; }
        }

        public XmlNode GradientsNode
        {
            get { return m_gradientsNode; }
        }

        public int IconType
        {
            get { return m_iconType; }
        }

        /// <summary>
        /// The file of the user's categories that UpdateLibrary writes and ReloadUserLibrary reads.
        /// </summary>
        public string UserLibrary { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PfsCtrl", "IconLibrary.user.xml");

        /// <summary>
        /// The Model element whose name attribute is name, or null.
        /// </summary>
        public XmlNode SearchModel(string name)
        {
            foreach (XmlElement model in m_iconDoc.GetElementsByTagName("Model", m_ns))
            {
                if (model.GetAttribute("name") == name)
                    return model;
            }
            return null;
        }

        /// <summary>
        /// The icon named name of the model named model (its first icon when name is empty); an
        /// empty icon when either is missing.
        /// </summary>
        public Icon SelectIcon(string model, string name)
        {
            Icon icon = new Icon(m_iconType);
            XmlNode modelnode = SearchModel(model);
            if (modelnode == null)
                return icon;
            foreach (XmlNode node in modelnode.ChildNodes)
            {
                XmlElement e = node as XmlElement;
                if (e != null && e.LocalName == "Icon" && (e.GetAttribute("name") == name || String.IsNullOrEmpty(name)))
                {
                    icon.LoadXml(e);
                    break;
                }
            }
            return icon;
        }

        /// <summary>
        /// The library icon that node is or was copied from, or null.
        /// </summary>
        public Icon SearchIcon(XmlNode node)
        {
            foreach (XmlNode e in m_iconDoc.GetElementsByTagName("Icon", m_ns))
            {
                if (e == node || e.OuterXml == node.OuterXml)
                {
                    Icon icon = new Icon(m_iconType);
                    icon.LoadXml(e);
                    return icon;
                }
            }
            return null;
        }

        /// <summary>
        /// The model name for type: type itself when a model has that name, else the model that
        /// lists type in its alias attribute (comma separated), else type.
        /// </summary>
        public string GetMappedType(string type)
        {
            if (SearchModel(type) != null)
                return type;
            foreach (XmlElement model in m_iconDoc.GetElementsByTagName("Model", m_ns))
            {
                if (Array.IndexOf(model.GetAttribute("alias").Split(','), type) >= 0)
                    return model.GetAttribute("name");
            }
            return type;
        }

        /// <summary>
        /// A model that may not be placed as a block: it or a category above it is readOnly.
        /// </summary>
        public bool IsModelReadOnly(string model)
        {
            for (XmlElement e = SearchModel(model) as XmlElement; e != null; e = e.ParentNode as XmlElement)
            {
                if (e.GetAttribute("readOnly") == "True")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A canvas at (px, py) whose origin is the icon's origin, scaled so that the icon's field
        /// fills rect (device units) and then by sx, sy. Standalone: its data context
        /// is the "Attributes" resource of the enclosing XAML and a smart icon draws its shapes;
        /// the scale and the shapes go in a child canvas (for a smart icon in a grandchild), which
        /// BlockConnection.GenPathGeometry reads.
        /// Not standalone: inside a flowsheet block, whose Icon sets the data context; a transparent
        /// rectangle over the field comes first (Block.Highlight(int) colours it) but in a KBase
        /// icon, whose shadow outlines every shape; a smart icon leaves its shapes to its
        /// IconCtrl, and a KBase icon adds a hidden Connector per port.
        /// </summary>
        public string GenXaml(Icon icon, int px, int py, Rectangle rect, bool standalone, double sx, double sy)
        {
            float x0, x1, y0, y1;
            icon.getField(out x0, out x1, out y0, out y1);
            double kx = (x1 > x0 ? rect.Width / (100.0 * (x1 - x0)) : 1.0) * sx;
            double ky = (y0 > y1 ? rect.Height / (100.0 * (y0 - y1)) : 1.0) * sy;
            StringBuilder sb = new StringBuilder();
            sb.Append("<Canvas Canvas.Left=\"" + N(px) + "\" Canvas.Top=\"" + N(py) + "\"");
            if (standalone)
                sb.Append(" DataContext=\"{Binding Source={StaticResource Attributes}}\">" + (icon.SmartIcon ? "<Canvas>" : "") + "<Canvas");
            sb.Append("><Canvas.RenderTransform><TransformGroup><ScaleTransform ScaleX=\"" + N(kx) + "\" ScaleY=\"" + N(ky) + "\"/></TransformGroup></Canvas.RenderTransform>");
            if (!standalone && !icon.KBaseIcon())
                sb.Append("<Rectangle Canvas.Left=\"" + N(100 * x0) + "\" Canvas.Top=\"" + N(-100 * y0) + "\" Width=\"" + N(100 * (x1 - x0)) + "\" Height=\"" + N(100 * (y0 - y1)) + "\" Fill=\"Transparent\"/>");
            if (standalone || !icon.SmartIcon)
                sb.Append(Shapes(icon));
            if (!standalone && icon.KBaseIcon())
            {
                for (int i = 0; i < icon.NumberOfPorts; i++)
                {
                    IOPort port = icon.GetPort(i);
                    float x, y;
                    port.GetLocation(out x, out y);
                    sb.Append("<yy:Connector ID=\"" + port.PortName + "\" IOtype=\"" + port.IOtype + "\"");
                    if (port.PortType != null)
                        sb.Append(" PortType=\"" + port.PortType + "\"");
                    sb.Append(" Visibility=\"Hidden\"><yy:Connector.RenderTransform><TransformGroup><ScaleTransform ScaleX=\"1\" ScaleY=\"1\"/>");
                    sb.Append("<TranslateTransform X=\"" + N(x * 100) + "\" Y=\"" + N(-y * 100) + "\"/></TransformGroup></yy:Connector.RenderTransform>");
                    sb.Append("<Polygon Points=\"-4,0 0,-4 4,0 0,4\" Fill=\"Green\"/></yy:Connector>");
                }
            }
            if (standalone)
                sb.Append(icon.SmartIcon ? "</Canvas></Canvas>" : "</Canvas>");
            sb.Append("</Canvas>");
            return sb.ToString();
        }

        /// <summary>
        /// A standalone canvas (it declares its namespace) at (px, py), rect.Width by rect.Height,
        /// with the icon fitted into rect keeping its aspect and centred there. The host sets its
        /// data context to the icon's Context.
        /// </summary>
        public string GenXamlForPanel(Icon icon, int px, int py, Rectangle rect)
        {
            float x0, x1, y0, y1;
            icon.getField(out x0, out x1, out y0, out y1);
            double k = 1.0;
            if (x1 > x0 && y0 > y1)
                k = Math.Min(rect.Width / (100.0 * (x1 - x0)), rect.Height / (100.0 * (y0 - y1)));
            double left = rect.X + rect.Width / 2.0 - k * 50 * (x0 + x1);
            double top = rect.Y + rect.Height / 2.0 + k * 50 * (y0 + y1);
            return "<Canvas xmlns=\"" + m_wpf + "\" Canvas.Left=\"" + N(px) + "\" Canvas.Top=\"" + N(py) + "\" Width=\"" + N(rect.Width) + "\" Height=\"" + N(rect.Height) + "\">"
                + "<Canvas Canvas.Left=\"" + N(left) + "\" Canvas.Top=\"" + N(top) + "\"><Canvas.RenderTransform><ScaleTransform ScaleX=\"" + N(k) + "\" ScaleY=\"" + N(k) + "\"/></Canvas.RenderTransform>"
                + Shapes(icon) + "</Canvas></Canvas>";
        }

        /// <summary>
        /// The icon's shapes, where a shape whose Tag names a Gradient parameter of the context
        /// is filled with that gradient.
        /// </summary>
        private string Shapes(Icon icon)
        {
            XmlNode context = icon.Context;
            if (context == null || m_gradientsNode == null)
                return icon.Xaml;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<root>" + icon.Xaml + "</root>");
            StringBuilder sb = new StringBuilder();
            foreach (XmlElement shape in doc.DocumentElement.ChildNodes)
            {
                XmlElement param = context[shape.GetAttribute("Tag")];
                if (shape.HasAttribute("Tag") && param != null && param.GetAttribute("type") == "Gradient")
                {
                    XmlElement brush = GradientXml(doc, param);
                    if (brush != null)
                    {
                        XmlElement fill = doc.CreateElement(shape.LocalName + ".Fill", m_wpf);
                        fill.AppendChild(brush);
                        shape.RemoveAttribute("Fill");
                        shape.AppendChild(fill);
                    }
                }
                sb.Append(shape.OuterXml);
            }
            return sb.ToString();
        }

        private XmlElement GradientXml(XmlDocument doc, XmlElement param)
        {
            foreach (XmlElement g in m_gradientsNode.ChildNodes)
            {
                if (g.GetAttribute("name") != param.GetAttribute("base"))
                    continue;
                XmlElement brush = doc.CreateElement("LinearGradientBrush", m_wpf);
                brush.SetAttribute("StartPoint", g.GetAttribute("startX") + "," + g.GetAttribute("startY"));
                brush.SetAttribute("EndPoint", g.GetAttribute("endX") + "," + g.GetAttribute("endY"));
                foreach (XmlElement stop in g.ChildNodes)
                {
                    XmlElement s = doc.CreateElement("GradientStop", m_wpf);
                    s.SetAttribute("Offset", stop.GetAttribute("offset"));
                    s.SetAttribute("Color", param.GetAttribute(stop.GetAttribute("color")));
                    brush.AppendChild(s);
                }
                return brush;
            }
            return null;
        }

        private static string N(double v)
        {
            return Math.Abs(v) < 0.00005 ? "0" : v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps node's top category as a user category and writes the user categories to
        /// UserLibrary.
        /// </summary>
        public void UpdateLibrary(XmlNode node)
        {
            XmlElement top = node as XmlElement;
            while (top != null && top.ParentNode != m_iconDoc.DocumentElement)
                top = top.ParentNode as XmlElement;
            if (top != null && top.LocalName == "Category")
                top.SetAttribute("customFolder", "True");
            XmlDocument user = new XmlDocument();
            user.AppendChild(user.CreateElement("IconLibrary", m_ns));
            foreach (XmlNode category in m_iconDoc.DocumentElement.ChildNodes)
            {
                XmlElement e = category as XmlElement;
                if (e != null && e.GetAttribute("customFolder") == "True")
                    user.DocumentElement.AppendChild(user.ImportNode(e, true));
            }
            // The entries of other icon types, which ReloadUserLibrary left out, stay in the file.
            if (File.Exists(UserLibrary))
            {
                XmlDocument old = new XmlDocument();
                old.Load(UserLibrary);
                string type = "'" + m_iconType.ToString(CultureInfo.InvariantCulture) + "'";
                foreach (XmlElement e in old.SelectNodes("//*[@iconType != " + type + " and not(ancestor::*[@iconType != " + type + "])]"))
                {
                    XmlElement parent = Match((XmlElement)e.ParentNode, user);
                    if (parent != null)
                        parent.AppendChild(user.ImportNode(e, true));
                }
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(UserLibrary));
            user.Save(UserLibrary);
        }

        /// <summary>
        /// Marks a category or model newly added to the library with the icon type it was made
        /// for, so that the user library gives it back only to that type.
        /// </summary>
        public void UpdateNode(XmlNode node, int iconType)
        {
            XmlElement e = node as XmlElement;
            if (e != null && (e.LocalName == "Model" || e.LocalName == "Category"))
                e.SetAttribute("iconType", iconType.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads UserLibrary, when it exists, in place of the user categories of the same name;
        /// models and categories marked for another icon type are left out.
        /// </summary>
        public void ReloadUserLibrary()
        {
            if (!File.Exists(UserLibrary))
                return;
            XmlDocument user = new XmlDocument();
            user.Load(UserLibrary);
            XmlElement root = m_iconDoc.DocumentElement;
            foreach (XmlNode node in user.DocumentElement.ChildNodes)
            {
                XmlElement category = node as XmlElement;
                if (category == null || !OfType(category))
                    continue;
                XmlElement copy = (XmlElement)m_iconDoc.ImportNode(category, true);
                foreach (XmlElement e in copy.SelectNodes(".//*[@iconType]").Cast<XmlElement>().ToList())
                {
                    if (!OfType(e))
                        e.ParentNode.RemoveChild(e);
                }
                XmlNode old = null;
                foreach (XmlNode c in root.ChildNodes)
                {
                    if (c is XmlElement && ((XmlElement)c).GetAttribute("displayName") == category.GetAttribute("displayName"))
                        old = c;
                }
                if (old != null)
                    root.ReplaceChild(copy, old);
                else
                    root.AppendChild(copy);
            }
        }

        /// <summary>
        /// The element of doc at the place of e: the root, or the child of the same name and
        /// displayName under the match of e's parent.
        /// </summary>
        private static XmlElement Match(XmlElement e, XmlDocument doc)
        {
            if (e.ParentNode is XmlDocument)
                return doc.DocumentElement;
            XmlElement parent = Match((XmlElement)e.ParentNode, doc);
            if (parent == null)
                return null;
            foreach (XmlNode c in parent.ChildNodes)
            {
                if (c is XmlElement && c.LocalName == e.LocalName && ((XmlElement)c).GetAttribute("displayName") == e.GetAttribute("displayName"))
                    return (XmlElement)c;
            }
            return null;
        }

        private bool OfType(XmlElement e)
        {
            return !e.HasAttribute("iconType") || e.GetAttribute("iconType") == m_iconType.ToString(CultureInfo.InvariantCulture);
        }
    }
}
