/*
 * Links an annotation block to at most one target, a Block or a Stream, held in m_attachTarget.
 * AttachTarget records the target and attaches the underlying pfslib annotation to the target's
 * library object. For a smart icon it also maps the icon's context onto that object, and
 * UpdateAdsContext repeats that mapping later. DetachTarget undoes the link and blanks the mapped
 * context.
 */
namespace PfsCtrl
{
	using pfslib;
	using System.Windows.Controls;
	using System.Xml;

	public class Annotation : Block
		{
		#region ManagedAttributes
		/// <summary>
		/// Null means not attached; IsAttached reads this.
		/// </summary>
		private TagObj m_attachTarget = null;

		#endregion

		#region Constructors

		public Annotation ()
			{
			}
		#endregion

		#region Methods

		public bool IsAttached
			{
			get { return (m_attachTarget != null); }
			}
		internal void AttachTarget(TagObj obj)
			{
			m_attachTarget = obj;
			// A block target attaches directly; a stream target is attached through its PfsStream,
			// so both share the same attach and context-mapping path.
			if (obj is Block)
				{
				(PfsBlock as pfslib.Annotation).AttachTo((obj as Block).PfsBlock);
				if (Icon.SmartIcon)
					(obj as Block).PfsBlock.MapAdsContext(Icon.SmartIconContext);
				}
			else if (obj is Stream)
				{
				(PfsBlock as pfslib.Annotation).AttachTo((obj as Stream).PfsStream);
				if (Icon.SmartIcon)
					(obj as Stream).PfsStream.MapAdsContext(Icon.SmartIconContext);
				}
			}
		/// <summary>
		/// Needs an attached target, since the first step uses it; the target is highlighted before
		/// the link is cut.
		/// </summary>
		internal void DetachTarget()
			{
			m_attachTarget.Highlight (3, true);
			(PfsBlock as pfslib.Annotation).AttachTo (null);
			m_attachTarget.Detach (this);
			m_attachTarget = null;
			if (Icon.SmartIcon)
				ClearAdsContext (Icon.SmartIconContext);
			}
		internal void HighlightTarget()
			{
			if (m_attachTarget != null)
				m_attachTarget.Highlight (3, true);
			}

		internal void UpdateAdsContext ()
			{
			if (Icon.SmartIcon)
				{
				if (m_attachTarget is Block)
					(m_attachTarget as Block).PfsBlock.MapAdsContext(Icon.SmartIconContext);
				else if (m_attachTarget is Stream)
					(m_attachTarget as Stream).PfsStream.MapAdsContext(Icon.SmartIconContext);
				}
			}
		private void ClearAdsContext (XmlNode context)
			{
			// The XPath picks adsmap attributes on the context's child elements, and each owner
			// element's text is emptied.
			foreach (XmlAttribute att in context.SelectNodes("*/attribute::adsmap"))
				att.OwnerElement.InnerText = "";
			}
		#endregion

		#region Overrides
		internal override void SetupContextMenu()
			{
			ContextMenu = m_container.Resources["AnnotationMenu"] as ContextMenu;
			}

		#endregion
		}
	}
