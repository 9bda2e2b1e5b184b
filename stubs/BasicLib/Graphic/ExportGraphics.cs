// Stand-in for BasicLib.Graphic.ExportGraphics of the maker's library, which can't be had: paints
// a control and its visible children onto one IGraphics, each at its place.
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Base;

namespace BasicLib.Graphic
{
	public static class ExportGraphics
	{
		public static void DoPaint(IGraphics g, Control control)
		{
			DoPaint(g, control, 0, 0);
		}

		/// <summary>
		/// Children that paint through IGraphics (BasicUserControl) draw themselves; any other
		/// control is copied as its bitmap.
		/// </summary>
		public static void DoPaint(IGraphics g, Control control, int addx, int addy)
		{
			for (int i = control.Controls.Count - 1; i >= 0; i--)
			{
				Control c = control.Controls[i];
				if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
				int x = addx + c.Location.X;
				int y = addy + c.Location.Y;
				BasicUserControl b = c as BasicUserControl;
				if (b != null)
				{
					using (Bitmap bmp = new Bitmap(c.Width, c.Height))
					{
						using (Graphics bg = Graphics.FromImage(bmp))
						{
							bg.Clear(c.BackColor.A == 255 ? c.BackColor : Color.White);
							b.DoPaint(new CGraphics(bg));
						}
						g.DrawImageUnscaled(bmp, x, y);
					}
				}
				else if (c.Controls.Count > 0)
				{
					DoPaint(g, c, x, y);
				}
				else
				{
					using (Bitmap bmp = new Bitmap(c.Width, c.Height))
					{
						c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
						g.DrawImageUnscaled(bmp, x, y);
					}
				}
			}
		}
	}
}
