// Stand-in for BasicLib.Symbol.SymbolProperties of the maker's library, which can't be had: how
// one point symbol looks (colour, size in pixels, and the index of its predefined shape).
using System.Drawing;

namespace BasicLib.Symbol
{
	public class SymbolProperties
	{
		public SymbolProperties(Color color, int size, int type)
		{
			Color = color;
			Size = size;
			Type = type;
		}

		public Color Color { get; set; }
		public int Size { get; set; }
		public int Type { get; set; }
	}
}
