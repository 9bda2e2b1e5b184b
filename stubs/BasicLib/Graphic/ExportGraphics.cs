// Stand-in for BasicLib.Graphic.ExportGraphics of the maker's library, which can't be had: paints
// a control and its visible children onto one IGraphics, each at its place, labels and grids as
// text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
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
		/// Children that paint through IGraphics (BasicUserControl) draw themselves, labels and
		/// grids are drawn as their text; any other control is copied as its bitmap. A label or
		/// grid given itself is drawn at (addx, addy).
		/// </summary>
		public static void DoPaint(IGraphics g, Control control, int addx, int addy)
		{
			if (DrawText(g, control, addx, addy)) return;
			for (int i = control.Controls.Count - 1; i >= 0; i--)
			{
				Control c = control.Controls[i];
				if (!c.Visible || c.Width <= 0 || c.Height <= 0) continue;
				int x = addx + c.Location.X;
				int y = addy + c.Location.Y;
				if (DrawText(g, c, x, y)) continue;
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

		/// <summary>
		/// Draws a label as its text, or a grid as a table of its visible columns: the headers, then
		/// each row's formatted cells, clipped to the grid's size. False for any other control.
		/// </summary>
		private static bool DrawText(IGraphics g, Control c, int x, int y)
		{
			Label label = c as Label;
			if (label != null)
			{
				using (Brush brush = new SolidBrush(label.ForeColor))
				using (Brush back = new SolidBrush(label.BackColor))
				{
					// An opaque background is filled first, as the label shows it on screen.
					if (label.BackColor.A == 255) g.FillRectangle(back, x, y, label.Width, label.Height);
					g.DrawString(label.Text, label.Font, brush, x, y);
				}
				return true;
			}
			DataGridView grid = c as DataGridView;
			if (grid == null) return false;
			List<DataGridViewColumn> columns = grid.Columns.Cast<DataGridViewColumn>().Where(col => col.Visible).OrderBy(col => col.DisplayIndex).ToList();
			int top = y;
			for (int r = -1; r < grid.Rows.Count && top < y + grid.Height; r++)
			{
				int height = r < 0 ? grid.ColumnHeadersHeight : grid.Rows[r].Height;
				int left = x + (grid.RowHeadersVisible ? grid.RowHeadersWidth : 0);
				foreach (DataGridViewColumn col in columns)
				{
					// A row that Mono's binding left short holds no cell for the column.
					string text = r < 0 ? col.HeaderText : col.Index < grid.Rows[r].Cells.Count ? Convert.ToString(grid.Rows[r].Cells[col.Index].FormattedValue) : "";
					g.DrawRectangle(Pens.Gray, left, top, col.Width, height);
					g.DrawString(text, grid.Font, Brushes.Black, new RectangleF(left + 2, top + 2, col.Width - 4, height - 4));
					left += col.Width;
				}
				top += height;
			}
			return true;
		}
	}
}
