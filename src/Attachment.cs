/*
 * A Canvas with an ID and an owning PfsCtrl, moved through its render transform.
 */
namespace PfsCtrl
 {
    using System.Windows.Controls;
    using System.Windows.Media;
    using pfslib;

	public class Attachment : Canvas
		{
		#region Properties

		public string ID { get; set; }
		public PfsCtrl PfsCtrl { get; set; }

		#endregion

		/// <summary>
		/// Moves only when the render transform is a group of exactly two children whose second is
		/// a translation; otherwise nothing changes.
		/// </summary>
		public void Relocate(int ix, int iy)
			{
			var group = (TransformGroup)RenderTransform;
			if (group.Children.Count == 2)
			    {
					var current = group.Children[1];
					if (current is TranslateTransform)
					    {
							(current as TranslateTransform).X = ix;
							(current as TranslateTransform).Y = iy;
					    }
			    }
		    }
	    }
    }
