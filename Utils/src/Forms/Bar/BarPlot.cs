/*
 * Draws a bar chart from a BarPlotData, with a numeric Y axis, a label X axis, an optional title
 * and, when there is more than one group, a legend. SetData turns the data's parallel x, y and
 * group lists into Bar objects, one per x/y pair, sorted by x within each group. It then stores
 * them on the inner BarPlotPanel, sets the Y range and the X labels, and builds the legend. The
 * panel draws no coordinates of its own. Each Bar asks this control for its pixel position and
 * size through GetPosition and GetSize, and the panel asks for grid lines through GetGridX and
 * GetGridY. Those callbacks scale values with the axes' current views, so SetData must run before
 * the first paint that shows bars.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Axis;
using BasicLib.Forms.Base;
using BasicLib.Graphic;
using BasicLib.Util;
using Utils.Forms.Basic;
using Utils.Forms.Histogram;
using Utils.Forms.Scatter;


namespace Utils.Forms.Bar {
    public class BarPlot : BasicUserControl {

        /// <summary>
        /// Read only inside SetData, so it must be set before data is passed in; when true the Y
        /// range always starts at 0.
        /// </summary>
        public bool StartAtZero = true;
        /// <summary>
        /// Point size that SetTitle starts from before it shrinks the font to fit.
        /// </summary>
        private const float titleFontSize = 25;
        /// <summary>
        /// Created on the first SetData call that has more than one group and reused after that; it
        /// stays null for ungrouped data.
        /// </summary>
        private Legend legend;


        public BarPlot() {
            InitializeComponent();

            // The panel calls these while painting to get grid-line pixel positions; they return
            // null while ShowGrid is false.
            barPlotPanel1.gridEventX += GetGridX;
            barPlotPanel1.gridEventY += GetGridY;

            // Clears the placeholder text the designer puts on the title label.
            titleTextBox.Text = null;

            // Makes a resize repaint the whole control, so the bars are re-projected to the new
            // axis sizes.
            ResizeRedraw = true;

        }

        public string XLabel {
            get { return xLabelAxis.Text; }
            set { xLabelAxis.Text = value; }
        }

        public string YLabel {
            get { return YAxis.Text; }
            set { YAxis.Text = value; }
        }

        /// <summary>
        /// With no legend yet, the getter reports Top and the setter does nothing, so a position
        /// chosen before SetData has built a legend is not kept.
        /// </summary>
        public LegendPositioning LegendPositioning {
            get {
                if (legend != null) {
                    return legend.Positioning;
                }
                return LegendPositioning.Top;
            }
            set {
                if (legend != null) {
                    legend.Positioning = value;
                    PositionLegend();
                }
            }
        }
        /// <summary>
        /// Write-only and forwarded to the panel, which then draws the groups' bars side by side
        /// within each x slot.
        /// </summary>
        public bool Besides{
            set{ barPlotPanel1.Besides = value;}
        }
        /// <summary>
        /// Forwarded to the panel and, if it exists, the legend, so the legend swatches match the
        /// bars; a legend created later copies the panel's style.
        /// </summary>
        public BarStyle BarStyle {
            set {
                barPlotPanel1.BarStyle = value;
                if (legend != null) {
                    legend.BarStyle = value;
                }
            }
        }
        public string Title {
            get { return titleTextBox.Text; }
            set {
                titleTextBox.Text = value;
                // An empty or null title hides the label, so its table row takes no space.
                titleTextBox.Visible = !String.IsNullOrEmpty(value);
            }
        }

        /// <summary>
        /// Also read through GetGridX and GetGridY, which return null when it is false, so the
        /// panel then draws no grid lines.
        /// </summary>
        public bool ShowGrid { get; set; }

        public Font TitleFont {
            get { return titleTextBox.Font; }
            set { titleTextBox.Font = value; }
        }

        public Color TitleForeColor {
            get { return titleTextBox.ForeColor; }
            set { titleTextBox.ForeColor = value; }
        }

        public Color TitleBackColor {
            get { return titleTextBox.BackColor; }
            set { titleTextBox.BackColor = value; }
        }


        #region Paint and other stuff

        protected override void OnPaint(PaintEventArgs e) {
            DoPaint(new CGraphics(e.Graphics));
        }

        /// <summary>
        /// Hands the whole table layout to ExportGraphics, so any IGraphics, not just the screen's,
        /// can receive the full chart including axes and title.
        /// </summary>
        public override void DoPaint(IGraphics g) {
            ExportGraphics.DoPaint(g, tableLayoutPanel1);
        }

        #endregion


        /// <summary>
        ///     Data will be set before this instance is added to the FormVisualize.
        /// </summary>
        /// <param name="data"> </param>
        public void SetData(BarPlotData data) {
            //first retrieve information on unique grouping
            var groups = data.GroupValues.UniqueValues();
            //if there is no grouping, then initialize to one empty string
            if (groups.Length == 0) {
                // With no group values at all, a single group named "" stands for the whole data
                // set, so the loop below still runs once.
                groups = new[] { "" };
            }
            // The panel reads NumberOfGroups to split each x slot when bars are drawn besides each
            // other.
            data.NumberOfGroups = groups.Length;
            data.Bars = new List<Utils.Forms.Basic.Bar>();
            foreach (var group in groups) {
                //check whether we have everything filtered or just a part
                string[] cSub;
                double[] cProp;
                // GroupValues is empty only when no grouping was given; otherwise each group takes
                // the x and y entries at the indices where that group occurs.
                if (data.GroupValues.Count == 0) {
                    //everything is in the grouping
                    cSub = data.xValues.ToArray();
                    cProp = data.yValues.ToArray();
                }
                else {
                    cSub = data.xValues.SubArray(data.GroupValues.IndicesOf(group));
                    cProp = data.yValues.SubArray(data.GroupValues.IndicesOf(group));
                }
                // Sorts the group's labels and applies the same permutation to the y values, so
                // each pair stays together.
                int[] order = cSub.Order();
                cSub = cSub.SubArray(order);
                cProp = cProp.SubArray(order);
                int i = 0;
                // Stops at the shorter of the two arrays, so an extra x or y entry with no partner
                // gets no bar.
                while(i < cSub.Length && i < cProp.Length) {
                    var bar = new Utils.Forms.Basic.Bar(cSub[i], cProp[i], 1, group);
                    // Each bar gets its pixel position and size from this control, computed again
                    // on every read from the current axis state.
                    bar.ModelToViewPosition += GetPosition;
                    bar.ModelToViewSize += GetSize;
                    data.Bars.Add(bar);
                    i++;
                }
            }
            barPlotPanel1.Data = data;

            //setting limits YAxis

            double mindens = data.yValues.Min();
            // The range is padded by 10% of the span on each side. For example, min 2 and max 12
            // give a pad of 1 and a range of 0..13 with StartAtZero, or 1..13 without. When all
            // values are equal, the pad is 10% of the value, so 5 gives 4.5..5.5.
            double maxdens = data.yValues.Max();
            double sa = Math.Abs(maxdens - mindens)*0.1;
            if (sa == 0) {
                sa = mindens*0.1;
            }

            // Without StartAtZero, the lower bound is clamped to 0 when padding would push it
            // below zero.
            YAxis.GetView().UpdateRange(StartAtZero ? 0 : (mindens - sa < 0 ? 0 : mindens - sa), maxdens + sa, true);
            YLabel = data.yProperty;
            XLabel = data.xProperty;
            xLabelAxis.Visible = true;

            //setting the label axis
            var labels = new List<string>();
            // Axis labels are the distinct x values in the order they first occur in the data, not
            // in the sorted order of the bars.
            foreach (var label in data.xValues) {
                if (!labels.Contains(label)) {
                    labels.Add(label);
                }
            }
            xLabelAxis.GetView().Labels = labels;

            //here we want to prepare a legend
            if (data.NumberOfGroups > 1) {
                // The legend's group names and colors come from the same GetProperties call the
                // panel uses, so a legend swatch and its bars share the color at the same index.
                IList<string> labels2;
                IList<BarProperties> symbols;
                data.GetProperties(out labels2, out symbols);
                SetLegend(data.GroupProperty, symbols, labels2);
            }
        }

        /// <summary>
        /// Builds the legend once, then refreshes its contents and cell on every call.
        /// </summary>
        private void SetLegend(string title, IList<BarProperties> symbols, IList<string> labels) {
            if (legend == null) {
                legend = new Legend {
                    Dock = DockStyle.Fill,
                    BarStyle = barPlotPanel1.BarStyle
                };
            }
            legend.Positioning = LegendPositioning;
            legend.SetData(title, symbols, labels);
            PositionLegend();
        }

        private void PositionLegend() {
            // The table has the title in row 0, the plot in row 2 with the Y axis at its left, and
            // the X labels in row 3. Top puts the legend in row 1 over the plot, and Bottom puts
            // it in row 5 below the labels.
            switch (LegendPositioning) {
                case LegendPositioning.Top:
                    // Cells are (column, row); the table has three columns, so Right uses the last
                    // column, column 2.
                    tableLayoutPanel1.Controls.Add(legend, 1, 1);
                    break;
                case LegendPositioning.Bottom:
                    tableLayoutPanel1.Controls.Add(legend, 1, 5);
                    break;
                case LegendPositioning.Right:
                    tableLayoutPanel1.Controls.Add(legend, 2, 2);
                    break;
            }
        }

        /// <summary>
        /// Unlike the Title setter, this sets the text without changing the label's visibility.
        /// </summary>
        public void SetTitle(string title) {
            titleTextBox.Text = title;
            //find best size
            Font currentFont = titleTextBox.Font;
            // Starts at titleFontSize and shrinks by 1% per step, first until the measured width
            // fits the label and then until the height fits.
            currentFont = new Font(currentFont.FontFamily, titleFontSize, currentFont.Style, currentFont.Unit);
            Size size = TextRenderer.MeasureText(title, currentFont);
            while (size.Width > titleTextBox.Width) {
                size = TextRenderer.MeasureText(title, currentFont);
                currentFont = new Font(currentFont.FontFamily, (currentFont.Size*0.99f), currentFont.Style,
                    currentFont.Unit);
            }
            while (size.Height > titleTextBox.Height) {
                size = TextRenderer.MeasureText(title, currentFont);
                currentFont = new Font(currentFont.FontFamily, (currentFont.Size*0.99f), currentFont.Style,
                    currentFont.Unit);
            }
            titleTextBox.Font = currentFont;
        }

        private float ModelToViewX(string val, LabelAxis axis)
        {
            // An axis with no labels has no slots, so every label maps to pixel 0.
            if (axis.GetView().Count == 0) {
                return 0;
            }
            return axis.GetView().ModelToView(val, axis.Width, axis.Height);
        }

        /// <summary>
        /// Maps a data value to a pixel row with larger values higher up. With a height of 400 and
        /// a zoom of 0..10, the value 5 maps to 200 and 10 maps to 0. An empty zoom range would
        /// divide by zero, so it logs and returns 0 instead.
        /// </summary>
        private float ModelToViewY(double val, NumericAxis axis) {
            if (axis.GetView().ZoomMin == axis.GetView().ZoomMax) {
                Console.WriteLine("ModelToViewY can not divide by 0. ymin=" + axis.GetView().ZoomMin + ", ymax=" + axis.GetView().ZoomMax);
                return 0;
            }
            return axis.Height -
                   (float)
                   ((val - axis.GetView().ZoomMin)/(axis.GetView().ZoomMax - axis.GetView().ZoomMin)*
                    axis.Height);
        }

        private IList<double> GetGridX() {
            if (!ShowGrid) {
                return null;
            }
            // The label axis's tics are model positions; each one is converted to a pixel x across
            // the axis width.
            double[] xtics = xLabelAxis.GetView().GetTics();
            if (xtics == null) {
                return null;
            }
            var newResult = new List<double>();
            foreach (var tic in xtics) {
                newResult.Add(xLabelAxis.GetView().ModelToView(tic, xLabelAxis.Width, xLabelAxis.Height));
            }
            return newResult;
        }

        private IList<double> GetGridY() {
            if (!ShowGrid) {
                return null;
            }
            // The Y tics come as several arrays, which are flattened into one list of pixel rows.
            double[][] yTics = YAxis.GetView().GetTics(YAxis.Width, YAxis.Height);
            if (yTics == null) {
                return null;
            }
            IList<double> newResult = new List<double>();
            foreach (double[] tics in yTics) {
                foreach (double tic in tics) {
                    newResult.Add(ModelToViewY(tic, YAxis));
                }
            }
            return newResult;
        }

        /// <summary>
        /// The bar width is one label slot's pixel width, regardless of w; the height comes from
        /// ModelToViewY of h minus the Y axis height.
        /// </summary>
        private SizeF GetSize(double w, double h) {
            return new SizeF(xLabelAxis.GetView().GetColumnWidth(xLabelAxis.Width, xLabelAxis.Height), ModelToViewY(h - YAxis.Height, YAxis));
        }

        /// <summary>
        /// x must be the string label passed to the Bar constructor, because it is cast to string
        /// before being looked up on the label axis.
        /// </summary>
        private PointF GetPosition(object x, double y) {
            return new PointF(ModelToViewX((string) x, xLabelAxis), ModelToViewY(y, YAxis));
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private IContainer components = null;
        private TableLayoutPanel tableLayoutPanel1;
        private Label titleTextBox;
        private LabelAxis xLabelAxis;
        private NumericAxis YAxis;
        private BarPlotPanel barPlotPanel1;

        /// <summary>
        /// The table has three columns, with only the middle one stretching, and six row styles,
        /// with only row 2, the plot, stretching and the last row fixed at 20 pixels.
        /// </summary>
        private void InitializeComponent() {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.titleTextBox = new System.Windows.Forms.Label();
            this.YAxis = new BasicLib.Forms.Axis.NumericAxis();
            this.xLabelAxis = new Utils.Forms.Basic.LabelAxis();
            this.barPlotPanel1 = new Utils.Forms.Bar.BarPlotPanel();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel1.Controls.Add(this.titleTextBox, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.YAxis, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.xLabelAxis, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.barPlotPanel1, 1, 2);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 5;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(588, 447);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // titleTextBox
            // 
            this.titleTextBox.AutoSize = true;
            this.tableLayoutPanel1.SetColumnSpan(this.titleTextBox, 2);
            this.titleTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.titleTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.titleTextBox.Location = new System.Drawing.Point(0, 3);
            this.titleTextBox.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            this.titleTextBox.Name = "titleTextBox";
            this.titleTextBox.Size = new System.Drawing.Size(588, 25);
            this.titleTextBox.TabIndex = 0;
            this.titleTextBox.Text = "label1";
            this.titleTextBox.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // YAxis
            // 
            this.YAxis.Dock = System.Windows.Forms.DockStyle.Fill;
            this.YAxis.ForeColor = System.Drawing.Color.Black;
            this.YAxis.Location = new System.Drawing.Point(0, 31);
            this.YAxis.Margin = new System.Windows.Forms.Padding(0);
            this.YAxis.MinimumSize = new System.Drawing.Size(40, 0);
            this.YAxis.Name = "YAxis";
            this.YAxis.Size = new System.Drawing.Size(40, 376);
            this.YAxis.TabIndex = 1;
            // 
            // xLabelAxis
            // 
            this.xLabelAxis.Dock = System.Windows.Forms.DockStyle.Fill;
            this.xLabelAxis.ForeColor = System.Drawing.Color.Black;
            this.xLabelAxis.Location = new System.Drawing.Point(40, 407);
            this.xLabelAxis.Margin = new System.Windows.Forms.Padding(0);
            this.xLabelAxis.MinimumSize = new System.Drawing.Size(0, 40);
            this.xLabelAxis.Name = "xLabelAxis";
            this.xLabelAxis.Size = new System.Drawing.Size(548, 40);
            this.xLabelAxis.TabIndex = 3;
            // 
            // barPlotPanel1
            // 
            this.barPlotPanel1.Data = null;
            this.barPlotPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.barPlotPanel1.Location = new System.Drawing.Point(40, 31);
            this.barPlotPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.barPlotPanel1.Name = "barPlotPanel1";
            this.barPlotPanel1.Size = new System.Drawing.Size(548, 376);
            this.barPlotPanel1.TabIndex = 5;
            // 
            // BarPlot
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "BarPlot";
            this.Size = new System.Drawing.Size(588, 447);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
