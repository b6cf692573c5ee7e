/*
 * Draws a block icon on a WPF canvas and overlays port markers on it, used both as a
 * half-transparent insert cursor and as a preview inside a BlockConnection dialog. The SetIcon
 * overloads choose the icon source and call RenderIcon. RenderIcon turns the icon's world bounds
 * into device offsets, wraps the generated XAML in a UserControl that carries attribute data and
 * Calc resources, loads it and adds it as a child. AddPort then places MyCursorPort markers and
 * sorts them into input, output and group lists. SelectPort and ShowPort read those lists, so a
 * SetIcon call that fills them must come first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;
using System.Drawing;
using System.Security.Cryptography;
using pfsicon;
using pfslib;

namespace PfsCtrl
{
	public class MyCursor : Canvas
	{
		/// <summary>
		/// Last UserControl loaded from XAML by RenderIcon.
		/// </summary>
		private UserControl uc;
		private string m_name;
		private bool m_bAutoStream;
		/// <summary>
		/// Set only by the string-name SetIcon; switches rendering to unit scale and half opacity,
		/// and makes ports carry their group rather than their name.
		/// </summary>
		private bool m_bUseAsCursor;
		private bool m_bSmartIcon;

		private List<MyCursorPort> m_inports;
		private List<MyCursorPort> m_outports;
		private List<MyCursorPort> m_groupports;

		/// <summary>
		/// Port chosen by ShowPort; while it is set, SelectPort returns its group without opening
		/// the selection window.
		/// </summary>
		private MyCursorPort m_curPort;

		private TranslateTransform m_tform;
		private RotateTransform m_rform;

		public MyCursor()
		{
			m_bAutoStream = false;
			m_bUseAsCursor = false;
			m_bSmartIcon = false;

			// Children apply in order, so the icon rotates about its own origin before it is moved
			// to the cursor point.
			TransformGroup tg = new TransformGroup();

			m_rform = new RotateTransform(0.0);
			tg.Children.Add(m_rform);

			m_tform = new TranslateTransform(0.0, 0.0);
			tg.Children.Add(m_tform);

			RenderTransform = tg;
		}

		// for IconEdit
		public string ID
		{
			get { return m_name; }
			set { m_name = value; }
		}

		public bool AutoStream
		{
			get { return m_bAutoStream; }
		}

		public bool SmartIcon
		{
			get { return m_bSmartIcon; }
		}

		public int Inputs
		{
			get { return (m_inports == null) ? 0 : m_inports.Count; }
		}

		public int Outputs
		{
			get { return (m_outports == null) ? 0 : m_outports.Count; }
		}

		public void MoveTo(System.Windows.Point p)
		{
			m_tform.X = p.X;
			m_tform.Y = p.Y;
		}
	    
	    // for IconEdit
		public void SetIcon(PfsIcon iconlib, string iconname, Pfsenv env)
		{
			// The name splits at the first dot, e.g. "A.B.C" gives type "A" and name "B.C"; with
			// no dot nothing changes.
			int i = iconname.IndexOf('.');
			if (i < 0)  return;

			string type = iconname.Substring(0, i);
			string name = iconname.Substring(i + 1);

			string mtype = iconlib.GetMappedType(type);
			pfsicon.Icon ic = iconlib.SelectIcon(mtype, name);
			if (ic == null)  return;

			m_bAutoStream = ic.AutoStreamIcon;
			// Must be set before RenderIcon, which reads it for scale and opacity.
			m_bUseAsCursor = true;
			Children.Clear();

			RenderIcon(iconlib, ic, null, env, 0, null, null);

			// Port lists are created only for auto-stream icons; otherwise Inputs and Outputs
			// report 0.
			if (m_bAutoStream)
			{
				m_inports = new List<MyCursorPort>();
				m_outports = new List<MyCursorPort>();
				m_groupports = new List<MyCursorPort>();

				for (int j = 0; j < ic.NumberOfPorts; ++j)
				{
					pfsicon.IOPort port = ic.GetPort(j);
					// Only ports with a default port or a group become markers.
					if (port.DefPort != null || port.Group != null)
						AddPort(port, env, false);
				}
			}
		}

		public void SetIcon(Stream ownerStream, Pfsenv env)
		{
			RenderIcon(null, null, null, env, -1, null, ownerStream);
		}

		public void SetIcon(BlockConnection dialog, PfsIcon iconlib, Block block, Pfsenv env, int endtype, string streamtype)
		{
			if (block is PIDBlock)
			{
				pfslib.PIDBlock pid = (pfslib.PIDBlock) block.PfsBlock;
				RenderIcon(iconlib, null, pid.Icon, env, endtype, block, null);
			}
			else
				RenderIcon(iconlib, block.PfsBlock.Icon, null, env, endtype, block, null);

			// A negative endtype only renders the icon and adds no ports.
			if (endtype < 0)  return;

			if (block is PIDBlock)
			{
				foreach (pfslib.PIDPort port in block.PfsBlock.Ports)
				{
					// 1 - endtype maps 0 to 1 and 1 to 0; the first PID port on that opposite side
					// is selected in the dialog, then the loop stops.
					if (port.Side == 1 - endtype)
					{
						double x, y;
						char at = port.ConvForCursorPort(out x, out y);

						MyCursorPort mp = new MyCursorPort(x, y, port.Side, at, "", false, false, "", dialog);

						Children.Add(mp);
						dialog.Selected(mp);

						break;
					}
				}

				return;
			}

			m_inports = new List<MyCursorPort>();
			m_outports = new List<MyCursorPort>();
			m_groupports = new List<MyCursorPort>();

			foreach (pfslib.Port port in block.PfsBlock.Ports)
			{
				pfsicon.IOPort ioport = port.IconPort;
				if (ioport.IOtype == endtype)  continue;  // skip matching port

				// A port whose type or the requested stream type is unknown always matches;
				// otherwise the types must be equal.
				if (ioport.PortType == null || streamtype == null || ioport.PortType == streamtype)
					AddPort(ioport, env, port.Connected, ioport.PortName, dialog, 1 - endtype).AddToList(dialog);
			}
		}

		private void RenderIcon(PfsIcon iconlib, pfsicon.Icon icon, pfslib.Icon pidIcon, Pfsenv env, int endtype, Block block, Stream ownerStream)
		{
			// With no icon source, returns and leaves the canvas as it was.
			if ((icon == null) && (pidIcon == null) && (ownerStream == null))  return; // erreur interne

			float x0, x1, y0, y1;

			if (icon != null)  m_bSmartIcon = icon.SmartIcon;

			if (ownerStream != null)
				(ownerStream.PfsStream as pfslib.Block).GetIconField(out x0, out x1, out y0, out y1);
			else if (m_bSmartIcon && block != null)
				block.PfsBlock.GetSmartIconField(out x0, out x1, out y0, out y1);
			else if (pidIcon != null)
			{
				double dx0, dx1, dy0, dy1;

				// GetField delivers its values in the order x0, y1, x1, y0, so they are passed to
				// match and then copied by name.
				pidIcon.GetField(out dx0, out dy1, out dx1, out dy0);

				x0 = (float) dx0;
				y0 = (float) dy0;
				y1 = (float) dy1;
				x1 = (float) dx1;
			}
			else
				icon.getField(out x0, out x1, out y0, out y1);

			// adjust to origen

			int left = 0, top = 0, right = 0, bottom = 0;

			Rectangle rect = new Rectangle();

			// World extents become device offsets: the origin sits at (-left, -top), width comes
			// from x1 - x0 and height from y0 - y1, as y0 is the upper edge.
			env.WcToDvcDelta(x0, out left);
			env.WcToDvcDelta(y0, out top);
			env.WcToDvcDelta(x1 - x0, out right);
			env.WcToDvcDelta(y0 - y1, out bottom);

			rect.X = -left;
			rect.Y = -top;
			rect.Width = right;
			rect.Height = bottom;

			string xaml;

			if (ownerStream != null)
				xaml = ownerStream.PfsStream.GenXamlForConnection(env);
			else if (pidIcon != null)
			{
				double sx, sy, angle;

				(block.PfsBlock as pfslib.PIDBlock).GetScale(out sx, out sy, out angle);

				xaml = "<Canvas>" + pidIcon.GenIconXaml(sx, sy) + "</Canvas>";
			}
			else
			{
				// The insert cursor is drawn at unit scale; the BlockConnection preview at the
				// environment scale, which the dialog's transform divides out.
				double ScaleFactor = !m_bUseAsCursor ? env.ScaleFactor : 1.0;
				xaml = iconlib.GenXaml(icon, 0, 0, rect, true, ScaleFactor, ScaleFactor);
			}

			XmlNode context = null;

			// Smart icons take their attribute context from the block, others from the icon
			// definition.
			if (m_bSmartIcon && block != null)
				context = block.Icon.SmartIconContext;
			else if (icon != null)
				context = icon.Context;

			string text;

			// The generated XAML binds to the Attributes data and the Calc and MCalc resources
			// declared here; the icon context comes before the default Color and CColor entries.
			text  = "<UserControl xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\" >\r\n";
			text += "<UserControl.Resources>";
			text += "<XmlDataProvider x:Key=\"Attributes\" XPath=\"Attributes\">";
			text += "<x:XData>";
			text += "<Attributes xmlns=\"\">";
			if (context != null)  text += context.InnerXml;
			text += "<Color>Black</Color>";
			text += "<CColor>White</CColor>";
			text += "</Attributes>";
			text += "</x:XData>";
			text += "</XmlDataProvider>";
			text += "<yy:Calc x:Key=\"Calc\" />";
			text += "<yy:MCalc x:Key=\"MCalc\" />";
			text += "</UserControl.Resources>";
			text += xaml;
			text += "</UserControl>";

			MemoryStream stream = new MemoryStream();
			StreamWriter writer = new StreamWriter(stream);
			writer.WriteLine(text);
			writer.Flush();
			// Rewinds to the start so XamlReader reads the text just written.
			stream.Position = 0;
			uc = XamlReader.Load(stream) as UserControl;
			if (m_bUseAsCursor)  uc.Opacity = 0.5;
			Children.Add(uc);
		}

		// for cursor
		private MyCursorPort AddPort(pfsicon.IOPort port, Pfsenv env, bool bConnected, string tooltip = null, BlockConnection dialog = null, int iotype = -1)
		{
			float x, y;

			port.GetLocation(out x, out y);
			
			if (dialog != null)
			{
				// The dialog scale is applied in world units before conversion to device units.
				x = (float) (x * dialog.ScaleFactor);
				y = (float) (y * dialog.ScaleFactor);
			}

			int dx, dy;

			env.WcToDvcDelta(x, out dx);
			// The x offset takes the sign of world x; a positive world y is negated so it points
			// upward on screen.
			if (x < 0.0)  dx = -dx;

			env.WcToDvcDelta(y, out dy);
			if (y > 0.0)  dy = -dy;

			char at = port.Attribute;

			// A two-way port (IOtype -1) shown as an output gets an upper-case attribute.
			if (port.IOtype == -1 && iotype == 1)
				at = Char.ToUpper(at);

			MyCursorPort mp = new MyCursorPort(dx, dy, (iotype < 0) ? port.IOtype : iotype, at, m_bUseAsCursor ? port.Group : port.PortName, m_bUseAsCursor, bConnected, tooltip, dialog);
			if (port.IOtype == 0)
			{
				m_inports.Add(mp);
				if (port.Group != null)  m_groupports.Add(mp);
			}
			else
			{
				m_outports.Add(mp);
				// for group port
				foreach (MyCursorPort input in m_inports)
				{
					if (input.Group == mp.Group)
						mp.Buddy = input;
				}
				if (port.Group != null)
				{
					// The buddy input's group entry is replaced by the output, leaving one group
					// entry for the pair.
					if (mp.Buddy != null)  m_groupports.Remove(mp.Buddy);
					m_groupports.Add(mp);
				}
			}
			Children.Add(mp);

			return mp;
		}

		public void SetOrientation(int modifier)  // 0:N 1:NW 2:NE 3:W 4:E
		{
			int angle = 0;

			// 3 gives -90, 4 gives 90, 0 gives 0; any other value, including 1 and 2, gives 180.
			if (modifier == 3)       angle = -90;
			else if (modifier == 4)  angle = 90;
			else if (modifier != 0)  angle = 180;

			m_rform.Angle = angle;
		}

		public string SelectPort(int type, System.Windows.Point p)
		{
			if (m_curPort != null)  return m_curPort.Group;

			PortSelection port = new PortSelection();

			port.WindowStyle = WindowStyle.None;
			port.AllowsTransparency = true;
			port.Background = System.Windows.Media.Brushes.Transparent;

			int count = 0;
			if (type == 0)
			{
				foreach (MyCursorPort mp in m_inports)
				{
					mp.AddToList(port);
					++count;
				}
			}
			else
			{
				foreach (MyCursorPort mp in m_outports)
				{
					mp.AddToList(port);
					++count;
				}
			}
			// Each row takes 20 units plus 30, e.g. 3 ports give 90; above 5 ports the window
			// keeps its own height.
			if (count <= 5)  port.Height = count * 20 + 30;
			port.Left = p.X + 20;
			port.Top = p.Y;

			// Blocks until the window closes; the selected text is a group.
			port.ShowDialog();

			return port.SelectedText; // group(string) return
		}

		public void ShowPort(int side)
		{
			// Acts only with exactly two group ports: negative side shows the first, positive the
			// second, zero hides both.
			if (m_groupports.Count != 2)  return;

			if (m_curPort != null)  m_curPort.Show(false);

			if (side < 0)
				m_curPort = m_groupports[0];
			else if (side > 0)
				m_curPort = m_groupports[1];
			else
				m_curPort = null;

			if (m_curPort != null)  m_curPort.Show(true);
		}
	}
}
