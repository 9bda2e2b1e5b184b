// Stand-in for BasicLib.Forms.Base.BasicUserControl of the maker's library, which can't be had: a
// double-buffered user control whose painting goes through DoPaint(IGraphics), so that it can be
// drawn on the screen or into an exported image alike.
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Graphic;

namespace BasicLib.Forms.Base
{
	public class BasicUserControl : UserControl
	{
		public BasicUserControl()
		{
			DoubleBuffered = true;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			DoPaint(new CGraphics(e.Graphics));
		}

		public virtual void DoPaint(IGraphics g)
		{
		}

		public virtual void DoPaintBackground(IGraphics g)
		{
			using (Brush b = new SolidBrush(BackColor))
			{
				g.FillRectangle(b, 0, 0, Width, Height);
			}
		}
	}
}
