// Stand-in for MsLib.Enums.BrushStyle of the maker's library, which can't be had: whether a peak
// annotation is coloured with one colour or from a colour gradient.
namespace MsLib.Enums
{
	public enum BrushStyle
	{
		Solid,
		Gradient
	}
}
