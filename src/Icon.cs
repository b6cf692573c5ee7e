/*
 * Icon is a Canvas whose first child is an inner canvas holding the drawing; it binds that drawing
 * to XML data and manages the connectors, handles and outline geometry of its owning Block. There
 * are two data contexts: a shared public node and a private copy. SetColor, PushColor and PopColor
 * write into the private copy, and m_bUsePrivate selects which context the child canvases use.
 * Smart icons wrap an IconCtrl loaded through LoadSmartIcon; on Loaded the icon builds Handles
 * from its anchors and Ports from its ports. KBase icons move their Connector children out to the
 * container's connector canvas, and Copy hands the connectors and the control over to a
 * replacement icon.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using pfslib;
using System.Windows.Shapes;

namespace PfsCtrl
{
	public class Icon : Canvas
	{
		public Icon()
		{
			Loaded += new RoutedEventHandler(Icon_Loaded);
		}

		string m_IconName;
		public string IconName
		{
			get { return m_IconName; }
			set { m_IconName = value; }
		}

		bool m_bIconSmart = false;
		public bool SmartIcon
		{
			get { return m_bIconSmart; }
			set { m_bIconSmart = value; }
		}

		bool m_bKBaseIcon = false;
		public bool KBaseIcon
		{
			get { return m_bKBaseIcon; }
			set { m_bKBaseIcon = value; }
		}

		private XmlNode m_publiccontext;
		public XmlNode Context
		{
			get { return m_publiccontext; }
			set { m_publiccontext = value; }
		}
		private XmlNode m_privatecontext;
		private bool m_bUsePrivate;


		/// <summary>
		/// The getter prefers the control's attribute node, then the private copy, and otherwise
		/// returns null. The setter only clones the first non-null value; once a private context
		/// exists, later sets are ignored.
		/// </summary>
		public XmlNode SmartIconContext
		{
			get
			{
				if (m_iconctrl != null)
					return m_iconctrl.AttribNode;
				if (m_privatecontext != null)
					return m_privatecontext;
				return null;
			}
			set
			{
				if (m_privatecontext == null)
				{
					if (value != null)
					{
						m_privatecontext = value.CloneNode(true);
						m_bUsePrivate = true;
					}
				}
			}
		}

		public Block Owner { get; set; }
		List<Handle> m_handles;
		List<Connector> m_connectors;
		IconCtrl.IconCtrl m_iconctrl;
		public IconCtrl.IconCtrl IconCtrl
		{
			get { return m_iconctrl; }
		}

		/// <summary>
		/// Linear search by ID. Returns null while no connectors have been collected, which only
		/// happens for KBase icons after load or Copy.
		/// </summary>
		public Connector FindConnector(string name)
		{
			if (m_connectors == null)
				return null;
			foreach (Connector c in m_connectors)
			{
				if (c.ID == name)
					return c;
			}
			return null;
		}

		/// <summary>
		/// Only connectors of the given port type are considered. Mode 0 shows all of them, a
		/// negative IOtype is always shown, and otherwise mode must equal IOtype + 1: mode 2 shows
		/// IOtype 1. Each shown connector takes block as its Owner, and if any are shown the block
		/// and its Group parent are raised to z-index 100; HideConnectors puts both back to 0.
		/// </summary>
		public void ShowConnectors(Block block, int mode, string porttype)
		{
			if (m_connectors == null)
				return;
			int count = 0;
			foreach (Connector c in m_connectors)
			{
				// skip connectors belongs to other proc port
				if ( c.PortType != porttype)
					continue;
				if (mode == 0 || c.IOtype < 0 || mode == c.IOtype + 1)
				{
					count ++;
					c.Owner = block;
					c.Visibility = Visibility.Visible;
				}
			}
			if (count > 0)
			{
				if ( block.Parent is Group )
					Panel.SetZIndex((Group)block.Parent, 100); 
				Panel.SetZIndex(block, 100);
			}
		}

		public void HideConnectors(Block block)
		{
			if (m_connectors == null)
				return;
			if ( block.Parent is Group )
				Panel.SetZIndex((Group)block.Parent, 0); 
			Panel.SetZIndex(block, 0);
			foreach (Connector c in m_connectors)
			{
				c.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Removes the control from the inner canvas so another icon can add it, since a WPF
		/// element can have only one parent.
		/// </summary>
		public IconCtrl.IconCtrl DetachControl()
		{
			((Canvas)Children[0]).Children.Remove(m_iconctrl);
			return m_iconctrl;
		}

		/// <summary>
		/// Every child canvas gets a DataContext: the private copy when it is flagged for use,
		/// otherwise the public node.
		/// </summary>
		private void Icon_Loaded(object sender, RoutedEventArgs e)
		{
			if (Children.Count > 0)
			{
				for (int i = 0; i < Children.Count; i++)
				{
					if (Children[i] is Canvas)
					{
						Canvas canvas = Children[i] as Canvas;
						if (m_bUsePrivate && m_privatecontext != null)
							canvas.DataContext = m_privatecontext;
						else if (m_publiccontext != null)
							canvas.DataContext = m_publiccontext;
					}
				}
				if ( m_bKBaseIcon)
				{
					if (m_connectors == null)
					{
						m_connectors = new List<Connector>();
						Canvas innercanvas = (Canvas)Children[0];
						// Assumes the parent is a Block and that all three RenderTransforms are
						// TransformGroups.
						Canvas outercanvas = ((Block)Parent).Container.ConnectorCanvas;
						TransformGroup icontg = (TransformGroup)RenderTransform;
						TransformGroup innertg = (TransformGroup)innercanvas.RenderTransform;
						// Iterates backwards because connectors are removed during the loop. Each
						// connector's own transform is followed by the inner canvas's and the
						// icon's transforms, so in the outer canvas it draws where it sat inside
						// the icon.
						for (int i = innercanvas.Children.Count - 1; i >= 0; i--)
						{
							if (innercanvas.Children[i] is Connector)
							{
								Connector c = (Connector)innercanvas.Children[i];
								m_connectors.Add(c);
								innercanvas.Children.Remove(c);
								TransformGroup conntg = (TransformGroup)c.RenderTransform;
                                conntg.Children.Add(innertg);
								conntg.Children.Add(icontg);
								c.RenderTransform = conntg;
								outercanvas.Children.Add(c);
							}
						}
					}
					if (IconName == "BLOCK" && m_shadow == null)
					{
						// The shadow is built before any handles are added and draws underneath
						// by its z-index, so Children[0] stays the inner canvas. It has no
						// transform because it lives inside this canvas.
						m_shadow = GetPath(true);
						m_shadow.Stroke = Brushes.Transparent;
						m_shadow.StrokeThickness = 3;
						Children.Add(m_shadow);
						Panel.SetZIndex(m_shadow, -1);
					}
				}
				// Handles and ports are made once; a later Loaded, after the icon is put back in
				// the tree, finds them in place.
				if (SmartIcon && m_handles == null)
				{
					// create handles
					m_handles = new List<Handle>();
					Canvas canvas = (Canvas)Children[0];
					// Direction 2 maps to "0" (horizontal) and any other value to "1". Owner is
					// assigned after direction so the Handle setter can choose its cursor.
					foreach (IconCtrl.Anchor a in m_iconctrl.Anchors)
					{
						if (a.AsHandle)
						{
							double x = a.X, y = a.Y;
							Handle h = new Handle();
							h.smart = true;
							h.Anchor = a;
							h.Type = 4;
							// Coordinates are written with the invariant culture, as
							// LoadSmartHandle parses them.
							h.x = x.ToString(System.Globalization.CultureInfo.InvariantCulture);
							h.y = y.ToString(System.Globalization.CultureInfo.InvariantCulture);
							if (a.Direction == 2)
								h.direction = "0";
							else
								h.direction = "1";
							h.Owner = Owner;
							Canvas.SetTop(h, y);
							Canvas.SetLeft(h, x);
							canvas.Children.Add(h);
							m_handles.Add(h);
						}
					}
					// create connectors
					foreach (IconCtrl.Port port in m_iconctrl.Ports)
					{
						// Each IconCtrl port gets a Port wrapper tied to this icon's owning Block.
						Port p = new Port(port);
						p.Owner = Owner;
					}
				}
			}
		}

		/// <summary>
		/// Registers the "y" prefix used by LoadIcon's queries, then adds the control to the inner
		/// canvas. The block is kept so the control's Loaded handler writes the generated XAML into
		/// block.CurrentXaml.
		/// </summary>
		public void LoadSmartIcon(XmlNode node, XmlNode gradientsnode, pfslib.Block block)
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(node.OwnerDocument.NameTable);
			ns.AddNamespace("y", "http://localhost/pfs");
			m_iconctrl = new IconCtrl.IconCtrl(true);
			m_iconctrl.Loaded += new RoutedEventHandler(m_iconctrl_Loaded);
			m_iconctrl.GradientsNode = gradientsnode;
			m_iconctrl.LoadIcon(node, ns, block.SmartIconContext);
			// SetColor and PushColor colour the control's own context.
			m_privatecontext = m_iconctrl.AttribNode;
			((Canvas)Children[0]).Children.Add(m_iconctrl);
			SmartIcon = true;
			m_pfsblock = block;
		}
		pfslib.Block m_pfsblock;
		private void m_iconctrl_Loaded(object sender, RoutedEventArgs e)
		{
			if (m_pfsblock != null)
			{
				m_pfsblock.CurrentXaml = m_iconctrl.GenCurrentXaml();
			}
		}
		/// <summary>
		/// Does nothing without a control. It reloads into the same control and regenerates the
		/// XAML at once rather than on Loaded.
		/// </summary>
		public void RefreshSmartIcon(XmlNode node, pfslib.Block block)
		{
			if (m_iconctrl == null)
				return;
			XmlNamespaceManager ns = new XmlNamespaceManager(node.OwnerDocument.NameTable);
			ns.AddNamespace("y", "http://localhost/pfs");
			m_iconctrl.LoadIcon(node, ns, block.SmartIconContext);
			m_privatecontext = m_iconctrl.AttribNode;
			block.CurrentXaml = m_iconctrl.GenCurrentXaml();
		}

		/// <summary>
		/// The contexts and the saved colour are shared by reference with the source icon, and the
		/// control is detached from the source and moved here.
		/// </summary>
		public void Copy(Icon icon)
		{
			m_publiccontext = icon.Context;
			m_privatecontext = icon.m_privatecontext;
			m_savedcolor = icon.m_savedcolor;
			m_bUsePrivate = icon.m_bUsePrivate;
			if (icon.SmartIcon)
			{
				m_iconctrl = icon.DetachControl();
				if (m_iconctrl != null)
					((Canvas)Children[0]).Children.Add(m_iconctrl);
			}
			// The source's connectors leave the outer canvas. This icon's connectors take Owner
			// and Visibility from the old connector with the same ID, or start hidden if none
			// matches, and then get the same transform chaining as in Icon_Loaded. Assumes the
			// source's parent is a Block.
			if ( m_bKBaseIcon && icon.m_connectors != null)
			{
				Canvas innercanvas = (Canvas)Children[0];
				Canvas outercanvas = ((Block)icon.Parent).Container.ConnectorCanvas;
				foreach (Connector oldc in icon.m_connectors)
				{
					outercanvas.Children.Remove(oldc);
				}
				TransformGroup icontg = (TransformGroup)this.RenderTransform;
				TransformGroup innertg = (TransformGroup)innercanvas.RenderTransform;
				m_connectors = new List<Connector>();
				for (int i = innercanvas.Children.Count - 1; i >= 0; i--)
				{
					if (innercanvas.Children[i] is Connector)
					{
						Connector c = (Connector)innercanvas.Children[i];
						// check the existing connector data
						bool found = false;
						foreach (Connector oldc in icon.m_connectors)
						{
							if (c.ID == oldc.ID)
							{
								c.Owner = oldc.Owner;
								c.Visibility = oldc.Visibility;
								m_connectors.Add(c);
								found = true;
								break;
							}
						}
						if (!found)
						{
							c.Visibility = Visibility.Hidden;
							m_connectors.Add(c);
						}
						innercanvas.Children.Remove(c);
						TransformGroup conntg = (TransformGroup)c.RenderTransform;
                        conntg.Children.Add(innertg);
						conntg.Children.Add(icontg);
						c.RenderTransform = conntg;
						outercanvas.Children.Add(c);
					}
				}
			}
		}

		public void ResetSize(Pfsenv env)
		{
			//get new size, not use transform
			foreach (UIElement u in ((Canvas)Children[0]).Children)
			{
				if (u is IconCtrl.IconCtrl)
				{
					IconCtrl.IconCtrl control = u as IconCtrl.IconCtrl;
					control.RecalcSize();
					Rect r = control.GetSize();
					// Divides by 100 and negates Y, swapping top and bottom. A rect with Left 0,
					// Top 10, Right 200, Bottom 50 gives SetSize(env, 0, -0.5, 2, -0.1).
					Owner.PfsBlock.SetSize(env, (float)r.Left / 100, -(float)r.Bottom / 100, (float)r.Right / 100, -(float)r.Top / 100);
				}
			}
		}

		private string m_savedcolor;
		public void SetColor(string color)
		{
			// A null colour rebinds the public context and stops using the private copy, which is
			// kept for later.
			if (color == null)
			{
				// reset
				for (int i = 0; i < Children.Count; i++)
				{
					Canvas canvas = Children[i] as Canvas;
					if (canvas != null && m_publiccontext != null)
						canvas.DataContext = m_publiccontext;
				}
				m_bUsePrivate = false;
				return;
			}
			if (m_privatecontext == null)
			{
				// The private copy lives in its own XmlDocument, so edits never touch the shared
				// public node.
				XmlDocument doc = new XmlDocument();
				doc.AppendChild(doc.ImportNode(m_publiccontext, true));
				m_privatecontext = doc.DocumentElement;
			}

			// If the context has no Color child, nothing is rebound and the flag is left
			// unchanged.
			XmlNode colornode = m_privatecontext.SelectSingleNode("Color");
			if (colornode != null)
			{
				// modify the value
				colornode.InnerText = color;
				for (int i = 0; i < Children.Count; i++)
				{
					if (Children[i] is Canvas)
						(Children[i] as Canvas).DataContext = m_privatecontext;
				}
				m_bUsePrivate = true;
			}
		}

		public void PushColor(string color)
		{
			if (m_privatecontext == null)
			{
				XmlDocument doc = new XmlDocument();
				doc.AppendChild(doc.ImportNode(m_publiccontext, true));
				m_privatecontext = doc.DocumentElement;
			}
			// Only the first push records the original colour, so nested pushes followed by one
			// PopColor restore that first colour.
			if ( m_savedcolor == null )
			{
				XmlNode colornode = m_privatecontext.SelectSingleNode("Color");
				if (colornode != null)
				{
					m_savedcolor = colornode.InnerText;
				}
			}
			SetColor(color);
		}

		public void PopColor()
		{
			if (m_savedcolor != null)
			{
				SetColor(m_savedcolor);
				m_savedcolor = null;
			}
		}

		public void ShadowColor(bool on)
		{
			// Has no effect unless the shadow exists, which happens only after a KBase "BLOCK"
			// icon is loaded.
			if (m_shadow != null)
			{
				if (on)
				{
					m_shadow.Stroke = Brushes.Purple;
				}
				else
					m_shadow.Stroke = Brushes.Transparent;
			}
		}

		public void SetupContext()
		{
			// create private context
			if (m_privatecontext == null)
			{
				XmlDocument doc = new XmlDocument();
				doc.AppendChild(doc.ImportNode(m_publiccontext, true));
				m_privatecontext = doc.DocumentElement;
				for (int i = 0; i < Children.Count; i++)
				{
					if (Children[i] is Canvas)
						(Children[i] as Canvas).DataContext = m_privatecontext;
				}
				m_bUsePrivate = true;
			}
		}

		internal Handle SelectedHandle()
		{
			// Returns the first selected handle; m_handles is only built for smart icons on load,
			// so this assumes that has happened.
			foreach (Handle h in m_handles)
			{
				if (h.Selected)
				{
					return h;
				}
			}
			return null;
		}

		internal void ShowHandles(bool bShow)
		{
			if (m_handles == null)
				return;
			foreach (Handle h in m_handles)
			{
				h.Show(bShow);
			}
		}

		Path m_path, m_shadow;
		System.Windows.Media.Pen m_pen;
		/// <summary>
		/// The outline path is built once, with the icon's RenderTransform. The outline and the
		/// segment are both widened with a 0.1 pen, and any figure left in their intersection means
		/// they touch.
		/// </summary>
		public bool Intersect(double x1, double y1, double x2, double y2)
		{
			if (m_path == null)
			{
				m_path = GetPath(false);
				m_path.Stroke = Brushes.Red;
				m_path.StrokeThickness = 1;
				m_pen = new System.Windows.Media.Pen(Brushes.Black, 0.1);
			}
			LineGeometry line = new LineGeometry();
			line.StartPoint = new System.Windows.Point(x1,y1);
			line.EndPoint = new System.Windows.Point(x2,y2);

			PathGeometry outlinegeom = m_path.Data.GetWidenedPathGeometry(m_pen);
			PathGeometry linegeom = line.GetWidenedPathGeometry(m_pen);
			CombinedGeometry cg = new CombinedGeometry(GeometryCombineMode.Intersect, outlinegeom, linegeom);
			if (cg.GetFlattenedPathGeometry().Figures.Count == 0)
				return false;
			return true;
		}

		private Path GetPath(bool notransform)
		{
			GeometryGroup gg = new GeometryGroup();
			// The shadow passes true and lives inside this canvas, so it skips the icon's own
			// transform.
			if ( !notransform)
				gg.Transform = RenderTransform;

			// process all visible objects
			GenCanvasGeometry(this, gg);
			return new Path() { Data = gg };
		}

		/// <summary>
		/// Recurses into visible child canvases, applying each canvas's RenderTransform to its
		/// group, and skips Ports. Shapes are moved to their Canvas Left/Top, but only when Top is
		/// set.
		/// </summary>
		private void GenCanvasGeometry(Canvas root, GeometryGroup gg)
		{
			foreach (UIElement u in root.Children)
			{
				if ( u is Port)
					continue;
				if (u is Canvas)
				{
					Canvas c = (Canvas)u;
					if (c.IsVisible)
					{
						GeometryGroup childgg = new GeometryGroup();
						childgg.Transform = c.RenderTransform;
						GenCanvasGeometry(c, childgg);
						gg.Children.Add(childgg);
					}
				}
				else if (u is Shape)
				{
					Shape shape = (Shape)u;
					double y = Canvas.GetTop(shape);
					double x = Canvas.GetLeft(shape);
					Geometry newgeom = shape.RenderedGeometry;
					if (!newgeom.IsEmpty())
					{
						if (!Double.IsNaN(y))
							newgeom.Transform = new TranslateTransform(x, y);
						gg.Children.Add(newgeom);
					}
				}
			}
		}
	}
}
