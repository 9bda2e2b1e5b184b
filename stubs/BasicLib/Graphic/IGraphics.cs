// Stand-in for BasicLib.Graphic.IGraphics of the maker's library, which can't be had: the drawing
// surface the controls paint on, so one painting routine serves the screen and exported images.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BasicLib.Graphic
{
	public interface IGraphics : IDisposable
	{
		SmoothingMode SmoothingMode { get; set; }
		CompositingMode CompositingMode { get; set; }
		void DrawLine(Pen pen, float x1, float y1, float x2, float y2);
		/// <summary>
		/// A line that carries a title and a description (shown as its tool tip where the
		/// output format has them).
		/// </summary>
		void DrawLine(Pen pen, float x1, float y1, float x2, float y2, string title, string description);
		void DrawLines(Pen pen, Point[] points);
		void DrawLines(Pen pen, PointF[] points);
		void DrawRectangle(Pen pen, float x, float y, float width, float height);
		void DrawRectangle(Pen pen, Rectangle rectangle);
		void FillRectangle(Brush brush, float x, float y, float width, float height);
		void FillRectangle(Brush brush, Rectangle rectangle);
		void DrawEllipse(Pen pen, float x, float y, float width, float height);
		void FillEllipse(Brush brush, float x, float y, float width, float height);
		void FillPolygon(Brush brush, Point[] points);
		void DrawCurve(Pen pen, Point[] points);
		void FillClosedCurve(Brush brush, Point[] points);
		void DrawString(string s, Font font, Brush brush, float x, float y);
		void DrawString(string s, Font font, Brush brush, float x, float y, StringFormat format);
		void DrawString(string s, Font font, Brush brush, RectangleF layoutRectangle, StringFormat format);
		void DrawString(string s, Font font, Brush brush, PointF point);
		void DrawString(string s, Font font, Brush brush, RectangleF layoutRectangle);
		SizeF MeasureString(string text, Font font);
		/// <summary>
		/// The size of the text wrapped at the given width.
		/// </summary>
		SizeF MeasureString(string text, Font font, int width);
		void DrawImageUnscaled(Image image, int x, int y);
		void SetClippingMask(int width, int height, int x, int y);
	}
}
