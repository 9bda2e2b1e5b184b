// Stand-in for BasicLib.Forms.Axis.NumericAxis of the maker's library, which can't be had: a
// control that draws a numeric axis with its ticks, numbers and label. It is vertical where it is
// higher than wide.
using System;
using System.Drawing;
using System.Globalization;
using BasicLib.Forms.Base;
using BasicLib.Graphic;

namespace BasicLib.Forms.Axis
{
	public class NumericAxis : BasicUserControl
	{
		private readonly NumericAxisView view;

		public NumericAxis()
		{
			view = new NumericAxisView(this);
			view.OnZoomChange += (s, min, max) => Invalidate();
			ResizeRedraw = true;
		}

		public NumericAxisView GetView()
		{
			view.IsVertical = Height > Width;
			return view;
		}

		public override string Text { get; set; }

		public override void DoPaint(IGraphics g)
		{
			NumericAxisView v = GetView();
			double[][] tics = v.GetTics(Width, Height);
			using (Pen pen = new Pen(ForeColor, v.LineWidth))
			using (Brush brush = new SolidBrush(ForeColor))
			{
				bool vertical = v.IsVertical;
				if (vertical) g.DrawLine(pen, Width - 1, 0, Width - 1, Height);
				else g.DrawLine(pen, 0, 0, Width, 0);
				if (tics != null)
				{
					for (int k = 0; k < 2; k++)
					{
						foreach (double t in tics[k])
						{
							float pos = (float)((t - v.ZoomMin) / (v.ZoomMax - v.ZoomMin) * (vertical ? Height : Width));
							int len = k == 0 ? v.MajorTickLength : v.MinorTickLength;
							if (vertical)
							{
								pos = Height - pos;
								g.DrawLine(pen, Width - 1 - len, pos, Width - 1, pos);
							}
							else
							{
								g.DrawLine(pen, pos, 0, pos, len);
							}
							if (k == 0)
							{
								string s = t.ToString("G4", CultureInfo.InvariantCulture);
								SizeF size = g.MeasureString(s, v.numbersFont.GetFont());
								if (vertical) g.DrawString(s, v.numbersFont.GetFont(), brush, Width - 8 - size.Width, pos - size.Height / 2);
								else g.DrawString(s, v.numbersFont.GetFont(), brush, pos - size.Width / 2, 7);
							}
						}
					}
				}
				if (!string.IsNullOrEmpty(Text))
				{
					SizeF size = g.MeasureString(Text, v.labelFont.GetFont());
					if (vertical) g.DrawString(Text, v.labelFont.GetFont(), brush, 0, Math.Max(0, (Height - size.Height) / 2));
					else g.DrawString(Text, v.labelFont.GetFont(), brush, (Width - size.Width) / 2, Height - size.Height);
				}
			}
		}
	}
}
