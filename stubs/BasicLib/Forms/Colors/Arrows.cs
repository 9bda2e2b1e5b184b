// Stand-in for BasicLib.Forms.Colors.Arrows of the maker's library, which can't be had: on which
// sides a marker of a colour strip shows an arrow.
namespace BasicLib.Forms.Colors
{
	public enum Arrows
	{
		NONE,
		LEFT,
		RIGHT,
		BOTH
	}
}
