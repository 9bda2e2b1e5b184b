using System;
using System.Collections.Generic;
using System.Drawing;
using BasicLib.Forms.Base;
using BasicLib.Forms.Scatter;
using BasicLib.Graphic;
using Utils.Num;

namespace ViewerImpl.Forms
{
    /// <summary>
    ///     Plot pane displaying a chromatogram.
    /// </summary>
    public class ChromatogramPaneView : BasicView
    {
        #region Member Variables
        private SpectrumPlotStyle style = SpectrumPlotStyle.Line;

        private Color horizontalGridColor;


        private Color verticalGridColor;


        private int horizontalGridWidth;


        private int verticalGridWidth;


        private Color horizontalZeroColor;


        private Color verticalZeroColor;


        private int horizontalZeroWidth;


        private int verticalZeroWidth;


        private bool horizontalZeroVisible;


        private bool verticalZeroVisible;


        private GridType horizontalGrid;


        private GridType verticalGrid;


        /// <summary>
        /// When the plot is logarithmic, yMin and yMax are compared with log values.
        /// </summary>
        private double xMin;


        private double xMax;


        private double yMin;


        private double yMax;
        private ChromatogramSpectrumPlot msSpectrumPlot;


        private int oldWidth;
        #endregion

        #region Public Attributes
        /// <summary>
        /// Gets or sets the horizontal grid color. Sets the color 
        /// the <i>Pen</i> should have to display the grid's horizontal grid lines.
        /// </summary>
        /// <value>The color of the horizontal grid.</value>
        public Color HorizontalGridColor
        {
            get
            {
                return horizontalGridColor;
            }
            set
            {
                horizontalGridColor = value;
            }
        }

        /// <summary>
        /// Gets or sets the vertical grid color. Sets the color the 
        /// <i>Pen</i> should have to display the grid's vertical grid lines.
        /// </summary>
        /// <value>The color of the vertical grid.</value>
        public Color VerticalGridColor
        {
            get
            {
                return verticalGridColor;
            }
            set
            {
                verticalGridColor = value;
            }
        }

        /// <summary>
        /// Gets or sets the width of the horizontal grid. Detemines the width 
        /// the <i>Pen</i> used to display the grid's horizontal grid lines.
        /// </summary>
        /// <value>The width of the horizontal grid.</value>
        public int HorizontalGridWidth
        {
            get
            {
                return horizontalGridWidth;
            }
            set
            {
                horizontalGridWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets the width of the vertical grid. Detemines the width the 
        /// <i>Pen</i> used to display the grid's vertical grid lines.
        /// </summary>
        /// <value>The width of the vertical grid.</value>
        public int VerticalGridWidth
        {
            get
            {
                return verticalGridWidth;
            }
            set
            {
                verticalGridWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets the horizontal zero color. Sets the color 
        /// the <i>Pen</i> should have to display the grid's horizontal zero line.
        /// </summary>
        /// <value>The color of the horizontal zero.</value>
        public Color HorizontalZeroColor
        {
            get
            {
                return horizontalZeroColor;
            }
            set
            {
                horizontalZeroColor = value;
            }
        }

        /// <summary>
        /// Gets or sets the vertical zero color. Sets the color the 
        /// <i>Pen</i> should have to display the grid's vertical zero line.
        /// </summary>
        /// <value>The color of the vertical zero.</value>
        public Color VerticalZeroColor
        {
            get
            {
                return verticalZeroColor;
            }
            set
            {
                verticalZeroColor = value;
            }
        }

        /// <summary>
        /// Gets or sets the width of the horizontal zero. Detemines the width 
        /// the <i>Pen</i> used to display the grid's horizontal zero line.
        /// </summary>
        /// <value>The width of the horizontal zero.</value>
        public int HorizontalZeroWidth
        {
            get
            {
                return horizontalZeroWidth;
            }
            set
            {
                horizontalZeroWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets the width of the vertical zero. Detemines the width the 
        /// <i>Pen</i> used to display the grid's vertical zero line.
        /// </summary>
        /// <value>The width of the vertical zero.</value>
        public int VerticalZeroWidth
        {
            get
            {
                return verticalZeroWidth;
            }
            set
            {
                verticalZeroWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the horizontal zero line is visible.
        /// </summary>
        /// <value>Whether the horizontal zero line is visible.</value>
        public bool HorizontalZeroVisible
        {
            get
            {
                return horizontalZeroVisible;
            }
            set
            {
                horizontalZeroVisible = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the vertical zero line is visible.
        /// </summary>
        /// <value>Whether the vertical zero line is visible.</value>
        public bool VerticalZeroVisible
        {
            get { return verticalZeroVisible; }
            set { verticalZeroVisible = value; }
        }

        /// <summary>
        /// Gets or sets the horizontal grid type.
        /// </summary>
        /// <value>The horizontal grid.</value>
        public GridType HorizontalGrid
        {
            get
            {
                return horizontalGrid;
            }
            set
            {
                horizontalGrid = value;
            }
        }

        /// <summary>
        /// Gets or sets the vertical grid type.
        /// </summary>
        /// <value>The vertical grid.</value>
        public GridType VerticalGrid
        {
            get
            {
                return verticalGrid;
            }
            set
            {
                verticalGrid = value;
            }
        }

        /// <summary>
        ///     Minimum value on X axis
        /// </summary>
        public double XMin
        {
            get { return xMin; }
            set { xMin = value; }
        }

        /// <summary>
        ///     Maximum value on X axix
        /// </summary>
        public double XMax
        {
            get { return xMax; }
            set { xMax = value; }
        }

        /// <summary>
        ///     Minimum value on Y axis
        /// </summary>
        public double YMin
        {
            get { return yMin; }
            set { yMin = value; }
        }

        /// <summary>
        ///     Maximum value on Y axix
        /// </summary>
        public double YMax
        {
            get { return yMax; }
            set { yMax = value; }
        }

        public int OldWidth
        {
            private get { return oldWidth; }
            set { oldWidth = value; }
        }

        /// <summary>
        /// Null leaves the pane showing only its background.
        /// </summary>
        public ChromatogramSpectrumPlot MsSpectrumPlot
        {
            private get { return msSpectrumPlot; }
            set { msSpectrumPlot = value; }
        }

        #endregion



        public ChromatogramPaneView()
        {
            // -1 never equals a real width, so the first paint always counts as a resize.
            OldWidth = -1;
        }

        #region Member Properties
        /// <summary>
        /// Gets or sets the style.
        /// </summary>
        /// <value>The style.</value>
        public SpectrumPlotStyle Style
        {
            get
            {
                return style;
            }
            set
            {
                style = value;
                // Only this setter repaints. Grid, zero-line and range changes show on the next
                // paint.
                Invalidate();
            }
        }
        #endregion


        #region Private Methods
        protected override void OnPaintBackground(IGraphics g, int width, int height)
        {
            var bkgBrush = new SolidBrush(BackColor);
            g.FillRectangle(bkgBrush, 0, 0, width, height);
            bkgBrush.Dispose();

            // Without a plot only the background is filled.
            if (MsSpectrumPlot == null)
            {
                return;
            }

            // GetXTics yields two arrays. Lines from [0] are drawn for any grid type, and lines
            // from [1] only for GridType.Outer.
            if ((MsSpectrumPlot.GetXTics() != null) && (VerticalGrid != GridType.None))
            {
                Pen pen = new Pen(VerticalGridColor, VerticalGridWidth);
                double[][] x = MsSpectrumPlot.GetXTics();
                foreach (double d in x[0])
                {
                    int cx = ModelToViewX(d, width);
                    g.DrawLine(pen, cx, 0, cx, height - 1);
                }
                if (VerticalGrid == GridType.Outer)
                {
                    foreach (double d in x[1])
                    {
                        int cx = ModelToViewX(d, width);
                        g.DrawLine(pen, cx, 0, cx, height - 1);
                    }
                }
                pen.Dispose();
            }

            // Same two-array layout as the X tics, mapped through the log setting.
            if ((MsSpectrumPlot.GetYTics() != null) && (HorizontalGrid != GridType.None))
            {
                Pen pen = new Pen(HorizontalGridColor,
                                   HorizontalGridWidth);
                double[][] y = MsSpectrumPlot.GetYTics();
                foreach (double d in y[0])
                {
                    int cy = ModelToViewY(d, MsSpectrumPlot.Logarithmic, height);
                    g.DrawLine(pen, 0, cy, width - 1, cy);
                }
                if (HorizontalGrid == GridType.Outer)
                {
                    foreach (double d in y[1])
                    {
                        int cy = ModelToViewY(d, MsSpectrumPlot.Logarithmic, height);
                        g.DrawLine(pen, 0, cy, width - 1, cy);
                    }
                }
                pen.Dispose();
            }

            if (HorizontalZeroVisible)
            {
                // In log mode, zero is clamped to 1, so this line sits at log value 0.
                var cY = ModelToViewY(0, MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(
                    new Pen(HorizontalZeroColor, HorizontalZeroWidth), 0, cY, width - 1, cY);
            }

            if (VerticalZeroVisible)
            {
                var cX = ModelToViewX(0, width);
                g.DrawLine(
                    new Pen(VerticalZeroColor, VerticalZeroWidth), cX, 0, cX, height - 1);
            }
        }

        protected override void OnPaint(IGraphics g, int width, int height)
        {
            // A hidden pane skips all work, including the width check below.
            if (!Visible)
            {
                return;
            }
            
            if (MsSpectrumPlot == null)
            {
                return;
            }
            // Profile arrays are indexed by pixel column, so a width change makes the plot drop
            // its data. The constructor's -1 guarantees this happens on the first paint.
            if (width != OldWidth)
            {
                MsSpectrumPlot.InvalidateData();
                OldWidth = width;
            }
            // This check comes after the width bookkeeping, so a resize is still recorded when
            // there is no viewer.
            if (MsSpectrumPlot.ChromatogramViewer == null)
            {
                return;
            }

            if (MsSpectrumPlot.ChromatogramViewer.ShowMassTraces)
            {
                // With no values yet, the plot is asked for data and nothing is drawn in this
                // pass.
                if (MsSpectrumPlot.Values == null)
                {
                    MsSpectrumPlot.FireDataNeeded();
                }
                else
                {
                    var data = MsSpectrumPlot.Values;
                    PaintTraces(g, data, width, height);
                }
            }
            else
            {
                // Same request for the summed profile when its data is missing.
                if (MsSpectrumPlot.Data == null)
                {
                    MsSpectrumPlot.FireDataNeeded();
                }
                else
                {
                    var p = new Pen(Color.Black);

                    var data = MsSpectrumPlot.Data;
                    // data[0] holds the per-column minima and data[1] the maxima.
                    PaintProfile(g, p, data[0], data[1], width, height);
                }
            }
        }

        private void PaintTraces(IGraphics g, float[,] traces, int width, int height)
        {
            // Dimension 0 of traces is the pixel column and dimension 1 the mass. MassTraceColors
            // needs one colour per mass. Each trace is passed as both minima and maxima, so its
            // per-column vertical bars collapse and are skipped.
            for (var i = 0; i < traces.GetLength(1); i++)
            {
                var oneTrace = new double[traces.GetLength(0)];
                for (var j = 0; j < oneTrace.Length; j++)
                {
                    oneTrace[j] = traces[j, i];
                }
                var p = new Pen(MsSpectrumPlot.ViewerMainPanel.MassTraceColors[i]);
                PaintProfile(g, p, oneTrace, oneTrace, width, height);
            }
        }

        private void PaintLine(IGraphics g, Pen pen,
                               IList<double> minVals, IList<double> maxVals,
                               IList<int> valids, int width, int height)
        {
            // Connects each valid column to the next valid one through the minima, bridging any
            // invalid columns in between. With YMin equal to YMax, ModelToViewY would divide by
            // zero, so these segments are skipped.
            for (var i = 0; i < valids.Count - 1; i++)
            {
                var v1 = minVals[valids[i]];
                var v2 = minVals[valids[i + 1]];
                if (YMin == YMax)
                {
                    continue;
                }

                var cy1 = ModelToViewY(v1, MsSpectrumPlot.Logarithmic, height);
                var cy2 = ModelToViewY(v2, MsSpectrumPlot.Logarithmic, height);

                g.DrawLine(pen, valids[i], cy1, valids[i + 1], cy2);
            }

            // A vertical bar from max to min shows the spread of values that fall into one pixel
            // column. Bars that round to a single row are not drawn.
            foreach (var i in valids)
            {
                var v1 = maxVals[i];
                var v2 = minVals[i];
                var cy1 = ModelToViewY(v1, MsSpectrumPlot.Logarithmic, height);
                var cy2 = ModelToViewY(v2, MsSpectrumPlot.Logarithmic, height);

                if (cy1 == cy2)
                {
                    continue;
                }

                g.DrawLine(pen, i, cy1, i, cy2);
            }

            // The edge extensions below read the first and last valid column, so an empty list
            // stops here.
            if (valids.Count < 1)
            {
                return;
            }

            // A zero at the first valid column is continued along the bottom row to the left edge.
            if ((valids[0] > 0) && (minVals[valids[0]] == 0))
            {
                g.DrawLine(pen, 0, height - 1, valids[0], height - 1);
            }
            // Likewise a zero at the last valid column is continued to the right edge.
            if ((valids[valids.Count - 1] < (width - 1)) &&
                (minVals[valids[valids.Count - 1]] == 0))
            {
                g.DrawLine(pen, valids[valids.Count - 1],
                           height - 1, width, height - 1);
            }
        }

        private void PaintPoints(IGraphics g, Pen pen,
                                 IList<double> maxVals, IEnumerable<int> valids, int height)
        {
            foreach (var i in valids)
            {
                var v1 = maxVals[i];
                var cy1 = ModelToViewY(v1, MsSpectrumPlot.Logarithmic, height);

                // Draws an X marker reaching 2 pixels each way from the point.
                g.DrawLine(pen, i + 2, cy1 + 2, i - 2, cy1 - 2);
                g.DrawLine(pen, i + 2, cy1 - 2, i - 2, cy1 + 2);
            }
        }

        private void PaintSticks(IGraphics g, Pen pen,
                                 IList<double> maxVals, IEnumerable<int> valids, int height)
        {
            foreach (var i in valids)
            {
                var v1 = maxVals[i];
                var cy1 = ModelToViewY(v1, MsSpectrumPlot.Logarithmic, height);

                // Sticks run from the value down to the bottom row.
                g.DrawLine(pen, i, cy1, i, height - 1);
            }
        }

        private void PaintProfile(IGraphics g, Pen pen, double[] minVals,
                                  IList<double> maxVals, int width, int height)
        {
            // Column indices that NumUtil.ValidEntries returns for the minima. Both passes below
            // and the markers only visit these columns.
            var valids = NumUtil.ValidEntries(minVals);

            // LinesPoints draws the line and then the markers. Any style not tested here draws
            // nothing.
            if ((style == SpectrumPlotStyle.Line)
                || (style == SpectrumPlotStyle.LinesPoints))
            {
                PaintLine(g, pen, minVals, maxVals, valids, width, height);
            }

            if (style == SpectrumPlotStyle.LinesPoints)
            {
                PaintPoints(g, pen, maxVals, valids, height);
            }

            if (style == SpectrumPlotStyle.Sticks)
            {
                PaintSticks(g, pen, maxVals, valids, height);
            }
        }

        public int ModelToViewX(double val, int width)
        {
            // Maps val linearly onto columns 0 to width - 1. With XMin 0, XMax 10 and width 101,
            // val = 5 gives column 50.
            return (int)Math.Round((val - XMin) / (XMax - XMin) * (width - 1));
        }

        public int ModelToViewY(double t, bool logarithmic, int height)
        {
            // Undefined Y bounds put everything on the top row instead of computing with NaN.
            if (double.IsNaN(YMin) || double.IsNaN(YMax))
            {
                return 0;
            }

            if (logarithmic)
            {
                // Values below 1 are clamped to 1, so zero and negative intensities land at log 0.
                // YMin and YMax are then read as log values.
                t = Math.Log(Math.Max(1.0, t));
            }
            // Maps t onto rows with row 0 at the top. With YMin 0, YMax 100 and height 200, t = 50
            // gives y = 100 and returns row 99, and t = 0 returns row 199, the bottom row.
            var y = (int)Math.Round((t - YMin) / (YMax - YMin) * height);
            return height - y - 1;
        }
        #endregion
    }
}
