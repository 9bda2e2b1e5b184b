// Stand-in for BasicLib.Symbol.SymbolType of the maker's library, which can't be had: a point
// symbol's shape, drawn centred on a point.
using BasicLib.Graphic;
using System.Drawing;

namespace BasicLib.Symbol
{
	public class SymbolType
	{
		public static readonly SymbolType filledCircle = new SymbolType(true, false);
		public static readonly SymbolType filledSquare = new SymbolType(true, true);
		public static readonly SymbolType circle = new SymbolType(false, false);
		public static readonly SymbolType square = new SymbolType(false, true);
		/// <summary>
		/// The predefined shapes, in the order their indices name them.
		/// </summary>
		public static readonly SymbolType[] allSymbols = { filledCircle, filledSquare, circle, square };

		private readonly bool filled;
		private readonly bool isSquare;

		private SymbolType(bool filled, bool isSquare)
		{
			this.filled = filled;
			this.isSquare = isSquare;
		}

		/// <summary>
		/// The pixels of the symbol's outline (or, when filled, of its whole area) as offsets from
		/// its centre.
		/// </summary>
		public void GetPath(int size, out int[] xCoords, out int[] yCoords)
		{
			System.Collections.Generic.List<int> xs = new System.Collections.Generic.List<int>();
			System.Collections.Generic.List<int> ys = new System.Collections.Generic.List<int>();
			int r = System.Math.Max(1, size / 2);
			for (int dx = -r; dx <= r; dx++)
			{
				for (int dy = -r; dy <= r; dy++)
				{
					bool inside = isSquare || dx * dx + dy * dy <= r * r;
					bool edge = isSquare ? System.Math.Abs(dx) == r || System.Math.Abs(dy) == r :
						(dx - 1) * (dx - 1) + dy * dy > r * r || (dx + 1) * (dx + 1) + dy * dy > r * r ||
						dx * dx + (dy - 1) * (dy - 1) > r * r || dx * dx + (dy + 1) * (dy + 1) > r * r;
					if (inside && (filled || edge))
					{
						xs.Add(dx);
						ys.Add(dy);
					}
				}
			}
			xCoords = xs.ToArray();
			yCoords = ys.ToArray();
		}

		public void Draw(int size, int x, int y, IGraphics g, Pen pen, Brush brush)
		{
			float left = x - size / 2f;
			float top = y - size / 2f;
			if (isSquare)
			{
				if (filled) g.FillRectangle(brush, left, top, size, size);
				else g.DrawRectangle(pen, left, top, size, size);
			}
			else
			{
				if (filled) g.FillEllipse(brush, left, top, size, size);
				else g.DrawEllipse(pen, left, top, size, size);
			}
		}
	}
}
