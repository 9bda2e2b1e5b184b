// Stand-in for BasicLib.Forms.Axis.ZoomChangeHandler of the maker's library, which can't be had.
namespace BasicLib.Forms.Axis
{
	/// <summary>
	/// Tells that the visible range of an axis (the sender) is now min to max.
	/// </summary>
	public delegate void ZoomChangeHandler(object sender, double min, double max);
}
