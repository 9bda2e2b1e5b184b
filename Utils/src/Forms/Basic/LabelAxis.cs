using System.Drawing;
using BasicLib.Forms.Base;
using BasicLib.Graphic;

namespace Utils.Forms.Basic
{
	/// <summary>
	/// A horizontal axis of categories: each label is written under the middle of its column, and
	/// the axis' text under all of them.
	/// </summary>
	public class LabelAxis : BasicUserControl
	{
		private readonly LabelAxisView view = new LabelAxisView();

		public LabelAxis()
		{
			ResizeRedraw = true;
		}

		public override string Text { get; set; }

		public LabelAxisView GetView()
		{
			return view;
		}

		public override void DoPaint(IGraphics g)
		{
			using (Pen pen = new Pen(ForeColor))
			using (Brush brush = new SolidBrush(ForeColor))
			{
				g.DrawLine(pen, 0, 0, Width, 0);
				float w = view.GetColumnWidth(Width, Height);
				foreach (string label in view.Labels)
				{
					SizeF size = g.MeasureString(label, Font);
					g.DrawString(label, Font, brush, view.ModelToView(label, Width, Height) + (w - size.Width) / 2, 3);
				}
				if (!string.IsNullOrEmpty(Text))
				{
					SizeF size = g.MeasureString(Text, Font);
					g.DrawString(Text, Font, brush, (Width - size.Width) / 2, Height - size.Height);
				}
			}
		}
	}
}
