// Stand-in for BasicLib.Forms.Colors.ColorStrip of the maker's library, which can't be had: the
// control that shows (and lets the user recolour) a colour gradient.
using System.Drawing;
using BasicLib.Forms.Base;

namespace BasicLib.Forms.Colors
{
	public class ColorStrip : BasicControl
	{
		public ColorStrip(Color start, Color end) : base(new ColorStripView(start, end))
		{
		}

		public ColorStripView GetView()
		{
			return (ColorStripView)View;
		}
	}
}
