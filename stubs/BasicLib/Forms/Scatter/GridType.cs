// Stand-in for BasicLib.Forms.Scatter.GridType of the maker's library, which can't be had: which
// grid lines a plot draws. The plots name the two kinds of grid in several ways; the names of one
// kind have one value.
namespace BasicLib.Forms.Scatter
{
	public enum GridType
	{
		/// <summary>
		/// No grid lines.
		/// </summary>
		None,
		/// <summary>
		/// Lines at the major and the minor ticks.
		/// </summary>
		Full,
		none = None,
		NONE = None,
		NoGrid = None,
		FullGrid = Full,
		HEAVY = Full,
		both = Full,
		Minor = Full,
		Outer = Full,
		All = Full
	}
}
