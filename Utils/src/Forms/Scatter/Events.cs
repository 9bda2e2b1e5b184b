/*
 * Declares callbacks that return a range rectangle, a view point for model coordinates and a list
 * of grid values, plus the scatter drawing styles.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Utils.Forms.Scatter
{
	public delegate Rectangle RangeNeededEvent();
	public delegate Point ModelToViewPoint(double x, double y);
	public delegate IList<double> GridNeededEvent();

	public enum ScatterPlotStyle
	{
		Points,
		PointsAndLines,
		Lines
	}
}
