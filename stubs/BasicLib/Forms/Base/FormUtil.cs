// Stand-in for BasicLib.Forms.Base.FormUtil of the maker's library, which can't be had: the
// predefined colours and symbols that plots give to their groups in turn.
using System.Drawing;
using BasicLib.Symbol;

namespace BasicLib.Forms.Base
{
	public static class FormUtil
	{
		/// <summary>
		/// The font of texts in tables and panels.
		/// </summary>
		public static readonly Font defaultFont = new Font("Microsoft Sans Serif", 8.25f);

		private static readonly Color[] predefinedColors =
		{
			Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Purple, Color.Brown, Color.Magenta,
			Color.Teal, Color.Olive, Color.Navy, Color.Maroon, Color.Gray, Color.DarkCyan, Color.Gold
		};

		/// <summary>
		/// The index'th colour; past the end the list starts again.
		/// </summary>
		public static Color GetPredefinedColor(int index)
		{
			return predefinedColors[((index % predefinedColors.Length) + predefinedColors.Length) % predefinedColors.Length];
		}

		public static SymbolType GetPredefinedSymbol(int index)
		{
			int n = SymbolType.allSymbols.Length;
			return SymbolType.allSymbols[((index % n) + n) % n];
		}
	}
}
