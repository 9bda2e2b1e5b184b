using System;
using System.Windows.Forms;
using BasicLib.Forms.Axis;

namespace ViewerImpl.Forms
{
    /// <summary>
    /// The chromatogram tab: a ChromatogramSpectrumPlot of the selected run over the map's time
    /// range, with a tool strip to zoom it and to switch between total ion current and the m/z
    /// traces.
    /// </summary>
    public class ChromatogramViewer : UserControl
    {
        /// <summary>
        /// True keeps the intensity range of the first data shown.
        /// </summary>
        internal bool fixedScale;

        private readonly ChromatogramSpectrumPlot spectrumPlot = new ChromatogramSpectrumPlot { Dock = DockStyle.Fill };
        private readonly ToolStripButton tracesButton = new ToolStripButton("Mass traces") { CheckOnClick = true };
        private ViewerMainPanel viewerMainPanel;

        public event ZoomChangeHandler OnZoomChanged;

        public ChromatogramViewer()
        {
            spectrumPlot.ChromatogramViewer = this;
            spectrumPlot.OnZoomChange += (s, min, max) => OnZoomChanged?.Invoke(this, min, max);
            ToolStrip strip = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
            strip.Items.Add(new ToolStripButton("Full zoom", null, (s, e) =>
            {
                spectrumPlot.bottomAxis.GetView().FullZoom();
                spectrumPlot.topAxis.GetView().FullZoom();
            }));
            ToolStripButton fixedButton = new ToolStripButton("Fixed scale") { CheckOnClick = true };
            fixedButton.Click += (s, e) => fixedScale = fixedButton.Checked;
            strip.Items.Add(fixedButton);
            tracesButton.Click += (s, e) =>
            {
                InvalidateData();
                spectrumPlot.Invalidate(true);
            };
            strip.Items.Add(tracesButton);
            Controls.Add(spectrumPlot);
            Controls.Add(strip);
        }

        public ChromatogramSpectrumPlot SpectrumPlot
        {
            get { return spectrumPlot; }
        }

        public ViewerMainPanel ViewerMainPanel
        {
            get { return viewerMainPanel; }
            set
            {
                viewerMainPanel = value;
                spectrumPlot.ViewerMainPanel = value;
            }
        }

        /// <summary>
        /// Whether the m/z traces are shown instead of the total ion current.
        /// </summary>
        public bool ShowMassTraces
        {
            get { return tracesButton.Checked; }
            set { tracesButton.Checked = value; }
        }

        public string XLabel
        {
            get { return spectrumPlot.bottomAxis.Text; }
            set
            {
                spectrumPlot.bottomAxis.Text = value;
                spectrumPlot.topAxis.Text = value;
            }
        }

        public string YLabel
        {
            get { return spectrumPlot.leftAxis.Text; }
            set { spectrumPlot.leftAxis.Text = value; }
        }

        public void InvalidateData()
        {
            spectrumPlot.InvalidateData();
        }

        /// <summary>
        /// Shows the time range min to max without telling the listeners.
        /// </summary>
        public void SetZoom(double min, double max)
        {
            foreach (NumericAxis axis in new[] { spectrumPlot.bottomAxis, spectrumPlot.topAxis })
            {
                axis.GetView().ZoomMin = min;
                axis.GetView().ZoomMax = max;
                axis.Invalidate();
            }
            spectrumPlot.SpectrumPanel.GetView().XMin = min;
            spectrumPlot.SpectrumPanel.GetView().XMax = max;
            InvalidateData();
            spectrumPlot.Invalidate(true);
        }
    }
}
