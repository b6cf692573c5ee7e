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
		public void MapPfsBlock(Block block)
		{
			block.Container = this;
			// The second argument selects the kind of object to look up; streams below use 2.
			pfslib.Block block2 = m_curFlowsheet.SearchBlock(block.ID, 1);
			if (block2 != null)
			{
				block.PfsBlock = block2;
			}
			foreach (UIElement uielement in block.Children)
			{
				if (uielement is Icon)
				{
					Icon icon = (Icon)(object)uielement;
					block.AddIcon(icon);
					// Smart icons take their context from the model block and load from its icon
					// XML. When the model has no smart context, the icon's own context is used; with
					// no model block found there is nothing to load it from.
					bool flag = icon.SmartIcon && block2 != null;
					if (flag)
					{
						bool flag2 = block2.SmartIconContext != null;
						if (flag2)
						{
							icon.SmartIconContext = block2.SmartIconContext;
						}
						else
						{
							icon.SmartIconContext = block2.Icon.Context;
						}
						icon.LoadSmartIcon(block2.Icon.XmlNode, Flowsheet.IconLib.GradientsNode, block2);
					}
					icon.Owner = block;
					// The context is assigned after any smart-icon load, and the context menu is
					// built last, once owner and context are set.
					icon.Context = m_iconattrib.DocumentElement;
					block.SetupContextMenu();
				}
				else if (uielement is Label)
				{
					Label label = (Label)(object)uielement;
					label.Container = this;
					block.Label = label;
				}
				else if (uielement is Nozzle)
				{
					Nozzle nozzle = (Nozzle)(object)uielement;
					nozzle.Load();
					if (nozzle.Icon != null)
						nozzle.Icon.Context = m_iconattrib.DocumentElement;
					block.AddNozzle(nozzle);
				}
			}
		}

		public void MapPfsStream(Stream stream)
		{
			stream.Container = this;
			pfslib.Stream stream2 = m_curFlowsheet.SearchBlock(stream.ID, 2) as pfslib.Stream;
			bool flag = stream2 != null;
			if (flag)
			{
				stream.PfsStream = stream2;
			}
			foreach (UIElement uielement in stream.Children)
			{
				bool flag2 = uielement is Marker;
				if (flag2)
				{
					// The marker is moved from the stream to the shared marker layer. The loop
					// stops right after, because the children collection was modified and
					// enumeration cannot go on.
					stream.Children.Remove(uielement);
					MarkerLayer.Add((Marker)(object)uielement);
					break;
				}
			}
			// Signal lines load their own parts; only other streams are wired here from Connection
			// and Label children.
			bool flag3 = stream is SignalLine;
			if (flag3)
			{
				((SignalLine)(object)stream).Load(this);
			}
			else
			{
				foreach (UIElement uielement2 in stream.Children)
				{
					bool flag4 = uielement2 is Connection;
					if (flag4)
					{
						Connection connection = (Connection)(object)uielement2;
						// A connection whose Side is anything other than "Source" is treated as
						// the sink end.
						bool flag5 = connection.Side == "Source";
						if (flag5)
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
						bool flag6 = uielement2 is Label;
						if (flag6)
						{
							Label label = (Label)(object)uielement2;
							label.Container = this;
							// Only edge streams separate a diamond label from the plain label and
							// bind the label to model text by its index.
							bool flag7 = stream2 is pfslib.Edge;
							if (flag7)
							{
								bool diamond = label.Diamond;
								if (diamond)
								{
									stream.Diamond = label;
								}
								else
								{
									stream.Label = label;
								}
								label.PfsText = stream2.SearchText(label.Index);
							}
							else
							{
								stream.Label = label;
							}
						}
					}
				}
			}
			stream.SetupContextMenu();
		}

		public void SetHighlightMode(int mode)
		{
			m_highlightmode = mode;
		}

		public void SetCursorMode(int mode)
		{
			// A locked sheet accepts only zoom in (1), zoom out (2), select (4) and pan (20); any
			// other request leaves the mode unchanged.
			if (m_bLocked && mode != 1 && mode != 2 && mode != 4 && mode != 20)
			{
				return;
			}
			
			// Any icon-following cursor from a previous insert is discarded before each mode
			// change, so at most one is ever on the panel.
			if (m_myCursor != null)
			{
				PfsPanel.Children.Remove(m_myCursor);
			}
			m_myCursor = null;
			
			// Leaving pan mode removes the cover rectangle that was added on entering it.
			if (mode != 20 && m_curCursorMode == 20)
			{
				PfsPanel.Children.Remove(m_coverRect);
				FireEvent("PanOn", "True");
			}
			
			if (mode == 13)
			{

				if (m_bClickToConnect)
				{
					m_activeFlowsheet.HideConnectors();
				}
				Cursor = Cursors.Cross;
				MyCursor myCursor = new MyCursor();
				myCursor.SetIcon(this.IconLibrary, m_curIconName, m_curFlowsheet.Env);
				m_myCursor = myCursor;
				// Inserting at index 0 keeps the cursor icon behind the rest of the panel's
				// children.
				PfsPanel.Children.Insert(0, myCursor);
				FireEvent("ArrowOn", "True");
			}
			else if (mode == 11)
			{
				Cursor = Cursors.Cross;
			}
			else if (mode == 20)
			{
				// Pan is entered only once, so selecting pan again does not add the cover
				// rectangle a second time.
				if (m_curCursorMode != 20)
				{
					Cursor = Cursors.Hand;
					PfsPanel.Children.Add(m_coverRect);
					FireEvent("ArrowOn", "True");
				}
			}
			else if (mode == 21)
			{
				Cursor = Cursors.SizeAll;
				FireEvent("ArrowOn", "True");
			}
			else if (mode == 22)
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
				if (m_curObject != null)
				{
					UnsetCurObject();
				}
				Cursor = m_ConnectCursor;
				if (m_bClickToConnect)
				{
					m_activeFlowsheet.HideConnectors();
					// Substring(6) skips a fixed prefix of the icon name, so m_curIconName must be
					// at least 6 characters long in connect mode.
					m_activeFlowsheet.ShowConnectors(0, m_curIconName.Substring(6));
				}
				FireEvent("ArrowOn", "True");
			}
			else if (mode == 4)
			{
				Cursor = Cursors.Arrow;
				FireEvent("ArrowOn", "False");
				GetHandles();
			}
			else
			{
				Cursor = Cursors.Arrow;
			}
			// The new mode is recorded only after the old mode has been checked, because the pan
			// test above reads the previous value.
			m_curCursorMode = mode;
			// When the icon type is 3, listeners are reset only on return to select mode, and
			// connectors are hidden. Otherwise every mode except insert (13) resets them.
			bool flag2 = m_icontype == 3;
			if (flag2)
			{
				bool flag3 = m_curCursorMode == 4;
				if (flag3)
				{
					m_activeFlowsheet.HideConnectors();
					EventHandler cursorModeReset = CursorModeReset;
					if (cursorModeReset != null)
					{
						cursorModeReset(this, new EventArgs());
					}
				}
			}
			else
			{
				bool flag4 = m_curCursorMode != 13;
				if (flag4)
				{
					EventHandler cursorModeReset2 = CursorModeReset;
					if (cursorModeReset2 != null)
					{
						cursorModeReset2(this, new EventArgs());
					}
				}
			}
		}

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

		private void ViewModeChange(object sender, RoutedEventArgs e)
		{
			ComboBox comboBox = sender as ComboBox;
			this.SetCursorMode(comboBox.SelectedIndex);
		}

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
					((Group)(object)uielement).ToggleAnnotation(bOn);
				}
			}
			if (m_drawingLayer != null)
			{
				m_drawingLayer.Visible = bOn;
				FireEvent("Drawing", bOn.ToString());
			}
		}

		public void ViewID(bool bOn)
		{
			m_bIDOn = bOn;
			SetVisibility(false);
		}

		public void PageBreakView(bool bOn)
		{
			if (m_pagebreak == null)
			{
				m_pagebreak = new PageBreak(this);
				bool flag = m_pagesetting != null;
				if (flag)
				{
					m_pagebreak.LoadPageSetting(m_pagesetting);
				}
			}
			if (bOn)
			{
				double num;
				double num2;
				double num3;
				double num4;
				m_pagebreak.GetDimension(out num, out num2, out num3, out num4);
				PfsPanel.Children.Add(m_pagebreak);
				// The panel is grown by a 20-unit margin on each side of the page area; for pages
				// spanning 0..800 it becomes -20..820.
				ExpandPanel(num - 20.0, num2 - 20.0, num3 + 20.0, num4 + 20.0);
				return;
			}
			PfsPanel.Children.Remove(m_pagebreak);
		}

		private void ResetPageBreak()
		{
			if (m_pagebreak == null)
			{
				m_pagebreak = new PageBreak(this);
			}
			bool flag = m_pagesetting != null;
			if (flag)
			{
				m_pagebreak.LoadPageSetting(m_pagesetting);
			}
		}

		public void LockFlowsheet(bool locked)
		{
			// Select mode is forced before locking or unlocking, because a locked sheet would
			// refuse most other modes.
			bool flag = this.m_curCursorMode != 4;
			if (flag)
			{
				SetCursorMode(4);
			}
			m_bLocked = locked;
			
			bool flag2 = m_drawingLayer != null;
			if (flag2)
			{
				m_drawingLayer.Lock(locked);
			}
			bool flag3 = locked;
			if (flag3) //Lock flow sheet
			{
				// An insert in progress is cancelled when the sheet is locked.
				bool flag4 = m_inInsert != null;
				if (flag4)
				{
					m_inInsert = null;
					FireEvent("InsertOff", "");
					SetCursorMode(4);
				}
				ShowBlockCommandPanel(false, null);
				bool bStreamCommandPanelOn = m_bStreamCommandPanelOn;
				if (bStreamCommandPanelOn)
				{
					HideStreamCommandPanel();
				}
				UnsetCurObject();
				// Undo and redo history is cleared and both are disabled while locked.
				FireEvent("History", "UndoClear");
				FireEvent("History", "RedoClear");
				FireEvent("History", "UndoLock");
				FireEvent("History", "RedoLock");
			}
			else
			{
				// On unlock, undo and redo are re-enabled only when their lists still hold items.
				bool flag5 = m_undolist != null && m_undolist.Items.Count > 0;
				if (flag5)
				{
					FireEvent("History", "UndoSet");
				}
				bool flag6 = m_redolist != null && m_redolist.Items.Count > 0;
				if (flag6)
				{
					FireEvent("History", "RedoSet");
				}
				FireEvent("History", "UndoUnlock");
				FireEvent("History", "RedoUnlock");
			}
		}

		public void StreamGlobalSelection()
		{
			StreamGlobalSelector streamGlobalSelector = new StreamGlobalSelector(m_streamGlobalFlag);
			streamGlobalSelector.ShowDialog();
			int streamGlobalFlag;
			bool selection = streamGlobalSelector.GetSelection(out streamGlobalFlag);
			if (selection)
			{
				m_streamGlobalFlag = streamGlobalFlag;
				m_flowsheet.GlobalDataFlag = m_streamGlobalFlag;
				// Global data is rebuilt from the model here rather than only toggled, because the
				// selected fields may have changed.
				UpdateStreamGlobal(false, m_bShowStreamGlobal);
			}
		}

		public void ViewGlobalData(bool bOn)
		{
			m_bShowStreamGlobal = bOn;
			m_flowsheet.ViewGlobalData = bOn;
			m_flowsheet.GlobalDataFlag = m_streamGlobalFlag;
			UpdateStreamGlobal(true, bOn);
		}

		private void UpdateStreamGlobal(bool bToggle, bool bShow)
		{
			bool flag = bToggle;
			if (flag)
			{
				foreach (UIElement uielement in m_displaycanvas.Children)
				{
					bool flag2 = uielement is StreamGlobal;
					if (flag2)
					{
						StreamGlobal streamGlobal = (StreamGlobal)(object)uielement;
						Stream stream = (Stream)(object)SearchObject(streamGlobal.ID, 1);
						uielement.Visibility = (bShow && stream.PfsStream.IsVisible(Flowsheet.Env) ? Visibility.Visible : Visibility.Hidden);
					}
				}
			}
			else
			{
				// XAML for every stream's global data is written into one canvas and parsed in a
				// single load. The namespace prefix lets custom PfsCtrl types be created by
				// XamlReader.
				MemoryStream memoryStream = new MemoryStream();
				StreamWriter streamWriter = new StreamWriter(memoryStream);
				string text = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n";
				text += "xmlns:yy=\"clr-namespace:PfsCtrl;assembly=PfsCtrl\">";
				streamWriter.WriteLine(text);
				foreach (Pfsobj obj in Objects)
				{
					bool flag3 = obj is Stream;
					if (flag3)
					{
						((Stream)(object)obj).PfsStream.GenGlobalDataXaml(m_flowsheet, streamWriter, false, false);
					}
				}
				streamWriter.WriteLine("</Canvas>");
				streamWriter.Flush();
				memoryStream.Position = 0L;
				Canvas canvas = XamlReader.Load(memoryStream) as Canvas;
				int count = canvas.Children.Count;
				// The count is captured before the loop because each pass removes the first child,
				// so the collection shrinks; with 3 children the loop runs 3 times and always
				// reads index 0. A child must be detached from this temporary canvas before it can
				// be added to the display canvas.
				for (int i = 0; i < count; i++)
				{
					// Always index 0: the previous element was just removed, so the next one has
					// moved to the front.
					UIElement uielement2 = canvas.Children[0];
					canvas.Children.Remove(uielement2);
					bool flag4 = uielement2 is StreamGlobal;
					if (flag4)
					{
						RefreshStreamGlobal((StreamGlobal)(object)uielement2);
					}
				}
			}
		}

		public void RefreshStreamGlobal(StreamGlobal global)
		{
			Stream stream = (Stream)(object)SearchObject(global.ID, 1);
			bool flag = stream != null;
			if (flag)
			{
				bool flag2 = stream.StreamGlobal != null;
				if (flag2)
				{
					// Any previous global-data element is removed first, so a stream never has two
					// on the display canvas.
					m_displaycanvas.Children.Remove(stream.StreamGlobal);
				}
				stream.StreamGlobal = global;
				global.PfsCtrl = this;
				bool viewGlobalData = m_flowsheet.ViewGlobalData;
				if (viewGlobalData)
				{
					// The element is only made visible here and is never hidden, so it keeps
					// whatever visibility it was created with when the view is off.
					global.Visibility = Visibility.Visible;
				}
				m_displaycanvas.Children.Add(global);
			}
		}

		public void RefreshStreamCharts(Stream stream, Piechart piechart, PSDchart psdchart)
		{
			// Passing null for a chart removes the stream's existing chart; a non-null chart
			// replaces the old one.
			bool flag = piechart != null;
			if (flag)
			{
				bool flag2 = stream.PieChart != null;
				if (flag2)
				{
					m_displaycanvas.Children.Remove(stream.PieChart);
				}
				stream.PieChart = piechart;
				piechart.PfsCtrl = this;
				bool viewComposition = m_flowsheet.ViewComposition;
				if (viewComposition)
				{
					piechart.Visibility = Visibility.Visible;
				}
				m_displaycanvas.Children.Add(piechart);
			}
			else
			{
				bool flag3 = stream.PieChart != null;
				if (flag3)
				{
					m_displaycanvas.Children.Remove(stream.PieChart);
					stream.PieChart = null;
				}
			}
			bool flag4 = psdchart != null;
			if (flag4)
			{
				bool flag5 = stream.PSDchart != null;
				if (flag5)
				{
					m_displaycanvas.Children.Remove(stream.PSDchart);
				}
				stream.PSDchart = psdchart;
				psdchart.PfsCtrl = this;
				bool viewComposition2 = m_flowsheet.ViewComposition;
				if (viewComposition2)
				{
					psdchart.Visibility = Visibility.Visible;
				}
				m_displaycanvas.Children.Add(psdchart);
			}
			else
			{
				bool flag6 = stream.PSDchart != null;
				if (flag6)
				{
					m_displaycanvas.Children.Remove(stream.PSDchart);
					stream.PSDchart = null;
				}
			}
		}

		public void ViewComposition(Visibility visible)
		{
			// The flag is stored even when there is nothing to show yet, so charts added later
			// pick it up.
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
					
					Stream stream = (Stream)(object)pfsobj;
					// Streams outside the shown section keep their charts unchanged.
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

		public void CompositionType(string comptype)
		{
			bool showMass = m_flowsheet.ShowMass;
			m_flowsheet.ShowMass = (comptype == "Mass");
			bool showMass2 = m_flowsheet.ShowMass;
			// Charts are refreshed only when the mass or non-mass setting actually changed.
			if (showMass != showMass2)
			{
				foreach (Pfsobj pfsobj in Objects)
				{
					bool flag3 = pfsobj is Stream;
					if (flag3)
					{
						((Stream)pfsobj).PropertyChanged = true;
						((Stream)pfsobj).UpdateCharts();
					}
				}
			}
		}

		public void FlowRateSelected(int SelectedIndex)
		{
			// Index 0 is not a component; list item n maps to component n-1, so item 3 selects
			// component 2.
			bool flag = SelectedIndex <= 0;
			if (!flag)
			{
				bool flag2 = SelectedIndex - 1 == m_curFlowsheet.CurrentComponent;
				if (!flag2)
				{
					m_flowsheet.SetComponent(SelectedIndex - 1);
					foreach (Pfsobj pfsobj in Objects)
					{
						bool flag3 = pfsobj is Stream;
						if (flag3)
						{
							pfsobj.Update();
						}
					}
				}
			}
		}

		public void FlowsheetSelected(string name)
		{
			bool flag = m_curFlowsheet == null || name == null;
			if (!flag)
			{
				bool flag2 = CurFlowsheetName == name;
				if (!flag2)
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
				bool flag = pfsobj is Stream;
				if (flag)
				{
					((Stream)pfsobj).ToggleAnimation(bOn);
				}
			}
		}

		public void ToggleGrid(bool bOn)
		{
			GridPanel.Visibility = (bOn ? Visibility.Visible : Visibility.Hidden);
			bool flag = bOn;
			if (flag)
			{
				SetupGrid(false, false);
			}
			FireEvent("GridOn", bOn.ToString());
		}

		public void ToggleScale(bool bOn)
		{
			m_bScaleOn = bOn;
			bool flag = bOn;
			if (flag)
			{
				SetupScale();
			}
			ScalePanel.Visibility = (bOn ? Visibility.Visible : Visibility.Hidden);
		}

		public void ToggleSnap(bool bOn)
		{
			m_bSnapOn = bOn;
			bool flag = bOn;
			if (flag)
			{
				// The current grid spacing is pushed to the environment before snapping is turned
				// on.
				m_curFlowsheet.Env.Grid = m_grid;
			}
			m_curFlowsheet.Env.SnapOn = bOn;
		}

		public void GridValue(string value)
		{
			// Parsing uses the invariant culture, so a value such as "2.5" is read the same in
			// every locale; text that is not a number throws.
			m_grid = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
			m_curFlowsheet.Env.Grid = m_grid;
			SetupGrid(false, false);
		}

		public void ViewAllSections(bool bViewAll)
		{
			m_curFlowsheet.Env.ViewAllSections = bViewAll;
			FilterObject();
		}

		public void SectionSelected(string name)
		{
			bool flag = name == null;
			if (!flag)
			{
				m_curFlowsheet.ViewSection(name);
				FilterObject();
				FireEvent("SectionChanged", name);
			}
		}

		private void FilterObject()
		{
			List<Stream> list = new List<Stream>();
			foreach (Pfsobj pfsobj in Objects)
			{
				// Section boxes and annotations are not filtered by section.
				bool flag = pfsobj is Block && !(pfsobj is SectionBox) && !(pfsobj is Annotation);
				if (flag)
				{
					Block block = (Block)(object)pfsobj;
					bool flag2 = block.PfsBlock != null;
					if (flag2)
					{
						bool flag3 = block.PfsBlock.IsVisible(m_curFlowsheet.Env);
						block.Visibility = (flag3 ? Visibility.Visible : Visibility.Hidden);
					}
				}
				else
				{
					bool flag4 = pfsobj is Stream;
					if (flag4)
					{
						Stream stream = (Stream)(object)pfsobj;
						int streamIndex = stream.PfsStream.StreamIndex;
						bool flag5 = stream.PfsStream.IsVisible(m_curFlowsheet.Env);
						stream.Visibility = (flag5 ? Visibility.Visible : Visibility.Hidden);
						bool flag6 = stream.StreamGlobal != null;
						if (flag6)
						{
							stream.StreamGlobal.Visibility = (((flag5 && m_flowsheet.ViewGlobalData) ? Visibility.Visible : Visibility.Hidden));
						}
						bool flag7 = stream.PieChart != null;
						if (flag7)
						{
							stream.PieChart.Visibility = (((flag5 && m_flowsheet.ViewComposition) ? Visibility.Visible : Visibility.Hidden));
						}
						bool flag8 = stream.PSDchart != null;
						if (flag8)
						{
							stream.PSDchart.Visibility = (((flag5 && m_flowsheet.ViewComposition) ? Visibility.Visible : Visibility.Hidden));
						}
						// The key is built from the section index held before any update. For
						// stream "S5" at index 1 it is "S5_1", which is the ID a terminal created
						// for that stream end receives.
						string id = stream.ID + "_" + streamIndex.ToString();
						int streamIndex2 = stream.PfsStream.StreamIndex;
						bool flag9 = streamIndex2 != streamIndex;
						if (flag9)
						{
							stream.Update();
							Pfsobj pfsobj2 = SearchObject(id, 0);
							bool flag10 = pfsobj2 != null;
							if (flag10)
							{
								pfsobj2.Visibility = Visibility.Hidden;
							}
							// Index 0 means no end needs a terminal, so after hiding the old one
							// nothing new is shown.
							bool flag11 = streamIndex2 != 0;
							if (flag11)
							{
								id = stream.ID + "_" + streamIndex2.ToString();
								pfsobj2 = SearchObject(id, 0);
								bool flag12 = pfsobj2 != null;
								if (flag12)
								{
									pfsobj2.Visibility = Visibility.Visible;
								}
								else
								{
									// No terminal exists yet for this end, so it is queued and
									// created after the loop. Adding children inside the loop
									// would change the panel while Objects is being enumerated.
									list.Add(stream);
								}
							}
						}
						else
						{
							Pfsobj pfsobj3 = SearchObject(id, 0);
							bool flag13 = pfsobj3 != null;
							if (flag13)
							{
								pfsobj3.Visibility = (flag5 ? Visibility.Visible : Visibility.Hidden);
							}
						}
					}
				}
			}
			// Terminals are created only after every object has been filtered. Streams are
			// rerouted once at the end rather than once per terminal.
			bool flag14 = list.Count > 0;
			if (flag14)
			{
				foreach (Stream stream2 in list)
				{
					int streamIndex3 = stream2.PfsStream.StreamIndex;
					int num;
					int num2;
					char newport = stream2.PfsStream.SectionBoxPosition(m_curFlowsheet.Env, out num, out num2);
					// The stream index is 1-based here, while TerminalSection and Reconnect take a
					// 0-based end; index 2 is also passed to AddTerminal as the flag for the
					// second end.
					string text = stream2.PfsStream.TerminalSection(m_curFlowsheet.Env, streamIndex3-1);
					Terminal terminal = (Terminal)(object)AddTerminal(streamIndex3==2, num, num2, newport, text, null);
					// The ID follows the same "<stream>_<index>" form that the filter loop
					// searches for, so the terminal is found and toggled on later passes instead
					// of being created again.
					terminal.ID = stream2.ID + "_" + streamIndex3.ToString();
					terminal.PfsBlock.SetID(terminal.ID);
					terminal.Icon.SetColor("Blue");
					// The stream's source end goes to the box's outlet o1, its sink end to its inlet i1.
					pfslib.Port port = terminal.PfsBlock.Ports[2 - streamIndex3];
					stream2.PfsStream.Reconnect(streamIndex3-1, terminal.PfsBlock, port);
					terminal.GetHandles(false);
				}
				m_curFlowsheet.RerouteStreams(false);
			}
		}

		public void PropertySelected(string type)
		{
			this.m_curProperty = 0;
			bool flag = type == "Temperature";
			if (flag)
			{
				this.m_curProperty = 1;
			}
			else
			{
				bool flag2 = type == "Pressure";
				if (flag2)
				{
					this.m_curProperty = 2;
				}
			}
			ApplyProperty();
		}

		private void ApplyProperty()
		{
			// Objects builds a fresh list on each call, so it never yields null; an empty panel
			// gives an empty list.
			bool flag = Objects == null;
			if (!flag)
			{
				foreach (Pfsobj pfsobj in Objects)
				{
					bool flag2 = pfsobj is Stream;
					if (flag2)
					{
						((Stream)(object)pfsobj).PfsStream.ShownProperty = m_curProperty;
						pfsobj.Update();
					}
				}
			}
		}

		private void ChangeIconParameters(object sender, RoutedEventArgs e)
		{
			bool flag = m_curObject != null && m_curObject is Block;
			if (flag)
			{
				Block block = m_curObject as Block;
				UnsetCurObject();
				// Non-smart icons need their context set up before the editor reads
				// SmartIconContext.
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
					// Only context nodes that have a "type" attribute become editor rows, numbered
					// from 0 without gaps.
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

		public void EditLibraryIcon(string iconname, XmlNode node = null, string modelname = null)
		{
			IconEdit iconEdit = new IconEdit(this);
			iconEdit.Owner = Application.Current.MainWindow;
			iconEdit.Load(iconname, this.Flowsheet.IconLib, node, modelname);
			iconEdit.ShowDialog();
		}

		public void EditIcon(Block block)
		{
			bool flag = block is Annotation;
			if (flag)
			{
				((Annotation)(object)block).HighlightTarget();
			}
			UnsetCurObject();
			IconEdit iconEdit = new IconEdit(this);
			iconEdit.Owner = Application.Current.MainWindow;
			iconEdit.Load(block, this.Flowsheet.IconLib);
			iconEdit.ShowDialog();
		}

		private void EditIcon(object sender, RoutedEventArgs e)
		{
			bool flag = m_curObject != null && m_curObject is Block;
			if (flag)
			{
				Block block = m_curObject as Block;
				this.EditIcon(block);
			}
		}

		private void Reconnect(object sender, RoutedEventArgs e)
		{
			bool flag = m_curObject != null && m_curObject is Terminal;
			if (flag)
			{
				Terminal terminal = (Terminal)(object)m_curObject;
				Reconnect(terminal, false);
			}
		}

		public void Reconnect(Terminal terminal, bool doubleclicked)
		{
			UnsetCurObject();
			
			Stream stream = terminal.Stream;

			Block block;
			// With a terminal count of 3, the opposite block is found by the stream ID plus "p" or
			// "f", chosen by the end type. Otherwise the stream's sink or source block name is
			// used.
			if (stream.PfsStream.m_nTerminal == 3)
			{
				string text = stream.ID + ((terminal.EndType == 0) ? "p" : "f");
				block = (Block)(object)SearchObject(text, 0);
			}
			else
			{
				string text2 = (terminal.EndType == 0) ? stream.PfsStream.SinkBlock : stream.PfsStream.SourceBlock;
				block = (Block)(object)SearchObject(text2, 0);
			}
			
			// The port is taken from the other end: end type 0 reads m_pPort[1] and end type 1
			// reads m_pPort[0].
			string iconPortName = stream.PfsStream.m_pPort[1 - terminal.EndType].Port.IconPortName;
			
			Connector connector = null;
			bool flag = block is Tee;
			if (flag)
			{
				connector = ((Tee)(object)block).FindConnector(iconPortName, ((pfslib.Block)stream.PfsStream).m_ModelName);
			}
			else
			{
				bool flag2 = block is Terminal;
				if (flag2)
				{
					connector = ((Terminal)(object)block).FindConnector(terminal.EndType, ((pfslib.Block)stream.PfsStream).m_ModelName);
				}
				else
				{
					connector = block.Icon.FindConnector(iconPortName);
				}
			}
			
			// When no matching connector is found, nothing happens and the cursor mode is left as
			// it was.
			bool flag3 = connector == null;
			if (!flag3)
			{
				Cursor = m_ConnectCursor;
				m_reconnectingTerminal = terminal;
				m_reconnectingStream = stream;
				// Mode 7 is used for a double-click start and 8 for a menu start. The terminal and
				// stream are stored before the connect begins so that the connect can find them.
				SetCursorMode(doubleclicked ? 7 : 8);
				StartConnect(block, connector);
			}
		}

		private void DeleteNumber(object sender, RoutedEventArgs e)
		{
			bool flag = m_curObject != null && m_curObject is Block;
			if (flag)
			{
				Block block = m_curObject as Block;
				block.PfsBlock.ClearDisplayName();
				block.Update();
			}
		}

		private void AttachAnnotation(object sender, RoutedEventArgs e)
		{
			bool flag = m_curObject is Annotation;
			if (flag)
			{
				m_attachObject = (Annotation)(object)m_curObject;
				Cursor = Cursors.Hand;
				// Mode 15 is set directly, skipping SetCursorMode, so no cursor cleanup or events
				// occur; the next click is taken as the attach target.
				m_curCursorMode = 15;
			}
		}

		private void DetachAnnotation(object sender, RoutedEventArgs e)
		{
			bool flag = m_curObject is Annotation;
			if (flag)
			{
				((Annotation)(object)m_curObject).DetachTarget();
			}
		}

		public void ContextMenu_Loaded(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = (MenuItem)sender;
			
			string name = menuItem.Name;
			if (name == "ShowGridMenu")
			{
				menuItem.IsChecked = (GridPanel.Visibility == Visibility.Visible);
				// Grid items are disabled only during a multi-page print preview.
				menuItem.IsEnabled = (!m_bPrintPreview || !m_bMultiPagePreview);
				
				bool flag = menuItem.IsChecked && m_showngrid != 0.0;
				if (flag)
				{
					// The invariant culture keeps the decimal point fixed in the header; a spacing
					// of 2.5 shows as "Show Grid (grid = 2.5)".
					menuItem.Header = "Show Grid (grid = " + m_showngrid.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat) + ")";
				}
				else
				{
					menuItem.Header = "Show Grid";
				}
			}
			else
			{
				string name2 = menuItem.Name;
				if (name2 == "PrintPreviewMenu")
				{
					menuItem.IsChecked = m_bPrintPreview;
				}
				else
				{
					string a = (string)menuItem.Header;
					if (a == "Paste")
					{
						// Paste is enabled only while the clipboard holds data in the "PfsXml"
						// format.
						menuItem.IsEnabled = Clipboard.ContainsData("PfsXml");
					}else if (a == "Delete")
					{
						DependencyObject dependencyObject = ((ContextMenu)menuItem.Parent).PlacementTarget;
						
						// Delete needs an unlocked flowsheet and, for a label or a cloud's text, a
						// deletable one.
						menuItem.IsEnabled = !Locked;
						if (dependencyObject is Label)
						{
							menuItem.IsEnabled = !Locked && ((Label)dependencyObject).PfsText.GetID().StartsWith("Text");
						}
						else
						{
							if (dependencyObject is IconCtrl.Text)
							{
								menuItem.IsEnabled = !Locked && ((IconCtrl.Text)dependencyObject).OnCloud == null;
							}
						}
					}
					else
					{
						if (a == "Pull Up" || a == "Push Down")
						{
							menuItem.IsEnabled = !Locked;
						}
						else if (a == "Attach")
						{
							if (m_curObject != null)
							{
								// Attach and Detach appear on annotation menus, so the current
								// object is cast to Annotation here.
								menuItem.IsEnabled = !((Annotation)m_curObject).IsAttached;
							}
						}
						else if (a == "Detach")
						{
							if (m_curObject != null)
							{
								menuItem.IsEnabled = ((Annotation)m_curObject).IsAttached;
							}
						}
						else if (a == "Grid")
						{
							menuItem.IsEnabled = (!m_bPrintPreview || !m_bMultiPagePreview);
						}
						else if (a == "Show Grid")
						{
							menuItem.IsChecked = (GridPanel.Visibility == Visibility.Visible);
							menuItem.IsEnabled = (!m_bPrintPreview || !m_bMultiPagePreview);
						}
						else if (a == "Snap to Grid")
						{
							menuItem.IsChecked = m_bSnapOn;
							menuItem.IsEnabled = !m_bPrintPreview;
						}
						else if (a == "Show Scale")
						{
							menuItem.IsChecked = m_bScaleOn;
							menuItem.IsEnabled = !m_bPrintPreview;
						}
						else if (a == "Zoom Fit")
						{
							menuItem.IsEnabled = !m_bPrintPreview;
						}
						else if (a == "Zoom Area")
						{
							menuItem.IsEnabled = !m_bPrintPreview;
						}
						else if (a == "Zoom Previous")
						{
							menuItem.IsEnabled = (ZoomSaved && !m_bPrintPreview);
						}
						else if (a == "Properties")
						{
							menuItem.IsEnabled = !Locked;
						}
					}
				}
			}
		}
	}
}
