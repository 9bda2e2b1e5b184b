// Stand-in for BasicLib.Graphic.BaseDrawControl of the maker's library, which can't be had: a
// double-buffered control that paints its background and content through IGraphics, so that it
// draws alike on screen and into an exported image.
using BasicLib.Forms.Base;

namespace BasicLib.Graphic
{
	public class BaseDrawControl : BasicUserControl
	{
		public BaseDrawControl()
		{
			ResizeRedraw = true;
		}
	}
}
