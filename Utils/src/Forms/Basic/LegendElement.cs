/*
 * Base class for legend entries, holding the plot and bar styles that Legend copies onto each
 * entry.
 */
using BasicLib.Forms.Base;
using Utils.Forms.Scatter;

namespace Utils.Forms.Basic
{
    public abstract class LegendElement : BasicUserControl
    {
        protected LegendElement()
        {
        }

        public ScatterPlotStyle ScatterPlotStyle { get; set; }

        public BarStyle BarStyle { get; set; }
    }
}
