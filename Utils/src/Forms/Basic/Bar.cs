using System;
using System.Drawing;
using Utils.Forms.Histogram;

namespace Utils.Forms.Basic {

    /// <summary>
    /// Holds one bar in model terms: an x that is either a number or a label, a y value, a width, a
    /// height and a group name. It stores no pixel coordinates. Location and Size raise events on
    /// every read, so the owner's handlers must be attached first, and the results follow the
    /// current axis scaling.
    /// </summary>
    public class Bar : IComparable<Bar>
    {
        /// <summary>
        /// Given the x value and y value, the handler returns the bar's pixel position.
        /// </summary>
        public event ModelToViewPosition ModelToViewPosition;
        public event ModelToViewSize ModelToViewSize;

        readonly object xvalue;
        readonly double yvalue;

        readonly double width;
        readonly double height;
        readonly string group;


        /// <summary>
        /// The height is the y value.
        /// </summary>
        public Bar(double xvalue, double yvalue, double width, string group) {
            this.xvalue = xvalue;
            this.yvalue = yvalue;
            this.group = group;

            this.width = width;
            this.height = yvalue;
        }

        /// <summary>
        /// The width is left at 0.
        /// </summary>
        public Bar(double xvalue, double yvalue, string group) {
            this.xvalue = xvalue;
            this.yvalue = yvalue;
            this.group = group;

            this.height = yvalue;
        }

        /// <summary>
        /// The height is left at 0; the label-axis code in BarPlot reads the bar's width from the
        /// axis rather than from this value.
        /// </summary>
        public Bar(string xvalue, double yvalue, double width, string group) {
            this.xvalue = xvalue;
            this.yvalue = yvalue;
            this.width = width;
            this.group = group;
        }

        #region Public Interface 

        public PointF Location
        {
            get { return ModelToViewPosition(xvalue, yvalue); }
        }

        public SizeF Size
        {
            get { return ModelToViewSize(width, height); }
        }

        public string Group
        {
            get { return group; }
        }

        /// <summary>
        /// NaN for label bars, just as Label below is empty for numeric ones.
        /// </summary>
        public double X
        {
            get { return xvalue is double ? (double) xvalue : double.NaN;}
        }

        public double Y
        {
            get { return yvalue;}
        }

        public string Label
        {
            get { return (xvalue is double ? "" : (string)xvalue); }
        }
        #endregion

        #region IComparable<Bar> Members

        /// <summary>
        /// Orders in descending order, first by numeric x when x is a number and then by y. For
        /// example, x values 3 and 5 return 1, so 3 sorts after 5. Label bars are compared by y
        /// only.
        /// </summary>
        public int CompareTo(Bar other) {
            if (xvalue is double) {
                if ((double) xvalue< (double) other.xvalue) {
                    return 1;
                }
                if ((double) xvalue > (double) other.xvalue) {
                    return -1;
                }
            }
            if (yvalue< other.yvalue) {
                return 1;
            }
            if (yvalue> other.yvalue) {
                return -1;
            }
            return 0;
        }

        #endregion
    }
}
