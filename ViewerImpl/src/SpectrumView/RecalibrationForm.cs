/*
 * Hosts a recalibration chart: a plot whose drawing area contains a RecalibrationPanel, with a
 * toolbar above it, and passes data, colors and ranges straight through to that panel. A zoom on
 * any plot axis is mirrored onto the opposite axis, stored in the panel's X or Y range and
 * announced through OnZoomChange. The first toolbar button switches the panel between a
 * measured-versus-theoretical scatter and a deviation bar chart, relabelling and rescaling the
 * axes to match. The second button toggles the value labels.
 */
using System;
using System.Drawing;

using System.Windows.Forms;
using BasicLib.Forms.Axis;
using BasicLib.Graphic;
using MsLib.Enums;

namespace ViewerImpl.SpectrumView
{
    public partial class RecalibrationForm : Form
    {
        /// <summary>
        /// Top and bottom axes copy each other's zoom, and both feed the panel's X range; right and
        /// left do the same for Y. Handlers run in the order they were added, so the mirrored axis
        /// is updated before the panel.
        /// </summary>
        public RecalibrationForm()
        {
            InitializeComponent();
            this.ResizeRedraw = true;
            recalibrationPlot.TopAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomBottom);
            recalibrationPlot.BottomAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomTop);
            recalibrationPlot.TopAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomHorizontal);
            recalibrationPlot.BottomAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomHorizontal);
            recalibrationPlot.RightAxis.GetView().ZoomType = AxisZoomType.Y;
            recalibrationPlot.LeftAxis.GetView().ZoomType = AxisZoomType.Intensity;
            recalibrationPlot.RightAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomLeft);
            recalibrationPlot.LeftAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomRight);
            recalibrationPlot.RightAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomVertical);
            recalibrationPlot.LeftAxis.GetView().OnZoomChange += new ZoomChangeHandler(UpdateZoomVertical);
            // The designer builds the panel but adds it to no container; here it is placed in the
            // plot's drawing area, which it fills because its Dock is Fill.
            recalibrationPlot.DrawPanel.Controls.Add(recalibrationPanel);
        }

        public double[][] Distribution
        {
            get
            {
                return recalibrationPanel.Distribution;
            }
            set
            {
                recalibrationPanel.Distribution = value;
            }
        }

        public Color[] Colors
        {
            get
            {
                return recalibrationPanel.Colors;
            }
            set
            {
                recalibrationPanel.Colors = value;
            }
        }

        /// <summary>
        /// The setter needs at least two elements, min then max, and gives both horizontal axes the
        /// same limits. The getter builds a new array, so editing the returned array changes
        /// nothing.
        /// </summary>
        public double[] XRange
        {
            get { return new double[] { recalibrationPanel.XMin, recalibrationPanel.XMax }; }
            set
            {
                recalibrationPanel.XMin = value[0];
                recalibrationPanel.XMax = value[1];
                recalibrationPlot.BottomAxis.GetView().UpdateRange(recalibrationPanel.XMin, recalibrationPanel.XMax, true);
                recalibrationPlot.TopAxis.GetView().UpdateRange(recalibrationPanel.XMin, recalibrationPanel.XMax, true);
            }
        }

        /// <summary>
        /// AdjustYAxis replaces the stored values at once: point mode copies the X range, and bar
        /// mode uses 0 to 110% of the largest deviation. The axes then receive that computed range.
        /// In bar mode the right axis is updated with false as the last argument.
        /// </summary>
        public double[] YRange
        {
            get { return new double[] { recalibrationPanel.YMin, recalibrationPanel.YMax }; }
            set
            {
                recalibrationPanel.YMin = value[0];
                recalibrationPanel.YMax = value[1];
                recalibrationPanel.AdjustYAxis();
                if (recalibrationPanel.DrawOption)
                {
                    recalibrationPlot.RightAxis.GetView().UpdateRange(recalibrationPanel.YMin, recalibrationPanel.YMax, true);
                    recalibrationPlot.LeftAxis.GetView().UpdateRange(recalibrationPanel.YMin, recalibrationPanel.YMax, true);
                }
                else
                {
                    recalibrationPlot.LeftAxis.GetView().UpdateRange(recalibrationPanel.YMin, recalibrationPanel.YMax, true);
                    recalibrationPlot.RightAxis.GetView().UpdateRange(recalibrationPanel.YMin, recalibrationPanel.YMax, false);
                }
            }
        }

        public double[][] Deviation
        {
            get
            {
                return recalibrationPanel.Deviation;
            }
            set
            {
                recalibrationPanel.Deviation = value;
            }
        }

        /// <summary>
        /// This is read only for the left-axis caption in bar mode, so a change shows only after
        /// the next mode toggle.
        /// </summary>
        Unit deviationUnit;
        public Unit DeviationUnit
        {
            get
            {
                return deviationUnit;
            }
            set
            {
                deviationUnit = value;
            }
        }

        public void InvalidateData()
        {
            recalibrationPanel.InvalidateData();
        }


        #region zoom

        /// <summary>
        /// ズームで拡大縮小が行われたときのイベント
        /// </summary>
        public event ZoomChangeHandler OnZoomChange;

        /// <summary>
        /// Applies a top-axis zoom to the bottom axis; UpdateZoomTop mirrors the other way, and the
        /// two vertical handlers below pair up the same way.
        /// </summary>
        protected void UpdateZoomBottom(object source, double min, double max)
        {
            recalibrationPlot.BottomAxis.GetView().ZoomMin = min;
            recalibrationPlot.BottomAxis.GetView().ZoomMax = max;
            recalibrationPlot.BottomAxis.Invalidate();
        }
        protected void UpdateZoomTop(object source, double min, double max)
        {
            recalibrationPlot.TopAxis.GetView().ZoomMin = min;
            recalibrationPlot.TopAxis.GetView().ZoomMax = max;
            recalibrationPlot.TopAxis.Invalidate();
        }
        private void UpdateZoomRight(object source, double min, double max)
        {
            recalibrationPlot.RightAxis.GetView().ZoomMin = min;
            recalibrationPlot.RightAxis.GetView().ZoomMax = max;
            recalibrationPlot.RightAxis.Invalidate();
        }

        private void UpdateZoomLeft(object source, double min, double max)
        {
            recalibrationPlot.LeftAxis.GetView().ZoomMin = min;
            recalibrationPlot.LeftAxis.GetView().ZoomMax = max;
            recalibrationPlot.LeftAxis.Invalidate();
        }

        /// <summary>
        /// Clearing Y first lets the next paint rebuild Y from the new X range. Listeners run
        /// before the repaint and read the XMin and XMax just stored.
        /// </summary>
        protected void UpdateZoomHorizontal(object source, double min, double max)
        {
            InvalidateData();
            recalibrationPanel.XMin = min;
            recalibrationPanel.XMax = max;
            FireHorizontalZoomChanged();
            recalibrationPanel.Invalidate();
        }

        /// <summary>
        /// Listeners receive min and max as given. The panel's paint then recomputes Y through
        /// AdjustYAxis, so the drawn scale follows the panel's mode rule.
        /// </summary>
        protected void UpdateZoomVertical(object source, double min, double max)
        {
            InvalidateData();
            recalibrationPanel.YMin = min;
            recalibrationPanel.YMax = max;
            FireVerticalZoomChanged();
            recalibrationPanel.Invalidate();
        }

        /// <summary>
        /// Horizontal and vertical zooms raise the same event with the form as source. With no
        /// subscribers, nothing is raised.
        /// </summary>
        public void FireHorizontalZoomChanged()
        {
            if (OnZoomChange != null)
            {
                OnZoomChange(this, recalibrationPanel.XMin, recalibrationPanel.XMax);
            }
        }

        public void FireVerticalZoomChanged()
        {
            if (OnZoomChange != null)
            {
                OnZoomChange(this, recalibrationPanel.YMin, recalibrationPanel.YMax);
            }
        }

        #endregion

        /// <summary>
        /// Checked means point mode, which matches the initial state of both the button and the
        /// panel. AdjustYAxis must run before the UpdateRange calls so the axes get the new mode's
        /// range. Invalidate(true) also repaints the child panel.
        /// </summary>
        private void displayOptionButton_Click(object sender, EventArgs e)
        {
            ToolStripButton button = ((ToolStripButton)sender);
            recalibrationPanel.DrawOption = button.Checked;
            recalibrationPanel.InvalidateData();
            recalibrationPanel.AdjustYAxis();

            if (recalibrationPanel.DrawOption)
            {
                recalibrationPlot.BottomAxis.Text = "measured mz [u]";
                recalibrationPlot.LeftAxis.Text = "theoretical mz [u]";

                recalibrationPlot.RightAxis.GetView().UpdateRange(recalibrationPanel.YMin, recalibrationPanel.YMax, true);
                recalibrationPlot.LeftAxis.GetView().UpdateRange(recalibrationPanel.YMin, recalibrationPanel.YMax, true);
            }
            else
            {
                recalibrationPlot.BottomAxis.Text = "measured mz [u]";
                recalibrationPlot.LeftAxis.Text = "deviation " + DeviationUnit;

                recalibrationPlot.LeftAxis.GetView().UpdateRange(recalibrationPanel.YMin, recalibrationPanel.YMax, true);
                recalibrationPlot.RightAxis.GetView().UpdateRange(recalibrationPanel.YMin, recalibrationPanel.YMax, false);
            }
            Invalidate(true);
        }

        /// <summary>
        /// The designer sets the panel's Log to false and leaves this button unchecked, so labels
        /// start hidden even though the panel's own field defaults to true.
        /// </summary>
        private void showTextButton_Click(object sender, EventArgs e)
        {
            ToolStripButton button = ((ToolStripButton)sender);
            recalibrationPanel.Log = button.Checked;
            Invalidate(true);
        }
    }
}
