/*
 * Declares option sets for bar drawing, legend placement and an internal split-panel layout state.
 */
namespace Utils.Forms.Basic
{
	public enum BarStyle
	{
		Outline,
		Filled,
		FilledAndOutline
	}

	public enum LegendPositioning
	{
		Bottom,
		Top,
		Left,
		Right
	}

	internal enum SplitDockPanelState
	{
		Horizontal,
		Vertical,
		Split
	}
}
