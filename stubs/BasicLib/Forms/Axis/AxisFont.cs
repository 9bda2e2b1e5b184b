// Stand-in for the font settings of an axis in the maker's library, which can't be had: a font
// whose size and weight can be changed in place; GetFont gives the matching System.Drawing font.
using System.Drawing;

namespace BasicLib.Forms.Axis
{
	public class AxisFont
	{
		private Font font;

		public AxisFont(float size)
		{
			Size = size;
		}

		public string Name { get; set; } = "Microsoft Sans Serif";
		public float Size { get; set; }
		public bool Bold { get; set; }

		public Font GetFont()
		{
			FontStyle style = Bold ? FontStyle.Bold : FontStyle.Regular;
			if (font == null || font.Size != Size || font.Style != style || font.Name != Name)
			{
				font = new Font(Name, Size, style);
			}
			return font;
		}
	}
}
