// Stand-in for BasicLib.Graphic.BaseDrawControl of the maker's library, which can't be had: a
// double-buffered control that paints its background and content through IGraphics, so that it
// draws alike on screen and into an exported image.
using System.Windows.Forms;
using BasicLib.Forms.Base;

namespace BasicLib.Graphic
{
	public class BaseDrawControl : BasicUserControl
	{
		public BaseDrawControl()
		{
			ResizeRedraw = true;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Each drawing control draws its content through DoPaint from its own OnPaint, inside
			// the error handling it chooses; drawn here as well, it would be drawn twice, the first
			// time unguarded.
		}
	}
}
