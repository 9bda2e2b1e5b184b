// Stand-in for BasicLib.Graphic.CGraphics of the maker's library, which can't be had: an
// IGraphics that draws on a System.Drawing.Graphics (a control's paint surface or a bitmap).
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BasicLib.Graphic
{
	public class CGraphics : IGraphics
	{
		private readonly Graphics graphics;

		public CGraphics(Graphics graphics)
		{
			this.graphics = graphics;
		}

		public SmoothingMode SmoothingMode
		{
			get { return graphics.SmoothingMode; }
			set { graphics.SmoothingMode = value; }
		}

		public CompositingMode CompositingMode
		{
			get { return graphics.CompositingMode; }
			set { graphics.CompositingMode = value; }
		}

		public void DrawLine(Pen pen, float x1, float y1, float x2, float y2) { graphics.DrawLine(pen, x1, y1, x2, y2); }
		public void DrawLine(Pen pen, float x1, float y1, float x2, float y2, string title, string description) { graphics.DrawLine(pen, x1, y1, x2, y2); }
		public void DrawLines(Pen pen, Point[] points) { graphics.DrawLines(pen, points); }
		public void DrawRectangle(Pen pen, float x, float y, float width, float height) { graphics.DrawRectangle(pen, x, y, width, height); }
		public void DrawRectangle(Pen pen, Rectangle rectangle) { graphics.DrawRectangle(pen, rectangle); }
		public void FillRectangle(Brush brush, float x, float y, float width, float height) { graphics.FillRectangle(brush, x, y, width, height); }
		public void FillRectangle(Brush brush, Rectangle rectangle) { graphics.FillRectangle(brush, rectangle); }
		public void DrawEllipse(Pen pen, float x, float y, float width, float height) { graphics.DrawEllipse(pen, x, y, width, height); }
		public void FillEllipse(Brush brush, float x, float y, float width, float height) { graphics.FillEllipse(brush, x, y, width, height); }
		public void FillPolygon(Brush brush, Point[] points) { graphics.FillPolygon(brush, points); }
		public void DrawCurve(Pen pen, Point[] points) { graphics.DrawCurve(pen, points); }
		public void FillClosedCurve(Brush brush, Point[] points) { graphics.FillClosedCurve(brush, points); }
		public void DrawString(string s, Font font, Brush brush, float x, float y) { graphics.DrawString(s, font, brush, x, y); }
		public void DrawString(string s, Font font, Brush brush, float x, float y, StringFormat format) { graphics.DrawString(s, font, brush, x, y, format); }
		public void DrawString(string s, Font font, Brush brush, RectangleF layoutRectangle, StringFormat format) { graphics.DrawString(s, font, brush, layoutRectangle, format); }
		public void DrawLines(Pen pen, PointF[] points) { graphics.DrawLines(pen, points); }
		public void DrawString(string s, Font font, Brush brush, PointF point) { graphics.DrawString(s, font, brush, point); }
		public void DrawString(string s, Font font, Brush brush, RectangleF layoutRectangle) { graphics.DrawString(s, font, brush, layoutRectangle); }
		public SizeF MeasureString(string text, Font font) { return graphics.MeasureString(text, font); }
		public SizeF MeasureString(string text, Font font, int width) { return graphics.MeasureString(text, font, width); }
		public void DrawImageUnscaled(Image image, int x, int y) { graphics.DrawImageUnscaled(image, x, y); }

		public void SetClippingMask(int width, int height, int x, int y)
		{
			graphics.SetClip(new Rectangle(x, y, width, height));
		}

		public void Dispose()
		{
			graphics.Dispose();
		}
	}
}
