// Stand-in for BasicLib.Graphic.SvgGraphics of the maker's library, which can't be had: an
// IGraphics that writes what is drawn as an SVG drawing into a file when it is disposed.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace BasicLib.Graphic
{
	public class SvgGraphics : IGraphics
	{
		private readonly string filename;
		private readonly StringBuilder body = new StringBuilder();
		private readonly int width, height;
		private readonly Graphics measure = Graphics.FromImage(new Bitmap(1, 1));
		private string clip = "";
		private int clipCount;

		public SvgGraphics(string filename, int width, int height)
		{
			this.filename = filename;
			this.width = width;
			this.height = height;
		}

		public SmoothingMode SmoothingMode { get; set; }
		public CompositingMode CompositingMode { get; set; }

		private static string N(double v)
		{
			return v.ToString("0.##", CultureInfo.InvariantCulture);
		}

		private static string C(Color c)
		{
			return "rgb(" + c.R + "," + c.G + "," + c.B + ")" + (c.A < 255 ? "\" fill-opacity=\"" + N(c.A / 255.0) + "\" stroke-opacity=\"" + N(c.A / 255.0) : "");
		}

		private static Color BrushColor(Brush brush)
		{
			SolidBrush s = brush as SolidBrush;
			if (s != null) return s.Color;
			LinearGradientBrush l = brush as LinearGradientBrush;
			return l != null ? l.LinearColors[0] : Color.Black;
		}

		private string Stroke(Pen pen)
		{
			return " fill=\"none\" stroke=\"" + C(pen.Color) + "\" stroke-width=\"" + N(pen.Width) + "\"" + clip;
		}

		private string Fill(Brush brush)
		{
			return " stroke=\"none\" fill=\"" + C(BrushColor(brush)) + "\"" + clip;
		}

		private static string Points(Point[] points)
		{
			StringBuilder sb = new StringBuilder();
			foreach (Point p in points) sb.Append(p.X).Append(',').Append(p.Y).Append(' ');
			return sb.ToString().Trim();
		}

		public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
		{
			body.AppendLine("<line x1=\"" + N(x1) + "\" y1=\"" + N(y1) + "\" x2=\"" + N(x2) + "\" y2=\"" + N(y2) + "\"" + Stroke(pen) + "/>");
		}

		public void DrawLine(Pen pen, float x1, float y1, float x2, float y2, string title, string description)
		{
			body.AppendLine("<line x1=\"" + N(x1) + "\" y1=\"" + N(y1) + "\" x2=\"" + N(x2) + "\" y2=\"" + N(y2) + "\"" + Stroke(pen) +
				"><title>" + SecurityElement.Escape(title) + "</title><desc>" + SecurityElement.Escape(description) + "</desc></line>");
		}

		public void DrawLines(Pen pen, Point[] points)
		{
			body.AppendLine("<polyline points=\"" + Points(points) + "\"" + Stroke(pen) + "/>");
		}

		public void DrawRectangle(Pen pen, float x, float y, float w, float h)
		{
			body.AppendLine("<rect x=\"" + N(x) + "\" y=\"" + N(y) + "\" width=\"" + N(w) + "\" height=\"" + N(h) + "\"" + Stroke(pen) + "/>");
		}

		public void DrawRectangle(Pen pen, Rectangle r)
		{
			DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
		}

		public void FillRectangle(Brush brush, float x, float y, float w, float h)
		{
			body.AppendLine("<rect x=\"" + N(x) + "\" y=\"" + N(y) + "\" width=\"" + N(w) + "\" height=\"" + N(h) + "\"" + Fill(brush) + "/>");
		}

		public void FillRectangle(Brush brush, Rectangle r)
		{
			FillRectangle(brush, r.X, r.Y, r.Width, r.Height);
		}

		public void DrawEllipse(Pen pen, float x, float y, float w, float h)
		{
			body.AppendLine("<ellipse cx=\"" + N(x + w / 2) + "\" cy=\"" + N(y + h / 2) + "\" rx=\"" + N(w / 2) + "\" ry=\"" + N(h / 2) + "\"" + Stroke(pen) + "/>");
		}

		public void FillEllipse(Brush brush, float x, float y, float w, float h)
		{
			body.AppendLine("<ellipse cx=\"" + N(x + w / 2) + "\" cy=\"" + N(y + h / 2) + "\" rx=\"" + N(w / 2) + "\" ry=\"" + N(h / 2) + "\"" + Fill(brush) + "/>");
		}

		public void FillPolygon(Brush brush, Point[] points)
		{
			body.AppendLine("<polygon points=\"" + Points(points) + "\"" + Fill(brush) + "/>");
		}

		/// <summary>
		/// Curves are drawn through their points as straight segments.
		/// </summary>
		public void DrawCurve(Pen pen, Point[] points)
		{
			DrawLines(pen, points);
		}

		public void FillClosedCurve(Brush brush, Point[] points)
		{
			FillPolygon(brush, points);
		}

		public void DrawString(string s, Font font, Brush brush, float x, float y)
		{
			DrawString(s, font, brush, x, y, null);
		}

		public void DrawString(string s, Font font, Brush brush, float x, float y, StringFormat format)
		{
			if (string.IsNullOrEmpty(s)) return;
			string anchor = format == null || format.Alignment == StringAlignment.Near ? "start" :
				format.Alignment == StringAlignment.Center ? "middle" : "end";
			float top = y;
			if (format != null && format.LineAlignment == StringAlignment.Center) top -= font.GetHeight() / 2;
			else if (format != null && format.LineAlignment == StringAlignment.Far) top -= font.GetHeight();
			body.AppendLine("<text x=\"" + N(x) + "\" y=\"" + N(top + font.Size * 96 / 72 * 0.9) + "\" font-family=\"" +
				SecurityElement.Escape(font.FontFamily.Name) + "\" font-size=\"" + N(font.Size * 96 / 72) + "px\"" +
				(font.Bold ? " font-weight=\"bold\"" : "") + " text-anchor=\"" + anchor + "\"" + Fill(brush) + ">" +
				SecurityElement.Escape(s) + "</text>");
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
			using (MemoryStream ms = new MemoryStream())
			{
				image.Save(ms, ImageFormat.Png);
				body.AppendLine("<image x=\"" + x + "\" y=\"" + y + "\" width=\"" + image.Width + "\" height=\"" + image.Height +
					"\" xlink:href=\"data:image/png;base64," + Convert.ToBase64String(ms.ToArray()) + "\"" + clip + "/>");
			}
		}

		/// <summary>
		/// Later drawing shows only inside the given rectangle.
		/// </summary>
		public void SetClippingMask(int w, int h, int x, int y)
		{
			string id = "clip" + clipCount++;
			body.AppendLine("<clipPath id=\"" + id + "\"><rect x=\"" + x + "\" y=\"" + y + "\" width=\"" + w + "\" height=\"" + h + "\"/></clipPath>");
			clip = " clip-path=\"url(#" + id + ")\"";
		}

		/// <summary>
		/// Writes the file.
		/// </summary>
		public void Dispose()
		{
			File.WriteAllText(filename, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
				"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"" + width +
				"\" height=\"" + height + "\">\n" + body + "</svg>\n");
			measure.Dispose();
		}
	}
}
