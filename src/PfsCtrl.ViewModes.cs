/*
 * Binds loaded view blocks and streams to their model objects in the current flowsheet, and
 * switches the control's cursor modes. It also shows and hides display layers (annotations, IDs,
 * page breaks, grid, scale, global stream data and composition charts), filters objects by
 * section, and runs the icon-editing, reconnect and context-menu commands. Most methods act on
 * state shared across the control: m_curCursorMode, m_bLocked, the model flowsheets m_flowsheet
 * and m_curFlowsheet, the Objects collection, and the canvases m_displaycanvas and PfsPanel.
 * SetCursorMode always clears the previous mode's cursor element (and the cover rectangle when
 * leaving mode 20) before applying the new mode. LockFlowsheet returns to Selection mode before it
 * changes the lock.
 */
using IconCtrl;
using pfsicon;
using pfslib;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;

namespace PfsCtrl
{
	public partial class PfsCtrl : UserControl
	{
		/// <summary>
		/// Attaches a view block to the model block that has the same ID and wires up each child.
		/// Icons are registered, given a context and a context menu. A Label becomes the block's
		/// label. Nozzles are loaded and added. When no model block is found, PfsBlock is left as
		/// it was and smart icons are not loaded.
		/// </summary>
		public void MapPfsBlock(Block block)
		{
			block.Container = this;
			pfslib.Block pfsBlock = m_curFlowsheet.SearchBlock(block.ID, 1);
			if (pfsBlock != null)
			{
				block.PfsBlock = pfsBlock;
			}
			foreach (UIElement uielement in block.Children)
			{
				if (uielement is Icon)
				{
					Icon icon = (Icon)uielement;
					block.AddIcon(icon);
					// Smart icons take their context from the model block and load from its icon
					// XML. When the model has no smart context, the icon's own context is used; with
					// no model block found there is nothing to load it from.
					if (icon.SmartIcon && pfsBlock != null)
					{
						if (pfsBlock.SmartIconContext != null)
						{
							icon.SmartIconContext = pfsBlock.SmartIconContext;
						}
						else
						{
							icon.SmartIconContext = pfsBlock.Icon.Context;
						}
						icon.LoadSmartIcon(pfsBlock.Icon.XmlNode, Flowsheet.IconLib.GradientsNode, pfsBlock);
					}
					// Owner and Context are set after any smart-icon load; SetupContextMenu runs
					// once for each icon child.
					icon.Owner = block;
					icon.Context = m_iconattrib.DocumentElement;
					block.SetupContextMenu();
				}
				else if (uielement is Label)
				{
					Label label = (Label)uielement;
					label.Container = this;
					block.Label = label;
				}
				else if (uielement is Nozzle)
				{
					Nozzle nozzle = (Nozzle)uielement;
					// Load runs first; the icon context is set only if the nozzle has an icon
					// afterwards.
					nozzle.Load();
					if (nozzle.Icon != null)
						nozzle.Icon.Context = m_iconattrib.DocumentElement;
					block.AddNozzle(nozzle);
				}
			}
		}

		/// <summary>
		/// Attaches a view stream to the model object with the same ID, but only when that object
		/// is a pfslib.Stream. It then moves the stream's marker to the marker layer and splits the
		/// remaining children into connections and labels; signal lines load their own children.
		/// </summary>
		public void MapPfsStream(Stream stream)
		{
			stream.Container = this;
			pfslib.Stream pfsStream = m_curFlowsheet.SearchBlock(stream.ID, 2) as pfslib.Stream;
			if (pfsStream != null)
			{
				stream.PfsStream = pfsStream;
			}
			foreach (UIElement uielement in stream.Children)
			{
				if (uielement is Marker)
				{
					// Changing Children invalidates the foreach enumerator, so the loop breaks
					// right after the removal; only the first Marker child is moved.
					stream.Children.Remove(uielement);
					MarkerLayer.Add((Marker)uielement);
					break;
				}
			}
			if (stream is SignalLine)
			{
				((SignalLine)stream).Load(this);
			}
			else
			{
				foreach (UIElement child in stream.Children)
				{
					if (child is Connection)
					{
						Connection connection = (Connection)child;
						// Any Side other than exactly "Source", null included, is taken as the
						// sink; if several connections share a side, the last one wins.
						if (connection.Side == "Source")
						{
							stream.SourceConnection = connection;
						}
						else
						{
							stream.SinkConnection = connection;
						}
					}
					else
					{
						if (child is Label)
						{
							Label label = (Label)child;
							label.Container = this;
							// For an edge, a label flagged Diamond becomes the diamond and any
							// other becomes the label, and each gets the model text matching its
							// Index. For any other stream, or with no model stream, every label is
							// assigned to Label and no text is looked up.
							if (pfsStream is pfslib.Edge)
							{
								if (label.Diamond)
								{
									stream.Diamond = label;
								}
								else
								{
									stream.Label = label;
								}
								label.PfsText = pfsStream.SearchText(label.Index);
							}
							else
							{
								stream.Label = label;
							}
						}
					}
				}
			}
			// Built after the children are mapped, so the menu sees the final connections and
			// labels.
			stream.SetupContextMenu();
		}

		/// <summary>
		/// Only stores the mode; nothing is redrawn here.
		/// </summary>
		public void SetHighlightMode(int mode)
		{
			m_highlightmode = mode;
		}

		/// <summary>
		/// Mode numbers come from CursorModeEnum or are plain literals. While the flowsheet is
		/// locked, only modes 1, 2, 20 and Selection are accepted; any other request returns at
		/// once and the current mode stays.
		/// </summary>
		public void SetCursorMode(int mode)
		{
			if (m_bLocked && mode != 1 && mode != 2 && mode != (int)CursorModeEnum.Selection && mode != 20)
			{
				return;
			}
			
			// Drops the AutoStream cursor element, so the panel never holds more than one.
			if (m_myCursor != null)
			{
				PfsPanel.Children.Remove(m_myCursor);
			}
			m_myCursor = null;
			
			// Leaving mode 20 takes m_coverRect back off the panel and fires PanOn.
			if (mode != 20 && m_curCursorMode == 20)
			{
				PfsPanel.Children.Remove(m_coverRect);
				FireEvent("PanOn", "True");
			}
			
			if (mode == (int)CursorModeEnum.AutoStream)
			{

				if (m_bClickToConnect)
				{
					m_activeFlowsheet.HideConnectors();
				}
				Cursor = Cursors.Cross;
				MyCursor myCursor = new MyCursor();
				myCursor.SetIcon(this.IconLibrary, m_curIconName, m_curFlowsheet.Env);
				m_myCursor = myCursor;
				// Inserted at index 0, so with equal ZIndex it renders behind every other panel
				// child.
				PfsPanel.Children.Insert(0, myCursor);
				FireEvent("ArrowOn", "True");
			}
			else if (mode == (int)CursorModeEnum.InsertElement)
			{
				Cursor = Cursors.Cross;
			}
			else if (mode == 20)
			{
				// Adding m_coverRect only when entering mode 20 keeps a repeated call from adding
				// the same element to the panel twice, which WPF rejects.
				if (m_curCursorMode != 20)
				{
					Cursor = Cursors.Hand;
					PfsPanel.Children.Add(m_coverRect);
					FireEvent("ArrowOn", "True");
				}
			}
			else if (mode == (int)CursorModeEnum.ZoomArea)
			{
				Cursor = Cursors.SizeAll;
				FireEvent("ArrowOn", "True");
			}
			else if (mode == (int)CursorModeEnum.Find)
			{
				Cursor = Cursors.UpArrow;
			}
			else if (mode == 1)
			{
				Cursor = m_ZoomInCursor;
				FireEvent("ArrowOn", "True");
			}
			else if (mode == 2)
			{
				Cursor = m_ZoomOutCursor;
				FireEvent("ArrowOn", "True");
			}
			else if (mode == 3)
			{
				// Deselects, then, with click-to-connect, shows only the connectors matching
				// m_curIconName from its seventh character on; that name must therefore be at
				// least six characters long.
				if (m_curObject != null)
				{
					UnsetCurObject();
				}
				Cursor = m_ConnectCursor;
				if (m_bClickToConnect)
				{
					m_activeFlowsheet.HideConnectors();
					m_activeFlowsheet.ShowConnectors(0, m_curIconName.Substring(6));
				}
				FireEvent("ArrowOn", "True");
			}
			else if (mode == (int)CursorModeEnum.Selection)
			{
				Cursor = Cursors.Arrow;
				FireEvent("ArrowOn", "False");
				// Entering Selection mode rebuilds the selection handles.
				GetHandles();
			}
			else
			{
				Cursor = Cursors.Arrow;
			}
			// Stored only after the branches above, which compare against the previous mode.
			m_curCursorMode = mode;
			// For the kinetic-reaction icon type, connectors are hidden and CursorModeReset is
			// raised only on the return to Selection. For any other icon type it is raised for
			// every mode except AutoStream.
			if (m_icontype == (int)Block.IconTypeEnum.KineticReaction)
			{
				if (m_curCursorMode == (int)CursorModeEnum.Selection)
				{
					m_activeFlowsheet.HideConnectors();
					if (CursorModeReset != null)
					{
						CursorModeReset(this, new EventArgs());
					}
				}
			}
			else
			{
				if (m_curCursorMode != (int)CursorModeEnum.AutoStream)
				{
					if (CursorModeReset != null)
					{
						CursorModeReset(this, new EventArgs());
					}
				}
			}
		}

		/// <summary>
		/// Reloads the AutoStream cursor icon from the current icon name and library; does nothing
		/// when no such cursor exists.
		/// </summary>
		public void ReloadCursor()
		{
			if (m_myCursor != null)
			{
				m_myCursor.SetIcon(this.IconLibrary, m_curIconName, m_curFlowsheet.Env);
			}
		}

		private void MouseLeftClick(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Uses the combo's SelectedIndex as the mode number, so the item order must match the mode
		/// numbers. An index of -1 falls to the default arrow branch when the flowsheet is
		/// unlocked.
		/// </summary>
		private void ViewModeChange(object sender, RoutedEventArgs e)
		{
			ComboBox comboBox = sender as ComboBox;
			this.SetCursorMode(comboBox.SelectedIndex);
		}

		/// <summary>
		/// The flag is stored even when nothing is loaded yet. Annotations are Hidden rather than
		/// Collapsed, so they keep their layout space. Groups toggle their own annotations, and the
		/// drawing layer follows the same flag.
		/// </summary>
		public void ViewAnnotation(bool bOn)
		{
			m_bAnnotationOn = bOn;
			
			if (PfsPanel.Children.Count == 0)
			{
				return;
			}
			if (m_pfscanvas == null)
			{
				return;
			}
			
			foreach (UIElement uielement in m_pfscanvas.Children)
			{
				if (uielement is Annotation)
				{
					uielement.Visibility = (bOn ? Visibility.Visible : Visibility.Hidden);
				}
				else if (uielement is Group)
				{
					((Group)uielement).ToggleAnnotation(bOn);
				}
			}
			if (m_drawingLayer != null)
			{
				m_drawingLayer.Visible = bOn;
				FireEvent("Drawing", bOn.ToString());
			}
		}

		/// <summary>
		/// Stores the flag and reapplies visibility through SetVisibility.
		/// </summary>
		public void ViewID(bool bOn)
		{
			m_bIDOn = bOn;
			SetVisibility(false);
		}

		/// <summary>
		/// Creates the page-break overlay on first use and loads page settings only at that point.
		/// Showing it expands the panel 20 units past its extent on every side; an extent of
		/// (0,0,800,600) gives (-20,-20,820,620).
		/// </summary>
		public void PageBreakView(bool bOn)
		{
			if (m_pagebreak == null)
			{
				m_pagebreak = new PageBreak(this);
				if (m_pagesetting != null)
				{
					m_pagebreak.LoadPageSetting(m_pagesetting);
				}
			}
			if (bOn)
			{
				double xl;
				double yt;
				double xr;
				double yb;
				m_pagebreak.GetDimension(out xl, out yt, out xr, out yb);
				PfsPanel.Children.Add(m_pagebreak);
				ExpandPanel(xl - 20.0, yt - 20.0, xr + 20.0, yb + 20.0);
				return;
			}
			PfsPanel.Children.Remove(m_pagebreak);
		}

		/// <summary>
		/// Unlike PageBreakView, reloads the page settings into an existing overlay on every call.
		/// </summary>
		private void ResetPageBreak()
		{
			if (m_pagebreak == null)
			{
				m_pagebreak = new PageBreak(this);
			}
			if (m_pagesetting != null)
			{
				m_pagebreak.LoadPageSetting(m_pagesetting);
			}
		}

		public void LockFlowsheet(bool locked)
		{
			if (this.m_curCursorMode != (int)CursorModeEnum.Selection)
			{
				// Selection is accepted in any lock state, so the switch works whether this call
				// locks or unlocks.
				SetCursorMode((int)CursorModeEnum.Selection);
			}
			m_bLocked = locked;
			
			if (m_drawingLayer != null)
			{
				m_drawingLayer.Lock(locked);
			}
			// Locking ends any insert, hides both command panels, deselects, and clears and locks
			// the undo/redo history through events.
			if (locked) //Lock flow sheet
			{
				if (m_inInsert != null)
				{
					m_inInsert = null;
					FireEvent("InsertOff", "");
					SetCursorMode((int)CursorModeEnum.Selection);
				}
				ShowBlockCommandPanel(false, null);
				if (m_bStreamCommandPanelOn)
				{
					HideStreamCommandPanel();
				}
				UnsetCurObject();
				FireEvent("History", "UndoClear");
				FireEvent("History", "RedoClear");
				FireEvent("History", "UndoLock");
				FireEvent("History", "RedoLock");
			}
			else
			{
				// The undo and redo lists themselves are not cleared here, so on unlock Undo or
				// Redo is re-enabled whenever items remain.
				if (m_undolist != null && m_undolist.Items.Count > 0)
				{
					FireEvent("History", "UndoSet");
				}
				if (m_redolist != null && m_redolist.Items.Count > 0)
				{
					FireEvent("History", "RedoSet");
				}
				FireEvent("History", "UndoUnlock");
				FireEvent("History", "RedoUnlock");
			}
		}

		/// <summary>
		/// Opens a modal selector seeded with the current flag. Only when GetSelection returns true
		/// is the new flag stored in both the control and the model and the global-data elements
		/// rebuilt; the current show state is kept.
		/// </summary>
		public void StreamGlobalSelection()
		{
			StreamGlobalSelector streamGlobalSelector = new StreamGlobalSelector(m_streamGlobalFlag);
			streamGlobalSelector.ShowDialog();
			int streamGlobalFlag;
			if (streamGlobalSelector.GetSelection(out streamGlobalFlag))
			{
				m_streamGlobalFlag = streamGlobalFlag;
				m_flowsheet.GlobalDataFlag = m_streamGlobalFlag;
				UpdateStreamGlobal(false, m_bShowStreamGlobal);
			}
		}

		/// <summary>
		/// Changes visibility only; the elements are not regenerated.
		/// </summary>
		public void ViewGlobalData(bool bOn)
		{
			m_bShowStreamGlobal = bOn;
			m_flowsheet.ViewGlobalData = bOn;
			m_flowsheet.GlobalDataFlag = m_streamGlobalFlag;
			UpdateStreamGlobal(true, bOn);
		}

		/// <summary>
		/// With bToggle, each StreamGlobal on the display canvas becomes visible only if it is
		/// shown and its stream is visible in the environment. This expects every element's ID to
		/// match a loaded stream. Without bToggle, all elements are regenerated from the model.
		/// </summary>
		private void UpdateStreamGlobal(bool bToggle, bool bShow)
		{
			if (bToggle)
			{
				foreach (UIElement uielement in m_displaycanvas.Children)
				{
					if (uielement is StreamGlobal)
					{
						StreamGlobal streamGlobal = (StreamGlobal)uielement;
						Stream stream = (Stream)SearchObject(streamGlobal.ID, (int)Pfsobj.PfsType.Stream);
						uielement.Visibility = (bShow && stream.PfsStream.IsVisible(Flowsheet.Env) ? Visibility.Visible : Visibility.Hidden);
					}
				}
			}
			else
			{
				MemoryStream memoryStream = new MemoryStream();
				StreamWriter streamWriter = new StreamWriter(memoryStream);
				// The yy prefix maps to this assembly's PfsCtrl namespace, so generated elements
				// such as StreamGlobal resolve to its types.
				string text = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n";
				text += "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">";
				streamWriter.WriteLine(text);
				foreach (Pfsobj obj in Objects)
				{
					if (obj is Stream)
					{
						((Stream)obj).PfsStream.GenGlobalDataXaml(m_flowsheet, streamWriter, false, false);
					}
				}
				streamWriter.WriteLine("</Canvas>");
				// The writer is flushed and the stream rewound, so XamlReader sees all the written
				// text from the start.
				streamWriter.Flush();
				memoryStream.Position = 0L;
				Canvas canvas = XamlReader.Load(memoryStream) as Canvas;
				int count = canvas.Children.Count;
				// The count is taken first and index 0 is removed each pass, because each element
				// must leave the parsed canvas before it can join the display canvas. Children
				// other than StreamGlobal are dropped.
				for (int i = 0; i < count; i++)
				{
					UIElement child = canvas.Children[0];
					canvas.Children.Remove(child);
					if (child is StreamGlobal)
					{
						RefreshStreamGlobal((StreamGlobal)child);
					}
				}
			}
		}

		/// <summary>
		/// Replaces the stream's previous global-data element. If no stream matches the ID, nothing
		/// is added. Visibility is forced to Visible only when global data is on; otherwise the
		/// element keeps its own value.
		/// </summary>
		public void RefreshStreamGlobal(StreamGlobal global)
		{
			Stream stream = (Stream)SearchObject(global.ID, (int)Pfsobj.PfsType.Stream);
			if (stream != null)
			{
				if (stream.StreamGlobal != null)
				{
					m_displaycanvas.Children.Remove(stream.StreamGlobal);
				}
				stream.StreamGlobal = global;
				global.PfsCtrl = this;
				if (m_flowsheet.ViewGlobalData)
				{
					global.Visibility = Visibility.Visible;
				}
				m_displaycanvas.Children.Add(global);
			}
		}

		/// <summary>
		/// Applies the same replace pattern to the pie chart and the PSD chart. A null chart
		/// argument removes the existing chart and clears the stream's reference; stream must not
		/// be null.
		/// </summary>
		public void RefreshStreamCharts(Stream stream, Piechart piechart, PSDchart psdchart)
		{
			if (piechart != null)
			{
				if (stream.PieChart != null)
				{
					m_displaycanvas.Children.Remove(stream.PieChart);
				}
				stream.PieChart = piechart;
				piechart.PfsCtrl = this;
				if (m_flowsheet.ViewComposition)
				{
					piechart.Visibility = Visibility.Visible;
				}
				m_displaycanvas.Children.Add(piechart);
			}
			else
			{
				if (stream.PieChart != null)
				{
					m_displaycanvas.Children.Remove(stream.PieChart);
					stream.PieChart = null;
				}
			}
			if (psdchart != null)
			{
				if (stream.PSDchart != null)
				{
					m_displaycanvas.Children.Remove(stream.PSDchart);
				}
				stream.PSDchart = psdchart;
				psdchart.PfsCtrl = this;
				if (m_flowsheet.ViewComposition)
				{
					psdchart.Visibility = Visibility.Visible;
				}
				m_displaycanvas.Children.Add(psdchart);
			}
			else
			{
				if (stream.PSDchart != null)
				{
					m_displaycanvas.Children.Remove(stream.PSDchart);
					stream.PSDchart = null;
				}
			}
		}

		public void ViewComposition(Visibility visible)
		{
			// The model flag is set even when nothing is drawn, so later loads can use it.
			m_flowsheet.ViewComposition = visible == Visibility.Visible;
			
			if (PfsPanel.Children.Count == 0)
			{
				
				return;
			}
			if (m_displaycanvas == null)
			{
				
				return;
			}
			
			foreach (Pfsobj pfsobj in Objects)
			{
				
				if (pfsobj is Stream)
				{
					
					Stream stream = (Stream)pfsobj;
					// Charts of streams hidden in the current environment are left as they are.
					if (stream.PfsStream.IsVisible(Flowsheet.Env))
					{
						if (stream.PieChart != null)
						{
							
							stream.PieChart.Visibility = visible;
						}
						if (stream.PSDchart != null)
						{
							
							stream.PSDchart.Visibility = visible;
						}
					}
				}
			}
		}

		/// <summary>
		/// ShowMass becomes true only for exactly "Mass". Streams are refreshed only when the value
		/// actually changes, with PropertyChanged set before UpdateCharts.
		/// </summary>
		public void CompositionType(string comptype)
		{
			bool showMass = m_flowsheet.ShowMass;
			m_flowsheet.ShowMass = (comptype == "Mass");
			if (showMass != m_flowsheet.ShowMass)
			{
				foreach (Pfsobj pfsobj in Objects)
				{
					if (pfsobj is Stream)
					{
						((Stream)pfsobj).PropertyChanged = true;
						((Stream)pfsobj).UpdateCharts();
					}
				}
			}
		}

		/// <summary>
		/// Index 0 is ignored; index n selects component n-1, so index 3 selects component 2.
		/// Streams are updated only when that component differs from the current one.
		/// </summary>
		public void FlowRateSelected(int SelectedIndex)
		{
			if (SelectedIndex > 0)
			{
				if (SelectedIndex - 1 != m_curFlowsheet.CurrentComponent)
				{
					m_flowsheet.SetComponent(SelectedIndex - 1);
					foreach (Pfsobj pfsobj in Objects)
					{
						if (pfsobj is Stream)
						{
							pfsobj.Update();
						}
					}
				}
			}
		}

		/// <summary>
		/// A null name or a missing flowsheet is ignored; the subflowsheet opens only if the name
		/// differs from the current one.
		/// </summary>
		public void FlowsheetSelected(string name)
		{
			if (m_curFlowsheet != null && name != null)
			{
				if (CurFlowsheetName != name)
				{
					OpenSubflowsheet(name, false);
				}
			}
		}

		public void ToggleAnimation(bool bOn)
		{
			m_bAnimation = bOn;
			foreach (Pfsobj pfsobj in Objects)
			{
				if (pfsobj is Stream)
				{
					((Stream)pfsobj).ToggleAnimation(bOn);
				}
			}
		}

		/// <summary>
		/// The grid is rebuilt only when shown; GridOn fires in both cases.
		/// </summary>
		public void ToggleGrid(bool bOn)
		{
			GridPanel.Visibility = (bOn ? Visibility.Visible : Visibility.Hidden);
			if (bOn)
			{
				SetupGrid(false, false);
			}
			FireEvent("GridOn", bOn.ToString());
		}

		public void ToggleScale(bool bOn)
		{
			m_bScaleOn = bOn;
			if (bOn)
			{
				SetupScale();
			}
			ScalePanel.Visibility = (bOn ? Visibility.Visible : Visibility.Hidden);
		}

		/// <summary>
		/// Pushes the grid spacing to the environment when snapping is turned on, so snapping uses
		/// the current m_grid.
		/// </summary>
		public void ToggleSnap(bool bOn)
		{
			m_bSnapOn = bOn;
			if (bOn)
			{
				m_curFlowsheet.Env.Grid = m_grid;
			}
			m_curFlowsheet.Env.SnapOn = bOn;
		}

		public void GridValue(string value)
		{
			// Invariant culture means "2.5" parses as 2.5 whatever the locale; text that is not a
			// number throws.
			m_grid = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			m_curFlowsheet.Env.Grid = m_grid;
			SetupGrid(false, false);
		}

		public void ViewAllSections(bool bViewAll)
		{
			// Refilters objects at once so the new section setting takes effect.
			m_curFlowsheet.Env.ViewAllSections = bViewAll;
			FilterObject();
		}

		public void SectionSelected(string name)
		{
			if (name != null)
			{
				m_curFlowsheet.ViewSection(name);
				FilterObject();
				FireEvent("SectionChanged", name);
			}
		}

		/// <summary>
		/// Reapplies section visibility. Blocks other than section boxes and annotations follow
		/// their model visibility. Streams also set their global-data and chart overlays, each
		/// gated by its view flag. A stream's terminal block is found by the ID
		/// "&lt;streamID&gt;_&lt;index&gt;".
		/// </summary>
		private void FilterObject()
		{
			List<Stream> pending = new List<Stream>();
			foreach (Pfsobj pfsobj in Objects)
			{
				if (pfsobj is Block && !(pfsobj is SectionBox) && !(pfsobj is Annotation))
				{
					Block block = (Block)pfsobj;
					if (block.PfsBlock != null)
					{
						bool visible = block.PfsBlock.IsVisible(m_curFlowsheet.Env);
						block.Visibility = (visible ? Visibility.Visible : Visibility.Hidden);
					}
				}
				else
				{
					if (pfsobj is Stream)
					{
						Stream stream = (Stream)pfsobj;
						// StreamIndex is read before IsVisible and again after, so any change
						// between the two reads is detected below.
						int oldIndex = stream.PfsStream.StreamIndex;
						bool visible = stream.PfsStream.IsVisible(m_curFlowsheet.Env);
						stream.Visibility = (visible ? Visibility.Visible : Visibility.Hidden);
						if (stream.StreamGlobal != null)
						{
							stream.StreamGlobal.Visibility = (((visible && m_flowsheet.ViewGlobalData) ? Visibility.Visible : Visibility.Hidden));
						}
						if (stream.PieChart != null)
						{
							stream.PieChart.Visibility = (((visible && m_flowsheet.ViewComposition) ? Visibility.Visible : Visibility.Hidden));
						}
						if (stream.PSDchart != null)
						{
							stream.PSDchart.Visibility = (((visible && m_flowsheet.ViewComposition) ? Visibility.Visible : Visibility.Hidden));
						}
						// For stream "S1" at index 2 this ID is "S1_2".
						string id = stream.ID + "_" + oldIndex.ToString();
						int newIndex = stream.PfsStream.StreamIndex;
						// When the index changes, the stream is updated and its old terminal
						// hidden. A non-zero new index shows the matching terminal, or queues the
						// stream when none exists yet; index 0 gets no terminal.
						if (newIndex != oldIndex)
						{
							stream.Update();
							Pfsobj terminal = SearchObject(id, (int)Pfsobj.PfsType.Block);
							if (terminal != null)
							{
								terminal.Visibility = Visibility.Hidden;
							}
							if (newIndex != 0)
							{
								id = stream.ID + "_" + newIndex.ToString();
								terminal = SearchObject(id, (int)Pfsobj.PfsType.Block);
								if (terminal != null)
								{
									terminal.Visibility = Visibility.Visible;
								}
								else
								{
									pending.Add(stream);
								}
							}
						}
						else
						{
							Pfsobj terminal = SearchObject(id, (int)Pfsobj.PfsType.Block);
							if (terminal != null)
							{
								terminal.Visibility = (visible ? Visibility.Visible : Visibility.Hidden);
							}
						}
					}
				}
			}
			// Terminals for queued streams are created only after the scan of Objects ends, then
			// the streams are rerouted once.
			if (pending.Count > 0)
			{
				foreach (Stream stream in pending)
				{
					int streamIndex = stream.PfsStream.StreamIndex;
					int x;
					int y;
					char attrib = stream.PfsStream.SectionBoxPosition(m_curFlowsheet.Env, out x, out y);
					string sectionName = stream.PfsStream.TerminalSection(m_curFlowsheet.Env, streamIndex-1);
					// The end passed to TerminalSection and Reconnect is streamIndex-1, so index 2
					// uses end 1 and port Ports[0].
					Terminal terminal = (Terminal)AddTerminal(streamIndex==2, x, y, attrib, sectionName, null);
					terminal.ID = stream.ID + "_" + streamIndex.ToString();
					terminal.PfsBlock.SetID(terminal.ID);
					terminal.Icon.SetColor("Blue");
					// The stream's source end goes to the box's outlet o1, its sink end to its inlet i1.
					pfslib.Port port = terminal.PfsBlock.Ports[2 - streamIndex];
					stream.PfsStream.Reconnect(streamIndex-1, terminal.PfsBlock, port);
					terminal.GetHandles(false);
				}
				m_curFlowsheet.RerouteStreams(false);
			}
		}

		/// <summary>
		/// "Temperature" maps to 1, "Pressure" to 2, and any other string to 0.
		/// </summary>
		public void PropertySelected(string type)
		{
			this.m_curProperty = 0;
			if (type == "Temperature")
			{
				this.m_curProperty = 1;
			}
			else
			{
				if (type == "Pressure")
				{
					this.m_curProperty = 2;
				}
			}
			ApplyProperty();
		}

		/// <summary>
		/// Pushes the shown property into each model stream and redraws it; does nothing when
		/// Objects is null.
		/// </summary>
		private void ApplyProperty()
		{
			if (Objects != null)
			{
				foreach (Pfsobj pfsobj in Objects)
				{
					if (pfsobj is Stream)
					{
						((Stream)pfsobj).PfsStream.ShownProperty = m_curProperty;
						pfsobj.Update();
					}
				}
			}
		}

		/// <summary>
		/// Deselects the block first. A non-smart icon builds its context through SetupContext. The
		/// editor lists only child nodes with a "type" attribute, numbered in order; children
		/// A(type), B, C(type) get indices 0 and 1.
		/// </summary>
		private void ChangeIconParameters(object sender, RoutedEventArgs e)
		{
			if (m_curObject != null && m_curObject is Block)
			{
				Block block = m_curObject as Block;
				UnsetCurObject();
				if (!block.Icon.SmartIcon)
				{
					block.Icon.SetupContext();
				}
				XmlNode context = block.Icon.SmartIconContext;
				IconParameterEditor editor = new IconParameterEditor(context, block.Icon);
				editor.Owner = Application.Current.MainWindow;
				int index = 0;
				foreach (XmlNode node in context.ChildNodes)
				{
					if (node.Attributes["type"] != null)
					{
						editor.AddItem(index, node);
						index++;
					}
				}
				editor.ShowDialog();
				if (block.Icon.IconCtrl != null)
				{
					// The anchors and ports follow the edited parameters, and the edited icon is
					// saved back to the model as XAML after the dialog closes.
					block.Icon.ResetSize(m_curFlowsheet.Env);
					block.PfsBlock.CurrentXaml = block.Icon.IconCtrl.GenCurrentXaml();
				}
			}
		}

		/// <summary>
		/// Opens the modal icon editor on a library icon by name, passing the optional node and
		/// model name through.
		/// </summary>
		public void EditLibraryIcon(string iconname, XmlNode node = null, string modelname = null)
		{
			IconEdit iconEdit = new IconEdit(this);
			iconEdit.Owner = Application.Current.MainWindow;
			iconEdit.Load(iconname, this.Flowsheet.IconLib, node, modelname);
			iconEdit.ShowDialog();
		}

		/// <summary>
		/// An annotation highlights its target before the modal editor opens on the block.
		/// </summary>
		public void EditIcon(Block block)
		{
			if (block is Annotation)
			{
				((Annotation)block).HighlightTarget();
			}
			UnsetCurObject();
			IconEdit iconEdit = new IconEdit(this);
			iconEdit.Owner = Application.Current.MainWindow;
			iconEdit.Load(block, this.Flowsheet.IconLib);
			iconEdit.ShowDialog();
		}

		private void EditIcon(object sender, RoutedEventArgs e)
		{
			if (m_curObject != null && m_curObject is Block)
			{
				Block block = m_curObject as Block;
				this.EditIcon(block);
			}
		}

		/// <summary>
		/// Context-menu command; starts a reconnect of the selected terminal as not double-clicked.
		/// </summary>
		private void Reconnect(object sender, RoutedEventArgs e)
		{
			if (m_curObject != null && m_curObject is Terminal)
			{
				Terminal terminal = (Terminal)m_curObject;
				Reconnect(terminal, false);
			}
		}

		/// <summary>
		/// Finds the block at the terminal's end of its stream and the connector on it, then starts
		/// a connect drag from there. When m_nTerminal is 3, the block ID is the stream ID plus "p"
		/// for an inlet terminal, else "f"; stream "S1" with an inlet gives "S1p". Otherwise the
		/// sink block is used for an inlet and the source block for anything else.
		/// </summary>
		public void Reconnect(Terminal terminal, bool doubleclicked)
		{
			UnsetCurObject();
			
			Stream stream = terminal.Stream;

			Block block;
			if (stream.PfsStream.m_nTerminal == 3)
			{
				string name = stream.ID + ((terminal.EndType == (int)EndType.INLET) ? "p" : "f");
				block = (Block)SearchObject(name, (int)Pfsobj.PfsType.Block);
			}
			else
			{
				string name = (terminal.EndType == (int)EndType.INLET) ? stream.PfsStream.SinkBlock : stream.PfsStream.SourceBlock;
				block = (Block)SearchObject(name, (int)Pfsobj.PfsType.Block);
			}
			
			// Indexing by 1 - EndType expects EndType to be 0 or 1.
			string iconPortName = stream.PfsStream.m_pPort[1 - terminal.EndType].Port.IconPortName;
			
			Connector connector = null;
			if (block is Tee)
			{
				connector = ((Tee)block).FindConnector(iconPortName, stream.PfsStream.m_ModelName);
			}
			else
			{
				if (block is Terminal)
				{
					connector = ((Terminal)block).FindConnector(terminal.EndType, stream.PfsStream.m_ModelName);
				}
				else
				{
					connector = block.Icon.FindConnector(iconPortName);
				}
			}
			
			// Only when a connector is found are the terminal and stream remembered and the mode
			// switched; mode 7 is used for a double-click, Connect otherwise.
			if (connector != null)
			{
				Cursor = m_ConnectCursor;
				m_reconnectingTerminal = terminal;
				m_reconnectingStream = stream;
				SetCursorMode(doubleclicked ? 7 : (int)CursorModeEnum.Connect);
				StartConnect(block, connector);
			}
		}

		/// <summary>
		/// Clears the block's display name in the model and redraws the block.
		/// </summary>
		private void DeleteNumber(object sender, RoutedEventArgs e)
		{
			if (m_curObject != null && m_curObject is Block)
			{
				Block block = m_curObject as Block;
				block.PfsBlock.ClearDisplayName();
				block.Update();
			}
		}

		/// <summary>
		/// Sets the mode field directly, bypassing SetCursorMode, so no cursor element is cleared
		/// and CursorModeReset is not raised.
		/// </summary>
		private void AttachAnnotation(object sender, RoutedEventArgs e)
		{
			if (m_curObject is Annotation)
			{
				m_attachObject = (Annotation)m_curObject;
				Cursor = Cursors.Hand;
				m_curCursorMode = (int)CursorModeEnum.Dropper;
			}
		}

		private void DetachAnnotation(object sender, RoutedEventArgs e)
		{
			if (m_curObject is Annotation)
			{
				((Annotation)m_curObject).DetachTarget();
			}
		}

		/// <summary>
		/// Refreshes one menu item as it loads, matched first by Name and then by Header text, so a
		/// renamed header no longer matches. Grid items are disabled only when print preview and
		/// multi-page preview are both on.
		/// </summary>
		public void ContextMenu_Loaded(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = (MenuItem)sender;
			
			string name = menuItem.Name;
			if (name == "ShowGridMenu")
			{
				menuItem.IsChecked = (GridPanel.Visibility == Visibility.Visible);
				menuItem.IsEnabled = (!m_bPrintPreview || !m_bMultiPagePreview);
				
				// With the grid shown and m_showngrid set to 10, the header reads "Show Grid (grid
				// = 10)".
				if (menuItem.IsChecked && m_showngrid != 0.0)
				{
					menuItem.Header = "Show Grid (grid = " + m_showngrid.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + ")";
				}
				else
				{
					menuItem.Header = "Show Grid";
				}
			}
			else
			{
				if (name == "PrintPreviewMenu")
				{
					menuItem.IsChecked = m_bPrintPreview;
				}
				else
				{
					string header = (string)menuItem.Header;
					if (header == "Paste")
					{
						// Paste is enabled only when the clipboard holds data in the "PfsXml"
						// format.
						menuItem.IsEnabled = Clipboard.ContainsData("PfsXml");
					}else if (header == "Delete")
					{
						DependencyObject target = ((ContextMenu)menuItem.Parent).PlacementTarget;
						
						// Delete needs an unlocked flowsheet and, for a label or a cloud's text, a
						// deletable one.
						menuItem.IsEnabled = !Locked;
						// A label is deletable when its text ID begins with "Text"; an icon text
						// only when its OnCloud is null.
						if (target is Label)
						{
							menuItem.IsEnabled = !Locked && ((Label)target).PfsText.GetID().StartsWith("Text");
						}
						else
						{
							if (target is IconCtrl.Text)
							{
								menuItem.IsEnabled = !Locked && ((IconCtrl.Text)target).OnCloud == null;
							}
						}
					}
					else
					{
						if (header == "Pull Up" || header == "Push Down")
						{
							menuItem.IsEnabled = !Locked;
						}
						else if (header == "Attach")
						{
							// Expects the selected object to be an Annotation; with nothing
							// selected the item keeps its current state.
							if (m_curObject != null)
							{
								menuItem.IsEnabled = !((Annotation)m_curObject).IsAttached;
							}
						}
						else if (header == "Detach")
						{
							if (m_curObject != null)
							{
								menuItem.IsEnabled = ((Annotation)m_curObject).IsAttached;
							}
						}
						else if (header == "Grid")
						{
							menuItem.IsEnabled = (!m_bPrintPreview || !m_bMultiPagePreview);
						}
						else if (header == "Show Grid")
						{
							menuItem.IsChecked = (GridPanel.Visibility == Visibility.Visible);
							menuItem.IsEnabled = (!m_bPrintPreview || !m_bMultiPagePreview);
						}
						else if (header == "Snap to Grid")
						{
							menuItem.IsChecked = m_bSnapOn;
							menuItem.IsEnabled = !m_bPrintPreview;
						}
						else if (header == "Show Scale")
						{
							menuItem.IsChecked = m_bScaleOn;
							menuItem.IsEnabled = !m_bPrintPreview;
						}
						else if (header == "Zoom Fit")
						{
							menuItem.IsEnabled = !m_bPrintPreview;
						}
						else if (header == "Zoom Area")
						{
							menuItem.IsEnabled = !m_bPrintPreview;
						}
						else if (header == "Zoom Previous")
						{
							// Zoom Previous also needs a saved zoom.
							menuItem.IsEnabled = (ZoomSaved && !m_bPrintPreview);
						}
						else if (header == "Properties")
						{
							menuItem.IsEnabled = !Locked;
						}
					}
				}
			}
		}
	}
}
