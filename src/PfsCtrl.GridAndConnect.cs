/*
 * Lets the user connect ports into streams, draws the background grid and rulers, moves objects
 * between groups, refreshes labels and runs undo and redo. A connection takes two StartConnect
 * calls: the first records m_startConnector and m_startPort and starts the drag line. The second
 * hands off to FinishConnect for a new stream, or to FinishReconnect when m_reconnectingStream is
 * set. Both finish methods split any edge endpoint with a tee through InsertTee and wrap their
 * edits in one history group. SetupGrid and SetupScale turn the host ScrollViewer's viewport and
 * the panel's render transform into world-coordinate bounds, then fill GridPanel and ScalePanel.
 * SetupGrid keeps m_showngrid, _gminx and _gmaxy between calls so it can skip an unchanged redraw.
 */
using Microsoft.Win32;
using pfsicon;
using pfslib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Xps.Serialization;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;
using Timer = System.Timers.Timer;

namespace PfsCtrl
{
    public partial class PfsCtrl : UserControl, IComponentConnector
    {
        /// <summary>
        /// Creates a stream from port to connectToPort, or to a new terminal when connectToPort is
        /// null, and returns the visual stream built by GenPipeline or GenStream. The point and
        /// port arrays are indexed by ioType, so the block's own port sits at 1 - ioType and the
        /// far end at ioType.
        /// </summary>
        internal Stream AddDefaultStream(Block block, pfslib.Port port, pfslib.Port connectToPort, Stream splitstream)
        {
            string defaultPort = port.DefaultPort;
            int ioType;
            // A negative IOtype is treated as 0, so both ioType and 1 - ioType stay valid indices
            // 0 or 1.
            if ((ioType = port.IOtype) < 0)
            {
                ioType = 0;
            }
            float x;
            float y;
            port.GetLocation(out x, out y, false);
            int devX;
            int devY;
            m_curFlowsheet.Env.WcToDvc(x, y, out devX, out devY);
            System.Drawing.Point[] location = new System.Drawing.Point[2];
            // The port's own location goes in the opposite slot; with ioType 0 it is stored at
            // index 1 and the far end later at index 0.
            location[1 - ioType] = new System.Drawing.Point(devX, devY);
            char attrib = ' ';
            if (connectToPort != null)
            {
                connectToPort.GetLocation(out x, out y, false);
                m_curFlowsheet.Env.WcToDvc(x, y, out devX, out devY);
            }
            else
            {
                // With no default port name, the port's own attribute picks the direction.
                // Otherwise the first character of the default port is converted using the block's
                // port modifier.
                if (defaultPort == null)
                {
                    attrib = port.Attrib;
                }
                else
                {
                    attrib = IOPort.ConvAttrib(block.PfsBlock.PortModifier, defaultPort[0]);
                }
                // Moves the terminal 150 device units from the port in the attribute's direction;
                // for 'r' at (400,300) it lands at (550,300). Any other character leaves it on top
                // of the port.
                switch (char.ToLower(attrib))
                {
                    case 'l':
                        devX -= 150;
                        break;
                    case 'r':
                        devX += 150;
                        break;
                    case 'u':
                        devY -= 150;
                        break;
                    case 'd':
                        devY += 150;
                        break;
                }
                // When the default direction differs from the port's own 'u' or 'd' attribute, the
                // terminal is shifted a further 50 units that way. A 'u' port with default 'l' at
                // (400,300) ends at (250,250).
                if (defaultPort != null && char.ToLower(defaultPort[0]) != char.ToLower(port.Attrib))
                {
                    if (char.ToLower(port.Attrib) == 'u')
                    {
                        devY -= 50;
                    }
                    else if (char.ToLower(port.Attrib) == 'd')
                    {
                        devY += 50;
                    }
                }
            }
            // The far end's point is written only after any terminal offset has been applied, so
            // it matches where AddTerminal places the terminal.
            location[ioType] = new System.Drawing.Point(devX, devY);
            pfslib.Port[] ports = new pfslib.Port[2];
            Block terminal = null;
            if (connectToPort != null)
            {
                ports[ioType] = connectToPort;
            }
            else
            {
                // The terminal's first port becomes the far end of the stream.
                terminal = AddTerminal(ioType == 1, devX, devY, char.ToLower(attrib), null, null);
                ports[ioType] = terminal.PfsBlock.Ports[0];
            }
            ports[1 - ioType] = port;
            // A split stream, when given, is passed on as its underlying pfslib stream.
            pfslib.Stream stream = m_curFlowsheet.CreateStream(ports, location, null, (splitstream == null) ? null : splitstream.PfsStream, 0);
            if (terminal != null)
            {
                // The terminal records the new stream's model name as its stream type.
                terminal.PfsBlock.m_StreamType = stream.m_ModelName;
            }
            m_flowsheet.OnAdsAdd = true;
            // Both events are raised before the visual stream exists. The Connect payload is
            // stream ID, ioType, block path and the port's moniker, falling back to its icon port
            // name.
            FireEvent("CreateStream", stream.m_ModelName + "," + stream.GetID());
            string portName = (port.IconPort.Moniker == null) ? port.IconPortName : port.IconPort.Moniker;
            FireEvent("Connect", stream.GetID() + "," + ioType + "," + block.PfsBlock.ObjectPath + "," + portName);
            Stream newStream;
            // Edge streams are drawn as pipelines (with the split stream passed through); any
            // other stream type gets a plain visual stream.
            if (stream is Edge)
            {
                newStream = GenPipeline((Edge)stream, splitstream);
            }
            else
            {
                newStream = GenStream(stream);
            }
            // The terminal can take the stream's ID only now, after CreateStream has assigned it;
            // both the visual and library objects are renamed.
            if (terminal != null)
            {
                terminal.ID = stream.GetID();
                terminal.PfsBlock.SetID(terminal.ID);
            }
            m_curFlowsheet.SetTerminalConnection(stream);
            return newStream;
        }

        /// <summary>
        /// Picks the visual parent: a piping segment goes under its owner, a grouped object under
        /// its group, and anything else onto the main canvas.
        /// </summary>
        public void AddToPfsPanel(Pfsobj obj)
        {
            if (obj is PipingSegment)
            {
                ((PipingSegment)obj).Owner.Children.Add(obj);
            }
            else if (obj.Group != null)
            {
                obj.Group.Children.Add(obj);
            }
            else
            {
                m_pfscanvas.Children.Add(obj);
            }
        }

        /// <summary>
        /// Reverses AddToPfsPanel. A piping segment is taken from its visual parent, read as a
        /// PipingSystem. A grouped object is also dropped from the group's member list with
        /// RemoveMember(obj, true).
        /// </summary>
        private void RemoveFromPfsPanel(Pfsobj obj)
        {
            if (obj is PipingSegment)
            {
                ((PipingSystem)obj.Parent).Children.Remove(obj);
            }
            else if (obj.Group != null)
            {
                obj.Group.Children.Remove(obj);
                obj.Group.RemoveMember(obj, true);
            }
            else
            {
                m_pfscanvas.Children.Remove(obj);
            }
        }

        /// <summary>
        /// Opens the icon tester as a modal dialog for the selected block's icon; nothing happens
        /// when the selection is not a Block.
        /// </summary>
        private void OpenIconTester(object sender, RoutedEventArgs e)
        {
            if (m_curObject != null && m_curObject is Block)
            {
                IconTester iconTester = new IconTester(((Block)m_curObject).Icon);
                iconTester.ShowDialog();
            }
        }

        /// <summary>
        /// Menu handler that deletes the selected block with Delete(true); other selections are
        /// left alone.
        /// </summary>
        private void DeleteObject(object sender, RoutedEventArgs e)
        {
            if (m_curObject != null && m_curObject is Block)
            {
                ((Block)m_curObject).Delete(true);
            }
        }

        /// <summary>
        /// Redraws the background grid over the visible area and returns "" unless dump is true.
        /// With dump, it returns one XAML Line element per drawn line. A hidden grid, or an
        /// unchanged spacing and area without force, returns early without redrawing.
        /// </summary>
        private string SetupGrid(bool force = false, bool dump = false)
        {
            string result = "";
            if (GridPanel.Visibility != Visibility.Visible)
            {
                return "";
            }
            // Parent is read as the ScrollViewer hosting the control; its viewport and offsets
            // drive the visible bounds.
            ScrollViewer scrollViewer = Parent as ScrollViewer;
            // An auto-sized panel has NaN Width, so the rendered ActualWidth is used instead; the
            // same applies to Height below.
            double width = RootPanel.Width;
            if (double.IsNaN(width))
            {
                width = RootPanel.ActualWidth;
            }
            double height = RootPanel.Height;
            if (double.IsNaN(height))
            {
                height = RootPanel.ActualHeight;
            }
            double left = 0.0;
            double top = 0.0;
            // RenderTransform is expected to be a TransformGroup whose first child is a
            // ScaleTransform. Its Inverse maps viewport points back into panel coordinates.
            TransformGroup transformGroup = (TransformGroup)PfsRootPanel.RenderTransform;
            if (transformGroup.Inverse != null)
            {
                Point point;
                // When content is smaller than the viewport and the extent matches the panel
                // height within 1 unit, the content is centered. The visible origin is then minus
                // half the spare space: viewport 800 and extent 600 give y = -100. Otherwise the
                // scroll offsets are used.
                if (scrollViewer.ExtentHeight != 0.0 && scrollViewer.ExtentHeight < scrollViewer.ViewportHeight && Math.Abs(height - scrollViewer.ExtentHeight) < 1.0)
                {
                    point = new Point((0.0 - (scrollViewer.ViewportWidth - scrollViewer.ExtentWidth)) * 0.5, (0.0 - (scrollViewer.ViewportHeight - scrollViewer.ExtentHeight)) * 0.5);
                }
                else
                {
                    point = new Point(scrollViewer.ContentHorizontalOffset, scrollViewer.ContentVerticalOffset);
                }
                top = transformGroup.Inverse.Transform(point).Y;
                // The same test is done for width; only X of the resulting point is kept.
                if (scrollViewer.ExtentWidth != 0.0 && scrollViewer.ExtentWidth < scrollViewer.ViewportWidth && Math.Abs(width - scrollViewer.ExtentWidth) < 1.0)
                {
                    point = new Point((0.0 - (scrollViewer.ViewportWidth - scrollViewer.ExtentWidth)) * 0.5, (0.0 - (scrollViewer.ViewportHeight - scrollViewer.ExtentHeight)) * 0.5);
                }
                else
                {
                    point = new Point(scrollViewer.ContentHorizontalOffset, scrollViewer.ContentVerticalOffset);
                }
                left = transformGroup.Inverse.Transform(point).X;
            }
            double scaleX = ((ScaleTransform)transformGroup.Children[0]).ScaleX;
            Point p = new Point(0.0, 0.0);
            GridPanel.TranslatePoint(p, RootPanel);
            double extraWidth = 0.0;
            double extraHeight = 0.0;
            // If the viewport, in unscaled units, is larger than the panel, the grid is extended
            // over the gap. A viewport of 1000 at scale 0.5 covers 2000, so a panel 1500 wide
            // gives extraWidth 500.
            if (scrollViewer.ViewportWidth / scaleX > width)
            {
                extraWidth = scrollViewer.ViewportWidth / scaleX - width;
            }
            if (scrollViewer.ViewportHeight / scaleX > height)
            {
                extraHeight = scrollViewer.ViewportHeight / scaleX - height;
            }
            // Scans _gridvalues from the last entry to the first. It takes the first value not
            // greater than m_grid whose scaled size is more than 5 device units. If none
            // qualifies, m_grid is kept.
            double grid = m_grid;
            for (int index = _gridvalues.Length - 1; index >= 0; index--)
            {
                if (!(grid > _gridvalues[index]))
                {
                    int delta;
                    m_curFlowsheet.Env.WcToDvcDelta((float)(_gridvalues[index] * scaleX), out delta);
                    if (delta > 5)
                    {
                        grid = _gridvalues[index];
                        break;
                    }
                }
            }
            float minX;
            float maxY;
            float maxX;
            float minY;
            // The device top-left maps to (minX, maxY) and the bottom-right to (maxX, minY), so
            // world Y grows upward.
            m_curFlowsheet.Env.DvcToWc((int)left, (int)top, out minX, out maxY);
            m_curFlowsheet.Env.DvcToWc((int)(width + extraWidth), (int)(height + extraHeight), out maxX, out minY);
            // The redraw is skipped only when the spacing is unchanged and the visible area has
            // not moved left of _gminx or above _gmaxy.
            if (!force && grid == m_showngrid && minX >= _gminx && maxY <= _gmaxy)
            {
                return "";
            }
            m_showngrid = grid;
            GridPanel.Children.Clear();
            // The start snaps to a grid multiple by adding or subtracting half a step and
            // truncating. minX 3.7 with grid 1 gives (int)4.2 = 4, and maxY 5.2 gives (int)4.7 =
            // 4. Both loops run one step past the far edge.
            double xPos = (double)(int)(((double)minX + grid * 0.5) / grid) * grid;
            double yPos = (double)(int)(((double)maxY - grid * 0.5) / grid) * grid;
            double xEnd = (double)maxX + grid;
            double yEnd = (double)minY - grid;
            _gminx = minX;
            _gmaxy = maxY;
            while (xPos < xEnd)
            {
                double dx;
                double dy;
                m_curFlowsheet.Env.WcToDvc(xPos, yPos, out dx, out dy);
                Line line = new Line();
                line.X1 = dx;
                line.X2 = dx;
                line.Y1 = top;
                line.Y2 = height + extraHeight;
                // Lines at whole world units are Gray and the rest LightGray; the 0.1 absorbs
                // float error. 2.0 gives 2000 % 1000 = 0 (Gray), while 2.5 gives 500 (LightGray).
                if ((int)(Math.Abs(xPos) * 1000.0 + 0.1) % 1000 == 0)
                {
                    line.Stroke = Brushes.Gray;
                }
                else
                {
                    line.Stroke = Brushes.LightGray;
                }
                // Each vertical line spans from the visible top down to height + extraHeight, in
                // device coordinates from WcToDvc.
                line.StrokeThickness = 0.3;
                GridPanel.Children.Add(line);
                if (dump)
                {
                    // Invariant culture keeps '.' as the decimal separator in the dumped markup,
                    // whatever the user's locale.
                    string str = "<Line X1=\"" + dx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Y1=\"" + top.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                    str = str + "X2=\"" + dx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Y2=\"" + (height + extraHeight).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                    str = str + ((int)(Math.Abs(xPos) * 1000.0 + 0.1) % 1000 == 0 ? "Stroke=\"Gray\" " : "Stroke=\"LightGray\" ");
                    str = str + "StrokeThickness=\"0.3\" />\r\n";
                    result += str;
                }
                xPos += grid;
            }
            while (yPos > yEnd)
            {
                double dx2;
                double dy2;
                // Only the Y result is used, so the xPos left over from the first loop does not
                // matter here.
                m_curFlowsheet.Env.WcToDvc(xPos, yPos, out dx2, out dy2);
                Line line2 = new Line();
                line2.Y1 = dy2;
                line2.Y2 = dy2;
                line2.X1 = left;
                line2.X2 = width + extraWidth;
                if ((int)(Math.Abs(yPos) * 1000.0 + 0.1) % 1000 == 0)
                {
                    line2.Stroke = Brushes.Gray;
                }
                else
                {
                    line2.Stroke = Brushes.LightGray;
                }
                line2.StrokeThickness = 0.3;
                GridPanel.Children.Add(line2);
                if (dump)
                {
                    string str2 = "<Line X1=\"" + left.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Y1=\"" + dy2.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                    str2 = str2 + "X2=\"" + (width + extraWidth).ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" Y2=\"" + dy2.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" ";
                    str2 = str2 + ((int)(Math.Abs(yPos) * 1000.0 + 0.1) % 1000 == 0 ? "Stroke=\"Gray\" " : "Stroke=\"LightGray\" ");
                    str2 = str2 + "StrokeThickness=\"0.3\" />\r\n";
                    result += str2;
                }
                yPos -= grid;
            }
            return result;
        }

        /// <summary>
        /// Draws red ruler ticks along the top and left edges of the visible area every 0.2 world
        /// units. Each whole unit gets a longer, thicker tick and a number label. Unlike SetupGrid,
        /// it always redraws.
        /// </summary>
        private void SetupScale()
        {
            ScrollViewer scrollViewer = Parent as ScrollViewer;
            double left = 0.0;
            double top = 0.0;
            double right = 0.0;
            double bottom = 0.0;
            double width = RootPanel.Width;
            if (double.IsNaN(width))
            {
                width = RootPanel.ActualWidth;
            }
            double height = RootPanel.Height;
            if (double.IsNaN(height))
            {
                height = RootPanel.ActualHeight;
            }
            TransformGroup transformGroup = (TransformGroup)PfsRootPanel.RenderTransform;
            if (transformGroup.Inverse != null)
            {
                Point point;
                if (scrollViewer.ExtentHeight != 0.0 && scrollViewer.ExtentHeight < scrollViewer.ViewportHeight && Math.Abs(height - scrollViewer.ExtentHeight) < 1.0)
                {
                    point = new Point((0.0 - (scrollViewer.ViewportWidth - scrollViewer.ExtentWidth)) * 0.5, (0.0 - (scrollViewer.ViewportHeight - scrollViewer.ExtentHeight)) * 0.5);
                }
                else
                {
                    point = new Point(scrollViewer.ContentHorizontalOffset, scrollViewer.ContentVerticalOffset);
                }
                // The visible bottom is found by adding the viewport size to the chosen origin and
                // mapping it back through the inverse transform. The right edge is found the same
                // way below.
                top = transformGroup.Inverse.Transform(point).Y;
                point.X += scrollViewer.ViewportWidth;
                point.Y += scrollViewer.ViewportHeight;
                bottom = transformGroup.Inverse.Transform(point).Y;
                if (scrollViewer.ExtentWidth != 0.0 && scrollViewer.ExtentWidth < scrollViewer.ViewportWidth && Math.Abs(width - scrollViewer.ExtentWidth) < 1.0)
                {
                    point = new Point((0.0 - (scrollViewer.ViewportWidth - scrollViewer.ExtentWidth)) * 0.5, (0.0 - (scrollViewer.ViewportHeight - scrollViewer.ExtentHeight)) * 0.5);
                }
                else
                {
                    point = new Point(scrollViewer.ContentHorizontalOffset, scrollViewer.ContentVerticalOffset);
                }
                left = transformGroup.Inverse.Transform(point).X;
                point.X += scrollViewer.ViewportWidth;
                point.Y += scrollViewer.ViewportHeight;
                right = transformGroup.Inverse.Transform(point).X;
            }
            double scaleX = ((ScaleTransform)transformGroup.Children[0]).ScaleX;
            Point origin = new Point(0.0, 0.0);
            // GridPanel's offset inside RootPanel is subtracted below, so the world bounds also
            // cover area left of and above the grid panel.
            Point p = GridPanel.TranslatePoint(origin, RootPanel);
            double extraWidth = 0.0;
            double extraHeight = 0.0;
            if (scrollViewer.ViewportWidth / scaleX > width)
            {
                extraWidth = scrollViewer.ViewportWidth / scaleX - width;
            }
            if (scrollViewer.ViewportHeight / scaleX > height)
            {
                extraHeight = scrollViewer.ViewportHeight / scaleX - height;
            }
            float minX;
            float maxY;
            float maxX;
            float minY;
            // Both corners are converted to world coordinates: the top-left shifted by the extra
            // size and the panel offset, the bottom-right extended by the extra size.
            m_curFlowsheet.Env.DvcToWc((int)(0.0 - extraWidth - p.X), (int)(0.0 - extraHeight - p.Y), out minX, out maxY);
            m_curFlowsheet.Env.DvcToWc((int)(width + extraWidth), (int)(height + extraHeight), out maxX, out minY);
            ScalePanel.Children.Clear();
            double step = 0.2;
            double xPos = (double)(int)(((double)minX + step * 0.5) / step) * step;
            // The vertical ticks start at the bottom (minY) and climb, unlike the grid, which
            // steps down from maxY.
            double yPos = (double)(int)(((double)minY + step * 0.5) / step) * step;
            while (xPos < maxX + step)
            {
                // Converts the position to tenths, nudged 0.01 away from zero so float error does
                // not lose a step. 1.2 gives (int)12.1 = 12, -0.6 gives -6, and 1.0 gives 10, a
                // major tick labelled "1". 0.0 takes the negative branch, giving (int)(-0.1) = 0,
                // a major tick.
                int tick = (xPos > 0.0) ? ((int)((xPos + 0.01) * 10.0)) : ((int)((xPos - 0.01) * 10.0));
                bool major = tick % 10 == 0;
                double dx;
                double dy;
                m_curFlowsheet.Env.WcToDvc(xPos, yPos, out dx, out dy);
                // Ticks whose device X falls outside the visible left and right edges are skipped.
                if (!(dx < left) && !(dx > right))
                {
                    Line line = new Line();
                    line.X1 = dx;
                    line.X2 = dx;
                    line.Y1 = top;
                    if (major)
                    {
                        line.Y2 = top + 5.0;
                    }
                    else
                    {
                        line.Y2 = top + 3.0;
                    }
                    line.Stroke = Brushes.Red;
                    if (major)
                    {
                        line.StrokeThickness = 1.0;
                    }
                    else
                    {
                        line.StrokeThickness = 0.5;
                    }
                    ScalePanel.Children.Add(line);
                    if (major)
                    {
                        System.Windows.Controls.Label label = new System.Windows.Controls.Label();
                        label.Content = (tick / 10).ToString();
                        label.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                        label.Foreground = Brushes.Red;
                        // A 100-unit-wide label placed at dx - 50 centers the number on the tick.
                        label.Width = 100.0;
                        Canvas.SetTop(label, top + 2.0);
                        Canvas.SetLeft(label, dx - 50.0);
                        ScalePanel.Children.Add(label);
                    }
                }
                xPos += step;
            }
            for (; yPos < (double)maxY + step; yPos += step)
            {
                int tick2 = (yPos > 0.0) ? ((int)((yPos + 0.01) * 10.0)) : ((int)((yPos - 0.01) * 10.0));
                bool major2 = tick2 % 10 == 0;
                double dx2;
                double dy2;
                // Only the Y result is used; xPos still holds its value from the finished
                // horizontal loop.
                m_curFlowsheet.Env.WcToDvc(xPos, yPos, out dx2, out dy2);
                if (!(dy2 < top) && !(dy2 > bottom))
                {
                    Line line2 = new Line();
                    line2.Y1 = dy2;
                    line2.Y2 = dy2;
                    line2.X1 = left;
                    if (major2)
                    {
                        line2.X2 = left + 5.0;
                    }
                    else
                    {
                        line2.X2 = left + 3.0;
                    }
                    line2.Stroke = Brushes.Red;
                    if (major2)
                    {
                        line2.StrokeThickness = 1.0;
                    }
                    else
                    {
                        line2.StrokeThickness = 0.5;
                    }
                    ScalePanel.Children.Add(line2);
                    if (major2)
                    {
                        System.Windows.Controls.Label label2 = new System.Windows.Controls.Label();
                        label2.Content = (tick2 / 10).ToString();
                        label2.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                        label2.Foreground = Brushes.Red;
                        // A 50-unit-high label placed at dy2 - 25 centers the number vertically
                        // beside the tick.
                        label2.Height = 50.0;
                        Canvas.SetTop(label2, dy2 - 25.0);
                        Canvas.SetLeft(label2, left + 5.0);
                        ScalePanel.Children.Add(label2);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the named objects from one group to another of the given type. If the target
        /// visual group does not exist, it is created from the flowsheet object found with type
        /// code 8 for "Pipeline" and 9 otherwise. IDs that match no object are skipped.
        /// </summary>
        internal void GroupTransfer(string fromgroup, string togroup, string grouptype, ref List<string> moved)
        {
            Group fromGroup = SearchGroup(fromgroup, grouptype);
            Group toGroup = SearchGroup(togroup, grouptype);
            if (toGroup == null)
            {
                GroupObj groupObj = (GroupObj)m_flowsheet.SearchObject(togroup, (grouptype == "Pipeline") ? 8 : 9);
                toGroup = NewGroup(grouptype, groupObj);
            }
            foreach (string item in moved)
            {
                Pfsobj obj = SearchObject(item, 2);
                if (obj != null)
                {
                    // Membership is changed with RemoveMember(obj, false), then AddMember; stream
                    // tooltips are rebuilt from the Edge afterwards.
                    fromGroup.RemoveMember(obj, false);
                    toGroup.AddMember(obj);
                    if (obj is Stream)
                    {
                        Stream stream = (Stream)obj;
                        obj.ToolTip = ((Edge)stream.PfsStream).ToolTipText(Flowsheet.Env, -1);
                    }
                }
            }
        }

        /// <summary>
        /// For each ID, refreshes the stream's diamond or label, chosen by the diamond flag. If the
        /// ID is not a stream, it refreshes a block whose visual parent is a "Loop" group.
        /// </summary>
        internal void UpdateLabels(bool diamond, List<string> objlist)
        {
            foreach (string item in objlist)
            {
                Stream stream = (Stream)SearchObject(item, (int)Pfsobj.PfsType.Stream);
                if (stream != null)
                {
                    Label label = diamond ? stream.Diamond : stream.Label;
                    if (label != null)
                    {
                        label.Update(CurrentFlowsheet.Env);
                    }
                }
                else
                {
                    Block block = (Block)SearchObject(item, (int)Pfsobj.PfsType.Block);
                    if (block != null && block.Parent is Group && ((Group)block.Parent).type == "Loop")
                    {
                        block.Update();
                    }
                }
            }
        }

        /// <summary>
        /// The first call, with m_startPort null, records the connector and the block port whose
        /// icon port name equals connector.ID, then starts the drag line. The next call completes
        /// the connection. Only the first matching port is used; with no match, nothing but the
        /// connector display changes.
        /// </summary>
        public void StartConnect(Block block, Connector connector)
        {
            // Connectors are always hidden. In the first phase, those with IOtype value 2 -
            // connector.IOtype and the same port type are shown again; IOtype 0 gives 2 and 1
            // gives 1.
            m_activeFlowsheet.HideConnectors();
            if (m_startPort == null)
            {
                m_activeFlowsheet.ShowConnectors(2 - connector.IOtype,connector.PortType);
            }
            pfslib.Port[] ports = block.PfsBlock.Ports;
            foreach (pfslib.Port port in ports)
            {
                if (!(port.IconPortName == connector.ID))
                {
                    continue;
                }
                // Second phase: a stream being rerouted is reattached, otherwise a new stream is
                // made. Both connectors are marked connected afterwards.
                if (m_startPort != null)
                {
                    if (m_reconnectingStream != null)
                    {
                        FinishReconnect(connector, block.PfsBlock, port);
                    }
                    else
                    {
                        FinishConnect(connector.IOtype == 0, connector.PortType, port, null, connector);
                    }
                    m_startConnector.SetConnected(true);
                    connector.SetConnected(true);
                    break;
                }
                m_startConnector = connector;
                m_startPort = port;
                // Fresh drag-line lists are created for each connection attempt.
                m_dragConnections = new List<Polyline>();
                m_dragDirections = new List<int>();
                SetupDragLine(port, true);
                break;
            }
        }

        /// <summary>
        /// Same two-phase flow as the block overload, but ports come from the stream's StreamPorts,
        /// so its PfsStream must be an Edge.
        /// </summary>
        public void StartConnect(Stream stream, Connector connector)
        {
            m_activeFlowsheet.HideConnectors();
            if (m_startPort == null)
            {
                m_activeFlowsheet.ShowConnectors(2 - connector.IOtype,connector.PortType);
            }
            foreach (pfslib.Port streamPort in ((Edge)stream.PfsStream).StreamPorts)
            {
                if (!(streamPort.IconPortName == connector.ID))
                {
                    continue;
                }
                if (m_startPort != null)
                {
                    if (m_reconnectingStream != null)
                    {
                        FinishReconnect(connector, stream.PfsStream, streamPort);
                    }
                    else
                    {
                        FinishConnect(connector.IOtype == 0, connector.PortType, streamPort, null, connector);
                    }
                    m_startConnector.SetConnected(true);
                    connector.SetConnected(true);
                    break;
                }
                m_startConnector = connector;
                m_startPort = streamPort;
                m_dragConnections = new List<Polyline>();
                m_dragDirections = new List<int>();
                SetupDragLine(streamPort, true);
                break;
            }
        }

        /// <summary>
        /// Creates an edge between m_startPort and port in one history group, so one undo removes
        /// it. Endpoints on edges are first split with tees. The edge is created, tees and any
        /// terminal are attached, the pipeline is drawn and KBase data refreshed. Connect-mode
        /// cursor 9 is then restored for the next connection.
        /// </summary>
        private void FinishConnect(bool downstream, string porttype, pfslib.Port port, Block terminal, Connector connector)
        {
            m_curFlowsheet.AddToHistory(HistoryCode.eHistoryFSheet, HistorySubcode.eStartGrouping, null);
            pfslib.Tee startTee = null;
            pfslib.Tee endTee = null;
            // The edge is recorded before the split and the new tee after it, so undo can restore
            // the unsplit edge.
            if (m_startPort.Block is Edge)
            {
                m_curFlowsheet.AddToHistory(HistoryCode.eHistoryObject, HistorySubcode.eModifyMembers, m_startPort.Block);
                m_startPort = InsertTee(m_startPort, out startTee);
                m_curFlowsheet.AddToHistory(HistoryCode.eHistoryObject, HistorySubcode.eModifyMembers, startTee, null, true);
            }
            if (port.Block is Edge)
            {
                m_curFlowsheet.AddToHistory(HistoryCode.eHistoryObject, HistorySubcode.eModifyMembers, port.Block);
                port = InsertTee(port, out endTee);
                m_curFlowsheet.AddToHistory(HistoryCode.eHistoryObject, HistorySubcode.eModifyMembers, endTee, null, true);
            }
            ClearDragLine();
            pfslib.Port[] ports = new pfslib.Port[2];
            // downstream comes from the starting connector's IOtype being 0; in that case the
            // start port is the stream's index 0 end.
            if (downstream)
            {
                ports[0] = m_startPort;
                ports[1] = port;
            }
            else
            {
                ports[1] = m_startPort;
                ports[0] = port;
            }
            // Clearing m_startPort before CreateStream makes the next StartConnect call begin a
            // new first phase.
            m_startPort = null;
            Edge edge = (Edge)m_curFlowsheet.CreateStream(ports, null, "KBase." + porttype, null, 0);
            // An "INS_LT_Proc" port type uses the Signal port names, others Branch and Join. The
            // start and end tees get opposite names for the same direction.
            if (startTee != null)
            {
                string portName;
                if (porttype == "INS_LT_Proc")
                {
                    portName = (downstream ? "SignalOut" : "SignalIn");
                }
                else
                {
                    portName = (downstream ? "Branch" : "Join");
                }
                startTee.Connect(edge, portName);
            }
            if (endTee != null)
            {
                string portName2;
                if (porttype == "INS_LT_Proc")
                {
                    portName2 = (downstream ? "SignalIn" : "SignalOut");
                }
                else
                {
                    portName2 = (downstream ? "Join" : "Branch");
                }
                endTee.Connect(edge, portName2);
            }
            if (terminal != null)
            {
                pfslib.Block pfsBlock = terminal.PfsBlock;
                // The terminal is renamed to the edge ID plus "f" when m_nTerminal is 1, else "p".
                // The edge port at m_nTerminal - 1 is updated to match, so an edge "S5" with
                // m_nTerminal 1 names m_pPort[0]'s block "S5f".
                string suffix = ((pfsBlock.m_nTerminal == 1) ? "f" : "p");
                string terminalId = edge.GetID() + suffix;
                terminal.ID = terminalId;
                pfsBlock.SetID(terminalId);
                edge.m_pPort[pfsBlock.m_nTerminal - 1].m_BlockName = terminalId;
            }
            GenPipeline(edge, null);
            // Streams that own either connector have their KBase XML and visuals refreshed, then
            // queued rendering runs once.
            if (m_startConnector.Owner is Stream || (connector != null && connector.Owner is Stream))
            {
                if (m_startConnector.Owner is Stream)
                {
                    ((Stream)m_startConnector.Owner).PfsStream.UpdateKBaseXml(null);
                    m_startConnector.Owner.Update();
                }
                if (connector != null && connector.Owner is Stream)
                {
                    ((Stream)connector.Owner).PfsStream.UpdateKBaseXml(null);
                    connector.Owner.Update();
                }
                RenderQueued(m_curFlowsheet);
            }
            // Ends that already sat on a tee, rather than one inserted above, are linked on the
            // KBase side. The edge end used is 1 minus that port's IOtype.
            for (int i = 0; i < 2; i++)
            {
                if (!(ports[i].Block is pfslib.Tee))
                {
                    continue;
                }
                pfslib.Tee otherTee = (pfslib.Tee)ports[i].Block;
                if (otherTee != startTee && otherTee != endTee)
                {
                    int end = 1 - ports[i].IOtype;
                    edge.ConnectKBase(end, otherTee);
                }
            }
            edge.UpdateKBaseXml(null);
            m_curFlowsheet.AddToHistory(HistoryCode.eHistoryObject, HistorySubcode.eCreateObject, edge);
            m_curFlowsheet.AddToHistory(HistoryCode.eHistoryFSheet, HistorySubcode.eEndGrouping, null, "Add " + edge.GetID());
            // Mode 9 keeps the control in connect mode; connectors of port type value 0 are shown
            // for the next start.
            m_curCursorMode = 9;
            Cursor = m_ConnectCursor;
            m_activeFlowsheet.ShowConnectors(0, porttype);
        }

        /// <summary>
        /// Moves one end of m_reconnectingStream to port, in one history group. The end is 1 -
        /// connector.IOtype: IOtype 0 gives end 1, 1 gives 0, and -1 gives 2, which is replaced by
        /// the terminal's EndType.
        /// </summary>
        private void FinishReconnect(Connector connector, pfslib.Block block, pfslib.Port port)
        {
            int end = 1 - connector.IOtype;
            string portType = connector.PortType;
            if (end == 2)
            {
                end = m_reconnectingTerminal.EndType;
            }
            m_curFlowsheet.AddToHistory(HistoryCode.eHistoryFSheet, HistorySubcode.eStartGrouping, null);
            ClearDragLine();
            m_startPort = null;
            pfslib.Tee tee = null;
            if (port.Block is Edge)
            {
                m_curFlowsheet.AddToHistory(HistoryCode.eHistoryObject, HistorySubcode.eModifyMembers, port.Block);
                port = InsertTee(port, out tee);
                m_curFlowsheet.AddToHistory(HistoryCode.eHistoryObject, HistorySubcode.eModifyMembers, tee, null, true);
                // The stream now joins the tee that owns port, not the split edge.
                block = tee;
            }
            pfslib.Stream pfsStream = m_reconnectingStream.PfsStream;
            StrConn strConn = pfsStream.m_pPort[end];
            // The old connection at this end is recorded before it changes so undo can restore it.
            Flowsheet.AddToHistory(HistoryCode.eHistoryConnectors, HistorySubcode.eModifyConnection, strConn);
            if (tee != null)
            {
                // End 0 joins the tee as "Branch" or "SignalOut", end 1 as "Join" or "SignalIn".
                string portName;
                if (portType == "INS_LT_Proc")
                {
                    portName = ((end == 0) ? "SignalOut" : "SignalIn");
                }
                else
                {
                    portName = ((end == 0) ? "Branch" : "Join");
                }
                tee.Connect(pfsStream, portName);
            }
            pfsStream.Reconnect(end, block, port);
            // The stream that owns the target connector gets its KBase XML and visuals refreshed,
            // followed by queued rendering.
            if (connector.Owner is Stream)
            {
                if (connector.Owner is Stream)
                {
                    ((Stream)connector.Owner).PfsStream.UpdateKBaseXml(null);
                    connector.Owner.Update();
                }
                RenderQueued(m_curFlowsheet);
            }
            if (pfsStream is Edge)
            {
                ((Edge)pfsStream).ConnectKBase(end, block);
                pfsStream.UpdateKBaseXml(null);
            }
            string iconPortName = port.IconPortName;
            // The event reports 1 - end as the side, so end 0 is reported as 1.
            FireEvent("Connect", pfsStream.GetID() + "," + (1 - end) + "," + block.ObjectPath + "," + iconPortName);
            // Any terminal that held the old end is removed once the stream has moved away from
            // it.
            if (m_reconnectingTerminal != null)
            {
                DeleteObject(m_reconnectingTerminal);
            }
            // The path is recomputed only after the new end is in place. The history group is then
            // closed, the reconnect state cleared and the cursor set back to selection.
            m_reconnectingStream.Reroute(Flowsheet, false);
            m_curFlowsheet.AddToHistory(HistoryCode.eHistoryFSheet, HistorySubcode.eEndGrouping, null, "Connect " + pfsStream.GetID());
            m_reconnectingStream = null;
            SetCursorMode((int)CursorModeEnum.Selection);
        }

        /// <summary>
        /// Splits the edge that owns port into a tee plus a new stream, and queues both for
        /// rendering. Returns the tee's port that matches the original one, so callers attach there
        /// instead.
        /// </summary>
        private pfslib.Port InsertTee(pfslib.Port port, out pfslib.Tee tee)
        {
            Edge edge = (Edge)port.Block;
            char splitAttrib1;
            char splitAttrib2;
            pfslib.Stream newStream;
            tee = (pfslib.Tee)edge.Split(m_curFlowsheet, port, out splitAttrib1, out splitAttrib2, out newStream, true);
            tee.CalcField(m_curFlowsheet.Env);
            m_curFlowsheet.AddToQueue(newStream);
            m_curFlowsheet.AddToQueue(tee);
            return tee.MatchStreamPort(port);
        }

        /// <summary>
        /// Does nothing while locked. Pending connect modes (3, Connect, 9) are cancelled first;
        /// undo then runs only in Selection, InsertElement or AutoStream mode. Each step refreshes
        /// the objects whose IDs the flowsheet reports as changed.
        /// </summary>
        public void Undo(int steps)
        {
            if (m_bLocked)
            {
                return;
            }
            if (m_curCursorMode == 3 || m_curCursorMode == (int)CursorModeEnum.Connect || m_curCursorMode == 9)
            {
                Escape();
            }
            if (m_curCursorMode != (int)CursorModeEnum.Selection && m_curCursorMode != (int)CursorModeEnum.InsertElement && m_curCursorMode != (int)CursorModeEnum.AutoStream)
            {
                return;
            }
            for (int i = 0; i < steps; i++)
            {
                List<string> list = new List<string>();
                m_flowsheet.Undo(ref list);
                RefreshObjects(list);
            }
        }

        /// <summary>
        /// Mirrors Undo, applying redo steps under the same lock and cursor-mode rules.
        /// </summary>
        public void Redo(int steps)
        {
            if (m_bLocked)
            {
                return;
            }
            if (m_curCursorMode == 3 || m_curCursorMode == (int)CursorModeEnum.Connect || m_curCursorMode == 9)
            {
                Escape();
            }
            if (m_curCursorMode != (int)CursorModeEnum.Selection && m_curCursorMode != (int)CursorModeEnum.InsertElement && m_curCursorMode != (int)CursorModeEnum.AutoStream)
            {
                return;
            }
            for (int i = 0; i < steps; i++)
            {
                List<string> list = new List<string>();
                m_flowsheet.Redo(ref list);
                RefreshObjects(list);
            }
        }
    }
}
