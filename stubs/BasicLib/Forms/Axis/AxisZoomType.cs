// Stand-in for BasicLib.Forms.Axis.AxisZoomType of the maker's library, which can't be had.
namespace BasicLib.Forms.Axis
{
	/// <summary>
	/// Who sets an axis' visible range: nobody (it stays), the user, or the data's range.
	/// </summary>
	public enum AxisZoomType
	{
		None,
		User,
		AutoRange,
		/// <summary>
		/// Zoomed by the user like any axis of y values.
		/// </summary>
		Y,
		/// <summary>
		/// Zoomed by the user with its lower end fixed, as intensities start at zero.
		/// </summary>
		Intensity
	}
}
