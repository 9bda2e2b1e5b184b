/*
 * Collects the input for a bar chart as three parallel lists that callers fill: x labels, y values
 * and, optionally, a group for each entry. BarPlot.SetData reads the lists and writes back
 * NumberOfGroups and the Bars it built. GetProperties then turns those Bars into the group names
 * and colors used by both the legend and the panel.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BasicLib.Forms.Base;
using BasicLib.Util;
using Utils.Forms.Basic;


namespace Utils.Forms.Bar {
    public class BarPlotData {

        /// <summary>
        /// Set by BarPlot.SetData; it is 1 for ungrouped data because a single empty group is used
        /// then.
        /// </summary>
        public int NumberOfGroups;

        readonly string xproperty;
        readonly string yproperty;
        readonly string groupproperty;
        /// <summary>
        /// Created on first access through the properties below, so callers can add to them without
        /// setting them up.
        /// </summary>
        List<double> yvalues;
        List<string> xvalues;
        List<string> groupvalues;

        public BarPlotData(string xproperty, string yproperty, string groupproperty) {
            this.xproperty = xproperty;
            this.yproperty = yproperty;
            this.groupproperty = groupproperty;
        }

        /// <summary>
        /// Data without groups.
        /// </summary>
        public BarPlotData(string xproperty, string yproperty) : this(xproperty, yproperty, null) {
        }

        public string xProperty {
            get { return xproperty; }
        }

        public string yProperty {
            get { return yproperty; }
        }

        public string GroupProperty {
            get { return groupproperty; }
        }

        public List<string> xValues {
            get { return xvalues ?? (xvalues = new List<string>()); }
        }

        public List<double> yValues {
            get { return yvalues ?? (yvalues = new List<double>()); }
        }

        public List<string> GroupValues {
            get { return groupvalues ?? (groupvalues = new List<string>()); }
        }

        public List<Utils.Forms.Basic.Bar> Bars { get; set; }

        /// <summary>
        /// Both outputs are null when there are no bars yet. Otherwise group i in the order
        /// UniqueValues returns gets predefined color i with a black border, so the same Bars
        /// always give the same group-to-color mapping.
        /// </summary>
        public void GetProperties(out IList<string> groups, out IList<BarProperties> groupProperties) {
            groups = null;
            groupProperties = null;
            if (Bars == null || Bars.Count == 0) {
                return;
            }
            groups =
                Bars.Select(x => x.Group).ToList().UniqueValues();
            groupProperties = new List<BarProperties>();
            for (int i = 0; i < groups.Count; i++) {
                groupProperties.Add(new BarProperties(Color.Black, FormUtil.GetPredefinedColor(i)));
            }
        }
    }
}
