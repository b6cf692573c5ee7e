/*
 * Shows a flowsheet's drawing as a WPF canvas and keeps each shape, label and group paired with
 * its pfslib model object. RenderDrawing builds the view, or refreshes it when update is set, from
 * XAML that the pfslib drawing generates. AddElement registers every element in _elementsmap,
 * wires its editor events and records new shapes in the flowsheet history. The mouse handlers
 * share _selected, _curElement, _grouped, _inDrag and _inResize: a drag only moves
 * TranslateTransforms, and the move is written back through Move, DvcToWc and Update on mouse-up.
 * Inserting a shape runs StartInsertElement, MoveInsertElement, EndInsertElement around the
 * preview in m_dragElement. Deletions park canvases and their child index in _deleted and
 * _position so the Restore methods can put them back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Markup;
using System.IO;
using IconCtrl;

using Point = System.Windows.Point;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;
using Path = System.Windows.Shapes.Path;
using Canvas = System.Windows.Controls.Canvas;
using Line = System.Windows.Shapes.Line;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;
using Polygon = System.Windows.Shapes.Polygon;
using Polyline = System.Windows.Shapes.Polyline;

namespace PfsCtrl {
	/// <summary>
	/// Canvas holding the drawing layer. World coordinates live in the pfslib objects and device
	/// coordinates on screen, and _viewcoeff converts between them.
	/// </summary>
	public class Drawing : Canvas {
		/// <summary>
		/// Owning control: supplies the context-menu resources, the Locked flag, ScaleFactor,
		/// FireEvent and CurrentFlowsheet for history batches.
		/// </summary>
		private PfsCtrl _container;
		private double _width;
		private double _height;
		/// <summary>
		/// Top-level shapes on this canvas, cloud texts included. Groups are in _groups and labels
		/// in _labels; members of a group are removed from here.
		/// </summary>
		private List<Element> _elements;
		/// <summary>
		/// View element to pfslib element, groups included. A cloud text loaded from the drawing
		/// gets no entry of its own, which is why ZoomFull skips cloud texts and Update redirects
		/// them to their cloud.
		/// </summary>
		private Dictionary<Element, pfslib.DrawingElement> _elementsmap;
		private List<GroupElement> _groups;
		private List<Label> _labels;
		private List<pfslib.Text> _pfstexts;
		/// <summary>
		/// Canvases taken off by the Delete methods, kept so RestoreElement and RestoreLabel can
		/// reinsert them.
		/// </summary>
		private List<Canvas> _deleted;
		/// <summary>
		/// Multi-selection: can hold Elements, GroupElements and Labels, so every loop over it
		/// checks the type.
		/// </summary>
		private List<Canvas> _grouped;
		/// <summary>
		/// Child index each deleted canvas had, keyed by the canvas. Entries are added with Add, so
		/// a canvas must be restored, which removes its key, before it is deleted again.
		/// </summary>
		private Dictionary<Canvas, int> _position;
		private BorderLine _border;
		private pfslib.Flowsheet _flowsheet;
		private pfslib.Drawing _pfsdrawing;
		private Canvas _parent;
		/// <summary>
		/// Preview shape while inserting; null means no insertion is running. For Polygon and
		/// Polyline it survives across clicks and collects vertices.
		/// </summary>
		private UIElement m_dragElement;
		/// <summary>
		/// Element whose handles are shown. Resize, drag and Delete act on it.
		/// </summary>
		private Element _curElement;
		/// <summary>
		/// Element, or outermost group, hit by the last Selected event and waiting for the mouse
		/// press. It is cleared on mouse-up or as soon as a drag actually moves.
		/// </summary>
		private Element _selected;
		private Label _curLabel;
		/// <summary>
		/// Live path outline shown while a Path or Path2 is dragged out.
		/// </summary>
		private IconCtrl.Path _tempPath;
		/// <summary>
		/// Device point of the last left press; drag offsets are measured from it, not from the
		/// previous move.
		/// </summary>
		private double _startX;
		private double _startY;
		private bool _inDrag;
		private bool _inResize;
		/// <summary>
		/// Resize handle name from HandleSelected, passed by ref to Resize, which may change it
		/// mid-drag.
		/// </summary>
		private string _handle;
		private bool _visible;
		private DrawAttribSelector2 _drawattribselector;
		/// <summary>
		/// Highest label index seen; a new label takes the next value.
		/// </summary>
		internal int _labelcount  = 0;
		/// <summary>
		/// World coordinates gathered during an insertion, paired item by item with _wy.
		/// </summary>
		private List<double> _wx;
		private List<double> _wy;
		private ViewCoeff _viewcoeff;

		/// <summary>
		/// Adds itself to parent at once and reads the current view coefficients from the
		/// flowsheet's environment.
		/// </summary>
		public Drawing(Canvas parent, PfsCtrl ctrl, pfslib.Flowsheet flowsheet) {
			_container = ctrl;
			_parent = parent;
			parent.Children.Add(this);
			_flowsheet = flowsheet;
			_pfsdrawing = flowsheet.Drawing;

			_elements = new List<Element>();
			_groups = new List<GroupElement>();
			_labels = new List<Label>();
			_elementsmap = new Dictionary<Element, pfslib.DrawingElement>();
			_pfstexts = new List<pfslib.Text>();
			_deleted = new List<Canvas>();
			_grouped = new List<Canvas>();
			_position = new Dictionary<Canvas, int>();

			_wx = new List<double>();
			_wy = new List<double>();
			_visible = true;

			double scaleFactor, offsetX, offsetY, height;
			flowsheet.Env.GetViewCoeff(out scaleFactor, out offsetX, out offsetY, out height);
			_viewcoeff = new ViewCoeff();
			_viewcoeff.SetCoeff(scaleFactor, offsetX, offsetY, height);
		}

		/// <summary>
		/// Hidden, unlike Collapsed, keeps the canvas in layout while not drawing it.
		/// </summary>
		public bool Visible {
			get { return _visible; }
			set {
				_visible = value;
				Visibility = _visible ? Visibility.Visible : Visibility.Hidden;
			}
		}

		public pfslib.Flowsheet Flowsheet {
			get { return _flowsheet; }
		}

		internal ViewCoeff ViewCoeff {
			get { return _viewcoeff; }
		}

		public Dictionary<Element, pfslib.DrawingElement> ElementsMap {
			get { return _elementsmap; }
		}

		/// <summary>
		/// True when the pending hit belongs to the multi-selection, so a press would drag the
		/// whole group.
		/// </summary>
		public bool GroupSelected() {
            return _grouped.Count > 0 && _selected != null && _grouped.Contains(_selected);
		}

		public void SetSize(double width, double height) {
			_width = width;
			_height = height;
		}

		/// <summary>
		/// Reloads the attribute dialog only when it is already open and a label is given; passing
		/// null just forgets the label.
		/// </summary>
		public void SetCurrentLabel(Label label) {
			_curLabel = label;
			if (label != null && _drawattribselector != null && _drawattribselector.Opened) {
                _drawattribselector.Load(label);
            }
        }

		/// <summary>
		/// Re-reads coefficients into the existing ViewCoeff, converts each top-level shape from
		/// world to device and stores its regenerated XAML. Cloud texts are skipped, and groups
		/// reposition their own members.
		/// </summary>
		public void ZoomFull(pfslib.Pfsenv env, double width, double height) {
			double scalefactor, offsetX, offsetY, offsetY2;
			env.GetViewCoeff(out scalefactor, out offsetX, out offsetY, out offsetY2);
			_viewcoeff.SetCoeff(scalefactor, offsetX, offsetY, offsetY2);
			foreach (Element element in _elements) {
				if (element.OnCloud != null) {
					continue;
				}

				pfslib.DrawingElement pfselement = _elementsmap[element];
				element.WcToDvc(_viewcoeff);
				pfselement.Update(element.GenXaml(true, false), element.GenXmlText());
			}

			foreach (GroupElement group in _groups) {
				group.Reposition(this, _viewcoeff);

			}

			_width = width;
			_height = height;
		}

		/// <summary>
		/// Without update, clears the view lists and rebuilds everything from generated XAML. With
		/// update, matches parsed items by index and swaps contents into the existing objects.
		/// _labelcount and _elementsmap are not reset here.
		/// </summary>
		public void RenderDrawing(pfslib.Pfsenv env, bool update = false) {
			double scalefactor, offsetX, offsetY, offsetY2;
			env.GetViewCoeff(out scalefactor, out offsetX, out offsetY, out offsetY2);
			_viewcoeff = new ViewCoeff();
			_viewcoeff.SetCoeff (scalefactor, offsetX, offsetY, offsetY2);

			
			// The pfslib drawing writes its XAML into memory, and XamlReader parses it back into
			// one Canvas.
			MemoryStream stream = new MemoryStream();
			StreamWriter writer = new StreamWriter(stream);
			_pfsdrawing.GenXaml(writer, env, false);
			writer.Flush();
			// Rewinds so XamlReader reads from the start of what was just written.
			stream.Position = 0;
            if (!update) {            
			Children.Clear();
			_elements.Clear();
			_groups.Clear();
			_labels.Clear();
			_pfstexts.Clear();
            }
			Canvas canvas = XamlReader.Load(stream) as Canvas;

			// Walks backwards while inserting at 0, so the original order survives. For parsed A,
			// B, C: C gives [C], B gives [B,C], A gives [A,B,C].
			for (int i = canvas.Children.Count - 1; i >= 0; i--) {
				UIElement newelement = canvas.Children[i];
				// Each child is detached first because a WPF element can have only one visual
				// parent.
				canvas.Children.Remove(newelement);
				if (newelement is Label) {
					Label label = (Label)newelement;
					label.Container = _container;
					if (update) {
						Label elem = FindLabel(label.Index);
						if (elem != null) {
							elem.ReplaceContents(label);
						}
					} else {
						Children.Insert(0, label);
						_labels.Add(label);
						// Keeps _labelcount at the largest loaded index, so EndInsertElement's
						// ++_labelcount never reuses one.
						if (label.Index > _labelcount) {
							_labelcount = label.Index;
						}
						pfslib.Text pfstext = _pfsdrawing.SearchText(label.Index);
						label.PfsText = pfstext;
						_pfstexts.Add(pfstext);
					}
				} else if (newelement is BorderLine) {
					if (update) {
						Children.Remove(_border);
					}
					_border = (BorderLine)newelement;
					Children.Insert(0, _border);
				} else if (newelement is GroupElement) {
					GroupElement group = (GroupElement)newelement;
					if (update) {
						GroupElement elem = FindGroup(group.Index);
						if (elem != null) {
							elem.ReplaceMembers(group);
						}
					} else {
						Children.Insert(0, group);
						_groups.Add(group);
						group.ContextMenu = _container.Resources["GroupMenu"] as System.Windows.Controls.ContextMenu;
						group.Load(this, _container, _viewcoeff);
					}
				} else if (newelement is Canvas) {
					Canvas elementcanvas = (Canvas)newelement;
					int index = int.Parse((string)elementcanvas.Tag);
					// A composite has a second, inner canvas whose Tag names the kind; only Arrow
					// and Cloud are handled, and other tags are skipped.
					if (elementcanvas.Children[0] is Canvas) {
						elementcanvas = (Canvas)elementcanvas.Children[0];
						string composite = (string)elementcanvas.Tag;
						Element elem = null;
						// Arrow: the first child is the line, and every following child canvas is
						// an arrowhead.
						if (composite == "Arrow") {
							Shape lineshape = (Shape)elementcanvas.Children[0];
							elementcanvas.Children.Remove(lineshape);
							if (update) {
								elem = FindElement(index, composite);
								if (elem != null) {
									elem.ReplaceElement(lineshape);
								}
							} else {
								elem = new Arrow(lineshape);
								AddElement(elem, index, composite);
							}

							// Every leading child canvas is taken off; only on update is it handed
							// to the existing line's AddArrow.
							while (elementcanvas.Children.Count > 0 && elementcanvas.Children[0] is Canvas) {
								Canvas arrow = (Canvas)elementcanvas.Children[0];
								elementcanvas.Children.Remove(arrow);
								if (update) {
									((IconCtrl.Line)elem).AddArrow(arrow, update);
								}
							}
						} else if (composite == "Cloud") {
							Shape lineshape = (Shape)elementcanvas.Children[0];
							elementcanvas.Children.Remove(lineshape);
							if (update) {
								elem = FindElement(index, composite);
								if (elem != null) {
									elem.ReplaceElement(lineshape);
								}
							} else {
								elem = new Cloud((Polyline) lineshape);
							}
							if (elementcanvas.Children.Count > 0 && elementcanvas.Children[0] is TextBox) {
								TextBox textbox = (TextBox)elementcanvas.Children[0];
								elementcanvas.Children.Remove(textbox);
								double left = Canvas.GetLeft(textbox);
								double top = Canvas.GetTop(textbox);
								if (update) {
									((Cloud)elem).UpdateText(left, top);
								} else {
									// The cloud text is registered under the cloud's own index
									// with type cloudtext, so FindElement must skip it by OnCloud.
									Text ctext = new Text(null, textbox, left, top, false, true);
									ctext.OnCloud = (Cloud) elem;
									AddElement(ctext, index, "cloudtext");
									ctext.Loaded += cloudtext_Loaded;
									ctext.LostKeyboardFocus += cloudtext_LostKeyboardFocus;
									((Cloud)elem).AddText(ctext);
								}
							}
							// The cloud is added after its text, and both use Insert(0), so the
							// cloud ends below its text: [cloud, text, ...].
							if (!update) {
								AddElement(elem, index, composite);
							}
							// AddElement does not reload clouds from XML, so their world
							// coordinates come from the loaded device shape here.
							elem.DvcToWc(_viewcoeff);
						}
					} else {
						// A plain shape: the wrapper's first child.
						Shape shape = (Shape)elementcanvas.Children[0];
						elementcanvas.Children.Remove(shape);
						if (update) {
							Element elem = FindElement(index);
							if (elem != null) {
								elem.ReplaceElement(shape);
							}
						} else {
							Element element = CreateElement(shape);
							if (element != null) {
								AddElement(element, index, null);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null for any Shape kind other than the six handled; RenderDrawing then skips
		/// that shape.
		/// </summary>
		public Element CreateElement(Shape shape) {
			Element element = null;
			if (shape is Rectangle) {
				element = new IconCtrl.Rectangle((Rectangle)shape);
			} else if (shape is Line) {
				element = new IconCtrl.Line((Line)shape);
			} else if (shape is Ellipse) {
				element = new IconCtrl.Ellipse((Ellipse)shape);
			} else if (shape is Path) {
				element = new IconCtrl.Path((Path)shape);
			} else if (shape is Polygon) {
				element = new IconCtrl.Polygon((Polygon)shape);
			} else if (shape is Polyline) {
				element = new IconCtrl.Polyline((Polyline)shape);
			}
			return element; 
		}

		/// <summary>
		/// Clouds lock their text and also disable it, so it can't take input; plain texts only get
		/// Locked.
		/// </summary>
		public void Lock(bool locked) {
			foreach (Element element in _elements) {
				if (element is Text) {
					((Text)element).Locked = locked;
				} else if (element is Cloud) {
					Cloud cloud = (Cloud)element;
					cloud.Text.Locked = locked;
					cloud.Text.IsEnabled = !locked;
				}
			}
		}

		/// <summary>
		/// Modeless and single-instance: returns while one is open, otherwise opens a new one and
		/// loads the current label first, else the current element.
		/// </summary>
		public void OpenAttribSelector() {
			if (_drawattribselector != null && _drawattribselector.Opened) {
				return;
			}
			_drawattribselector = new DrawAttribSelector2(this, false);
			_drawattribselector.Owner = Application.Current.MainWindow;
			_drawattribselector.Show();

			if (_curLabel != null) {
				_drawattribselector.Load(_curLabel);
			} else if (_curElement != null) {
				if (_curElement.OnLabel && _curElement.Parent is Label) {
					// A shape on a label loads the label's attributes instead of its own, a cloud
					// text's box its text's.
					_drawattribselector.Load((Label)_curElement.Parent);
				} else if (_curElement.OnLabel) {
					// Here the parent is an Element, for instance the Text around a text box.
					_drawattribselector.Load((Element)_curElement.Parent);
				} else {
					_drawattribselector.Load(_curElement);
				}
			}
		}

		/// <summary>
		/// Modal variant: always makes a new dialog and blocks until it closes. A null label means
		/// the element is loaded.
		/// </summary>
		public void OpenAttribSelector(Label label, Element element) {
			_drawattribselector = new DrawAttribSelector2(this, true);
			_drawattribselector.Owner = Application.Current.MainWindow;
			if (label != null) {
				_drawattribselector.Load(label);
			} else {
				_drawattribselector.Load(element);
			}
			_drawattribselector.ShowDialog();
		}

		/// <summary>
		/// Adds every top-level element, group and label that Contained reports for rect to the
		/// multi-selection and highlights it. Labels are tested by their rectangle; labels without
		/// one are never picked.
		/// </summary>
		public void SelectArea(System.Drawing.Rectangle rect) {
			foreach (Element element in _elements) {
				if (element.Contained(rect)) {
					_grouped.Add(element);
                    element.Highlight(true);
				}
			}
			foreach (GroupElement element in _groups) {
				if (element.Contained(rect)) {
					_grouped.Add(element);
					element.Highlight(true);
				}
			}

            foreach (Label label in _labels) {
                if (label.Rectangle != null) {
                    if (label.Rectangle.Contained(rect)) {
                        _grouped.Add(label);
                        label.Highlight(true);
                    }
                }
            }

			// Grouping on fires whenever anything was picked.
			if (_grouped.Count > 0) {
                _container.FireEvent("Grouping", "on");
            }
        }

		#region Public Methods

		/// <summary>
		/// A current element takes priority over the multi-selection. Labels with a ToolTip are
		/// never deleted by either path, and a cloud's text can't be deleted alone.
		/// </summary>
		public void Delete() {
			if (_curElement != null) {
				if (_curElement.OnLabel) {
					if (_curElement.Parent is Label) {
						Label label = (Label)_curElement.Parent;
						if (label.ToolTip == null) {
							label.Delete();
							UnselectCurrent();
						}
					} else if (_curElement.Parent is Text) {
						Text text = (Text)_curElement.Parent;
						if (text.OnCloud == null) {
							text.Delete();
						}
					}
				} else {
					DeleteElement(_curElement);
				}
			} else if (_grouped.Count > 0) {
				// Batch delete is bracketed by a DeleteElements entry and a DrawingEnd entry, so
				// the deletions form one history batch.
				_container.CurrentFlowsheet.AddToHistory(pfslib.HistoryCode.Batch, pfslib.HistorySubcode.DeleteElements, null, "Delete Elements", false);
				foreach (Canvas element in _grouped) {
					if (element is Label) {
						Label label = (Label)element;
						label.Highlight(false);
						if (label.ToolTip == null) {
							label.Delete();
						}
					} else {
						Element elem = (Element)element;
						if (elem.OnCloud == null) {
							elem.Highlight(false);
							DeleteElement(elem);
						}
					}
				}
                _container.CurrentFlowsheet.AddToHistory(pfslib.HistoryCode.Batch, pfslib.HistorySubcode.DrawingEnd, null, null, false);
                _grouped.Clear();
			}
		}

		#endregion

		#region MouseEvent

		/// <summary>
		/// The start point is recorded even while resizing, so later offsets use this press.
		/// </summary>
		public void OnMouseLeftDown(Point p, MouseButtonEventArgs e) {
			_startX = p.X;
			_startY = p.Y;
			if (_inResize) {
				return;
			}

			// While locked, a press always goes to the deselect branch below.
			if (_selected != null && !_container.Locked) {
				// Shift or Ctrl toggles the pending item in the multi-selection instead of
				// dragging. A label's rectangle toggles its owning label.
				if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
					if (_grouped.Count == 0) {
						_container.FireEvent("Grouping", "on");
					}
					if (_selected is IconCtrl.Rectangle && _selected.OnLabel) {
                        Label owner = (Label)_selected.Parent;
                        if (!_grouped.Contains(owner)) {
                            _grouped.Add(owner);
                            owner.Highlight(true);
                        } else {
                            _grouped.Remove(owner);
                            owner.Highlight(false);
                        }
                    } else {
    					if (!_grouped.Contains(_selected)) {
							_grouped.Add(_selected);
							_selected.Highlight(true);
						} else {
							_grouped.Remove(_selected);
							_selected.Highlight(false);
						}
                    }
				} else {
					// A grouped item is not made current, so the drag moves the whole group
					// through _grouped.
					if (!_grouped.Contains(_selected)) {
						_curElement = _selected;
						_curElement.ShowHandles(true);
					}
					_inDrag = true;
				}
			} else {
				// Each empty press clears one thing, in this order: current element, then current
				// label, then the multi-selection.
				if (_curElement != null) {
					UnselectCurrent();
				} else if (_curLabel != null) {
					if (_drawattribselector != null && _drawattribselector.Opened) {
						_drawattribselector.Load((Label)null);
					}
					_curLabel = null;
				} else if (_grouped.Count > 0) {
					ClearGrouped();
				}

			}
		}

        /// <summary>
        /// Grouping off fires only when something was actually cleared.
        /// </summary>
        public void ClearGrouped() {
            if (_grouped.Count > 0) {
            	foreach (Canvas c in _grouped) {
            		if (c is Label) {
            			((Label)c).Highlight(false);
            		} else {
            			((Element)c).Highlight(false);
            		}
            	}
            	_grouped.Clear();
                _container.FireEvent("Grouping", "off");
            }
		}

		/// <summary>
		/// Mouse-up finishes whatever the press and moves started; the drag and resize flags are
		/// reset at the end in every case.
		/// </summary>
		public void OnMouseLeftUp(Point p, MouseButtonEventArgs e) {
			if (_container.Locked) {
				return;
			}
            // _selected still being set means the pointer never moved past the dead zone, so this
            // was a click; the attribute dialog shows the current element.
            if (_selected != null) {
				_selected = null;
				if (_drawattribselector != null && _drawattribselector.Opened) {
					_drawattribselector.Load(_curElement);
				}
			} else if (_inResize && _curElement != null) {
				// Shapes on labels or texts get no history entry of their own. Elsewhere the entry
				// is recorded before EndResize changes the shape.
				if (!_curElement.OnLabel) {
					_flowsheet.AddToHistory(pfslib.HistoryCode.Geometry, pfslib.HistorySubcode.ResizeElement, _elementsmap[_curElement], null, false);
				}
				_curElement.EndResize(_handle);
                _curElement.DvcToWc(_viewcoeff);
                if (_curElement.OnLabel) {
					if (_curElement.Parent is Label) {
						((Label)_curElement.Parent).Resized();
					} else if (_curElement.Parent is Text) {
						((Text)_curElement.Parent).Resized();
					}
				} else {
					Update(_curElement);
				}
				_curElement.RefreshHandles();
			} else if (_inDrag && _curElement != null) {
				// The drag offset sits in the render transform's TranslateTransform: child 2 for
				// IconCtrl.Group, child 0 for other elements.
				TransformGroup group = (TransformGroup)_curElement.RenderTransform;
				int t = _curElement is IconCtrl.Group ? 2 : 0;
				TranslateTransform matrix = (TranslateTransform)group.Children[t];
				double dx = matrix.X;
				double dy = matrix.Y;
				if (dx != 0 || dy != 0) {
					if (_curElement.OnCloud != null) {
						_flowsheet.AddToHistory(pfslib.HistoryCode.Geometry, pfslib.HistorySubcode.MoveCloudText, _elementsmap[_curElement.OnCloud], null, false);
					} else {
						_flowsheet.AddToHistory(pfslib.HistoryCode.Geometry, pfslib.HistorySubcode.MoveElement, _elementsmap[_curElement], null, false);
					}
					// A Text commits its move through EndMove; other elements are moved by the
					// offset, then converted back to world and stored.
					if (_curElement is Text) {
						((Text)_curElement).EndMove(null);
					} else {
						_curElement.Move(dx, dy);
					}
                    _curElement.DvcToWc(_viewcoeff);
                    Update(_curElement);
				}
				// A dragged element loses its handles once the move is done.
				UnselectCurrent();
			} else if (_inDrag && _grouped.Count > 0) {
				_container.CurrentFlowsheet.AddToHistory(pfslib.HistoryCode.Batch, pfslib.HistorySubcode.MoveElements, null, "Move Elements", false);
				MoveGroup();
				_container.CurrentFlowsheet.AddToHistory(pfslib.HistoryCode.Batch, pfslib.HistorySubcode.DrawingEnd, null, null, false);
			}
			_inDrag = false;
			_inResize = false;
		}

		/// <summary>
		/// Returns true when it moved or resized something.
		/// </summary>
		public bool OnMouseMove(Point p) {
			if (_container.Locked) {
				return false;
			}
			if (_inDrag) {
				double dx = p.X - _startX;
				double dy = p.Y - _startY;
				// Dead zone: from a press at (10,10), a pointer at (10.6,10.4) gives offsets under
				// 1, so nothing moves and _selected stays set.
				if (Math.Abs(dx) < 1 && Math.Abs(dy) < 1) {
					return false;
				}
				if (_curElement != null) {
					// A shape on a Label is not dragged here. A shape on a Text drags the Text
					// instead, and _curElement switches to it so mouse-up calls EndMove.
					if (!_curElement.OnLabel  || !(_curElement.Parent is Label)) {
						if (_curElement.OnLabel && _curElement.Parent is Text) {
							_curElement = (Element)_curElement.Parent;
						}
						TransformGroup group = (TransformGroup)_curElement.RenderTransform;
						int t = _curElement is IconCtrl.Group ? 2 : 0;
						TranslateTransform matrix = (TranslateTransform)group.Children[t];
						// The offset is set, not added, since dx and dy are measured from the
						// press.
						matrix.X = dx;
						matrix.Y = dy;
						_selected = null;
						return true;
					}
				}
				// Labels and IconCtrl.Group keep their drag offset at transform child 2,
				// everything else at child 0.
				if (_grouped.Count > 0) {
					foreach (Canvas element in _grouped) {
						int t = 0;
						if (element is Label || element is IconCtrl.Group) {
							t = 2;
						}
						TransformGroup group = (TransformGroup)element.RenderTransform;
						TranslateTransform matrix = (TranslateTransform)group.Children[t];
						matrix.X = dx;
						matrix.Y = dy;
					}
					_selected = null;
					return true;
				}
			}

			if (_inResize && _curElement != null) {
				_curElement.Resize(ref _handle, p.X, p.Y);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Shows the offset on every selected item without committing anything; MoveGroup commits.
		/// </summary>
		public void DragGroup(double dx, double dy) {
			foreach (Canvas element in _grouped) {
				int t = 0;
				if (element is Label || element is IconCtrl.Group) {
					t = 2;
				}
				TransformGroup group = (TransformGroup)element.RenderTransform;
				TranslateTransform matrix = (TranslateTransform)group.Children[t];
				matrix.X = dx;
				matrix.Y = dy;
			}

		}
		/// <summary>
		/// Commits each item's drag offset, then zeroes it. Callers bracket it in a history batch,
		/// and each moved element records its own entry inside it.
		/// </summary>
		public void MoveGroup() {
			foreach (Canvas element in _grouped) {
				int t = 0;
				if (element is Label || element is IconCtrl.Group) {
					t = 2;
				}
				TransformGroup group = (TransformGroup)element.RenderTransform;
				TranslateTransform matrix = (TranslateTransform)group.Children[t];
				double dx = matrix.X;
				double dy = matrix.Y;
				if (dx != 0 || dy != 0) {
					// A label's base offset is transform child 1. The summed position is truncated
					// to int before world conversion, e.g. 100.7 + 5.6 = 106.3 becomes 106.
					if (element is Label) {
						Label label = (Label)element;
						TranslateTransform basematrix = (TranslateTransform)group.Children[1];
						float xwc, ywc;
                        _flowsheet.Env.DvcToWc((int)(basematrix.X + matrix.X), (int)(basematrix.Y + matrix.Y), out xwc, out ywc);
                        label.SetLocation(xwc, ywc, basematrix.X + matrix.X, basematrix.Y + matrix.Y, false);
						// The drag offset is folded into the base offset, and the end of the loop
						// then resets the drag offset to zero, so later drags start fresh.
						basematrix.X += matrix.X;
						basematrix.Y += matrix.Y;
					} else {
						Element elem = (Element)element;
						if (elem.OnCloud != null) {
							// A cloud text gets Move(0,0) and no history or store update; its drag
							// offset is then dropped.
							elem.Move(0, 0);
						} else {
							_flowsheet.AddToHistory(pfslib.HistoryCode.Geometry, pfslib.HistorySubcode.MoveElement, _elementsmap[elem], null, false);
							elem.Move(dx, dy);
					        elem.DvcToWc(_viewcoeff);
							Update(elem);
						}
					}
				}
				matrix.X = 0;
				matrix.Y = 0;
			}			
		}

		/// <summary>
		/// Also empties an open attribute dialog.
		/// </summary>
		public void UnselectCurrent() {
			if (_curElement != null) {
				_curElement.ShowHandles(false);
			}
			if (_drawattribselector != null && _drawattribselector.Opened) {
				_drawattribselector.Load((Element)null);
			}
			_curElement = null;
		}

		/// <summary>
		/// Builds a group from the multi-selection. It needs at least two remaining items;
		/// otherwise they stay selected and nothing happens.
		/// </summary>
		public void GroupElements() {
			// Clouds and their texts stay out of groups, whose XAML holds plain shapes only.
			foreach (Canvas element in _grouped.FindAll(c => c is Cloud || c is Element && ((Element)c).OnCloud != null)) {
				((Element)element).Highlight(false);
				_grouped.Remove(element);
			}
			// With one item or none left, the selection is kept as it is.
			if (_grouped.Count <= 1) {
				return;
			}
			GroupElement groupelement = new GroupElement();
			groupelement.ContextMenu = _container.Resources["GroupMenu"] as System.Windows.Controls.ContextMenu;
			_groups.Add(groupelement);
			// The group gets a fresh drawing index and its own pfslib group, registered in the map
			// like any element.
			int index = _pfsdrawing.NextIndex;
			pfslib.DrawingGroup pfsgroup = (pfslib.DrawingGroup) _pfsdrawing.Add(index, "Group", "", "", false);
			groupelement.Index = index;
			_elementsmap.Add(groupelement, pfsgroup);
			groupelement.PfsGroup = pfsgroup;
			// Each member leaves the pfslib top level for the group. Its map entry is kept, which
			// Ungroup and Restore rely on.
			foreach (Canvas element in _grouped) {
				if (element is Label) {
					Label label = (Label)element;
					label.Highlight(false);
					_container.CurrentFlowsheet.Drawing.RemoveText(label.PfsText);
					pfsgroup.AddMember(label.PfsText);
					_labels.Remove(label);
					_pfstexts.Remove(label.PfsText);
				} else {
					Element elem = (Element)element;
					elem.Highlight(false);
					_container.CurrentFlowsheet.Drawing.RemoveElement(_elementsmap[elem]);
					pfsgroup.AddMember(_elementsmap[elem]);
					_elements.Remove(elem);
				}
				Children.Remove(element);
				groupelement.AddMember(element);
			}
			// Added last, so the new group draws above the other children.
			Children.Add(groupelement);
			groupelement.AddHandles();

			_grouped.Clear();
            _flowsheet.AddToHistory(pfslib.HistoryCode.Drawing, pfslib.HistorySubcode.GroupElements, pfsgroup, null, false);
        }

		/// <summary>
		/// Begins, or for Polygon and Polyline continues, an insertion at p. The coordinate lists
		/// are cleared only when no preview is running.
		/// </summary>
		public void StartInsertElement(String type, Point p) {
			double x = p.X;
			double y = p.Y;
			_selected = null;
			if (m_dragElement == null) {
				_wx.Clear();
				_wy.Clear();
			}
			AddCoordinate(x, y);
			// The line starts with both ends at the press; MoveInsertElement moves the second end.
			if (type == "Line" || type == "Arrow") {
				Line element = new Line();
				element.X1 = x;
				element.Y1 = y;
				element.X2 = x;
				element.Y2 = y;
				element.Stroke = Brushes.Black;
				m_dragElement = element;
				Children.Add(m_dragElement);
			} else if (type == "Rectangle" || type == "Ellipse" || type == "Path" || type == "Path2") {
				// Rectangle and Ellipse use a closed five-point outline whose fifth point stays at
				// the start. Paths use six points drawn in light gray.
				Polyline ln = new Polyline();
				ln.Points.Add(new Point(x, y));
				ln.Points.Add(new Point(x, y));
				ln.Points.Add(new Point(x, y));
				ln.Points.Add(new Point(x, y));
				ln.Points.Add(new Point(x, y));
				if (type == "Path" || type == "Path2") {
					ln.Points.Add(new Point(x, y));
					ln.Stroke = Brushes.LightGray;
				} else {
					ln.Stroke = Brushes.Black;
				}
				m_dragElement = ln;
				Children.Add(m_dragElement);
				if (type == "Path" || type == "Path2") {
					_tempPath = new IconCtrl.Path(ln);
					Children.Add(_tempPath);
				}
			} else if (type == "Polygon") {
				// A later click on a polygon or polyline appends a vertex to the running preview.
				if (m_dragElement != null) {
					((Polygon)m_dragElement).Points.Add(new Point(x, y));
				} else {
					// A new polygon or polyline starts with two points; the second is the
					// rubber-band end.
					Polygon ln = new Polygon();
					ln.Points.Add(new Point(x, y));
					ln.Points.Add(new Point(x, y));
					ln.Stroke = Brushes.Black;
					m_dragElement = ln;
					Children.Add(ln);
				}
			} else if (type == "Polyline") {
				if (m_dragElement != null) {
					((Polyline)m_dragElement).Points.Add(new Point(x, y));
				} else {
					Polyline ln = new Polyline();
					ln.Points.Add(new Point(x, y));
					ln.Points.Add(new Point(x, y));
					ln.Stroke = Brushes.Black;
					m_dragElement = ln;
					Children.Add(ln);
				}
			}
		}

		/// <summary>
		/// Turns the preview into a real element. Returns false for Text and Cloud, which leave a
		/// text waiting for typing.
		/// </summary>
		public bool EndInsertElement(String type, Point p) {
			AddCoordinate(p.X, p.Y);
			bool finish = true;
			if (m_dragElement != null) {
				Children.Remove(m_dragElement);
			}
			Element element = null;
            Text text = null;
            if (type == "Line") {
                element = new IconCtrl.Line((Line)m_dragElement);
            } else if (type == "Arrow") {
				Line ln = (Line)m_dragElement;
				// Short arrows are dropped: a length of 8 at ScaleFactor 2 is 16, over 10, so an
				// arrow is made; a length of 4 gives 8 and no element.
				if (Math.Abs(ln.X2 - ln.X1) * _container.ScaleFactor > 10 || Math.Abs(ln.Y2 - ln.Y1) * _container.ScaleFactor > 10) {
					Element arrow = new Arrow(ln);
					arrow.AddArrow("ArrowAtEnd", true);
					element = arrow;
				}
			} else if (type == "Rectangle") {
				element = new IconCtrl.Rectangle((Polyline) m_dragElement, true);
			} else if (type == "Ellipse") {
				element = new IconCtrl.Ellipse((Polyline) m_dragElement, true);
            } else if (type == "Path" || type == "Path2") {
				Polyline ln = (Polyline)m_dragElement;
				// A path's world coordinates are rebuilt from preview corners 2, 3 and 0 instead
				// of the clicks.
				_wx.Clear();
				_wy.Clear();
				AddCoordinate(ln.Points[2].X, ln.Points[2].Y);
				AddCoordinate(ln.Points[3].X, ln.Points[3].Y);
				AddCoordinate(ln.Points[0].X, ln.Points[0].Y);
				element = new IconCtrl.Path(ln, type == "Path2", true);
				if (_tempPath != null) {
					Children.Remove(_tempPath);
					_tempPath = null;
				}
			} else if (type == "Polyline") {
				Polyline ln = (Polyline)m_dragElement;
				// Drops the trailing rubber-band point and its world coordinate before building
				// the shape.
				ln.Points.RemoveAt(ln.Points.Count - 1);
				_wx.RemoveAt(_wx.Count - 1);
				_wy.RemoveAt(_wy.Count - 1);
				element = new IconCtrl.Polyline(ln, false);
            } else if (type == "Polygon") {
				Polygon ln = (Polygon)m_dragElement;
				ln.Points.RemoveAt(ln.Points.Count - 1);
				_wx.RemoveAt(_wx.Count - 1);
				_wy.RemoveAt(_wy.Count - 1);
				element = new IconCtrl.Polygon(ln, false);
            } else if (type == "Text") {
				Label label = new Label(p.X, p.Y);
				label.Container = _container;
				Children.Add(label);
				_labels.Add(label);
				// Labels take the next label index and are anchored at the last collected world
				// coordinate.
				label.Index = ++_labelcount;
				pfslib.Text pfstext = _pfsdrawing.AddText(_labelcount, _wx[_wx.Count - 1], _wy[_wy.Count - 1]);
				label.PfsText = pfstext;
                _pfstexts.Add(pfstext);
				_flowsheet.AddToHistory(pfslib.HistoryCode.Drawing, pfslib.HistorySubcode.AddText, pfstext, null, false);
				label.SetFocus();
                finish = false;
            } else if (type == "Cloud") {
				// A cloud and its text are built together; the text is registered right after the
				// cloud and gets focus.
				Cloud cloud = new Cloud(p.X, p.Y);
				Text ctext = new Text(null, null, p.X, p.Y, false, true);
				ctext.Loaded += cloudtext_Loaded;
				ctext.LostKeyboardFocus += cloudtext_LostKeyboardFocus;
				ctext.OnCloud = cloud;
				cloud.AddText(ctext);
				text = ctext;
				element = cloud;
				finish = false;
			}
			if (element != null) {
                // Hands over the world coordinates; clouds are converted from their device shape
                // as well.
                element.SetCoordinate(ref _wx, ref _wy);
                if (type == "Cloud") {
                    element.DvcToWc(_viewcoeff);
                }
				// Index 0 tells AddElement this is a new element, not one loaded from the drawing.
				AddElement(element, 0, type);
				if (text != null) {
					AddElement(text, 0, "cloudtext");
					text.SetFocus();
				}
			}

			m_dragElement = null;
			return finish;
		}

		/// <summary>
		/// Writes history only when the text actually changed; the cloud's stored form is refreshed
		/// in every case.
		/// </summary>
		void cloudtext_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
			Text t = (Text) sender;
			if (t._valueset) {
				_flowsheet.AddToHistory(pfslib.HistoryCode.Property, pfslib.HistorySubcode.CloudText, ElementsMap[t.OnCloud], "Cloud Text Change", false);
			}
			Update(t.OnCloud);
		}

		/// <summary>
		/// The text's boundary shape reports selection and handle events through the same handler
		/// as ordinary elements.
		/// </summary>
		void cloudtext_Loaded(object sender, RoutedEventArgs e) {
			Text text = (Text)sender;
			text.Boundary.IconEditorEvent += new IconEditorEventHandler(element_IconEditorEvent);
		}
		#endregion

		#region Util Methods
		/// <summary>
		/// Converts a device point to world coordinates and appends it to _wx and _wy.
		/// </summary>
		private void AddCoordinate(double x, double y) {
			double xwc, ywc;
			Flowsheet.Env.DvcToWc(x, y, out xwc, out ywc);
			_wx.Add(xwc);
			_wy.Add(ywc);
		}

		/// <summary>
		/// Index 0 means a new element, anything else one loaded from the drawing. Loaded ones go
		/// in at child 0 to fit RenderDrawing's reverse walk; new ones go on top and take the next
		/// drawing index.
		/// </summary>
		private void AddElement(Element element, int index, string type) {
			bool loaded = (index != 0);
			element.OnPfs = true;
			element.IconEditorEvent +=new IconEditorEventHandler(element_IconEditorEvent);
			element.AddHandles();
			if (loaded == true) {
				Children.Insert(0, element);
			} else {
				Children.Add(element);
				index = _pfsdrawing.NextIndex;
			}
			_elements.Add(element);
			element.ExtractProperty();

			// Cloud texts get no element context menu.
			if (element.OnCloud == null) {
				element.ContextMenu = _container.Resources["ElementMenu"] as System.Windows.Controls.ContextMenu;
			}
			element.Index = index;
			pfslib.DrawingElement elem = null;
			if (loaded) {
				if (element.OnCloud == null) {
					elem = _pfsdrawing.FindElement(index);
				}
			} else if (type == "Arrow" || type == "Cloud") {
				elem = _pfsdrawing.AddComposite(index, type, element.GetType().Name, element.GenXmlText());
			} else {
				elem = _pfsdrawing.Add(index, element.GetType().Name, element.GenXaml(true, false), element.GenXmlText(), type == "cloudtext");
			}
			if (elem != null) {
				_elementsmap.Add(element, elem);
			}
			// New shapes record AddShape history, except cloud texts, which are covered by their
			// cloud.
			if (loaded == false) {
				if (element.OnCloud == null) {
					_flowsheet.AddToHistory(pfslib.HistoryCode.Drawing, pfslib.HistorySubcode.AddShape, elem, null, false);
				}
			} else {
				// A loaded element is reset from its stored world XML and its stored XAML
				// refreshed for this view. Clouds are converted by RenderDrawing instead.
				if (elem != null && type != "Cloud") {
					element.LoadXmlText(elem.Xml);
                    element.WcToDvc(_viewcoeff);
                    Update(element);
                }
			}
		}
		#endregion

		/// <summary>
		/// Removes from the view, remembers its child index, removes the pfslib element and records
		/// history. Groups are searched in _groups, everything else in _elements.
		/// </summary>
		public void DeleteElement(Element element) {
			if (element is GroupElement) {
				for (int i = _groups.Count - 1; i >= 0; i--) {
					if (_groups[i] == element) {
						if (_curElement != null) {
							UnselectCurrent();
						}
						_groups.Remove((GroupElement) element);
						_position.Add(element, Children.IndexOf(element));
						Children.Remove(element);
						_deleted.Add(element);
						_container.CurrentFlowsheet.Drawing.RemoveElement(_elementsmap[element]);
                        _container.CurrentFlowsheet.AddToHistory(pfslib.HistoryCode.Drawing, pfslib.HistorySubcode.DeleteElement, _elementsmap[element], null, false);
                        return;
					}
				}
				return;
			}
			for (int i = _elements.Count - 1; i >= 0; i--) {
				if (_elements[i] == element) {
					if (_curElement != null) {
						UnselectCurrent();
					}
					_elements.Remove(element);
					_position.Add(element, Children.IndexOf(element));
					Children.Remove(element);
					_deleted.Add(element);
					// A cloud takes its text along; the text's position is recorded only if it is
					// still a child.
					if (element is Cloud) {
						Text text = ((Cloud)element).Text;
						_elements.Remove(text);
						int position = Children.IndexOf(text);
						if (position >= 0) {
							_position.Add(text, position);
							Children.Remove(text);
						}
						_deleted.Add(text);
					}
					// Elements without a map entry are only removed from the view.
					if (_elementsmap.ContainsKey(element)) {
						_container.CurrentFlowsheet.Drawing.RemoveElement(_elementsmap[element]);
                        _container.CurrentFlowsheet.AddToHistory(pfslib.HistoryCode.Drawing, pfslib.HistorySubcode.DeleteElement, _elementsmap[element], null, false);
					}
					return;
				}
			}

		}
		/// <summary>
		/// Removes by index from the view only: no pfslib change and no history. Searches from the
		/// end and stops at the first match.
		/// </summary>
		public void DeleteElement(int index) {
			for (int i = _elements.Count - 1; i >= 0; i--) {
				Element element = _elements[i];
				if (element.Index == index) {
					_elements.Remove(element);
					_position.Add(element, Children.IndexOf(element));
					Children.Remove(element);
					_deleted.Add(element);
					if (element is Cloud) {
						Text text = ((Cloud) element).Text;
						_elements.Remove(text);
						_position.Add(text, Children.IndexOf(text));
						Children.Remove(text);
						_deleted.Add(text);
					}
					return;
				}
			}

		}

		/// <summary>
		/// View-only removal of a top-level group by index.
		/// </summary>
		public void DeleteGroup(int index) {
			for (int i = _groups.Count - 1; i >= 0; i--) {
				GroupElement element = _groups[i];
				if (element.Index == index) {
					_groups.Remove(element);
					_position.Add(element, Children.IndexOf(element));
					Children.Remove(element);
					_deleted.Add(element);
					return;
				}
			}

		}

		/// <summary>
		/// View-only removal of a label by index, keeping it for RestoreLabel.
		/// </summary>
		public void DeleteLabel(int index) {
			for (int i = _labels.Count - 1; i >= 0; i--) {
				Label label = _labels[i];
				if (label.Index == index) {
					_pfstexts.Remove(label.PfsText);
					_labels.Remove(label);
					_position.Add(label, Children.IndexOf(label));
					Children.Remove(label);
					_deleted.Add(label);
					return;
				}
			}

		}

		#region Undo Methods
		/// <summary>
		/// Reinserts the first parked element with this index at its old child slot, or appends it
		/// when Children has become shorter.
		/// </summary>
		public void RestoreElement(int index) {
			foreach (Canvas element in _deleted) {
				if (element is Element) {
					Element elem = (Element)element;
					if (elem.Index == index) {
						if (elem is GroupElement) {
							_groups.Add((GroupElement)elem);
						} else {
							_elements.Add(elem);
						}
	                    // The cloud's text goes back first. If the cloud was at 4 and its text at
	                    // 5, deleting leaves both recorded at 4; reinserting text then cloud at 4
	                    // restores cloud 4, text 5.
	                    if (elem is Cloud) {
							Text text = ((Cloud)elem).Text;
							int prev = _position[text];
							_position.Remove(text);
							if (Children.Count > prev) {
								Children.Insert(prev, text);
							} else {
								Children.Add(text);
							}
	                        _deleted.Remove(text);
	                    } 
						int position = _position[elem];
						_position.Remove(elem);
						if (Children.Count > position) {
							Children.Insert(position, elem);
						} else {
							Children.Add(elem);
						}
						_deleted.Remove(element);
						// Returns right after changing _deleted, so the foreach never continues
						// over the altered list.
						return;
					}
				}
			}

		}

		/// <summary>
		/// Unlike RestoreElement, inserts at the recorded slot without checking it against
		/// Children.Count.
		/// </summary>
		public void RestoreLabel(int index) {
			foreach (Canvas element in _deleted) {
				if (element is Label) {
					Label label = (Label)element;
					if (label.Index == index) {
						_labels.Add(label);
						int position = _position[label];
						_position.Remove(label);
						Children.Insert(position, label);
						_pfstexts.Add(label.PfsText);
						_deleted.Remove(element);
						return;
					}
				}
			}

		}

		#endregion
		/// <summary>
		/// An ungrouped label returns at the bottom of both lists and the canvas, and back into the
		/// pfslib drawing's texts.
		/// </summary>
		public void Ungroup(Label label) {
			_labels.Insert(0, label);
			Children.Insert(0, label);
			_pfstexts.Insert(0, label.PfsText);
			_container.CurrentFlowsheet.Drawing.RestoreText(label.PfsText);
	    }

		/// <summary>
		/// An ungrouped element returns at the bottom with handles and the menu for its kind. Its
		/// pfslib element is found through the map entry kept while it was grouped.
		/// </summary>
		public void Ungroup(Element element) {
			_elements.Insert(0, element);
			Children.Insert(0, element);
			element.AddHandles();
			if (element is GroupElement) {
				element.ContextMenu = _container.Resources["GroupMenu"] as System.Windows.Controls.ContextMenu;
			} else {
				element.ContextMenu = _container.Resources["ElementMenu"] as System.Windows.Controls.ContextMenu;
			}
			_container.CurrentFlowsheet.Drawing.RestoreElement(_elementsmap[element]);
		}

		/// <summary>
		/// Takes the element off this canvas and moves its pfslib element into the group's members.
		/// </summary>
		public void Restore(GroupElement group, Element element) {
			_elements.Remove(element);
			Children.Remove(element);
			_container.CurrentFlowsheet.Drawing.RemoveElement(_elementsmap[element]);
			group.PfsGroup.AddMember(_elementsmap[element]);

		}

		/// <summary>
		/// Same as the element overload, for a label and its pfslib text.
		/// </summary>
		public void Restore(GroupElement group, Label label) {
			_labels.Remove(label);
			Children.Remove(label);
			_pfstexts.Remove(label.PfsText);
			_container.CurrentFlowsheet.Drawing.RemoveText(label.PfsText);
			group.PfsGroup.AddMember(label.PfsText);
		}


		/// <summary>
		/// Moves a label one layer up or down. Child 0 is never moved, and nothing is lowered into
		/// slot 0: with 5 children, a label at 3 rises to 4, one at 4 can't rise, one at 1 can't
		/// sink.
		/// </summary>
		public bool LevelLabel(Label label, bool raise) {
			int layer = Children.IndexOf(label);
			if (raise && layer > 0 && layer < Children.Count - 1) {
				Children.Remove(label);
				Children.Insert(layer + 1, label);
				label.PfsText.ChangeOrder(_flowsheet, false);
				return true;
			} else if (!raise && layer > 1 && layer < Children.Count) {
				Children.Remove(label);
				Children.Insert(layer - 1, label);
				label.PfsText.ChangeOrder(_flowsheet, true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Same layering rule as LevelLabel. The stored order changes only for elements with a map
		/// entry.
		/// </summary>
		public bool LevelElement(Element element, bool raise) {
			int layer = Children.IndexOf(element);
			if (raise && layer > 0 && layer < Children.Count - 1) {
				Children.Remove(element);
				Children.Insert(layer + 1, element);
				if (_elementsmap.ContainsKey(element)) {
					_elementsmap[element].ChangeOrder(_flowsheet, false);
				}
				return true;
			} else if (!raise && layer > 1 && layer < Children.Count) {
				Children.Remove(element);
				Children.Insert(layer - 1, element);
				if (_elementsmap.ContainsKey(element)) {
					_elementsmap[element].ChangeOrder(_flowsheet, true);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Writes the element's current XAML and world XML back to its pfslib element. Groups
		/// update their members; a cloud text updates its cloud.
		/// </summary>
		public void Update(Element element) {
			if (element is GroupElement) {
				((GroupElement)element).UpdateMembers(this);
				return;
            }
            if (element.OnCloud != null) {
                element = element.OnCloud;
            }
            _elementsmap[element].Update(element.GenXaml(true, false), element.GenXmlText());
		}

		/// <summary>
		/// Looks among top-level labels first, then asks each group until one reports the label.
		/// </summary>
		public void UpdateLabel(pfslib.Pfsenv env, int index) {
			foreach (Label label in _labels) {
				if (label.Index == index) {
					label.Update(env);
					return;
				}
			}
			foreach (GroupElement element in _groups) {
				if (element.UpdateLabel(env, index)) {
					break;
				}
			}
		}

		/// <summary>
		/// Reloads the element with this index from its stored XML. The groups are asked as well,
		/// even after a top-level match, since the break only leaves the first loop.
		/// </summary>
		public void UpdateElement(int index) {
			for (int i = 0; i < _elements.Count; i++) {
				Element element = _elements[i];
				if (element.Index == index) {
                    if (element.OnCloud != null) {
                        element = element.OnCloud;
                    }
                    pfslib.DrawingElement elem = _elementsmap[element];
                    // Every shape is reloaded from its XML (world coordinates); the stored XAML is
                    // the view's copy at some zoom, which undo does not put back.
                    element.LoadXmlText(elem.Xml);
                    element.WcToDvc(_viewcoeff);
					break;
				}
			}

			foreach (GroupElement element in _groups) {
				if (element.UpdateElement(this, index)) {
					break;
				}
			}
		}

		/// <summary>
		/// Only top-level groups in _groups are searched.
		/// </summary>
		public void UpdateGroup(int index) {
			foreach (GroupElement group in _groups) {
				if (group.Index == index) {
					group.Update(this);
					break;
				}
			}
		}

		/// <summary>
		/// Selected with the dialog open only reloads the dialog. Otherwise it drops the current
		/// element and points _selected at the outermost enclosing group, or at the element itself.
		/// HandleSelected starts a resize.
		/// </summary>
		public void element_IconEditorEvent(object sender, IconEditorEventArgs e) {
			Element element = (Element)sender;
			switch (e.Event) {
				case "Selected":
					if (_drawattribselector != null && _drawattribselector.Opened) {
						_drawattribselector.Load(element);
					} else {
						if (_curElement != null) {
							_curElement.ShowHandles(false);
						}
						_curElement = null;
						// Walks up nested groups so a click anywhere inside selects the outermost
						// one.
						if (element.Parent is GroupElement) {
							_selected = (GroupElement)element.Parent;
							while (_selected.Parent is GroupElement) {
								_selected = (GroupElement)_selected.Parent;
							}
						} else if (element.OnLabel  && element.Parent is Label) {
							Label label = (Label)element.Parent;
							if (label.Parent is GroupElement) {
								_selected = (GroupElement)label.Parent;
								while (_selected.Parent is GroupElement) {
									_selected = (GroupElement)_selected.Parent;
								}
							} else {
								_selected = element;
							}
						} else {
							_selected = element;
						}
					}
					break;
				// The handle's name comes in the event value and is kept for Resize and EndResize.
				case "HandleSelected":
					_curElement = element;
					_inResize = true;
					_handle = e.Value;
					break;
			}
		}

		/// <summary>
		/// Updates the preview to the pointer. Does nothing if no insertion is running.
		/// </summary>
		public void MoveInsertElement(String type, Point p) {
			if (m_dragElement == null)
				return;
			double x1 = p.X;
			double y1 = p.Y;
			if (type == "Line" || type == "Arrow") {
				Line ln = (Line)m_dragElement;
				ln.X2 = x1;
				ln.Y2 = y1;
			} else if (type == "Rectangle" || type == "Ellipse") {
				// Corners come from the start and the pointer: start (0,0), pointer (4,3) gives
				// (4,0), (4,3), (0,3); point 4 stays at the start.
				Polyline ln = (Polyline)m_dragElement;
				ln.Points.RemoveAt(1);
				ln.Points.Insert(1, new Point(x1, ln.Points[0].Y));
				ln.Points.RemoveAt(2);
				ln.Points.Insert(2, new Point(x1, y1));
				ln.Points.RemoveAt(3);
				ln.Points.Insert(3, new Point(ln.Points[0].X, y1));
			} else if (type == "Path" || type == "Path2") {
				Polyline ln = (Polyline)m_dragElement;
				// Down-right or up-left drags mirror the outline sideways: start (10,10), pointer
				// (14,13) gives offset 4 and points (14,10), (14,13), (6,13), (6,10).
				if (x1 >= ln.Points[0].X && y1 >= ln.Points[0].Y || x1 < ln.Points[0].X && y1 <= ln.Points[0].Y) {
					double xoffset = x1 - ln.Points[0].X;
					ln.Points.RemoveAt(1);
					ln.Points.Insert(1, new Point(x1, ln.Points[0].Y));
					ln.Points.RemoveAt(2);
					ln.Points.Insert(2, new Point(x1, y1));
					ln.Points.RemoveAt(3);
					ln.Points.Insert(3, new Point(ln.Points[0].X - xoffset, y1));
					ln.Points.RemoveAt(4);
					ln.Points.Insert(4, new Point(ln.Points[0].X - xoffset, ln.Points[0].Y));
				} else {
					// Otherwise it mirrors vertically: start (10,10), pointer (14,7) gives offset
					// -3 and points (10,7), (14,7), (14,13), (10,13).
					double yoffset = y1 - ln.Points[0].Y;
					ln.Points.RemoveAt(1);
					ln.Points.Insert(1, new Point(ln.Points[0].X, y1));
					ln.Points.RemoveAt(2);
					ln.Points.Insert(2, new Point(x1, y1));
					ln.Points.RemoveAt(3);
					ln.Points.Insert(3, new Point(x1, ln.Points[0].Y - yoffset));
					ln.Points.RemoveAt(4);
					ln.Points.Insert(4, new Point(ln.Points[0].X, ln.Points[0].Y - yoffset));
				}
				if (_tempPath != null) {
					_tempPath.Resize(ln);
				}
			} else if (type == "Polygon") {
				Polygon ln = (Polygon)m_dragElement;
				// The last point is the rubber band and follows the pointer.
				int t = ln.Points.Count;
				ln.Points.RemoveAt(t - 1);
				ln.Points.Insert(t - 1, new Point(x1, y1));
			} else if (type == "Polyline") {
				Polyline ln = (Polyline)m_dragElement;
				int t = ln.Points.Count;
				ln.Points.RemoveAt(t - 1);
				ln.Points.Insert(t - 1, new Point(x1, y1));
			}
		}

		/// <summary>
		/// Top-level labels only; labels inside groups are not found.
		/// </summary>
		public Label FindLabel(int index) {
			foreach (Label label in _labels) {
				if (label.Index == index) {
					return label;
				}
			}
			return null;
		}

		/// <summary>
		/// Cloud texts share their cloud's index, so they are skipped. The composite name restricts
		/// the match to an Arrow or a Cloud.
		/// </summary>
		public Element FindElement(int index, string composite = null) {
			foreach (Element element in _elements) {
				if (element.OnCloud == null && element.Index == index) {
					if (composite == "Arrow" && !(element is IconCtrl.Arrow)) {
						continue;
					} else if (composite == "Cloud" && !(element is IconCtrl.Cloud)) {
						continue;
					}
					return element;
				}
			}
			return null;
		}

		/// <summary>
		/// Checks _groups, then _elements, where Ungroup(Element) can place a nested group.
		/// </summary>
		public GroupElement FindGroup(int index) {
			foreach (GroupElement group in _groups) {
				if (group.Index == index) {
					return group;
				}
			}
			foreach (Element element in _elements) {
				if (element is GroupElement && element.Index == index) {
					return (GroupElement) element;
				}
			}
			return null;
		}
	}
}
