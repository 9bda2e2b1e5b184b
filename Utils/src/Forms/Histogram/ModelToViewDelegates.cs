/*
 * Declares callbacks that map a model position (object x, double y) and a model size into view
 * units.
 */
using System.Drawing;

namespace Utils.Forms.Histogram
{
	public delegate PointF ModelToViewPosition(object x, double y);
	public delegate SizeF ModelToViewSize(double w, double h);
}
