/*
 * Base canvas for flowsheet objects that links mouse and touch input, highlighting and context
 * menus to the owning PfsCtrl container. Mouse enter asks the container to start a hover timer and
 * mouse leave stops it. Subclasses override the empty virtual hooks such as Update, Delete and
 * Copy. Context-menu verbs come from XML "Verbs/Verb" nodes. They are added as menu items tagged
 * with their node, later removed by that tag, and on click run through the container's current
 * flowsheet and get their node marked "fired". The Container must be set before the menu methods
 * run, because they use it without a null check.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml;

namespace PfsCtrl
{
	/// <summary>
	/// Object descriptor base class
	/// </summary>
	public class Pfsobj : Canvas
	{
		/// <summary>Object kinds that PfsCtrl.SearchObject takes (2 matches any).</summary>
		public enum PfsType { Block = 0, Stream = 1 }
		/// <summary>
		/// Null until the Container setter runs; only the mouse handlers, Preview and
		/// OnContextMenuOpening check for null.
		/// </summary>
		protected PfsCtrl m_container;
		protected List<Handle> m_handles;
		protected string m_ID;
		protected Popup m_popup;
		protected Menu m_menu;
		protected pfslib.Pfsobj m_pfsobj;
		
		protected bool m_bDoubleClicked;
		protected bool m_bHighlighted;
		protected bool m_bDisableTimer;
		protected bool m_bTouchDown;
		/// <summary>
		/// One-shot flag set by DismissTimerStartup so that the next MouseEnter starts no hover
		/// timer; it is cleared on that event.
		/// </summary>
		bool m_bDismissTimer;

		public InstrumentLoop InstrumentLoopMember;

		public Pfsobj()
			: base()
		{
			MouseEnter += new MouseEventHandler(Pfsobj_MouseEnter);
			MouseLeave += new MouseEventHandler(Pfsobj_MouseLeave);
			this.PreviewTouchDown += Pfsobj_PreviewTouchDown;
		}

		private void Pfsobj_PreviewTouchDown(object sender, TouchEventArgs e)
		{
			// Set on the first touch and never cleared in this class, so Touched stays true
			// afterwards.
			m_bTouchDown = true;
		}


		public string ID
		{
			get { return m_ID; }
			set { m_ID = value; }
		}

		public string TagName
		{
			get;
			set;
		}

		public Group Group
		{
			get;
			set;
		}

		public bool Touched
		{
			get { return m_bTouchDown; }
		}

		void Pfsobj_MouseLeave(object sender, MouseEventArgs e)
		{
			if (m_container != null)
				m_container.StopTimer();
		}

		void Pfsobj_MouseEnter(object sender, MouseEventArgs e)
		{
			if (m_bDismissTimer)
			{
				m_bDismissTimer = false;
				return;
			}
			// Piping systems and groups never start the hover timer.
			if (m_container != null && !m_bDisableTimer && !(this is PipingSystem) && !(this is Group))
				m_container.StartTimer(this, e);
		}

		public Menu Menu
		{
			get { return m_menu;  }
		}

		public bool Highlighted
		{
			get { return m_bHighlighted;  }
		}

		public void DismissTimerStartup()
		{
			m_bDismissTimer = true;
		}

		internal PfsCtrl Container
		{
			get { return m_container; }
			set
			{
				m_container = value;
				// For a Block the assigned value must not be null, since BackgroundPanel is read
				// from it; other kinds skip that read.
				if (this is Block && m_container.BackgroundPanel.IsManipulationEnabled)
					this.IsManipulationEnabled = true;
			}
		}

		internal virtual void Update()
		{
		}

		internal virtual void GetHandles(bool refresh = false)
		{
		}

		internal virtual void OnDoubleClick()
		{
		}

		internal virtual void GetDetail()
		{
		}

		public virtual void Delete(bool standalone = true)
		{
		}

		public virtual void Copy()
		{
		}

		internal virtual void Preview()
		{
			if (m_container == null)
				return;
		}

		internal virtual void Highlight(int mode, bool bToggle)
		{
			// The mode argument is not used here; toggling flips the flag, otherwise it is forced
			// on.
			if (bToggle)
				m_bHighlighted = !m_bHighlighted;
			else
				m_bHighlighted = true;
		}

		internal virtual void UnHighlight()
		{
		}

		protected Color ColorFromString(string color)
		{
			// converts '#FF4080C0' to Color
			byte A = (byte)(Byte.Parse(color.Substring(1, 2), System.Globalization.NumberStyles.HexNumber));
			byte R = (byte)(Byte.Parse(color.Substring(3, 2), System.Globalization.NumberStyles.HexNumber));
			byte G = (byte)(Byte.Parse(color.Substring(5, 2), System.Globalization.NumberStyles.HexNumber));
			byte B = (byte)(Byte.Parse(color.Substring(7, 2), System.Globalization.NumberStyles.HexNumber));

			// For example "#FF4080C0" yields A=255, R=64, G=128, B=192; input shorter than nine
			// characters makes Substring throw.
			return Color.FromArgb(A, R, G, B);
		}

		private void popup_MouseDown(object sender, MouseButtonEventArgs e)
		{
			m_popup.IsOpen = false;
		}

		internal virtual void ShowHandles(bool bShow)
		{
			if (m_handles == null)
				return;

			foreach (Handle handle in m_handles)
				handle.Visibility = (bShow) ? Visibility.Visible : Visibility.Hidden;
		}

		internal virtual void SetupContextMenu()
		{
		}

		protected override void OnContextMenuOpening(ContextMenuEventArgs e)
		{
			// Without a ContextMenu the object is not selected either.
			if (ContextMenu == null)
				return;

			// Selects the object before the menu is shown.
			if (m_container != null)
				m_container.ObjSelected(this);
			
			base.OnContextMenuOpening(e);
		}

		protected void MakeContextMenu(string menuname)
		{ 
			m_menu = m_container.SearchContextMenu(menuname);
		}

		internal void AppendContextMenuItems(XmlNode root)
		{
			if (root == null)
				return;

			XmlNodeList verbList = root.SelectNodes("Verbs/Verb");
			if (verbList.Count == 0)
				return;

			if (this is Stream)
			{
				// Streams get verbs only when their direct parent is a Group.
				if (!(this.Parent is Group))
					return;
			}

			// Assumes the menu's first child is a Border wrapping a StackPanel.
			StackPanel panel = (StackPanel)((Border)Menu.Children[0]).Child;
			foreach (XmlNode item in verbList)
			{
				MenuItem menuitem = new MenuItem();
				menuitem.Tag = item;
				menuitem.Header = item.Attributes["name"].Value;
				// Only the exact state "enabled" enables the item, so a verb already marked
				// "fired" shows disabled when appended again.
				menuitem.IsEnabled = (item.Attributes["state"].Value == "enabled");
				menuitem.Click += new RoutedEventHandler(ContextMenu_Clicked);

				panel.Children.Add(menuitem);
			}
		}

		internal void RemoveContextMenuItems()
		{
			StackPanel panel = (StackPanel)((Border)Menu.Children[0]).Child;
			// Walks backwards so that removals do not shift the indices still to be visited; only
			// items tagged with an XmlNode are verb items.
			for (int i = panel.Children.Count-1; i >= 0; i--)
			{
				MenuItem menuitem = (MenuItem)panel.Children[i];
				if (menuitem.Tag is XmlNode)
					panel.Children.Remove(menuitem);
			}
		}

		private void ContextMenu_Clicked(object sender, RoutedEventArgs e)
		{
			m_container.Escape();

			bool bFireVerb = true;
			MenuItem menuitem = (MenuItem)sender;
			bool bExec = true;
			// This verb runs its command at once, so bExec stops a second run; it is marked fired
			// only if OpenGroupManager returns true.
			if ((string)menuitem.Header == "Number Piping Line")
			{
				bExec = false;
				m_container.CurrentFlowsheet.ExecExternalCommand(m_pfsobj, (string)menuitem.Header);
				bFireVerb = m_container.OpenGroupManager();
			}

			if (bFireVerb)
			{
				if (bExec)
					m_container.CurrentFlowsheet.ExecExternalCommand(m_pfsobj, (string)menuitem.Header);
				((XmlNode)menuitem.Tag).Attributes["state"].Value = "fired";
			}
		}
	}
}
