// Stand-in for BasicLib.Graphic.PdfGraphics of the maker's library, which can't be had: an
// IGraphics that hands what is drawn on to iTextSharp (lines, shapes, text in the standard
// Helvetica fonts and images), which writes it as a PDF document into a file; the document is
// finished when this is disposed. Transparency of colours is dropped.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using iTextSharp.text.pdf;

namespace BasicLib.Graphic
{
	public class PdfGraphics : IGraphics
	{
		private readonly int height;
		private readonly iTextSharp.text.Document document;
		private readonly PdfContentByte cb;
		private readonly BaseFont regular = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.WINANSI, false);
		private readonly BaseFont bold = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.WINANSI, false);
		private readonly Graphics measure = Graphics.FromImage(new Bitmap(1, 1));

		public PdfGraphics(string filename, int width, int height)
		{
			this.height = height;
			document = new iTextSharp.text.Document(new iTextSharp.text.Rectangle(width, height), 0, 0, 0, 0);
			PdfWriter writer = PdfWriter.GetInstance(document, new FileStream(filename, FileMode.Create));
			document.Open();
			cb = writer.DirectContent;
			BeginPage();
		}

		public SmoothingMode SmoothingMode { get; set; }
		public CompositingMode CompositingMode { get; set; }

		/// <summary>
		/// Flips y so that the callers' coordinates count from the top left corner.
		/// </summary>
		private void BeginPage()
		{
			cb.ConcatCtm(1, 0, 0, -1, 0, height);
			cb.SaveState();
		}

		private static iTextSharp.text.BaseColor Rgb(Color c)
		{
			return new iTextSharp.text.BaseColor(c.R, c.G, c.B);
		}

		private void StrokeWith(Pen pen)
		{
			cb.SetColorStroke(Rgb(pen.Color));
			cb.SetLineWidth(pen.Width);
		}

		private void FillWith(Brush brush)
		{
			SolidBrush s = brush as SolidBrush;
			LinearGradientBrush l = brush as LinearGradientBrush;
			cb.SetColorFill(Rgb(s != null ? s.Color : l != null ? l.LinearColors[0] : Color.Black));
		}

		private void Path(Point[] points, bool close)
		{
			cb.MoveTo(points[0].X, points[0].Y);
			for (int i = 1; i < points.Length; i++) cb.LineTo(points[i].X, points[i].Y);
			if (close) cb.ClosePath();
		}

		/// <summary>
		/// A cardinal spline of tension 0.5 through the points, as Graphics draws curves.
		/// </summary>
		private void Curve(Point[] p, bool closed)
		{
			int n = p.Length;
			Func<int, Point> at = i => p[closed ? (i + n) % n : Math.Max(0, Math.Min(n - 1, i))];
			cb.MoveTo(p[0].X, p[0].Y);
			for (int i = 0; i < (closed ? n : n - 1); i++)
			{
				Point a = at(i - 1), b = at(i), c = at(i + 1), d = at(i + 2);
				cb.CurveTo(b.X + (c.X - a.X) / 6f, b.Y + (c.Y - a.Y) / 6f, c.X - (d.X - b.X) / 6f, c.Y - (d.Y - b.Y) / 6f, c.X, c.Y);
			}
		}

		public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
		{
			StrokeWith(pen);
			cb.MoveTo(x1, y1);
			cb.LineTo(x2, y2);
			cb.Stroke();
		}

		public void DrawLine(Pen pen, float x1, float y1, float x2, float y2, string title, string description)
		{
			DrawLine(pen, x1, y1, x2, y2);
		}

		public void DrawLines(Pen pen, Point[] points)
		{
			if (points.Length == 0) return;
			StrokeWith(pen);
			Path(points, false);
			cb.Stroke();
		}

		public void DrawRectangle(Pen pen, float x, float y, float w, float h)
		{
			StrokeWith(pen);
			cb.Rectangle(x, y, w, h);
			cb.Stroke();
		}

		public void DrawRectangle(Pen pen, Rectangle r)
		{
			DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
		}

		public void FillRectangle(Brush brush, float x, float y, float w, float h)
		{
			FillWith(brush);
			cb.Rectangle(x, y, w, h);
			cb.Fill();
		}

		public void FillRectangle(Brush brush, Rectangle r)
		{
			FillRectangle(brush, r.X, r.Y, r.Width, r.Height);
		}

		public void DrawEllipse(Pen pen, float x, float y, float w, float h)
		{
			StrokeWith(pen);
			cb.Ellipse(x, y, x + w, y + h);
			cb.Stroke();
		}

		public void FillEllipse(Brush brush, float x, float y, float w, float h)
		{
			FillWith(brush);
			cb.Ellipse(x, y, x + w, y + h);
			cb.Fill();
		}

		public void FillPolygon(Brush brush, Point[] points)
		{
			if (points.Length == 0) return;
			FillWith(brush);
			Path(points, true);
			cb.Fill();
		}

		public void DrawCurve(Pen pen, Point[] points)
		{
			if (points.Length == 0) return;
			StrokeWith(pen);
			Curve(points, false);
			cb.Stroke();
		}

		public void FillClosedCurve(Brush brush, Point[] points)
		{
			if (points.Length == 0) return;
			FillWith(brush);
			Curve(points, true);
			cb.Fill();
		}

		public void DrawString(string s, Font font, Brush brush, float x, float y)
		{
			DrawString(s, font, brush, x, y, null);
		}

		public void DrawString(string s, Font font, Brush brush, float x, float y, StringFormat format)
		{
			if (string.IsNullOrEmpty(s)) return;
			SizeF size = MeasureString(s, font);
			if (format != null && format.Alignment == StringAlignment.Center) x -= size.Width / 2;
			else if (format != null && format.Alignment == StringAlignment.Far) x -= size.Width;
			if (format != null && format.LineAlignment == StringAlignment.Center) y -= size.Height / 2;
			else if (format != null && format.LineAlignment == StringAlignment.Far) y -= size.Height;
			float pt = font.Size * (font.Unit == GraphicsUnit.Point ? 96 / 72f : 1);
			FillWith(brush);
			cb.BeginText();
			cb.SetFontAndSize(font.Bold ? bold : regular, pt);
			// The text matrix flips y back so that the letters stand upright.
			cb.SetTextMatrix(1, 0, 0, -1, x, y + pt * 0.95f);
			cb.ShowText(s);
			cb.EndText();
		}

		public void DrawString(string s, Font font, Brush brush, RectangleF r, StringFormat format)
		{
			float x = format == null || format.Alignment == StringAlignment.Near ? r.X :
				format.Alignment == StringAlignment.Center ? r.X + r.Width / 2 : r.Right;
			float y = format == null || format.LineAlignment == StringAlignment.Near ? r.Y :
				format.LineAlignment == StringAlignment.Center ? r.Y + r.Height / 2 : r.Bottom;
			DrawString(s, font, brush, x, y, format);
		}

		public void DrawLines(Pen pen, PointF[] points)
		{
			DrawLines(pen, Array.ConvertAll(points, Point.Round));
		}

		public void DrawString(string s, Font font, Brush brush, PointF point)
		{
			DrawString(s, font, brush, point.X, point.Y, null);
		}

		public void DrawString(string s, Font font, Brush brush, RectangleF r)
		{
			DrawString(s, font, brush, r, null);
		}

		public SizeF MeasureString(string text, Font font, int width)
		{
			lock (measure) return measure.MeasureString(text, font, width);
		}

		public SizeF MeasureString(string text, Font font)
		{
			lock (measure) return measure.MeasureString(text, font);
		}

		public void DrawImageUnscaled(Image image, int x, int y)
		{
			// iTextSharp reads the image as PNG, keeping its transparency as a soft mask.
			using (MemoryStream png = new MemoryStream())
			{
				image.Save(png, ImageFormat.Png);
				cb.AddImage(iTextSharp.text.Image.GetInstance(png.ToArray()), image.Width, 0, 0, -image.Height, x, y + image.Height);
			}
		}

		/// <summary>
		/// Later drawing shows only inside the given rectangle.
		/// </summary>
		public void SetClippingMask(int w, int h, int x, int y)
		{
			cb.RestoreState();
			cb.SaveState();
			cb.Rectangle(x, y, w, h);
			cb.Clip();
			cb.NewPath();
		}

		/// <summary>
		/// Ends the current page; what is drawn next goes onto a new page of the same size.
		/// </summary>
		public void NewPage()
		{
			cb.RestoreState();
			document.NewPage();
			BeginPage();
		}

		/// <summary>
		/// Finishes the document and closes its file.
		/// </summary>
		public void Dispose()
		{
			cb.RestoreState();
			document.Close();
			measure.Dispose();
		}
	}
}
