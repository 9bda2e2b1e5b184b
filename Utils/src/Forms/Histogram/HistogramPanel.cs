/*
 * Draws a histogram as coloured rectangles on a user control, with optional light grey grid lines
 * underneath. HistogramData holds the bars and, through GetProperties, builds a list of distinct
 * group names plus a parallel list of colours. HistogramPanel looks up each bar's group index in
 * that list to pick its colours. Grid positions come from the two callback fields, which are
 * called on every paint. Until Data is set, only the base drawing and the grid are painted.
 */
using BasicLib.Forms.Base;
using BasicLib.Graphic;
using BasicLib.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Utils.Forms.Basic;
using Utils.Forms.Scatter;

namespace Utils.Forms.Histogram
{
    public class HistogramPanel : BasicUserControl
    {
        /// <summary>
        /// When true and there are at least two groups, bars that share a slot are narrowed and
        /// placed side by side instead of overlapping.
        /// </summary>
        public bool Besides = false;
        /// <summary>
        /// Chooses whether bars get a fill, an outline or both; DoPaint shows which colours each
        /// case uses.
        /// </summary>
        public BarStyle BarStyle;
        /// <summary>
        /// Callback returning x positions, in control pixels, for vertical grid lines; it is
        /// queried again on every paint.
        /// </summary>
        public GridNeededEvent gridEventX;
        /// <summary>
        /// Same as gridEventX, but for horizontal lines at the returned y positions.
        /// </summary>
        public GridNeededEvent gridEventY;

        private HistogramData db;
        public HistogramData Data
        {
            // The getter is private, so other code can assign the data but cannot read it back
            // through this property.
            private get { return db; }
            set { db = value; }
        }

        private System.ComponentModel.IContainer components = null;

        public HistogramPanel()
        {
            InitializeComponent();
            // Repaints the whole control on resize, so grid lines that span Width and Height stay
            // correct.
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(new CGraphics(e.Graphics));
        }

        public override void DoPaint(IGraphics g)
        {
            // Paint order matters: the base background first, then the grid, then the bars on top
            // of it.
            base.DoPaint(g);
            DrawGrid(g);

            if (Data == null)
                return;
            
            // The pen starts empty and the brush starts white, and a colour is only overwritten
            // when BarStyle asks for it. With Outline alone every fill is still painted white, and
            // with Filled alone no outline is drawn.
            Pen p = new Pen(Color.Empty);
            SolidBrush b = new SolidBrush(Color.White);

            IList<string> groups;
            IList<BarProperties> gp;
            Data.GetProperties(out groups, out gp);

            foreach (Basic.Bar bar in Data.Bars)
            {
                // Position of the bar's group in the distinct group list; it indexes the parallel
                // colour list built by GetProperties.
                int index = groups.IndexOf(bar.Group);
                
                if (BarStyle == BarStyle.Outline || BarStyle == BarStyle.FilledAndOutline)
                    p.Color = gp[index].BorderColor;
                if (BarStyle == BarStyle.Filled || BarStyle == BarStyle.FilledAndOutline)
                    b.Color = gp[index].FillColor;

                //draw bar
                PointF location = bar.Location;
                SizeF size = bar.Size;
                // Location.X is the bar's centre, so the left edge lies half a width to the left.
                float x = location.X - size.Width/2;
                float w = size.Width;
                if (Besides && groups.Count > 1)
                {
                    // Side-by-side layout uses the central 90% of the slot, split by
                    // NumberOfGroups. Example: width 10 centred at 50 with two groups gives w =
                    // 4.5, so group 0 starts at 45 + 0.5 = 45.5 and group 1 starts at 50.
                    w = size.Width * 0.9f / Data.NumberOfGroups;
                    x = size.Width * 0.05f + (location.X - size.Width / 2) + index * w;
                }
                
                if (!b.Color.IsEmpty)
                    g.FillRectangle(b, x, location.Y, w, size.Height);
                // The outline is skipped while the pen still has its initial empty colour.
                if (!p.Color.IsEmpty)
                    g.DrawRectangle(p, x, location.Y, w, size.Height);
                    
            }

        }

        private void DrawGrid(IGraphics g)
        {
            Pen p = new Pen(Color.LightGray);
            
            // A null callback or a null returned list leaves that direction without grid lines.
            if (gridEventX != null)
            {
                IList<double> xs = gridEventX();
                if (xs != null)
                    foreach (double _x in xs)
                    {
                        float x = (float)_x;
                        // Each x value becomes a vertical line running the full height of the
                        // control.
                        g.DrawLine(p, x, 0, x, Height);
                    }
            }
            if (gridEventY != null)
            {
                IList<double> ys = gridEventY();
                if (ys != null)
                    foreach (double _y in ys)
                    {
                        float y = (float)_y;
                        g.DrawLine(p, 0, y, Width, y);
                    }
            }
            
        }

        protected override void Dispose(bool disposing)
        {
            // The designer container is released only when disposing is true, which is the case
            // when called through Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

    }

    /// <summary>
    /// Holds the bars to draw and the axis labels. Bars has no default value, while Values and
    /// GroupValues are created on first access.
    /// </summary>
    public class HistogramData
    {
        public int NumberOfGroups;

        private IList<double> values;
        public IList<double> Values
        {
            get
            {
                // Created on first access, so callers can add to it without checking for null.
                if (values == null)
                    values = new List<double>();
                return values;
            }
        }

        private IList<string> groupValues;
        public IList<string> GroupValues
        {
            get 
            {
                if (groupValues == null)
                    groupValues = new List<string>();                
                return groupValues; 
            }
        }

        private List<Basic.Bar> bars;
        public List<Basic.Bar> Bars
        {
            get { return bars; }
            set { bars = value; }
        }

        private string xPropertyName;
        public string xProperty
        {
            get { return xPropertyName; }
            private set { this.xPropertyName = value; }
        }

        private string yPropertyName;
        public string yProperty
        {
            get { return yPropertyName; }
            private set { this.yPropertyName = value; }
        }

        private string groupProperty;
        public string GroupProperty
        {
            get { return groupProperty; }
            private set { this.groupProperty = value; }
        }

        bool counts = true;

        public HistogramData(string xProperty, string groupProperty)
        {
            this.xProperty = xProperty;
            // counts is always true here, so the y label is always "Counts".
            this.yProperty = (counts) ? "Counts" : "Frequency";
            this.GroupProperty = groupProperty;           
        }

        public IList<double> valuesX
        {
            get {
                // An empty bar list yields null rather than an empty list; valuesY behaves the
                // same way.
                if (Bars.Count == 0)
                    return null;
                return Bars.Select(x => x.X).ToList(); 
            }
        }
        public IList<double> valuesY 
        {
            get
            {
                if (Bars.Count == 0)
                    return null;
                return Bars.Select(x => x.Y).ToList(); 
            }
        }

        public void GetProperties(out IList<string> groups, 
            out IList<BarProperties> groupProperties)
        {
            // Both outputs stay null when there are no bars. DoPaint then draws nothing, because
            // its loop over the same empty list never runs.
            groups = null;
            groupProperties = null; 

            if (Bars == null || Bars.Count == 0)
                return;
            
            groups = ArrayUtils.UniqueValues<string>(Bars.Select(x => x.Group).ToList());
            groupProperties = new List<BarProperties>();
            
            // Colour entry i belongs to group i: a black border and the i-th predefined fill
            // colour. The group-to-colour mapping therefore follows the order that UniqueValues
            // returns.
            for (int i = 0; i < groups.Count; i++)
                groupProperties.Add(new BarProperties(Color.Black, FormUtil.GetPredefinedColor(i)));

        }
    }
}
