/*
 * Draws a chromatogram in a central pane framed by a left intensity axis and matching top and
 * bottom time axes. Callers supply data in one of two forms: a total-ion curve through Data (a
 * jagged array whose second row holds intensities) or a mass-trace grid through Values. Each
 * setter rescales the left axis from the largest intensity and copies that range into the pane's Y
 * limits. Zooming either time axis mirrors the range onto the other axis, moves the pane's X
 * range, clears the stored data and raises OnZoomChange. ProvideChromatogramData fills one bin per
 * pixel column of the pane.
 */
using System;
using System.Windows.Forms;
using Rawfiles;
using BasicLib.Forms.Axis;
using BasicLib.Util;
using System.Drawing;
using MaxQuant2.Data;
using MaxQuant2.Worker;

namespace ViewerImpl.Forms
{
    public partial class ChromatogramSpectrumPlot : UserControl
    {
        /// <summary>
        /// When true, intensities are compared on a natural-log scale while the left axis is
        /// fitted. Changing the flag does not rescale anything until the next assignment to Data or
        /// Values.
        /// </summary>
        private bool logarithmic = false;

        public bool Logarithmic
        {
            get
            {
                return logarithmic;
            }
            set
            {
                logarithmic=value;
            }
        }

        /// <summary>
        /// Set to NaN by the constructor and kept only as a value that callers can read and write.
        /// </summary>
        double maxIntensity;

        public double MaxIntensity
        {
            get { return maxIntensity; }
            set { maxIntensity = value; }
        }

        public ChromatogramSpectrumPlot()
        {
            InitializeComponent();
            maxIntensity = Double.NaN;
            ResizeRedraw=true;

            // Gives the pane's view a back-reference to this control.
            chromatogramPane1.GetView().MsSpectrumPlot = this;
            // The top and bottom axes are kept in sync: a zoom on either one is copied to the
            // other and also applied to the pane through UpdateZoomHorizontal.
            topAxis.GetView().OnZoomChange += UpdateZoomBottom;
            bottomAxis.GetView().OnZoomChange += UpdateZoomTop;
            topAxis.GetView().OnZoomChange += UpdateZoomHorizontal;
            bottomAxis.GetView().OnZoomChange += UpdateZoomHorizontal;
        }

        private ChromatogramViewer chromatogramViewer;

        public ChromatogramViewer ChromatogramViewer
        {
            get { return chromatogramViewer; }
            set { chromatogramViewer = value; }
        }

        private ViewerMainPanel viewerMainPanel;

        public ViewerMainPanel ViewerMainPanel
        {
            get { return viewerMainPanel; }
            set { viewerMainPanel = value; }
        }

        protected bool fullZoom = true;

        private double[][] data;
        private float[,] values;

        /// <summary>
        /// Setting a non-null array refits the left axis from data[1] and then copies the axis's
        /// total range into the pane's Y limits before repainting. Setting null only stores it and
        /// does not repaint.
        /// </summary>
        public double[][] Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
                if (data != null)
                {
                    AdjustIntensityAxisTic();
                    SpectrumPanel.GetView().YMin = leftAxis.GetView().TotalMin;
                    SpectrumPanel.GetView().YMax = leftAxis.GetView().TotalMax;
                    leftAxis.Invalidate();
                    Invalidate();
                    SpectrumPanel.Invalidate();
                }
            }
        }

        /// <summary>
        /// Works like Data but for a two-dimensional grid of trace intensities. Setting null only
        /// clears the field.
        /// </summary>
        public float[,] Values
        {
            get
            {
                return values;
            }
            set
            {
                values = value;
                if (values != null)
                {
                    AdjustIntensityAxisTraces();
                    SpectrumPanel.GetView().YMin = leftAxis.GetView().TotalMin;
                    SpectrumPanel.GetView().YMax = leftAxis.GetView().TotalMax;
                    leftAxis.Invalidate();
                    Invalidate();
                    SpectrumPanel.Invalidate();
                }
            }
        }

        /// <summary>
        /// Does nothing unless ViewerMainPanel has been assigned.
        /// </summary>
        public void FireDataNeeded()
        {
            if (ViewerMainPanel != null)
            {
                ViewerMainPanel.ProvideChromatogramData();
            }
        }

        /// <summary>
        /// Prefers the bottom axis and falls back to the top one. Both axes are measured at their
        /// current pixel size, so the tics follow the control's layout.
        /// </summary>
        public double[][] GetXTics()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().GetTics(bottomAxis.Width, bottomAxis.Height);
            if (topAxis != null)
                return topAxis.GetView().GetTics(topAxis.Width, topAxis.Height);
            return null;
        }

        public double[][] GetYTics()
        {
            if (leftAxis != null)
                return leftAxis.GetView().GetTics(leftAxis.Width, leftAxis.Height);
            return null;
        }

        /// <summary>
        /// Drops both data forms without repainting. It is called after a horizontal zoom, so the
        /// old bins are not reused for the new time window.
        /// </summary>
        public void InvalidateData()
        {
            data = null;
            values = null;
        }

        /// <summary>
        /// Finds the largest value over every cell in both dimensions. The loops use the array's
        /// actual lower and upper bounds, so grids that do not start at index zero also work.
        /// Because maxi starts at 0, negative values and NaN never raise it. In log mode, zeros and
        /// negatives give NaN and values below 1 give negative logs, so both are ignored as well.
        /// </summary>
        private void AdjustIntensityAxisTraces()
        {
            double maxi = 0;
            if (values == null)
                return;
            double val, a;
            for (int i = values.GetLowerBound(0); i <= values.GetUpperBound(0); i++)
            {
                for (int j = values.GetLowerBound(1); j <= values.GetUpperBound(1); j++)
                {
                    val = values[i, j];
                    if (Logarithmic)
                    {
                        a = val > 0 ? Math.Log(val) : Double.NaN;
                    }
                    else
                    {
                        a = val;
                    }
                    if (a > maxi)
                        maxi = a;
                }
            }
            // Without a fixed scale, the axis is refitted on every call. An all-zero or empty grid
            // leaves maxi at 0 and sets every bound to NaN. Otherwise the axis runs from 0 to 3%
            // above the peak; for example, a peak of 1000 gives a top of 1030.
            if (!ChromatogramViewer.fixedScale)
            {
                if (leftAxis != null)
                    if (maxi == 0)
                    {
                        leftAxis.GetView().TotalMin = Double.NaN;
                        leftAxis.GetView().TotalMax = Double.NaN;
                        leftAxis.GetView().ZoomMin = Double.NaN;
                        leftAxis.GetView().ZoomMax = Double.NaN;
                    }
                    else
                    {
                        leftAxis.GetView().TotalMin = 0;
                        leftAxis.GetView().TotalMax = maxi * 1.03;
                        leftAxis.GetView().ZoomMin = 0;
                        leftAxis.GetView().ZoomMax = maxi * 1.03;
                    }
            }
            else
            {
                // With a fixed scale, the range is set only while TotalMin is still NaN, which
                // means only the first data with a positive peak fixes the axis. Later data keeps
                // that range.
                if (leftAxis != null && maxi > 0 && Double.IsNaN(leftAxis.GetView().TotalMin))
                {
                    leftAxis.GetView().TotalMin = 0;
                    leftAxis.GetView().TotalMax = maxi * 1.03;
                    leftAxis.GetView().ZoomMin = 0;
                    leftAxis.GetView().ZoomMax = maxi * 1.03;
                }
            }
        }

        /// <summary>
        /// Uses the same fitting rules as AdjustIntensityAxisTraces, but scans only data[1]. It
        /// therefore requires data to have at least two rows.
        /// </summary>
        private void AdjustIntensityAxisTic()
        {
            double maxi = 0;
            if (data == null)
                return;
            double val, a;
            for (int i = 0; i < data[1].Length; i++)
            {
                val = data[1][i];
                if (Logarithmic)
                {
                    a = val > 0 ? Math.Log(val) : Double.NaN;
                }
                else
                {
                    a = val;
                }
                if (a > maxi)
                    maxi = a;
            }
            if (!ChromatogramViewer.fixedScale)
            {
                if (leftAxis != null)
                    if (maxi == 0)
                    {
                        leftAxis.GetView().TotalMin = Double.NaN;
                        leftAxis.GetView().TotalMax = Double.NaN;
                        leftAxis.GetView().ZoomMin = Double.NaN;
                        leftAxis.GetView().ZoomMax = Double.NaN;
                    }
                    else
                    {
                        leftAxis.GetView().TotalMin = 0;
                        leftAxis.GetView().TotalMax = maxi * 1.03;
                        leftAxis.GetView().ZoomMin = 0;
                        leftAxis.GetView().ZoomMax = maxi * 1.03;
                    }
            }
            else
            {
                if (leftAxis != null && maxi > 0 && Double.IsNaN(leftAxis.GetView().TotalMin))
                {
                    leftAxis.GetView().TotalMin = 0;
                    leftAxis.GetView().TotalMax = maxi * 1.03;
                    leftAxis.GetView().ZoomMin = 0;
                    leftAxis.GetView().ZoomMax = maxi * 1.03;
                }
            }
        }

        /// <summary>
        /// One bin per horizontal pixel of the pane, so the number of bins changes as the control
        /// is resized.
        /// </summary>
        public int GetBinCount()
        {
            return chromatogramPane1.Width;
        }

        /// <summary>
        /// Gives the current zoomed time limits. The bottom axis is used first, then the top one,
        /// and NaN is returned if neither exists. GetMaxX and the GetTotal* methods follow the same
        /// order for the maximum and the unzoomed limits.
        /// </summary>
        public double GetMinX()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().ZoomMin;
            if (topAxis != null)
                return topAxis.GetView().ZoomMin;
            return Double.NaN;
        }

        public double GetMaxX()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().ZoomMax;
            if (topAxis != null)
                return topAxis.GetView().ZoomMax;
            return Double.NaN;
        }

        public double GetTotalMinX()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().TotalMin;
            if (topAxis != null)
                return topAxis.GetView().TotalMin;
            return Double.NaN;
        }

        public double GetTotalMaxX()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().TotalMax;
            if (topAxis != null)
                return topAxis.GetView().TotalMax;
            return Double.NaN;
        }

        /// <summary>
        /// Splits the interval between minTime and maxTime into one bin per pane pixel. For
        /// example, times 10 to 20 on a 500-pixel pane give bins of width 0.02. A null run leaves
        /// the current data unchanged. ViewerMainPanel and ChromatogramViewer must already be set,
        /// or the property accesses here throw.
        /// </summary>
        public void ProvideChromatogramData(Run run, float minTime, float maxTime)
        {
            if (run != null)
            {
                int binCount=GetBinCount();
                RawFileLayer layer=run.GetLayer(ViewerMainPanel.Positive).RawFileLayer;
                // In trace mode, MassTraceValues is built from the panel's selected traces,
                // heat-map blur, visible data, polarity and recalibrated times. Start is called
                // before Values is read from it.
                if (ChromatogramViewer.ShowMassTraces)
                {
                    MaxQuant2.Worker.MassTraceValues traces = new MassTraceValues(run, minTime, (maxTime - minTime) / binCount, binCount, ViewerMainPanel.MassTraces.ToArray(), ViewerMainPanel.HeatMap.blur,ViewerMainPanel.HeatMap.visibleData,ViewerMainPanel.Positive, ViewerMainPanel.RecalTimes);
                    traces.Start();
                    Values = traces.Values;
                    AdjustIntensityAxisTraces();
                }
                else
                {
                    // Otherwise the run layer for the panel's polarity supplies the total ion
                    // current resampled onto the same grid.
                    Data = layer.GetTicOnGrid(minTime, maxTime, binCount);
                    AdjustIntensityAxisTic();
                }
            }
        }

        public ChromatogramPane SpectrumPanel
        {
            get
            {
                return chromatogramPane1;
            }
        }

        public Color FillColor
        {
            get
            {
                return chromatogramPane1.BackColor;
            }
            set
            {
                chromatogramPane1.BackColor = value;
            }
        }

        /// <summary>
        /// Passes the color to the three axes and the layout panel, but not to the pane, whose
        /// background is controlled separately through FillColor.
        /// </summary>
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                if (topAxis != null)
                    topAxis.BackColor = value;
                if (bottomAxis != null)
                    bottomAxis.BackColor = value;
                if (leftAxis != null)
                    leftAxis.BackColor = value;
                tableLayoutPanel1.BackColor = value;
                base.BackColor = value;
            }
        }

        /// <summary>
        /// The getter reads only the bottom axis. The setter applies the color to the foreground of
        /// all three axes.
        /// </summary>
        public Color LineColor
        {
            get
            {
                return bottomAxis.ForeColor;
            }
            set
            {
                if (topAxis != null)
                    topAxis.ForeColor = value;
                if (bottomAxis != null)
                    bottomAxis.ForeColor = value;
                if (leftAxis != null)
                    leftAxis.ForeColor = value;
            }
        }

        /// <summary>
        /// This and the tick and font properties below all follow one pattern: the setter writes
        /// the same value to all three axes, and the getter reports the bottom axis's value.
        /// </summary>
        public float LineWidth
        {
            get
            {
                return bottomAxis.GetView().LineWidth;
            }
            set
            {
                topAxis.GetView().LineWidth = value;
                bottomAxis.GetView().LineWidth = value;
                leftAxis.GetView().LineWidth = value;
            }
        }

        public int MajorTickLength
        {
            get
            {
                return bottomAxis.GetView().MajorTickLength;
            }
            set
            {
                topAxis.GetView().MajorTickLength = value;
                bottomAxis.GetView().MajorTickLength = value;
                leftAxis.GetView().MajorTickLength = value;
            }
        }

        public int MinorTickLength
        {
            get
            {
                return bottomAxis.GetView().MinorTickLength;
            }
            set
            {
                topAxis.GetView().MinorTickLength = value;
                bottomAxis.GetView().MinorTickLength = value;
                leftAxis.GetView().MinorTickLength = value;
            }
        }

        public float MajorTickLineWidth
        {
            get
            {
                return bottomAxis.GetView().MajorTickLineWidth;
            }
            set
            {
                topAxis.GetView().MajorTickLineWidth = value;
                bottomAxis.GetView().MajorTickLineWidth = value;
                leftAxis.GetView().MajorTickLineWidth = value;
            }
        }

        public float MinorTickLineWidth
        {
            get
            {
                return bottomAxis.GetView().MinorTickLineWidth;
            }
            set
            {
                topAxis.GetView().MinorTickLineWidth = value;
                bottomAxis.GetView().MinorTickLineWidth = value;
                leftAxis.GetView().MinorTickLineWidth = value;
            }
        }

        public float NumbersFontSize
        {
            get
            {
                return bottomAxis.GetView().numbersFont.Size;
            }
            set
            {
                topAxis.GetView().numbersFont.Size = value;
                bottomAxis.GetView().numbersFont.Size = value;
                leftAxis.GetView().numbersFont.Size = value;
            }
        }

        public float LabelFontSize
        {
            get
            {
                return bottomAxis.GetView().labelFont.Size;
            }
            set
            {
                topAxis.GetView().labelFont.Size = value;
                bottomAxis.GetView().labelFont.Size = value;
                leftAxis.GetView().labelFont.Size = value;
            }
        }

        public bool NumbersFontBold
        {
            get
            {
                return bottomAxis.GetView().numbersFont.Bold;
            }
            set
            {
                topAxis.GetView().numbersFont.Bold = value;
                bottomAxis.GetView().numbersFont.Bold = value;
                leftAxis.GetView().numbersFont.Bold = value;
            }
        }

        public bool LabelFontBold
        {
            get
            {
                return bottomAxis.GetView().labelFont.Bold;
            }
            set
            {
                topAxis.GetView().labelFont.Bold = value;
                bottomAxis.GetView().labelFont.Bold = value;
                leftAxis.GetView().labelFont.Bold = value;
            }
        }


        /// <summary>
        /// Raised by FireZoomChanged with the pane's new X limits after either time axis is zoomed.
        /// </summary>
        public event ZoomChangeHandler OnZoomChange;

        /// <summary>
        /// Repaints only the plot pane and leaves the axes as they are.
        /// </summary>
        public void InvalidateImage()
        {
            chromatogramPane1.Invalidate();
        }

        /// <summary>
        /// Subscribed to the top axis, so this copies a top-axis zoom onto the bottom axis.
        /// </summary>
        protected void UpdateZoomBottom(object source, double min, double max)
        {
            if (bottomAxis != null)
            {
                bottomAxis.GetView().ZoomMin = min;
                bottomAxis.GetView().ZoomMax = max;
                bottomAxis.Invalidate();
            }
        }

        /// <summary>
        /// Subscribed to the bottom axis, so this copies a bottom-axis zoom onto the top axis.
        /// </summary>
        protected void UpdateZoomTop(object source, double min, double max)
        {
            if (topAxis != null)
            {
                topAxis.GetView().ZoomMin = min;
                topAxis.GetView().ZoomMax = max;
                topAxis.Invalidate();
            }
        }

        /// <summary>
        /// The order of steps matters: the pane's X range is moved and the old data cleared before
        /// listeners are told, so any handler that reacts to OnZoomChange sees the new limits and
        /// no stale bins. Only after that is the pane repainted.
        /// </summary>
        protected void UpdateZoomHorizontal(object source, double min, double max)
        {
            chromatogramPane1.GetView().XMin = min;
            chromatogramPane1.GetView().XMax = max;
            InvalidateData();
            FireZoomChanged();
            chromatogramPane1.Invalidate();
        }

        /// <summary>
        /// Sends the same range to both time axes. What the full flag does is decided by the axis
        /// views. WidenRange below forwards its arguments to both axes in the same way.
        /// </summary>
        public void UpdateRange(double min, double max, bool full)
        {
          if (topAxis != null)
          {
            topAxis.GetView().UpdateRange(min, max, full);
          }
          if (bottomAxis != null)
          {
            bottomAxis.GetView().UpdateRange(min, max, full);
          }
        }

        public void WidenRange(double min, double max, bool full)
        {
          if (topAxis != null)
          {
            topAxis.GetView().WidenRange(min, max, full);
          }
          if (bottomAxis != null)
          {
            bottomAxis.GetView().WidenRange(min, max, full);
          }
        }

        public void FireZoomChanged()
        {
            // The handler is copied into a local before the null check, so an unsubscribe that
            // happens between the check and the call cannot lead to invoking null.
            ZoomChangeHandler zch;
            zch = OnZoomChange;
            if (zch != null)
            {
                zch(this, SpectrumPanel.GetView().XMin, SpectrumPanel.GetView().XMax);
            }
        }
    }
}
