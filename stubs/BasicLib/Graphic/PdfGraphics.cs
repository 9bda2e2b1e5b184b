// Stand-in for BasicLib.Graphic.PdfGraphics of the maker's library, which can't be had: an
// IGraphics that writes what is drawn as a one-page PDF document (lines, shapes, text in the
// standard Helvetica fonts and images) into a file when it is disposed. Transparency is dropped.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BasicLib.Graphic
{
	public class PdfGraphics : IGraphics
	{
		private const double kappa = 0.5523;
		private readonly string filename;
		private readonly int width, height;
		private readonly StringBuilder content = new StringBuilder();
		private readonly List<string> pages = new List<string>();
		private readonly List<byte[]> images = new List<byte[]>();
		private readonly List<Size> imageSizes = new List<Size>();
		private readonly Graphics measure = Graphics.FromImage(new Bitmap(1, 1));

		public PdfGraphics(string filename, int width, int height)
		{
			this.filename = filename;
			this.width = width;
			this.height = height;
			content.Append("1 0 0 -1 0 " + height + " cm\nq\n");
		}

		public SmoothingMode SmoothingMode { get; set; }
		public CompositingMode CompositingMode { get; set; }

		private static string N(double v)
		{
			return v.ToString("0.###", CultureInfo.InvariantCulture);
		}

		private static string Rgb(Color c)
		{
			return N(c.R / 255.0) + " " + N(c.G / 255.0) + " " + N(c.B / 255.0);
		}

		private void StrokeWith(Pen pen)
		{
			content.Append(Rgb(pen.Color) + " RG " + N(pen.Width) + " w\n");
		}

		private void FillWith(Brush brush)
		{
			SolidBrush s = brush as SolidBrush;
			LinearGradientBrush l = brush as LinearGradientBrush;
			content.Append(Rgb(s != null ? s.Color : l != null ? l.LinearColors[0] : Color.Black) + " rg\n");
		}

		private void Path(Point[] points, bool close)
		{
			for (int i = 0; i < points.Length; i++)
			{
				content.Append(N(points[i].X) + " " + N(points[i].Y) + (i == 0 ? " m\n" : " l\n"));
			}
			if (close) content.Append("h\n");
		}

		private void Ellipse(float x, float y, float w, float h)
		{
			double cx = x + w / 2.0, cy = y + h / 2.0, rx = w / 2.0, ry = h / 2.0;
			content.Append(N(cx + rx) + " " + N(cy) + " m\n");
			content.Append(N(cx + rx) + " " + N(cy + kappa * ry) + " " + N(cx + kappa * rx) + " " + N(cy + ry) + " " + N(cx) + " " + N(cy + ry) + " c\n");
			content.Append(N(cx - kappa * rx) + " " + N(cy + ry) + " " + N(cx - rx) + " " + N(cy + kappa * ry) + " " + N(cx - rx) + " " + N(cy) + " c\n");
			content.Append(N(cx - rx) + " " + N(cy - kappa * ry) + " " + N(cx - kappa * rx) + " " + N(cy - ry) + " " + N(cx) + " " + N(cy - ry) + " c\n");
			content.Append(N(cx + kappa * rx) + " " + N(cy - ry) + " " + N(cx + rx) + " " + N(cy - kappa * ry) + " " + N(cx + rx) + " " + N(cy) + " c\n");
		}

		public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
		{
			StrokeWith(pen);
			content.Append(N(x1) + " " + N(y1) + " m " + N(x2) + " " + N(y2) + " l S\n");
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
			content.Append("S\n");
		}

		public void DrawRectangle(Pen pen, float x, float y, float w, float h)
		{
			StrokeWith(pen);
			content.Append(N(x) + " " + N(y) + " " + N(w) + " " + N(h) + " re S\n");
		}

		public void DrawRectangle(Pen pen, Rectangle r)
		{
			DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
		}

		public void FillRectangle(Brush brush, float x, float y, float w, float h)
		{
			FillWith(brush);
			content.Append(N(x) + " " + N(y) + " " + N(w) + " " + N(h) + " re f\n");
		}

		public void FillRectangle(Brush brush, Rectangle r)
		{
			FillRectangle(brush, r.X, r.Y, r.Width, r.Height);
		}

		public void DrawEllipse(Pen pen, float x, float y, float w, float h)
		{
			StrokeWith(pen);
			Ellipse(x, y, w, h);
			content.Append("S\n");
		}

		public void FillEllipse(Brush brush, float x, float y, float w, float h)
		{
			FillWith(brush);
			Ellipse(x, y, w, h);
			content.Append("f\n");
		}

		public void FillPolygon(Brush brush, Point[] points)
		{
			if (points.Length == 0) return;
			FillWith(brush);
			Path(points, true);
			content.Append("f\n");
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
			SizeF size = MeasureString(s, font);
			if (format != null && format.Alignment == StringAlignment.Center) x -= size.Width / 2;
			else if (format != null && format.Alignment == StringAlignment.Far) x -= size.Width;
			if (format != null && format.LineAlignment == StringAlignment.Center) y -= size.Height / 2;
			else if (format != null && format.LineAlignment == StringAlignment.Far) y -= size.Height;
			StringBuilder text = new StringBuilder();
			foreach (char c in s)
			{
				if (c == '(' || c == ')' || c == '\\') text.Append('\\');
				text.Append(c < 256 ? c : '?');
			}
			double pt = font.Size * (font.Unit == GraphicsUnit.Point ? 96 / 72.0 : 1);
			FillWith(brush);
			content.Append("BT /" + (font.Bold ? "F2 " : "F1 ") + N(pt) + " Tf 1 0 0 -1 " + N(x) + " " + N(y + pt * 0.95) +
				" Tm (" + text + ") Tj ET\n");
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
			using (Bitmap bmp = new Bitmap(image))
			{
				byte[] rgb = new byte[bmp.Width * bmp.Height * 3];
				int k = 0;
				for (int j = 0; j < bmp.Height; j++)
				{
					for (int i = 0; i < bmp.Width; i++)
					{
						Color c = bmp.GetPixel(i, j);
						// Transparent pixels are put on white.
						rgb[k++] = (byte)(255 - (255 - c.R) * c.A / 255);
						rgb[k++] = (byte)(255 - (255 - c.G) * c.A / 255);
						rgb[k++] = (byte)(255 - (255 - c.B) * c.A / 255);
					}
				}
				images.Add(Compress(rgb));
				imageSizes.Add(bmp.Size);
				content.Append("q " + bmp.Width + " 0 0 " + (-bmp.Height) + " " + x + " " + (y + bmp.Height) + " cm /Im" +
					(images.Count - 1) + " Do Q\n");
			}
		}

		/// <summary>
		/// Later drawing shows only inside the given rectangle.
		/// </summary>
		public void SetClippingMask(int w, int h, int x, int y)
		{
			content.Append("Q q " + x + " " + y + " " + w + " " + h + " re W n\n");
		}

		/// <summary>
		/// zlib data (as the FlateDecode filter reads it) of the bytes.
		/// </summary>
		private static byte[] Compress(byte[] data)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				ms.WriteByte(0x78);
				ms.WriteByte(0x9C);
				using (DeflateStream d = new DeflateStream(ms, CompressionLevel.Optimal, true))
				{
					d.Write(data, 0, data.Length);
				}
				uint a = 1, b = 0;
				foreach (byte x in data)
				{
					a = (a + x) % 65521;
					b = (b + a) % 65521;
				}
				uint adler = (b << 16) | a;
				ms.WriteByte((byte)(adler >> 24));
				ms.WriteByte((byte)(adler >> 16));
				ms.WriteByte((byte)(adler >> 8));
				ms.WriteByte((byte)adler);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Ends the current page; what is drawn next goes onto a new page of the same size.
		/// </summary>
		public void NewPage()
		{
			content.Append("Q\n");
			pages.Add(content.ToString());
			content.Clear();
			content.Append("1 0 0 -1 0 " + height + " cm\nq\n");
		}

		/// <summary>
		/// Writes the document.
		/// </summary>
		public void Dispose()
		{
			content.Append("Q\n");
			pages.Add(content.ToString());
			List<byte[]> objects = new List<byte[]>();
			Func<string, byte[]> ascii = s => Array.ConvertAll(s.ToCharArray(), ch => (byte)ch);
			// Objects: catalog, page tree, the two fonts, the images, then a page and its contents
			// for each page.
			int firstPage = 5 + images.Count;
			StringBuilder xobjects = new StringBuilder(), kids = new StringBuilder();
			for (int i = 0; i < images.Count; i++) xobjects.Append("/Im" + i + " " + (5 + i) + " 0 R ");
			for (int p = 0; p < pages.Count; p++) kids.Append((firstPage + 2 * p) + " 0 R ");
			objects.Add(ascii("<< /Type /Catalog /Pages 2 0 R >>"));
			objects.Add(ascii("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>"));
			objects.Add(ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
			objects.Add(ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
			for (int i = 0; i < images.Count; i++)
			{
				objects.Add(Concat(ascii("<< /Type /XObject /Subtype /Image /Width " + imageSizes[i].Width + " /Height " +
					imageSizes[i].Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length " +
					images[i].Length + " >>\nstream\n"), images[i], ascii("\nendstream")));
			}
			for (int p = 0; p < pages.Count; p++)
			{
				objects.Add(ascii("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] /Contents " +
					(firstPage + 2 * p + 1) + " 0 R /Resources << /Font << /F1 3 0 R /F2 4 0 R >> /XObject << " + xobjects + ">> >> >>"));
				byte[] c = ascii(pages[p]);
				objects.Add(Concat(ascii("<< /Length " + c.Length + " >>\nstream\n"), c, ascii("\nendstream")));
			}
			using (FileStream f = File.Create(filename))
			{
				List<long> offsets = new List<long>();
				Write(f, ascii("%PDF-1.4\n"));
				for (int i = 0; i < objects.Count; i++)
				{
					offsets.Add(f.Position);
					Write(f, ascii((i + 1) + " 0 obj\n"));
					Write(f, objects[i]);
					Write(f, ascii("\nendobj\n"));
				}
				long xref = f.Position;
				StringBuilder sb = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
				foreach (long o in offsets) sb.Append(o.ToString("D10") + " 00000 n \n");
				sb.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
				Write(f, ascii(sb.ToString()));
			}
			measure.Dispose();
		}

		private static void Write(Stream s, byte[] b)
		{
			s.Write(b, 0, b.Length);
		}

		private static byte[] Concat(params byte[][] parts)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				foreach (byte[] p in parts) ms.Write(p, 0, p.Length);
				return ms.ToArray();
			}
		}
	}
}
