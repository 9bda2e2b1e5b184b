/*
 * Puts a HeatMapView map into a 2 by 2 inner table whose left column and bottom row hold optional
 * info strips, and keeps the map's visible window in step with the inherited bottom (m/z) and left
 * (time) axes. A rectangle drawn on the map reaches PlaneZoomed in pixels, is turned into axis
 * values and set on the bottom and left axes. When those axes report a zoom change, the range is
 * copied into the map, the map is repainted, and OnHorizontalZoomChange or OnVerticalZoomChange is
 * raised. InitializeZoomablePlane copies the axes' total and visible ranges into the map;
 * WidenRange copies the totals again later, but SetRange does not.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Axis;
using BasicLib.Forms.Base;
using Utils.Forms.Basic;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// A zoomable map (a HeatMapView) between an m/z axis below and a time axis to the left, with
    /// optional info strips along both, full-range axes on top and to the right, and a tool strip
    /// to choose what the mouse does on the map.
    /// </summary>
    public class PlaneViewer : BasePlot
    {
        /// <summary>
        /// The map sits in cell (1, 0). Column 0 and row 1 start at size 0, so the strips take no
        /// room until InitializeVerticalInfoStrip or InitializeHorizontalInfoStrip gives them 30 or
        /// 20 pixels.
        /// </summary>
        private readonly TableLayoutPanel planeLayout;
        private readonly BasicControl planeControl = new BasicControl { Dock = DockStyle.Fill, Margin = new Padding(0) };
        private readonly ToolStrip menuStrip = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        private readonly ToolStripButton selectButton;
        private readonly ToolStripButton defineWindowButton;
        /// <summary>
        /// The view last given to InitializeZoomablePlane. It is null before that call, so every
        /// use checks for null first.
        /// </summary>
        private HeatMapView plane;

        public event ZoomChangeHandler OnHorizontalZoomChange;
        public event ZoomChangeHandler OnVerticalZoomChange;

        public PlaneViewer()
        {
            planeLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0) };
            planeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            planeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            planeLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            planeLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            planeLayout.Controls.Add(planeControl, 1, 0);
            drawPanel.Controls.Add(planeLayout);
            // The four mode buttons act as a radio group that may also be left empty; Full zoom is
            // added after them as a plain button.
            AddModeButton("Zoom", ZoomablePlaneMouseMode.Zoom);
            AddModeButton("Move", ZoomablePlaneMouseMode.Move);
            selectButton = AddModeButton("Select", ZoomablePlaneMouseMode.Select);
            defineWindowButton = AddModeButton("Define window", ZoomablePlaneMouseMode.DefineWindow);
            menuStrip.Items.Add(new ToolStripButton("Full zoom", null, (s, e) => FullZoom()));
            Controls.Add(menuStrip);
            // Only the bottom and left axes drive the map; the top and right axes are not listened
            // to.
            bottomAxis.GetView().OnZoomChange += (s, min, max) => HorizontalZoomChanged(min, max);
            leftAxis.GetView().OnZoomChange += (s, min, max) => VerticalZoomChanged(min, max);
            // Starts with the top and right axes hidden and their layout space collapsed.
            FullAxesVisible = false;
        }

        private ToolStripButton AddModeButton(string text, ZoomablePlaneMouseMode mode)
        {
            // CheckOnClick flips Checked before Click runs, so the handler sees the new state.
            // Clicking an already checked Zoom button unchecks it and sets the mouse mode to None.
            ToolStripButton b = new ToolStripButton(text) { CheckOnClick = true };
            b.Click += (s, e) =>
            {
                foreach (ToolStripItem item in menuStrip.Items)
                {
                    // Unchecks every other button on the strip, so at most one mode is checked at
                    // a time.
                    if (item is ToolStripButton && item != b) ((ToolStripButton)item).Checked = false;
                }
                if (plane != null) plane.MouseMode = b.Checked ? mode : ZoomablePlaneMouseMode.None;
            };
            menuStrip.Items.Add(b);
            return b;
        }

        public bool MenuStripVisible
        {
            get { return menuStrip.Visible; }
            set { menuStrip.Visible = value; }
        }

        public bool HasSelectButton
        {
            get { return selectButton.Visible; }
            set { selectButton.Visible = value; }
        }

        public bool HasDefineWindow
        {
            get { return defineWindowButton.Visible; }
            set { defineWindowButton.Visible = value; }
        }

        /// <summary>
        /// Whether the top and right axes, which always show the total ranges, are shown.
        /// </summary>
        public bool FullAxesVisible
        {
            get { return topAxis.Visible; }
            set
            {
                topAxis.Visible = value;
                rightAxis.Visible = value;
                // Row 0 and column 2 of the inherited layout get 40 and 60 pixels when shown and 0
                // when hidden, so hidden axes leave no gap.
                tableLayoutPanel1.RowStyles[0].Height = value ? 40 : 0;
                tableLayoutPanel1.ColumnStyles[2].Width = value ? 60 : 0;
            }
        }

        public Color FillColor
        {
            get { return planeControl.BackColor; }
            set { planeControl.BackColor = value; }
        }

        public double MaxIntensity { get; set; }
        public bool XIsLogarithmic { get; set; }
        public bool YIsLogarithmic { get; set; }

        /// <summary>
        /// The label of the intensity, the map's third dimension.
        /// </summary>
        public string ZLabel { get; set; }

        public string XLabel
        {
            get { return bottomAxis.Text; }
            set
            {
                bottomAxis.Text = value;
                topAxis.Text = value;
            }
        }

        public string YLabel
        {
            get { return leftAxis.Text; }
            set
            {
                leftAxis.Text = value;
                rightAxis.Text = value;
            }
        }

        /// <summary>
        /// The style getters below read only the bottom axis, while the setters write all four axes
        /// through ForAxes. The values therefore agree only while every change goes through these
        /// setters.
        /// </summary>
        public float LineWidth
        {
            get { return bottomAxis.GetView().LineWidth; }
            set { ForAxes(v => v.LineWidth = value); }
        }

        public int MajorTickLength
        {
            get { return bottomAxis.GetView().MajorTickLength; }
            set { ForAxes(v => v.MajorTickLength = value); }
        }

        public int MinorTickLength
        {
            get { return bottomAxis.GetView().MinorTickLength; }
            set { ForAxes(v => v.MinorTickLength = value); }
        }

        public float MajorTickLineWidth
        {
            get { return bottomAxis.GetView().MajorTickLineWidth; }
            set { ForAxes(v => v.MajorTickLineWidth = value); }
        }

        public float MinorTickLineWidth
        {
            get { return bottomAxis.GetView().MinorTickLineWidth; }
            set { ForAxes(v => v.MinorTickLineWidth = value); }
        }

        public float NumbersFontSize
        {
            get { return bottomAxis.GetView().numbersFont.Size; }
            set { ForAxes(v => v.numbersFont.Size = value); }
        }

        public bool NumbersFontBold
        {
            get { return bottomAxis.GetView().numbersFont.Bold; }
            set { ForAxes(v => v.numbersFont.Bold = value); }
        }

        public float LabelFontSize
        {
            get { return bottomAxis.GetView().labelFont.Size; }
            set { ForAxes(v => v.labelFont.Size = value); }
        }

        public bool LabelFontBold
        {
            get { return bottomAxis.GetView().labelFont.Bold; }
            set { ForAxes(v => v.labelFont.Bold = value); }
        }

        /// <summary>
        /// Applies the change to each of the four axis views and invalidates each axis so the
        /// change is repainted.
        /// </summary>
        private void ForAxes(Action<NumericAxisView> set)
        {
            foreach (NumericAxis a in new[] { topAxis, bottomAxis, leftAxis, rightAxis })
            {
                set(a.GetView());
                a.Invalidate();
            }
        }

        /// <summary>
        /// The visible ranges.
        /// </summary>
        public double MinX
        {
            get { return bottomAxis.GetView().ZoomMin; }
        }

        public double MaxX
        {
            get { return bottomAxis.GetView().ZoomMax; }
        }

        public double MinY
        {
            get { return leftAxis.GetView().ZoomMin; }
        }

        public double MaxY
        {
            get { return leftAxis.GetView().ZoomMax; }
        }

        /// <summary>
        /// Shows the map and lets mouse zooms on it set the axes.
        /// </summary>
        public void InitializeZoomablePlane(HeatMapView view)
        {
            // Detaches the previous view so that only the current map's mouse zooms move the axes.
            if (plane != null) plane.OnZoomChange -= PlaneZoomed;
            plane = view;
            planeControl.View = view;
            plane.OnZoomChange += PlaneZoomed;
            // The map is given the axes' total and visible ranges here, so it matches the axes
            // from its first paint on.
            plane.TotalXMin = bottomAxis.GetView().TotalMin;
            plane.TotalXMax = bottomAxis.GetView().TotalMax;
            plane.TotalYMin = leftAxis.GetView().TotalMin;
            plane.TotalYMax = leftAxis.GetView().TotalMax;
            plane.ZoomXMin = MinX;
            plane.ZoomXMax = MaxX;
            plane.ZoomYMin = MinY;
            plane.ZoomYMax = MaxY;
        }

        /// <summary>
        /// Puts a strip between the time axis and the map.
        /// </summary>
        public void InitializeVerticalInfoStrip(Control strip)
        {
            strip.Dock = DockStyle.Fill;
            strip.Margin = new Padding(0);
            planeLayout.Controls.Add(strip, 0, 0);
            planeLayout.ColumnStyles[0].Width = 30;
        }

        /// <summary>
        /// Puts a strip between the map and the m/z axis.
        /// </summary>
        public void InitializeHorizontalInfoStrip(Control strip)
        {
            strip.Dock = DockStyle.Fill;
            strip.Margin = new Padding(0);
            planeLayout.Controls.Add(strip, 1, 1);
            planeLayout.RowStyles[1].Height = 20;
        }

        /// <summary>
        /// Sets the total ranges and shows all of them.
        /// </summary>
        public void SetRange(double minX, double maxX, double minY, double maxY)
        {
            bottomAxis.GetView().UpdateRange(minX, maxX, true);
            topAxis.GetView().UpdateRange(minX, maxX, true);
            leftAxis.GetView().UpdateRange(minY, maxY, true);
            rightAxis.GetView().UpdateRange(minY, maxY, true);
        }

        /// <summary>
        /// Widens the total ranges to include the given ones.
        /// </summary>
        public void WidenRange(double minX, double maxX, double minY, double maxY, bool fullZoom)
        {
            // The top and right axes always jump to their full range. The bottom and left axes do
            // so only when fullZoom is true; otherwise they keep their current window.
            bottomAxis.GetView().WidenRange(minX, maxX, fullZoom);
            topAxis.GetView().WidenRange(minX, maxX, true);
            leftAxis.GetView().WidenRange(minY, maxY, fullZoom);
            rightAxis.GetView().WidenRange(minY, maxY, true);
            if (plane != null)
            {
                // The map's totals follow the widened bottom and left axes, so a zoom on the total
                // range uses the new bounds.
                plane.TotalXMin = bottomAxis.GetView().TotalMin;
                plane.TotalXMax = bottomAxis.GetView().TotalMax;
                plane.TotalYMin = leftAxis.GetView().TotalMin;
                plane.TotalYMax = leftAxis.GetView().TotalMax;
            }
        }

        public void SetHorizontalZoom(double min, double max)
        {
            bottomAxis.GetView().SetZoom(min, max);
        }

        public void SetVerticalZoom(double min, double max)
        {
            leftAxis.GetView().SetZoom(min, max);
        }

        public void FullZoom()
        {
            bottomAxis.GetView().FullZoom();
            leftAxis.GetView().FullZoom();
        }

        /// <summary>
        /// Runs when the bottom axis reports a new window: the map takes the same m/z range and is
        /// repainted, then listeners are told.
        /// </summary>
        private void HorizontalZoomChanged(double min, double max)
        {
            if (plane != null)
            {
                plane.ZoomXMin = min;
                plane.ZoomXMax = max;
                plane.Invalidate();
            }
            bottomAxis.Invalidate();
            OnHorizontalZoomChange?.Invoke(this, min, max);
        }

        /// <summary>
        /// The same as for the horizontal axis, for the time range of the left axis.
        /// </summary>
        private void VerticalZoomChanged(double min, double max)
        {
            if (plane != null)
            {
                plane.ZoomYMin = min;
                plane.ZoomYMax = max;
                plane.Invalidate();
            }
            leftAxis.Invalidate();
            OnVerticalZoomChange?.Invoke(this, min, max);
        }

        /// <summary>
        /// A zoom or move on the map, in pixels of the visible (or else the total) range; a zoom
        /// on the total range with no rectangle (pixels of -1) shows the total ranges.
        /// </summary>
        private void PlaneZoomed(object source, int imin, int imax, int jmin, int jmax, bool relativeToVisibleAxis)
        {
            // A control with no width or height counts as 1 pixel, so the divisions below never
            // divide by zero.
            int w = Math.Max(1, planeControl.Width);
            int h = Math.Max(1, planeControl.Height);
            // A zoom on the total range with a pixel of -1 carries no rectangle and means show
            // everything.
            if (!relativeToVisibleAxis && imin < 0)
            {
                FullZoom();
                return;
            }
            // A rectangle with zero width or height would give an empty range, so it is ignored.
            if (imin == imax || jmin == jmax) return;
            NumericAxisView x = bottomAxis.GetView();
            NumericAxisView y = leftAxis.GetView();
            // The pixels are read against the visible window for a zoom inside the current view,
            // and against the total range otherwise.
            double x0 = relativeToVisibleAxis ? x.ZoomMin : x.TotalMin;
            double x1 = relativeToVisibleAxis ? x.ZoomMax : x.TotalMax;
            double y0 = relativeToVisibleAxis ? y.ZoomMin : y.TotalMin;
            double y1 = relativeToVisibleAxis ? y.ZoomMax : y.TotalMax;
            // Pixels map linearly onto x. With a visible range of 400 to 1400, a width of 500 and
            // pixels 100 to 300, the new range is 400 + 100 * 2 = 600 to 400 + 300 * 2 = 1000.
            SetHorizontalZoom(x0 + imin * (x1 - x0) / w, x0 + imax * (x1 - x0) / w);
            // Pixel rows count downward while y counts upward, so jmax gives the lower bound. With
            // y from 10 to 110, a height of 200 and rows 0 to 49, the new range is 10 + 150 * 0.5
            // = 85 to 10 + 199 * 0.5 = 109.5.
            SetVerticalZoom(y0 + (h - 1 - jmax) * (y1 - y0) / h, y0 + (h - 1 - jmin) * (y1 - y0) / h);
        }
    }
}
