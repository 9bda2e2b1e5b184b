// Stand-in for BasicLib.Graphic.UnsafeBitmap of the maker's library, which can't be had: a bitmap
// whose pixels are written directly (between LockBitmap and UnlockBitmap) for fast map images.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BasicLib.Graphic
{
	public class UnsafeBitmap : IDisposable
	{
		private readonly int width;
		private readonly int height;
		private int[] pixels;

		public UnsafeBitmap(int width, int height)
		{
			this.width = Math.Max(1, width);
			this.height = Math.Max(1, height);
			Bitmap = new Bitmap(this.width, this.height, PixelFormat.Format32bppArgb);
		}

		public Bitmap Bitmap { get; private set; }

		/// <summary>
		/// Copies the pixels into a buffer that the drawing methods write to.
		/// </summary>
		public void LockBitmap()
		{
			Rectangle r = new Rectangle(0, 0, width, height);
			BitmapData data = Bitmap.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			pixels = new int[width * height];
			for (int y = 0; y < height; y++)
			{
				Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width, width);
			}
			Bitmap.UnlockBits(data);
		}

		/// <summary>
		/// Writes the buffer back into the bitmap.
		/// </summary>
		public void UnlockBitmap()
		{
			if (pixels == null) return;
			Rectangle r = new Rectangle(0, 0, width, height);
			BitmapData data = Bitmap.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			for (int y = 0; y < height; y++)
			{
				Marshal.Copy(pixels, y * width, data.Scan0 + y * data.Stride, width);
			}
			Bitmap.UnlockBits(data);
			pixels = null;
		}

		/// <summary>
		/// Points outside the bitmap are ignored.
		/// </summary>
		public void SetPixel(int x, int y, Color c)
		{
			if (x < 0 || y < 0 || x >= width || y >= height) return;
			if (pixels != null) pixels[y * width + x] = c.ToArgb();
			else Bitmap.SetPixel(x, y, c);
		}

		/// <summary>
		/// A line of the given width in pixels; a dotted line sets every other pixel.
		/// </summary>
		public void DrawLine(Color c, int x1, int y1, int x2, int y2, bool dotted, int lineWidth)
		{
			int n = Math.Max(Math.Abs(x2 - x1), Math.Abs(y2 - y1));
			bool steep = Math.Abs(y2 - y1) > Math.Abs(x2 - x1);
			int w = Math.Max(1, lineWidth);
			for (int i = 0; i <= n; i++)
			{
				if (dotted && i % 2 == 1) continue;
				int x = n == 0 ? x1 : x1 + (int)Math.Round((x2 - x1) * (double)i / n);
				int y = n == 0 ? y1 : y1 + (int)Math.Round((y2 - y1) * (double)i / n);
				for (int k = -(w - 1) / 2; k <= w / 2; k++)
				{
					if (steep) SetPixel(x + k, y, c);
					else SetPixel(x, y + k, c);
				}
			}
		}

		/// <summary>
		/// Sets the pixels at the given offsets from (x, y).
		/// </summary>
		public void DrawPath(Color c, int x, int y, int[] dx, int[] dy)
		{
			for (int i = 0; i < dx.Length; i++)
			{
				SetPixel(x + dx[i], y + dy[i], c);
			}
		}

		public void DrawRectangle(Color c, int x, int y, int w, int h)
		{
			DrawLine(c, x, y, x + w, y, false, 1);
			DrawLine(c, x, y + h, x + w, y + h, false, 1);
			DrawLine(c, x, y, x, y + h, false, 1);
			DrawLine(c, x + w, y, x + w, y + h, false, 1);
		}

		public void Dispose()
		{
			Bitmap.Dispose();
		}
	}
}
