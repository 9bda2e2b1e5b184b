// Stand-in for BasicLib.Forms.Axis.AxisPositioning of the maker's library, which can't be had.
namespace BasicLib.Forms.Axis
{
	/// <summary>
	/// The side of a plot an axis lies on.
	/// </summary>
	public enum AxisPositioning
	{
		Top,
		Bottom,
		Left,
		Right
	}
}
