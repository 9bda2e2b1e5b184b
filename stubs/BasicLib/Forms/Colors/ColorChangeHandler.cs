// Stand-in for BasicLib.Forms.Colors.ColorChangeHandler of the maker's library, which can't be had.
namespace BasicLib.Forms.Colors
{
	/// <summary>
	/// Tells that the colours (or colour markers) have changed.
	/// </summary>
	public delegate void ColorChangeHandler();
}
