/*
 * Draws one flowsheet stream on a WPF canvas and handles user interaction with it, using a
 * pfslib.Stream model as the source of geometry and data. The drawing steps ask the model to write
 * XAML into a memory stream, parse it with XamlReader, and move the parsed elements into this
 * canvas. While doing so they sort connections, labels, markers, globals and connectors into
 * fields or hand them to the container. A stream can be a base stream that owns split streams, or
 * a split piece that points back to its base through m_baseStream. Handles, dragging, route
 * vectors and current-stream marking are therefore forwarded to the base or repeated over the
 * splits. The mouse handlers branch on the container's cursor mode and lock state, and deletion is
 * bracketed by macro history entries so it forms one step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml;
using pfslib;

namespace PfsCtrl
{
   /// <summary>
   /// Flowsheet stream interface
   /// </summary>
   public class Stream : TagObj
   {
      /// <summary>
      /// Created by StartAnimation around the dash-offset animation; stays null until then, so
      /// ToggleAnimation has nothing to pause or resume before the first start.
      /// </summary>
      Storyboard m_storyboard;
      /// <summary>
      /// Whether the storyboard should run; copied from the container when loaded and updated by
      /// ToggleAnimation, and read by StartAnimation to pause a new storyboard at once.
      /// </summary>
      bool m_bAnimated;
      /// <summary>
      /// Set in OnMouseEnter when the pointer is over a stream that can be split in auto-connect
      /// mode; only then does OnMouseMove track which side of the line the pointer is on.
      /// OnMouseLeave clears it.
      /// </summary>
      bool m_bOnSplit;
      /// <summary>
      /// Last side (-1 or 1) reported to the cursor, reset to 0 on enter, so ShowPort is only
      /// called when the side actually changes.
      /// </summary>
      int m_nMouseSide;
      /// <summary>
      /// Content of the preview popup; created together with m_popup in Preview and reused while
      /// the popup is kept.
      /// </summary>
      StreamPreview m_ctrl;

      /// <summary>
      /// The handle list must exist before GetHandles reads m_handles.Count, and the
      /// TranslateTransform is required because DragMove and EndDrag only move the stream when
      /// RenderTransform is a TranslateTransform.
      /// </summary>
      public Stream()
      {
         m_handles = new List<Handle>();
         Loaded += Stream_Loaded;
         RenderTransform = new TranslateTransform(0, 0);
      }

      /// <summary>
      /// Runs once the element is in the visual tree, when the container and the children from the
      /// initial XAML are available.
      /// </summary>
      void Stream_Loaded(object sender, RoutedEventArgs e)
      {
         // Animation is limited to ordinary process streams that have a container; PID streams,
         // center lines and edges keep a static dash pattern.
         if (m_container != null
            && !(this is PIDStream)
            && !(this is CenterLine)
            && !(PfsStream is Edge)
            )
         {
            m_bAnimated = m_container.Animation;
            StartAnimation();
         }

         // Edges keep their Connector children in m_connectors so ShowConnectors and
         // HideConnectors work before the first Update rebuilds the list.
         if (PfsStream is Edge)
         {
            m_connectors = new List<Connector>();
            for (int i = 0; i < Children.Count; i++)
            {
               if (Children[i] is Connector)
               {
                  m_connectors.Add(Children[i] as Connector);
               }
            }
         }
      }

      /// <summary>
      /// The generated XAML puts the animated polyline at child index 2 for streams with solids and
      /// at index 1 otherwise, which is why k depends on HasSolid. The DoubleAnimation is taken
      /// from the container's StreamAnimation resource, retargeted to that polyline's
      /// StrokeDashOffset and started in a new storyboard owned by this stream.
      /// </summary>
      void StartAnimation()
      {
         Storyboard storyboard = m_container.Resources["StreamAnimation"] as Storyboard;
         int k = PfsStream.HasSolid ? 2 : 1;
         Polyline pl = Children[k] as Polyline;
         // Nothing is animated when the polyline, the resource or Speed is missing, so
         // m_storyboard can stay null.
         if (pl != null && storyboard != null && Speed != null)
         {
            DoubleAnimation anim = storyboard.Children[0] as DoubleAnimation;
            if (Speed != null)
            {
               // Speed must hold an integer string, because int.Parse throws on any other text;
               // the value becomes the animation's start offset.
               anim.From = int.Parse(Speed);
            }
            Storyboard.SetTarget(anim, pl);
            Storyboard.SetTargetProperty(anim, new PropertyPath(Polyline.StrokeDashOffsetProperty));
            m_storyboard = new Storyboard();
            m_storyboard.Children.Add(anim);
            // Beginning with isControllable true and this element as owner lets ToggleAnimation
            // later call Pause and Resume with the same owner.
            m_storyboard.Begin(this, true);
            if (!m_bAnimated)
            {
               m_storyboard.Pause(this);
            }
         }
      }

      #region Attributes
      /// <summary>
      /// Stream Points
      /// </summary>
      public String Points { get; set; }

      /// <summary>
      /// Stream dash info
      /// </summary>
      public String Dash { get; set; }

      /// <summary>
      /// Stream animation speed
      /// </summary>
      public String Speed { get; set; }

      public String XLab { get; set; }

      public String YLab { get; set; }
      #endregion

      #region Sub objects
      /// <summary>
      /// Stream pie chart
      /// </summary>
      public Piechart PieChart { get; set; }

      /// <summary>
      /// Stream PSD chart
      /// </summary>
      public PSDchart PSDchart { get; set; }

      /// <summary>
      /// External variable info
      /// </summary>
      public StreamGlobal StreamGlobal { get; set; }

      /// <summary>
      /// Source connection
      /// </summary>
      public Connection SourceConnection { get; set; }

      /// <summary>
      /// Sink connection
      /// </summary>
      public Connection SinkConnection { get; set; }

      /// <summary>
      /// Stream label
      /// </summary>
      public Label Label { get; set; }

      /// <summary>
      /// Stream choice diamond
      /// </summary>
      public Label Diamond { get; set; }

      /// <summary>
      /// When true, the next right-button release is swallowed once and the flag is reset, so no
      /// selection or command panel follows that click.
      /// </summary>
      public bool DismissSelection { get; set; }

      /// <summary>
      /// Filled only for edge streams, on load and on every Update; it stays null for other
      /// streams, so ShowConnectors and HideConnectors return early for them.
      /// </summary>
      List<Connector> m_connectors;
      #endregion

      #region Properties
      /// <summary>
      /// Underlying pfslib stream
      /// </summary>
      pfslib.Stream m_pfsStream;
      /// <summary>
      /// The setter also assigns the inherited m_pfsobj, so code in the base class works on the
      /// same model object as this typed property.
      /// </summary>
      internal pfslib.Stream PfsStream
      {
         get
         {
            return m_pfsStream;
         }
         set
         {
            m_pfsStream = value;
            m_pfsobj = value;
         }
      }

      /// <summary>
      /// Turns '-', '.' and ' ' into '_' and '@' into "_a_"; for example "S-1.a b@x" becomes
      /// "S_1_a_b_a_x". Different IDs such as "A-B" and "A.B" map to the same result.
      /// </summary>
      public string NormalizedName { get { return m_ID.Replace('-', '_').Replace('.', '_').Replace(' ', '_').Replace("@", "_a_"); } }

      /// <summary>
      /// Write-only flag. Setting it to true closes an open preview popup, and the next Preview
      /// call throws that popup away and builds a new one with fresh contents.
      /// </summary>
      internal bool PropertyChanged
      {
         set
         {
            m_bPropertyChanged = value;
            if (m_bPropertyChanged)
            {
               if (m_popup != null && m_popup.IsOpen)
               {
                  m_popup.IsOpen = false;
               }
            }
         }
      }     
      #endregion

      #region Menu command handling
      /// <summary>
      /// Acts only on edges. A Pipeline group uses verb "7" and any other group type uses "8"; the
      /// verb's name attribute, or "Menu" when it is absent, is passed as the command, and the verb
      /// node's state is then set to "fired".
      /// </summary>
      internal override void OnDoubleClick()
      {
         if (PfsStream is Edge)
         {
            Edge pipe = (Edge)(PfsStream);
            XmlNode root = PfsStream.GetKBaseRoot();
            string verbid = pipe.GroupType == "Pipeline" ? "7" : "8";
            XmlNode pv = root.SelectSingleNode("Verbs/Verb[@verbID='" + verbid + "']");
            if (pv != null)
            {
               string cmd = pv.Attributes["name"] != null ? pv.Attributes["name"].Value : "Menu";
               m_container.CurrentFlowsheet.ExecExternalCommand(pipe, cmd);
               pv.Attributes["state"].Value = "fired";
            }
         }
      }

      /// <summary>
      /// Delete stream
      /// </summary>
      public override void Delete(bool standalone)
      {
         // MacroBegin and MacroEnd wrap every history entry written during the delete, so the
         // whole removal is recorded as one macro. The end entry is written on both the
         // early-return path and the normal path.
         m_container.Flowsheet.AddToHistory(HistoryCode.Macro, HistorySubcode.MacroBegin, null, "Delete " + ID, false);
         // DeleteEdge returns true only when it has already removed a base edge and all its split
         // pieces; otherwise just this stream is removed through Delete0.
         if (PfsStream is Edge 
            && DeleteEdge(standalone))
         {
            m_container.Flowsheet.AddToHistory(HistoryCode.Macro, HistorySubcode.MacroEnd, null, null, false);
            return;
         }

         Delete0(standalone);
         m_container.Flowsheet.AddToHistory(HistoryCode.Macro, HistorySubcode.MacroEnd, null, null, false);
      }

      /// <summary>
      /// Removes this stream and whatever depends on it without opening a macro; Delete and
      /// DeleteEdge call it inside their own macro. The object history entry is written only for a
      /// standalone delete.
      /// </summary>
      void Delete0(bool standalone)
      {
         if (standalone)
         {
            m_container.Flowsheet.AddToHistory(HistoryCode.Object, HistorySubcode.Delete, PfsStream, null, false);
         }

         // m_nTerminal is a bit set, so a stream flagged as both source and sink terminal removes
         // the block at port 0 and the block at port 1.
         if (PfsStream.m_nTerminal != (int)Block.TerminalFlag.None)
         {
            if ((PfsStream.m_nTerminal & (int)Block.TerminalFlag.Source) != 0)
            {
               Block source = (Block)m_container.SearchObject(PfsStream.m_pPort[0].Port.Block);
               if (source != null)
               {
                  m_container.DeleteObject(source);
               }
            }
            if ((PfsStream.m_nTerminal & (int)Block.TerminalFlag.Sink) != 0)
            {
               Block sink = (Block)m_container.SearchObject(PfsStream.m_pPort[1].Port.Block);
               if (sink != null)
               {
                  m_container.DeleteObject(sink);
               }
            }
         }

         // A stream inside a Pipeline or Loop group is removed from the model group first (passing
         // false) and then from the GUI group; other group types keep their members.
         if (Parent is Group)
         {
            Group group = (Group)Parent;
            if (group.type == "Pipeline")
            {
               PfsStream.Pipeline.DeleteMember(PfsStream, false);
               group.RemoveMember(this, true);
            }
            else if (group.type == "Loop")
            {
               PfsStream.Loop.DeleteMember(PfsStream, false);
               group.RemoveMember(this, true);
            }
         }

         // A marked stream owns a marker in the marker layer under its ID, which has to go with
         // it.
         if (!string.IsNullOrEmpty(PfsStream.Marked))
         {
            m_container.MarkerLayer.Delete(ID);
         }

         // The model is deleted before the container drops the GUI object, and base.Delete runs
         // last.
         PfsStream.Delete();
         m_container.DeleteObject(this);

         base.Delete(standalone);
      }

      /// <summary>
      /// Handles deletion of a split edge group as a whole. It returns false, leaving the work to
      /// Delete0, for a plain edge without splits and for a split piece that has a base stream.
      /// Only a base stream that owns at least one split goes on to detach the tees and delete the
      /// inlet and every split.
      /// </summary>
      bool DeleteEdge(bool standalone)
      {
         pfslib.Stream inlet = PfsStream;
         if (inlet.m_baseStream == null)
         {
            if (inlet.m_splitStreams == null || inlet.m_splitStreams.Count == 0)
            {
               return false;
            }
         }

         if (inlet.m_baseStream != null)
         {
            return false;
         }

         if (inlet.m_splitStreams != null && inlet.m_splitStreams.Count > 0)
         {
            // Tees are visited from last to first; for each stream attached to a tee, the port
            // touching that tee is disconnected with a history entry so the disconnect can be
            // undone within the macro.
            for (int i = inlet.m_tees.Count - 1; i >= 0; i--)
            {
               pfslib.Tee tee = inlet.m_tees[i];
               foreach (pfslib.Stream ss in tee.Streams)
               {
                  Stream gui_ss = (Stream)m_container.SearchObject(ss.GetID(), (int)Pfsobj.PfsType.Stream);
                  if (gui_ss == null)
                  {
                     continue;
                  }

                  // A stream that leaves the tee is cut at its source port 0, and one that enters
                  // the tee at its sink port 1; a stream whose GUI object is not found is skipped.
                  if (ss.SourceBlock == tee.GetID())
                  {
                     m_container.Flowsheet.AddToHistory(HistoryCode.Port, HistorySubcode.Disconnect, gui_ss.PfsStream.m_pPort[0], null, false);
                     m_container.Disconnect(gui_ss, 0, true);
                  }
                  else if (ss.SinkBlock == tee.GetID())
                  {
                     m_container.Flowsheet.AddToHistory(HistoryCode.Port, HistorySubcode.Disconnect, gui_ss.PfsStream.m_pPort[1], null, false);
                     m_container.Disconnect(gui_ss, 1, true);
                  }
               }
            }
         }

         // The inlet is removed through Delete0 and not Delete, so no nested macro is opened
         // inside the one started by Delete.
         Stream inlet_ss = (Stream)m_container.SearchObject(inlet.GetID(), (int)Pfsobj.PfsType.Stream);
         if (inlet_ss != null)
         {
            inlet_ss.Delete0(standalone);
         }

         if (inlet.m_splitStreams != null)
         {
            // Split pieces are deleted from the end of the list toward the front.
            for (int i = inlet.m_splitStreams.Count - 1; i >= 0; i--)
            {
               pfslib.Stream ss = inlet.m_splitStreams[i];
               inlet_ss = (Stream)m_container.SearchObject(ss.GetID(), (int)Pfsobj.PfsType.Stream);
               if (inlet_ss != null)
               {
                  inlet_ss.Delete0(standalone);
               }
            }
         }

         return true;
      }

      /// <summary>
      /// Copy stream to clipboard
      /// </summary>
      public override void Copy()
      {
         XmlDocument doc;
         string ns;
         XmlNode root;
         string str;

         doc = new XmlDocument();
         ns = "http://localhost/pfs";
         doc.LoadXml("<Objects xmlns=\"" + ns + "\" ></Objects>");
         root = m_pfsStream.GenXml(doc, ns, m_container.Flowsheet.Env,true);
         doc.DocumentElement.AppendChild(root);
         str = doc.OuterXml;
         Clipboard.SetData("PfsXml", str);
      }
      #endregion

      #region Animation
      /// <summary>
      /// Does nothing, and leaves m_bAnimated unchanged, while no storyboard exists, for example
      /// for edges or streams without Speed.
      /// </summary>
      internal void ToggleAnimation(bool bOn)
      {
         if (m_storyboard != null)
         {
            if (bOn)
            {
               m_storyboard.Resume(this);
            }
            else
            {
               m_storyboard.Pause(this);
            }
            m_bAnimated = bOn;
         }
      }
      #endregion

      #region Stream Ops
      /// <summary>
      /// Hit-tests a point against this stream and then its split pieces, truncating the
      /// coordinates to int for the model. A side value below 3 counts as a hit. The first matching
      /// split returns its GUI object, and null means no piece was hit.
      /// </summary>
      internal Stream LocateStream(double x, double y)
      {
         float u = 0f, v = 0f;
         int side;

         if (PfsStream.GetLocationOnStream((int)x, (int)y, ref u, ref v, out side))
         {
            if (side < 3)
            {
               return this;
            }
         }

         if (PfsStream.m_splitStreams != null && PfsStream.m_splitStreams.Count > 0)
         {
            foreach (pfslib.Stream split in PfsStream.m_splitStreams)
            {
               if (split.GetLocationOnStream((int)x, (int)y, ref u, ref v, out side))
               {
                  if (side < 3)
                  {
                     return (Stream)m_container.SearchObject(split);
                  }
               }
            }
         }

         return null;
      }

      /// <summary>
      /// Reports whether any part of the split group carries a label or a choice diamond: this
      /// stream first, then its base stream, then every split of the base. A split piece without a
      /// label whose base or sibling has one therefore returns true.
      /// </summary>
      internal bool HasAnnotation()
      {
         if (Label != null || Diamond != null)
         {
            return true;
         }

         pfslib.Stream baseStream = PfsStream;
         if (PfsStream.m_baseStream != null)
         {
            baseStream = PfsStream.m_baseStream;
            Stream gui_base = (Stream)m_container.SearchObject(baseStream);
            if (gui_base != null)
            {
               if (gui_base.Label != null || gui_base.Diamond != null)
               {
                  return true;
               }
            }
         }

         if (baseStream.m_splitStreams != null && baseStream.m_splitStreams.Count > 0)
         {
            foreach (pfslib.Stream pfs in baseStream.m_splitStreams)
            {
               Stream gui = (Stream)m_container.SearchObject(pfs);
               if (gui != null)
               {
                  if (gui.Label != null || gui.Diamond != null)
                  {
                     return true;
                  }
               }
            }
         }

         return false;
      }

      /// <summary>
      /// The model recomputes the route with index -1, and Update then rebuilds the visuals from
      /// the new route.
      /// </summary>
      internal void Reroute(pfslib.Flowsheet flowsheet, bool bStandAlone=false)
      {
         PfsStream.Reroute(flowsheet, -1, true, bStandAlone);
         Update();
      }

      /// <summary>
      /// Tries to remove the offset dx, dy between the two port positions, stopping at once if
      /// PortAligned reports they already line up. Strategies are tried in order: aligning a
      /// terminal block, shifting the sink port, shifting the source port, and finally moving a
      /// whole block through AlignBlock. A moved block is redrawn through its GUI object.
      /// </summary>
      internal virtual void Align(pfslib.Flowsheet flowsheet)
      {
         double dx, dy;
         if (PfsStream.PortAligned(out dx, out dy))
         {
            return;
         }

         pfslib.Block start;
         start = PfsStream.AlignTerminal(flowsheet, dx, dy, false);
         if (start == null)
         {
            /* Align to sink */
            Block gui;
            double x, y, cx, cy;
            // A port is only moved if its new position still falls on the block icon; the sink end
            // takes the negated offset and the source end the offset itself.
            gui = (Block)m_container.SearchObject(PfsStream.m_pPort[1].Port.Block);
            PfsStream.GetAlignedPortPosition(flowsheet.Env, 1, -dx, -dy, out x, out y, out cx, out cy);
            if (gui.Icon.Intersect(x, y, cx, cy))
            {
               PfsStream.AlignPort(flowsheet, 1, -dx, -dy);
               Reroute(flowsheet);
               Update();
               return;
            }

            gui = (Block)m_container.SearchObject(PfsStream.m_pPort[0].Port.Block);
            PfsStream.GetAlignedPortPosition(flowsheet.Env, 0, dx, dy, out x, out y, out cx, out cy);
            if (gui.Icon.Intersect(x, y, cx, cy))
            {
               PfsStream.AlignPort(flowsheet, 0, dx, dy);
               Reroute(flowsheet);
               Update();
               return;
            }
         }

         if (start == null)
         {
            start = PfsStream.AlignBlock(flowsheet, dx, dy);
         }

         if (start != null)
         {
            Block gui = (Block)m_container.SearchObject(start);
            if (gui != null)
            {
               gui.UpdateAll(null);
            }
         }
      }
      #endregion

      #region Drawing
      /// <summary>
      /// Sets the inner text of the first node matching the XPath name under root; it does nothing
      /// when root is null or no node matches.
      /// </summary>
      void UpdateAttrib(XmlNode root, string name, string value)
      {
         if (root != null)
         {
            XmlNode node = root.SelectSingleNode(name);
            if (node != null)
            {
               node.InnerText = value;
            }
         }
      }

      /// <summary>
      /// Rebuilds every visual child from the model. The XAML is written to memory, then Flush and
      /// rewinding to position 0 are needed before XamlReader can read what was written. Each
      /// parsed element is moved into this canvas, except StreamGlobal and Marker elements, which
      /// go to the container and marker layer. Charts, handles, tooltip and animation are refreshed
      /// afterwards.
      /// </summary>
      internal override void Update()
      {
         m_pfsStream.SaveAds();

         MemoryStream str = new MemoryStream();
         StreamWriter writer = new StreamWriter(str);
         m_pfsStream.GenXaml2(m_container.CurrentFlowsheet.Env, writer, 2, false, false, true);
         writer.Flush(); 
         str.Position = 0;
         Canvas canvas = XamlReader.Load(str) as Canvas;

         // Children are cleared before the new ones are added, so the child indexes used elsewhere
         // (0 for the highlight line, 1 or 2 for the drawn line) refer to the fresh elements.
         Children.Clear();

         if (PfsStream is Edge)
         {
            if (m_connectors == null)
            {
               m_connectors = new List<Connector>();
            }
            else
            {
               m_connectors.Clear();
            }
         }

         int n = canvas.Children.Count;
         bool bDiamond=false, bLabel=false;
         // The loop always takes element 0 and removes it from the parsed canvas, because a WPF
         // element can have only one parent and must be detached before it is added here. It runs
         // n times, the original count.
         for (int i = 0; i < n; i++)
         {
            UIElement item = canvas.Children[0];
            canvas.Children.Remove(item);
            if (item is Connection)
            {
               Connection conn = (Connection)item;
               if (conn.Side == "Source")
               {
                  SourceConnection = conn;
               }
               else
               {
                  SinkConnection = conn;
               }
            }
            else if (item is Label)
            {
               Label label = (Label)item;
               // For edges an existing Label or Diamond object is kept and only its contents are
               // replaced, so references held elsewhere stay valid. The first time, the new label
               // gets its text object looked up by index.
               if (PfsStream is Edge)
               {
                  if (label.Diamond)
                  {
                     bDiamond = true;
                     if (Diamond == null)
                     {
                        Diamond = label;
                        label.PfsText = PfsStream.SearchText(label.Index);
                     }
                     else
                     {
                        Diamond.UpdateContents(label);
                        item = Diamond;
                     }
                  }
                  else
                  {
                     bLabel = true;
                     if (Label == null)
                     {
                        Label = label;
                        label.PfsText = PfsStream.SearchText(label.Index);
                     }
                     else
                     {
                        Label.UpdateContents(label);
                        item = Label;
                     }
                  }
               }
               else
               {
                  // Non-edge streams simply take the newly parsed label.
                  bLabel = true;
                  Label = label;
               }
               label.Container = Container;
            }
            else if (item is StreamGlobal)
            {
               m_container.RefreshStreamGlobal(item as StreamGlobal);
               continue;
            }
            else if (item is Marker)
            {
               m_container.MarkerLayer.Add(item as Marker);
               continue;
            }
            else if (item is Connector)
            {
               m_connectors.Add(item as Connector);
            }

            // Contains prevents adding the same element twice, and an exception from Add is
            // swallowed, so one element that cannot be attached does not stop the rest of the
            // rebuild.
            try
            {
               if(!Children.Contains(item))
               {
                  Children.Add(item);
               }
            }
            catch
            {
            }
         }

         // A Diamond or Label that the new XAML no longer produces is dropped, so HasAnnotation
         // and the mouse handlers stop seeing it.
         if (Diamond != null && !bDiamond)
         {
            Diamond = null;
         }

         if (Label != null && !bLabel)
         {
            Label = null;
         }

         int x, y;
         PfsStream.GetLabelLocation(m_container.CurrentFlowsheet.Env, out x, out y);
         // Charts follow the label location. When both charts exist, the PSD chart is shifted by
         // (-12, -20), so a label at (100, 200) puts it at (88, 180).
         if (PieChart != null)
         {
            PieChart.Relocate(x, y);
         }

         if (PSDchart != null)
         {
            if (PieChart != null)
            {
               PSDchart.Relocate(x - 12, y - 20);
            }
            else
            {
               PSDchart.Relocate(x, y);
            }
         }

         // Handles are discarded and rebuilt because the children they were inserted among were
         // replaced; UpdateHandles sends a split piece to its base stream.
         m_handles.Clear();
         UpdateHandles();

         ToolTip = m_pfsStream.ToolTipText(m_container.CurrentFlowsheet.Env, -1);

         // As on load, PID streams, center lines and edges are never animated.
         if (!(this is PIDStream) && !(this is CenterLine) && !(PfsStream is Edge))
         {
            // A new storyboard is needed on every update because the polyline it targeted was
            // replaced by Children.Clear.
            StartAnimation();
         }
      }

      /// <summary>
      /// Wraps the model's global-data XAML in a Canvas that declares the WPF namespaces and the
      /// PfsCtrl assembly namespace, so the custom StreamGlobal element parses. The first parsed
      /// child is expected to be the StreamGlobal; clearing the canvas detaches it before the
      /// container takes it.
      /// </summary>
      public void UpdateProperty()
      {
         MemoryStream str = new MemoryStream();
         StreamWriter writer = new StreamWriter(str);
         string header;

         header = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n";
         header += "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">";

         writer.WriteLine(header);

         PfsStream.GenGlobalDataXaml(m_container.CurrentFlowsheet, writer, false, false);

         writer.WriteLine("</Canvas>");
         writer.Flush();

         str.Position = 0;

         Canvas canvas = XamlReader.Load(str) as Canvas;
         StreamGlobal sg = canvas.Children[0] as StreamGlobal;
         canvas.Children.Clear();

         m_container.RefreshStreamGlobal(sg);
      }

      /// <summary>
      /// Uses the same wrapping for the chart XAML. If several charts of one kind appear, the last
      /// one wins, and either chart may be null when passed to the container.
      /// </summary>
      public void UpdateCharts()
      {
         MemoryStream str = new MemoryStream();
         StreamWriter writer = new StreamWriter(str);
         string header;

         header = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n";
         header += "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">";

         writer.WriteLine(header);

         PfsStream.GenChartsXaml(m_container.CurrentFlowsheet.Env, writer);

         writer.WriteLine("</Canvas>");
         writer.Flush();

         str.Position = 0;

         Canvas canvas = XamlReader.Load(str) as Canvas;
         Piechart pie = null;
         PSDchart psd = null;
         int n = canvas.Children.Count;
         for (int i = 0; i < n; i++)
         {
            UIElement item = canvas.Children[i];
            if (item is Piechart)
            {
               pie = item as Piechart;
            }
            else if (item is PSDchart)
            {
               psd = item as PSDchart;
            }
         }
         canvas.Children.Clear();

         m_container.RefreshStreamCharts(this, pie, psd);
      }

      /// <summary>
      /// Adds detail elements parsed from the model next to the existing children without clearing
      /// them. Connections, label, globals and markers are routed as in Update, but connectors and
      /// diamonds are not tracked and the label is always replaced.
      /// </summary>
      internal override void GetDetail()
      {
         MemoryStream str = new MemoryStream();
         StreamWriter writer = new StreamWriter(str);

         m_pfsStream.GenDetailXaml(m_container.CurrentFlowsheet.Env, writer);
         writer.Flush();
         str.Position = 0;

         Canvas canvas = XamlReader.Load(str) as Canvas;

         int n = canvas.Children.Count;
         for (int i = 0; i < n; i++)
         {
            UIElement item = canvas.Children[0];
            canvas.Children.Remove(item);
            if (item is Connection)
            {
               Connection conn = (Connection)item;
               if (conn.Side == "Source")
               {
                  SourceConnection = conn;
               }
               else
               {
                  SinkConnection = conn;
               }
            }
            else if (item is Label)
            {
               Label = (Label)item;
               Label.Container = m_container;
            }
            else if (item is StreamGlobal)
            {
               m_container.RefreshStreamGlobal(item as StreamGlobal);
               continue;
            }
            else if (item is Marker)
            {
               m_container.MarkerLayer.Add(item as Marker);
               continue;
            }

            Children.Add(item);
         }
      }

      /// <summary>
      /// Hidden keeps the label's layout space, unlike Collapsed, so showing it again does not
      /// shift other elements.
      /// </summary>
      internal void ToggleAnnotation(bool on)
      {
         if(Label!=null)
         {
            Label.Visibility = on ? Visibility.Visible : Visibility.Hidden;
         }

         if(Diamond!=null)
         {
            Diamond.Visibility = on ? Visibility.Visible : Visibility.Hidden;
         }
      }

      /// <summary>
      /// Marks the stream as current with a purple line of thickness 3, or restores black thickness
      /// 1, on child index 1. Split pieces follow through recursion, so the whole group changes
      /// together.
      /// </summary>
      public void SetCurrent(bool on)
      {
         Polyline gui_pl = Children[1] as Polyline;
         if (on)
         {
            gui_pl.Stroke = Brushes.Purple;
            gui_pl.StrokeThickness = 3;
         }
         else
         {
            gui_pl.Stroke = Brushes.Black;
            gui_pl.StrokeThickness = 1;
         }

         if (PfsStream.m_splitStreams != null)
         {
            int n = PfsStream.m_splitStreams.Count;
            for (int i = 0; i < n; i++)
            {
               pfslib.Stream pfs = PfsStream.m_splitStreams[i];
               Stream gui = (Stream)m_container.SearchObject(pfs.GetID(), (int)Pfsobj.PfsType.Stream);
               if (gui != null)
               {
                  gui.SetCurrent(on);
               }
            }
         }
      }

      /// <summary>
      /// With bToggle the highlight state flips; without it the state is forced on. Only mode 3
      /// changes the visuals, painting the child-0 line gold or transparent; other modes only
      /// change the flag.
      /// </summary>
      internal override void Highlight(int mode, bool bToggle)
      {
         if (bToggle)
         {
            m_bHighlighted = !m_bHighlighted;
         }
         else
         {
            m_bHighlighted = true;
         }
         if (mode == 3)
         {
            Polyline pl = Children[0] as Polyline;
            if (pl != null)
            {
               if (m_bHighlighted)
               {
                  pl.Stroke = Brushes.Gold;
               }
               else
               {
                  pl.Stroke = Brushes.Transparent;
               }
            }
         }
      }

      /// <summary>
      /// Tints the child-0 line with the given brush at 30% opacity without touching the highlight
      /// flag; UnHighlight undoes both settings.
      /// </summary>
      internal void Highlight(SolidColorBrush brush)
      {
         Polyline pl = Children[0] as Polyline;
         if (pl != null)
         {
            pl.Stroke = brush;
            pl.Opacity = 0.3;
         }
      }

      /// <summary>
      /// Colors the drawn line red while emphasized and black otherwise.
      /// </summary>
      internal void Emphasize(bool on)
      {
         Polyline pl = Children[1] as Polyline;
         if (pl != null)
         {
            pl.Stroke = on ? Brushes.Red : Brushes.Black;
         }
      }
      #endregion

      #region Handle ops
      /// <summary>
      /// Handles of a split group belong to the base stream, so a split piece refreshes the base's
      /// handles. When the base GUI object cannot be found, GetHandles here clears the list and
      /// returns.
      /// </summary>
      internal void UpdateHandles()
      {
         if (m_pfsStream == null)
         {
            return;
         }

         if (PfsStream.m_baseStream != null)
         {
            Stream baseStream = (Stream)m_container.SearchObject(PfsStream.m_baseStream.GetID(), (int)Pfsobj.PfsType.Stream);
            if (baseStream != null)
            {
               baseStream.GetHandles(true);
               return;
            }
         }

         GetHandles(true);
      }

      /// <summary>
      /// Returns early with the cached handles unless refresh is set or none exist. Split pieces
      /// end with an empty list. Otherwise the model's handle XAML is parsed and each Handle is
      /// given this stream as owner and added to m_handles and Children.
      /// </summary>
      internal override void GetHandles(bool refresh=false)
      {
         if (m_pfsStream == null)
         {
            return;
         }

         if (!refresh && m_handles.Count > 0)
         {
            return;
         }
         m_handles.Clear();

         if (PfsStream.m_baseStream != null)
         {
            return;
         }

         m_handles = new List<Handle>();

         MemoryStream str = new MemoryStream();
         StreamWriter writer = new StreamWriter(str);

         m_pfsStream.GenHandleXaml(writer, "PfsCtrl");
         writer.Flush();
         str.Position = 0;

         Canvas canvas = XamlReader.Load(str) as Canvas;

         int n = canvas.Children.Count;
         int p = -1;
         // Handles are inserted before one or two trailing Connection children so the connections,
         // drawn later, stay on top. With children [line0, line1, label, connA, connB], p is 3 and
         // every handle goes at index 3, ahead of connA.
         if (Children[Children.Count - 1] is Connection)
         {
            p = Children.Count - 1;
            if (Children[Children.Count - 2] is Connection)
            {
               p = Children.Count - 2;
            }
         }

         for (int i = 0; i < n; i++)
         {
            UIElement item = canvas.Children[0];
            if (item is Handle)
            {
               Handle h = item as Handle;
               canvas.Children.Remove(h);

               h.Owner = this;
               m_handles.Add(h);
               if (p >= 0)
               {
                  Children.Insert(p, h);
               }
               else
               {
                  Children.Add(h);
               }
            }
         }
      }
      #endregion

      #region Port oriented commands
      /// <summary>
      /// Shows the connectors matching porttype. Mode 0 shows them all, a connector with negative
      /// IOtype is always shown, and otherwise mode must equal IOtype + 1, so mode 2 shows
      /// connectors with IOtype 1.
      /// </summary>
      public void ShowConnectors(int mode, string porttype)
      {
         if (m_connectors == null)
         {
            return;
         }
         
         foreach (Connector c in m_connectors)
         {
            if (c.PortType == porttype)
            {
               if (mode == 0 || c.IOtype < 0 || mode == (c.IOtype+1))
               {
                  c.Owner = this;
                  c.Visibility = Visibility.Visible;
               }
            }
         }
      }

      public void HideConnectors()
      {
         if (m_connectors == null)
         {
            return;
         }
         foreach (Connector c in m_connectors)
         {
            c.Visibility = Visibility.Hidden;
         }
      }

      /// <summary>
      /// Cycles marking. An unmarked stream gets the container's highlight color, a stream marked
      /// in another color is recolored, and a stream already marked in the current color loses its
      /// marker. Update is needed in the first two cases because the marker element is produced by
      /// the regenerated XAML and added to the marker layer there.
      /// </summary>
      public void ToggleMarked()
      {
         if (string.IsNullOrEmpty(PfsStream.Marked))
         {
            PfsStream.Marked = m_container.HighlightColor;
            Update();
         }
         else if (PfsStream.Marked != m_container.HighlightColor)
         {
            PfsStream.Marked = m_container.HighlightColor;
            Update();
         }
         else
         {
            m_container.MarkerLayer.Delete(ID);
            PfsStream.Marked = null;
         }
      }
      #endregion

      #region User interaction
      /// <summary>
      /// Nothing happens while the container is locked. A hovered label starts a label drag.
      /// Without touch input, a displayed connection end starts a connection drag, with the sink
      /// end taking priority over the source. In Find mode the click toggles the mark.
      /// </summary>
      protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
      {
         if (m_container.Locked)
         {
            return;
         }

         if (Label != null && Label.Entered)
         {
            m_container.DragLabel(Label, 0, 0);
            return;
         }

         if (!m_bTouchDown)
         {
            if ((SourceConnection != null && SourceConnection.Displayed)
               || (SinkConnection != null && SinkConnection.Displayed))
            {
               if (SinkConnection != null && SinkConnection.Displayed)
               {
                  m_container.DragConnection(SinkConnection);
               }
               else
               {
                  m_container.DragConnection(SourceConnection);
               }
               return;
            }
         }

         if (Container.CursorMode == (int)CursorModeEnum.Find)
         {
            ToggleMarked();
         }

         // For touch input the event is marked handled so it does not bubble further; the command
         // panel opens on release.
         if (m_bTouchDown)
         {
            e.Handled = true;
         }
      }

      /// <summary>
      /// Selects the hovered label, then the hovered diamond, and otherwise the stream itself. A
      /// touch release also opens the stream command panel and ends the touch state.
      /// </summary>
      protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
      {
         if (m_container != null)
         {
            if (m_container.Locked)
            {
               return;
            }

            if (Label != null && Label.Entered)
            {
               m_container.ObjSelected(Label);
            }
            else if (Diamond != null && Diamond.Entered)
            {
               m_container.ObjSelected(Diamond);
            }
            else
            {
               m_container.ObjSelected(this);
            }
         }

         if (m_bTouchDown)
         {
            m_container.ShowStreamCommandPanel(this, e);
            m_bTouchDown = false;
         }
      }

      /// <summary>
      /// Hides the block command panel, switches to selection mode and selects the split piece
      /// under the pointer, or this stream when LocateStream finds none. The command panel is still
      /// opened for this stream, and the event is always marked handled.
      /// </summary>
      protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
      {
         if (DismissSelection)
         {
            DismissSelection = false;
            return;
         }

         m_container.ShowBlockCommandPanel(false, null);
         if (!m_container.Locked)
         {
            m_container.SetCursorMode((int)CursorModeEnum.Selection);
            Point pt = e.GetPosition(m_container);
            Stream stream = LocateStream(pt.X, pt.Y);
            if (stream == null)
            {
               stream = this;
            }
            m_container.ObjSelected(stream);
            m_container.ShowStreamCommandPanel(this, e);
         }
         e.Handled = true;
      }

      /// <summary>
      /// For non-edge streams, a displayed connection end or a hovered label sets m_bDisableTimer
      /// and stops further handling. Otherwise the branches run in priority order: pick-up mode,
      /// splitting in auto-connect mode, selection mode and Find mode.
      /// </summary>
      protected override void OnMouseEnter(MouseEventArgs e)
      {
         base.OnMouseEnter(e);

         if (!(PfsStream is Edge))
         {
            if ((SourceConnection != null && SourceConnection.Displayed)
               || (SinkConnection != null && SinkConnection.Displayed)
               || (Label != null && Label.Entered))
            {
               m_bDisableTimer = true;
               return;
            }
         }

         m_bDisableTimer = false;

         if (m_container != null)
         {
            // In pick-up mode the child-0 line turns red as feedback.
            if (m_container.CanPickUp(this, true))
            {
               Polyline pl = Children[0] as Polyline;
               if (pl != null)
               {
                  pl.Stroke = Brushes.Red;
                  return;
               }
            }
            else if (CanSplit() && m_container.CanAutoConnect(-1, false))
            {
               Polyline pl = Children[0] as Polyline;
               if (pl != null)
               {
                  pl.Stroke = Brushes.Red;
                  if (m_container.MyCursor != null)
                  {
                     char src, sink;
                     Point pt = e.GetPosition(pl);
                     int cx = (int)pt.X, cy = (int)pt.Y;

                     int side = PfsStream.GetOrientation(ref cx, ref cy, out src, out sink, 1);

                     m_container.MyCursor.SetOrientation(side);
                     m_bOnSplit = true;
                     m_nMouseSide = 0;
                     pl.Opacity = 0.5;
                     return;
                  }
               }
            }
            else if (m_container.CursorMode == (int)CursorModeEnum.Selection)   // Toggle Handles
            {
               m_bBrowsed = true;
               int child = PfsStream.HasSolid ? 2 : 1;
               Polyline pl = Children[child] as Polyline;
               if (pl != null)
               {
                  if (!(Parent is Group))
                  {
                     if (m_pfsStream.ShownProperty == 0)
                     {
                        pl.StrokeThickness = pl.StrokeThickness * 2;
                     }
                     else
                     {
                        pl.StrokeThickness += 2;
                     }
                  }

                  ShowHandles(true);
                  return;
               }
            }
            else if(m_container.CursorMode == (int)CursorModeEnum.Find)
            {
               if (e.LeftButton == MouseButtonState.Pressed)
               {
                  ToggleMarked();
                  return;
               }
               else if(!Highlighted)
               {
                  Highlight(Brushes.Purple);
               }
            }
         }
      }

      /// <summary>
      /// Finds which side of the line the pointer is on. A segment counts as crossed when the
      /// pointer lies strictly between its endpoints on one axis and within 3 units of it on the
      /// other. For segment (0,10)-(50,10) and pointer (20,8): (0-20)*(50-20) = -600 is negative,
      /// |10-8| = 2, and 8 &lt; 10, so side is -1. The first matching segment decides.
      /// </summary>
      protected override void OnMouseMove(MouseEventArgs e)
      {
         if (m_bOnSplit)
         {
            int side = 0;
            Polyline pl = Children[0] as Polyline;
            Point pt = e.GetPosition(pl);

            for (int i = 0; i < pl.Points.Count - 1; i++)
            {
               if ((pl.Points[i].X - pt.X) * (pl.Points[i + 1].X - pt.X) < 0)
               {
                  if (Math.Abs(pl.Points[i].Y - pt.Y) < 3)
                  {
                     if (pt.Y < pl.Points[i].Y)
                     {
                        side = -1;
                     }
                     else
                     {
                        side = 1;
                     }
                     break;
                  }
               }
               if ((pl.Points[i].Y - pt.Y) * (pl.Points[i + 1].Y - pt.Y) < 0)
               {
                  if (Math.Abs(pl.Points[i].X - pt.X) < 3)
                  {
                     if (pt.X < pl.Points[i].X)
                     {
                        side = -1;
                     }
                     else
                     {
                        side = 1;
                     }
                     break;
                  }
               }
            }
            // A side of 0, meaning no segment is close enough, keeps the previous side, and the
            // cursor is only updated on a change.
            if (side != 0 && side != m_nMouseSide)
            {
               m_nMouseSide = side;
               if (m_container.MyCursor != null)
               {
                  m_container.MyCursor.ShowPort(m_nMouseSide);
               }
            }
         }

         base.OnMouseMove(e);
      }

      /// <summary>
      /// Undoes what OnMouseEnter did, using the same branch order, and skips everything if another
      /// handler already marked the event handled.
      /// </summary>
      protected override void OnMouseLeave(MouseEventArgs e)
      {
         base.OnMouseLeave(e);

         if (e.Handled)
         {
            return;
         }

         if (m_container != null)
         {
            if (m_container.CanPickUp(this, false))
            {
               UnHighlight();
               return;
            }
            else if (CanSplit() && m_container.CanAutoConnect(-1, false))
            {
               Polyline pl = Children[0] as Polyline;
               if (pl != null)
               {
                  if (m_container.MyCursor != null)
                  {
                     m_container.MyCursor.ShowPort(0);
                     m_bOnSplit = false;
                     m_container.MyCursor.SetOrientation(0);
                  }
                  pl.Stroke = Brushes.Transparent;
                  pl.Opacity = 1.0;
               }
               return;
            }
            else if ((m_container.CursorMode == (int)CursorModeEnum.Selection) && m_bBrowsed)
            {   // ToggleHandles
               m_bBrowsed = false;
               int child = PfsStream.HasSolid ? 2 : 1;
               Polyline pl = Children[child] as Polyline;
               if (pl != null)
               {
                  if (!(Parent is Group))
                  {
                     if (m_pfsStream.ShownProperty == 0)
                     {
                        if (m_pfsStream is Edge)
                        {
                           pl.StrokeThickness /= 2;
                        }
                        else
                        {
                           Binding bind = new Binding();
                           bind.XPath = "StrokeThickness";
                           pl.SetBinding(Polyline.StrokeThicknessProperty, bind);
                        }
                     }
                     else
                     {
                        pl.StrokeThickness -= 2;
                     }
                  }
                  ShowHandles(false);
                  return;
               }
            }
            else if (m_container.CursorMode == (int)CursorModeEnum.Find)
            {
               if (!Highlighted)
               {
                  UnHighlight();
               }
            }
         }
      }

      /// <summary>
      /// dx and dy are total offsets from the drag start, not increments, because they are assigned
      /// to the transform. A split piece ignores the call unless it comes from its base with
      /// checkbase false, so the whole group moves together.
      /// </summary>
      public void DragMove(double dx, double dy, bool checkbase=true)
      {
         if(checkbase && PfsStream.m_baseStream!=null)
         {
            return;
         }

         if (RenderTransform is TranslateTransform)
         {
            TranslateTransform transform = (TranslateTransform)RenderTransform;
            transform.X = dx;
            transform.Y = dy;
         }

         if (PfsStream.m_splitStreams != null)
         {
            int n = PfsStream.m_splitStreams.Count;
            for (int i = 0; i < n; i++)
            {
               pfslib.Stream pfs = PfsStream.m_splitStreams[i];
               Stream gui = (Stream)m_container.SearchObject(pfs.GetID(), (int)Pfsobj.PfsType.Stream);
               if (gui != null)
               {
                  gui.DragMove(dx, dy, false);
               }
            }
         }
      }

      /// <summary>
      /// Clears the temporary drag offset on the base stream and every split piece, following the
      /// same forwarding rule as DragMove.
      /// </summary>
      public void EndDrag(bool checkbase = true)
      {
         if (checkbase && PfsStream.m_baseStream != null)
         {
            return;
         }

         if (RenderTransform is TranslateTransform)
         {
            TranslateTransform transform = (TranslateTransform)RenderTransform;
            transform.X = 0;
            transform.Y = 0;
         }

         if (PfsStream.m_splitStreams != null)
         {
            int n = PfsStream.m_splitStreams.Count;
            for (int i = 0; i < n; i++)
            {
               pfslib.Stream pfs = PfsStream.m_splitStreams[i];
               Stream gui = (Stream)m_container.SearchObject(pfs.GetID(), (int)Pfsobj.PfsType.Stream);
               if (gui != null)
               {
                  gui.EndDrag(false);
               }
            }
         }
      }

      /// <summary>
      /// A split piece has no handles of its own; it asks its Group to order it against the base
      /// stream and shows the base's handles, but only when both the base and the Group are found.
      /// </summary>
      internal override void ShowHandles(bool bShow)
      {
         if (PfsStream.m_baseStream == null)
         {
            base.ShowHandles(bShow);
         }
         else
         {
            Stream baseStream = (Stream)m_container.SearchObject(PfsStream.m_baseStream.GetID(), (int)Pfsobj.PfsType.Stream);
            if (baseStream != null && Group != null)
            {
               Group.EnsureOrder(baseStream, this);
               baseStream.ShowHandles(bShow);
            }
         }
      }
      #endregion

      #region Routing
      /// <summary>
      /// streamindex 0 addresses this stream's own route and streamindex k &gt; 0 addresses split
      /// k-1; a split piece forwards the question to its base stream.
      /// </summary>
      internal pfslib.Vector GetVector(int ith, int streamindex)
      {
         if (PfsStream.m_baseStream != null)
         {
            return ((Stream)m_container.SearchObject(PfsStream.m_baseStream.GetID(), (int)Pfsobj.PfsType.Stream)).GetVector(ith, streamindex);
         }

         if (streamindex > 0 && PfsStream.m_splitStreams != null && PfsStream.m_splitStreams.Count>0)
         {
            return PfsStream.m_splitStreams[streamindex - 1].GetVector(ith);
         }
         else
         {
            return PfsStream.GetVector(ith);
         }
      }

      /// <summary>
      /// Inside a split (ith &gt; 1) the previous vector lies on the same split. For ith 0 or 1 it
      /// comes from the preceding piece, which is split k-2 or the base stream for k = 1, taking
      /// its next-to-last vector index Count - 2. A preceding split with only two route points is
      /// skipped by recursing one piece back.
      /// </summary>
      internal pfslib.Vector GetPrevVector(int ith, int streamindex)
      {
         if (PfsStream.m_baseStream != null)
         {
            return ((Stream)m_container.SearchObject(PfsStream.m_baseStream.GetID(), (int)Pfsobj.PfsType.Stream)).GetPrevVector(ith, streamindex);
         }

         if (streamindex != 0 && PfsStream.m_splitStreams != null && PfsStream.m_splitStreams.Count > 0)
         {
            if (ith > 1)
            {
               return PfsStream.m_splitStreams[streamindex - 1].GetVector(ith - 1);
            }
            else
            {
               pfslib.Stream inlet;
               if (streamindex > 1)
               {
                  inlet = PfsStream.m_splitStreams[streamindex - 2];
               }
               else
               {
                  inlet = PfsStream;
               }

               // For streamindex 2, ith 1 and split 0 holding 4 route points, the result is
               // split0.GetVector(2); with only 2 points the call recurses with streamindex 1.
               if (inlet.m_baseStream != null && inlet.m_Route[0].Count == 2)
               {
                  return GetPrevVector(0, streamindex - 1);
               }
               else
               {
                  return inlet.GetVector(inlet.m_Route[0].Count - 2);
               }
            }
         }
         else
         {
            return PfsStream.GetVector(ith - 1);
         }
      }

      /// <summary>
      /// Returns the vector after ith, crossing into the next split piece at a piece's end. A split
      /// piece forwards the question to its base stream.
      /// </summary>
      internal pfslib.Vector GetNextVector(int ith, int streamindex)
      {
         if (PfsStream.m_baseStream != null)
         {
            return ((Stream)m_container.SearchObject(PfsStream.m_baseStream.GetID(), (int)Pfsobj.PfsType.Stream)).GetNextVector(ith, streamindex);
         }

         int n = 0;
         if (PfsStream.m_splitStreams != null)
         {
            n = PfsStream.m_splitStreams.Count;
         }

         // For split k, nr is the route length of split k-1, reduced by one unless it is the last
         // split. With split 0 holding 4 points and more splits following, nr is 3: ith 1 gives
         // split0.GetVector(2), and ith 2 moves on to split1.GetVector(1).
         if (streamindex != 0 && PfsStream.m_splitStreams != null && n >= streamindex)
         {
            pfslib.Stream inlet = PfsStream.m_splitStreams[streamindex - 1];
            int nr = inlet.m_Route[0].Count;
            if (streamindex != PfsStream.m_splitStreams.Count)
            {
               nr -= 1;
            }
            if ((ith + 1) < nr)
            {
               return inlet.GetVector(ith + 1);
            }
            else
            {
               inlet = PfsStream.m_splitStreams[streamindex];
               return inlet.GetVector(1);
            }
         }

         // At the base stream's last vector, the walk moves into the splits, skipping those with
         // only two route points but never past the last split, and returns the first vector of
         // the one reached.
         if (PfsStream.m_Route[0].Count - 1 == ith + 1 && PfsStream.m_splitStreams != null && n > streamindex)
         {
            pfslib.Stream inlet = PfsStream.m_splitStreams[streamindex];
            while (streamindex < n - 1 && inlet.m_Route[0].Count == 2)
            {
               inlet = PfsStream.m_splitStreams[++streamindex];
            }
            return inlet.GetVector(1);
         }

         return PfsStream.GetVector(ith + 1);
      }
      #endregion

      #region Utilities
      /// <summary>
      /// Preview events tunnel before child handlers, so the container learns which stream is being
      /// split before a child element sees the press; the release does the same with argument -1.
      /// </summary>
      protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
      {
         if (m_container.CanAutoConnect(0, false) && CanSplit())
         {
            m_container.SetSplittingStream(this);
         }
         base.OnPreviewMouseDown(e);
      }

      protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
      {
         if (m_container.CanAutoConnect(-1, false) && CanSplit())
         {
            m_container.SetSplittingStream(this);
         }
         base.OnPreviewMouseUp(e);
      }

      /// <summary>
      /// Only edges that are control streams refuse to be split; every other stream can be split.
      /// </summary>
      bool CanSplit()
      {
         if (PfsStream is Edge
            && PfsStream.IsControlStream)
         {
            return false;
         }
         return true;
      }

      /// <summary>
      /// Restores the child-0 line to transparent at full opacity, undoing both highlight methods
      /// and the hover feedback.
      /// </summary>
      internal override void UnHighlight()
      {
         Polyline pl = Children[0] as Polyline;
         if (pl != null)
         {
            pl.Stroke = Brushes.Transparent;
            pl.Opacity = 1.0;
         }
      }
      #endregion

      #region Preview
      /// <summary>
      /// True between a mouse press and release on the popup; only then does moving the mouse
      /// reposition it.
      /// </summary>
      protected bool m_bPopupDragged;
      /// <summary>
      /// Set through PropertyChanged; Preview clears it and discards the old popup so the next one
      /// shows fresh values.
      /// </summary>
      bool m_bPropertyChanged;

      /// <summary>
      /// Opens the hover preview for process streams, skipping AutoStream cursor mode and edges.
      /// The popup is built once and then reused: an open popup is left alone, and a closed one
      /// only gets its three text lines refreshed. Indices 0, 1 and 2 of ToolTipText fill the flow
      /// rate, temperature and pressure fields.
      /// </summary>
      internal override void Preview()
      {
         if (m_container.CursorMode == (int)CursorModeEnum.AutoStream)
         {
            return;
         }

         if (PfsStream is Edge)
         {
            return;
         }

         if (m_bPropertyChanged)
         {
            m_bPropertyChanged = false;
            m_popup = null;
         }

         if (m_popup == null)
         {
            m_popup = new Popup();
            m_popup.MouseLeave += m_popup_MouseLeave;

            m_popup.MouseDown += m_popup_MouseDown;
            m_popup.MouseUp += m_popup_MouseUp;
            m_popup.MouseMove += m_popup_MouseMove;

            m_ctrl = new StreamPreview(m_popup);

            m_ctrl.Width = 340;
            m_ctrl.Height = 300;
            m_ctrl.Background = Brushes.White;

            m_ctrl.StreamID.Text = m_ID;
            m_ctrl.FlowRate.Text = m_pfsStream.ToolTipText(null, 0);
            m_ctrl.Temperature.Text = m_pfsStream.ToolTipText(null, 1);
            m_ctrl.Pressure.Text = m_pfsStream.ToolTipText(null, 2);

            int level;
            // A negative property level means no gauge. The needle angle is level - 135, and the
            // needle path points up at angle 0, so level 135 points straight up and level 0 is
            // rotated 135 degrees counter-clockwise.
            level = m_container.CurrentFlowsheet.PropertyLevel(1, m_pfsStream.StreamProperty(1));
            if (level >= 0)
            {
               AddGauge(30, 50, 0, level - 135);
            }

            level = m_container.CurrentFlowsheet.PropertyLevel(2, m_pfsStream.StreamProperty(2));
            if (level >= 0)
            {
               AddGauge(20, 50, 1, level - 135);
            }

            // The pie chart call also returns composition data as XML text, which becomes the
            // document of the CompoData provider; when it is empty the PSD chart takes the pie
            // chart's space.
            string data = AddPieChart();
            if (!string.IsNullOrEmpty(data))
            {
               XmlDocument doc = new XmlDocument();
               doc.LoadXml(data);
               XmlDataProvider compodata = m_ctrl.Resources["CompoData"] as XmlDataProvider;
               compodata.Document = doc;
            }

            AddPSDChart(string.IsNullOrEmpty(data));

            m_popup.Child = m_ctrl;
            m_popup.Placement = PlacementMode.MousePoint;
         }
         else if (m_popup.IsOpen)
         {
            return;
         }
         else
         {
            m_ctrl.FlowRate.Text = m_pfsStream.ToolTipText(null, 0);
            m_ctrl.Temperature.Text = m_pfsStream.ToolTipText(null, 1);
            m_ctrl.Pressure.Text = m_pfsStream.ToolTipText(null, 2);
         }

         // The offsets, the drag flag and Persistent are reset on every opening, so a previously
         // dragged popup reappears near the mouse and closes again when the mouse leaves.
         m_popup.HorizontalOffset = 30;
         m_popup.VerticalOffset = -30;
         m_bPopupDragged = false;
         m_ctrl.Persistent = false;
         m_popup.IsOpen = true;
      }

      /// <summary>
      /// Only edges that belong to a group get a menu: PipelineMenu for Pipeline groups and
      /// LoopMenu for any other group type.
      /// </summary>
      internal override void SetupContextMenu()
      {
         if (PfsStream is Edge)
         {
            Edge pipe = (Edge)PfsStream;
            if (pipe.GroupType == null)
            {
               return;
            }

            string menuid = pipe.GroupType == "Pipeline" ? "PipelineMenu" : "LoopMenu";
            MakeContextMenu(menuid);
         }
      }

      /// <summary>
      /// The new offset is the stored base plus the pointer position. An offset of 30 with the
      /// pointer at 100 gives a base of -70, so moving the pointer to 150 puts the popup at 80.
      /// </summary>
      protected void m_popup_MouseMove(object sender, MouseEventArgs e)
      {
         if (m_bPopupDragged)
         {
            Point pt = e.GetPosition(m_container.PfsPanel);
            m_popup.HorizontalOffset = m_popupBaseX + pt.X;
            m_popup.VerticalOffset = m_popupBaseY + pt.Y;
         }
      }

      protected double m_popupBaseX;
      protected double m_popupBaseY;

      /// <summary>
      /// Ends the popup drag and tells the container that no popup is being dragged any more.
      /// </summary>
      protected void m_popup_MouseUp(object sender, MouseButtonEventArgs e)
      {
         m_bPopupDragged = false;
         m_container.DragPopup(null, e);
      }

      /// <summary>
      /// Pressing the popup makes it persistent so MouseLeave no longer closes it, and stores the
      /// offset minus the pointer position as the drag base.
      /// </summary>
      private void m_popup_MouseDown(object sender, MouseButtonEventArgs e)
      {
         m_ctrl.Persistent = true;
         m_bPopupDragged = true;
         Point pt = e.GetPosition(m_container.PfsPanel);
         m_popupBaseX = m_popup.HorizontalOffset - pt.X;
         m_popupBaseY = m_popup.VerticalOffset - pt.Y;
         m_container.DragPopup(m_popup, e);
      }

      /// <summary>
      /// Without a pie chart the PSD chart is generated with sdy 90 and va 120 instead of 140 and
      /// 90. The first generated element goes into the same panel that holds the pie chart.
      /// </summary>
      private void AddPSDChart(bool bNoPieChart)
      {
         int sdx = 70;
         int sdy = 140;
         int va = 90;

         if (bNoPieChart)
         {
            sdy = 90;
            va = 120;
         }

         MemoryStream str = new MemoryStream();
         StreamWriter writer = new StreamWriter(str);
         m_pfsStream.GenPSDChart(m_container.CurrentFlowsheet.Env, writer, sdx, sdy, va, true, false);
         writer.Flush();
         str.Position = 0;

         Canvas canvas = XamlReader.Load(str) as Canvas;

         if (canvas.Children.Count > 0)
         {
            UIElement item = canvas.Children[0];
            canvas.Children.Remove(item);
            m_ctrl.PieChart.Children.Add(item);
         }
      }

      /// <summary>
      /// Streams with solids use sdy 40 and va 40. When GenPieChart returns null or empty text,
      /// nothing is parsed or added, and the empty result tells Preview to lay the PSD chart out
      /// alone.
      /// </summary>
      private string AddPieChart()
      {
         int sdx = 70;
         int sdy = 90;
         int va = 50;

         if (PfsStream.HasSolid)
         {
            sdy = 40;
            va = 40;
         }
         MemoryStream str = new MemoryStream();
         StreamWriter writer = new StreamWriter(str);
         string result = m_pfsStream.GenPieChart(m_container.CurrentFlowsheet.Env, writer, sdx, sdy, va);
         writer.Flush();
         str.Position = 0;

         if (string.IsNullOrEmpty(result))
         {
            return result;
         }

         Canvas canvas = XamlReader.Load(str) as Canvas;

         if (canvas.Children.Count > 0)
         {
            UIElement item = canvas.Children[0];
            canvas.Children.Remove(item);
            m_ctrl.PieChart.Children.Add(item);
         }

         return result;
      }
      /// <summary>
      /// Builds the gauge XAML by hand: a group translated to (cx, cy) holding a filled arc from
      /// (-20,20) to (20,20) with radius 28, the same arc stroked with a gradient, and a needle
      /// rotated by angle. Type 0 uses red tones and goes into TempChart, and any other type uses
      /// blue tones and goes into PressChart.
      /// </summary>
      private void AddGauge(int cx, int cy, int type, int angle)
      {
         string data;

         data = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\r\n";
         data += "<Canvas>\r\n";
         data += "<Canvas.RenderTransform>\r\n";
         data += "<TranslateTransform X=\"" + cx.ToString() + "\" Y=\"" + cy.ToString() + "\"/>\r\n";
         data += "</Canvas.RenderTransform>\r\n";

         data += "<Path Data=\"M -20,20 A 28,28 0 1 1 20,20\" Fill=\"" + (type == 0 ? "#FFEEEE" : "#EEEEFF") + "\"/>";
         data += "<Path Data=\"M -20,20 A 28,28 0 1 1 20,20\" StrokeThickness=\"3\" >";
         data += "<Path.Stroke><LinearGradientBrush StartPoint=\"0,0\" EndPoint=\"1,0\"><LinearGradientBrush.GradientStops>";
         if (type == 0)
         {
            data += "<GradientStop Color=\"#FFCCCC\" Offset=\"0.0\" /><GradientStop Color=\"#FF0000\" Offset=\"1.0\" />";
         }
         else
         {
            data += "<GradientStop Color=\"#CCCCFF\" Offset=\"0.0\" /><GradientStop Color=\"#0000FF\" Offset=\"1.0\" />";
         }
         data += "</LinearGradientBrush.GradientStops></LinearGradientBrush></Path.Stroke>";
         data += "</Path>";

         data += "<Canvas>\r\n";
         data += "<Canvas.RenderTransform>\r\n";
         data += "<RotateTransform Angle=\"" + angle.ToString() + "\"/>\r\n";
         data += "</Canvas.RenderTransform>\r\n";
         data += "<Path Data=\"M 0,10 L -3,3 L 0,-28 L 3,3 Z\" Fill=\"" + (type == 0 ? "Red" : "Blue") + "\" />";
         data += "</Canvas>\r\n";

         data += "</Canvas>\r\n";
         data += "</Canvas>\r\n";

         MemoryStream str = new MemoryStream();
         StreamWriter writer = new StreamWriter(str);
         writer.WriteLine(data);
         writer.Flush();
         str.Position = 0;

         Canvas canvas = XamlReader.Load(str) as Canvas;
         if (canvas.Children.Count > 0)
         {
            UIElement item = canvas.Children[0];
            canvas.Children.Remove(item);
            if (type == 0)
            {
               m_ctrl.TempChart.Children.Add(item);
            }
            else
            {
               m_ctrl.PressChart.Children.Add(item);
            }
         }
      }

      /// <summary>
      /// A popup that the user has not pressed (Persistent false) closes as soon as the mouse
      /// leaves it.
      /// </summary>
      void m_popup_MouseLeave(object sender, MouseEventArgs e)
      {
         if (!m_ctrl.Persistent)
         {
            m_popup.IsOpen = false;
         }
      }
      #endregion
   }
}
