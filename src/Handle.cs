/*
 * Handle is a small Canvas that acts as a grab point on an owning Block or Stream and passes mouse
 * and touch presses to that owner. On a Block, a press records the handle's Type as the block's
 * selected handle, and a RESIZE handle starts a resize. On a Stream, type 3 toggles a pin and
 * recolours the handle's shapes, and any other type starts a drag through the container. Smart
 * handles, which Icon builds from anchors, draw a 9x9 square when loaded; SetPosition and EndMove
 * then drive the anchor and refresh the block. Handles start hidden, and Show controls their
 * visibility.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;

namespace PfsCtrl
{
	public class Handle : Canvas
	{
		/// <summary>Values of Type: each handle's operation (ModifyBlock takes Type + 1).</summary>
		public static class HandleType { public const int ROTATE = 0, FLIPX = 1, FLIPY = 2, RESIZE = 3; }

		/// <summary>
		/// Starts hidden and not smart, so Loaded draws nothing unless the creator sets smart
		/// before the handle is loaded.
		/// </summary>
		public Handle()
		{
			Loaded += new RoutedEventHandler(Handle_Loaded);
            MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(Handle_MouseLeftButtonDown);
            TouchDown += new EventHandler<System.Windows.Input.TouchEventArgs>(Handle_TouchDown);
            Visibility = System.Windows.Visibility.Hidden;
            smart = false;
		}

        /// <summary>
        /// A touch on a Stream starts a drag with null event args; a touch on a Block does nothing.
        /// </summary>
        private void Handle_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            if (m_parent is Stream)
            {
                Stream s = m_parent as Stream;
                s.Container.DragStream(s, m_index, m_streamindex, m_type, null);
            }
        }

		/// <summary>
		/// Operation code, compared with HandleType; smart handles built by Icon use 4.
		/// </summary>
		int m_type;
		public int Type
		{
			get { return m_type; }
			set { m_type = value; }
		}

		int m_index;
		public int Index
		{
			get { return m_index; }
			set { m_index = value; }
		}

		int m_streamindex;
		public int StreamIndex
		{
			get { return m_streamindex; }
			set { m_streamindex = value; }
		}

		/// <summary>
		/// Pin state, kept at 0 or 1 by the 1 - m_state flip in OnMouseDown.
		/// </summary>
		int m_state;
		public int State
		{
			get { return m_state; }
			set { m_state = value; }
		}

		string m_stream;
		public string Stream
		{
			get { return m_stream; }
			set { m_stream = value; }
		}

		Pfsobj m_parent;
		internal Pfsobj Owner
		{
			get { return m_parent; }
			set
			{
				m_parent = value;
				// determin resize cursor
				if (direction != null && m_parent != null)
				{
					// The cast to Block runs whenever direction is already set, so direction must
					// be assigned before Owner (Icon does so) and the owner must then be a Block.
					// Example: direction "1" with modifier 0 matches neither set and gets SizeNS.
					int modifier = ((Block)m_parent).PfsBlock.Modifier;
					if ((direction == "0" &&
						(modifier == 0 || modifier == 1 || modifier == 2 || modifier == 3 || modifier == 5)) ||
						((direction == "1") &&
						(modifier == 3 || modifier == 4 || modifier == 6 || modifier == 7)))
						Cursor = System.Windows.Input.Cursors.SizeWE;
					else
						Cursor = System.Windows.Input.Cursors.SizeNS;
				}
			}
		}

		/// <summary>
		/// x and y are invariant-culture numbers; top is an XPath, optionally followed by a comma
		/// and a converter parameter.
		/// </summary>
		public string x { get; set; }
		public string y { get; set; }
		public string top { get; set; }
		public string left { get; set; }
		public string direction { get; set; }
		public string set { get; set; }
		public bool smart { get; set; }
		public IconCtrl.Anchor Anchor { get; set; }
        public bool Selected { get; set; }

        /// <summary>
        /// A smart handle marks itself selected and sets the block's SelectedHandle to 4, the Type
        /// that Icon gives smart handles.
        /// </summary>
        private void Handle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (smart)
            {
                Selected = true;
                if (Owner != null)
                {
                    ((Block)Owner).SelectedHandle = 4;
                }
            }
        }

		private void Handle_Loaded(object sender, RoutedEventArgs e)
		{
			if (smart)
			{
				LoadSmartHandle();
			}
		}

		/// <summary>
		/// A top binding takes precedence over y. Both offsets subtract 4 to roughly centre the
		/// 9-unit square on the point: y "20" gives Top 16. Z-index 100 keeps the square above the
		/// icon's drawing.
		/// </summary>
		private void LoadSmartHandle()
		{
			Rectangle r = new Rectangle();
			r.Width = 9;
			r.Height = 9;
			r.Stroke = Brushes.Blue;
			r.Fill = Brushes.White;
			Children.Add(r);

			if (top != null)
			{
				// For "Height,abc", the XPath is "Height" and "abc" becomes the parameter passed
				// to Calc.
				string[] binding = top.Split(',');
				Binding b = new Binding();
				b.XPath = binding[0];
				if (binding.Length > 1)
				{
					b.Converter = new Calc();
					b.ConverterParameter = binding[1];
				}
				SetBinding(Canvas.TopProperty, b);
			}
			else if (y != null)
			{
				Canvas.SetTop(this, double.Parse(y, System.Globalization.CultureInfo.InvariantCulture.NumberFormat) - 4);
			}
			if (x != null)
			{
				Canvas.SetLeft(this, double.Parse(x, System.Globalization.CultureInfo.InvariantCulture.NumberFormat) - 4);
			}
			Panel.SetZIndex(this, 100);
		}

		/// <summary>
		/// A selected handle ignores requests to hide it, so it stays visible while selected.
		/// </summary>
		internal void Show(bool bShow)
		{
			if (Selected && !bShow)
				return;
			Visibility = bShow ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// Assumes a Block owner: it updates the block, then rebuilds its handles with false.
		/// </summary>
		public void EndMove()
		{
			Block b = m_parent as Block;
			b.Update();
			b.GetHandles(false);
		}

		public void SetPosition(System.Windows.Input.MouseEventArgs e)
		{
			Block block = (Block)Owner;
			// The mouse point is taken relative to the first child of the block's icon, the inner
			// canvas that the anchors live in.
			Point p = e.GetPosition(block.Icon.Children[0]);
			// Direction "0" moves the anchor along X, and any other direction moves it along Y.
			if (direction == "0")
				Anchor.SetHandles(false, p.X, true);
			else
				Anchor.SetHandles(true, p.Y, true);
		}

		protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
		{
			// Only the left button acts; other buttons fall through untouched.
			if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
				return;
			if (m_parent is Block)
			{
				Block b = m_parent as Block;
				b.SelectedHandle = m_type;
				if (m_type == HandleType.RESIZE)
					b.Container.ResizeBlock(b);
			}
			else if (m_parent is Stream)
			{
				// Type 3 on a Stream is a pin toggle rather than a drag: the new state goes to
				// PushPinNode, and ellipses and lines turn red when pinned and gray when not.
				if (m_type == 3)
				{
					// Toggle pincode
					m_state = 1-m_state;
					(m_parent as Stream).PfsStream.PushPinNode(m_index, m_state == 1);
					foreach (UIElement u in Children)
					{
						if (u is System.Windows.Shapes.Ellipse)
						{
							Ellipse ellipse = u as Ellipse;
							if (m_state == 1)
							{
								ellipse.Fill = Brushes.Red;
							}
							else
							{
								ellipse.Fill = Brushes.Gray;
							}
						}
						else if (u is System.Windows.Shapes.Line)
						{
							System.Windows.Shapes.Line l = u as System.Windows.Shapes.Line;
							if (m_state == 1)
							{
								l.Stroke = Brushes.Red;
							}
							else
							{
								l.Stroke = Brushes.Gray;
							}
						}
					}
				}
				else
				{
					Stream s = m_parent as Stream;
					{
						// init drag move / nove
						s.Container.DragStream(s, m_index, m_streamindex, m_type, e);
						// When the container has nothing selected after the drag starts, the event
						// is marked handled so it stops here.
						if (s.Container.Selected.Count == 0)
							e.Handled = true;
					}
				}
			}
		}

		protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
		{
			// Releasing clears the block's selected handle to -1.
			if (m_parent is Block)
			{
				(m_parent as Block).SelectedHandle = -1;
			}
		}

		protected override void OnMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e)
		{
		}
	}
}
