/*
 * Hosts a spectrum panel inside a plot with axes and keeps the two in step. Zooming either
 * horizontal axis mirrors the range onto the other, copies it into the panel, drops the current
 * data and raises OnZoomChange. The panel then requests data through FireDataNeeded. Once data is
 * set, the intensity axis is refitted to its peak and that range becomes the panel's Y bounds. The
 * remaining properties forward colors, widths and fonts to the axes.
 */
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Axis;
using MaxQuant2.Data;
using Utils.Forms.Basic;
using Rawfiles;

namespace ViewerImpl.Forms {
  public class Ms1SpectrumPlot : BasePlot {

    protected bool fullZoom = true;

    #region Members
    private ZoomChangeHandler onZoomChange;
    /// <summary>
    /// Two parallel per-pixel-column arrays: index 0 holds minima and index 1 maxima. Null means
    /// new data must be requested.
    /// </summary>
    private double[][] data;
    /// <summary>
    /// When set, the intensity axis range is in natural-log units.
    /// </summary>
    private bool logarithmic;
    private Ms1SpectrumPanel spectrumPanel;
    private double maxIntensity;
    private Ms1SpectrumViewer ms1SpectrumViewer;
    private ViewerMainPanel viewerMainPanel;
    #endregion

    #region Properties
    public event ZoomChangeHandler OnZoomChange {
      add { onZoomChange = (ZoomChangeHandler)System.Delegate.Combine(onZoomChange, value); }
      remove { onZoomChange = (ZoomChangeHandler)System.Delegate.Remove(onZoomChange, value); }
    }

    public bool Logarithmic {
      get { return logarithmic; }
      set { logarithmic = value; }
    }

    public double MaxIntensity {
      get { return maxIntensity; }
      set { maxIntensity = value; }
    }

    public Ms1SpectrumViewer Ms1SpectrumViewer {
      get { return ms1SpectrumViewer; }
      set { ms1SpectrumViewer = value; }
    }

    public ViewerMainPanel ViewerMainPanel {
      get { return viewerMainPanel; }
      set { viewerMainPanel = value; }
    }
    #endregion

    #region Constructors
    public Ms1SpectrumPlot() {
      InitializeComponent();
      MaxIntensity = double.NaN;
      ResizeRedraw = true;
      spectrumPanel.MsSpectrumPlot = this;
      // Each horizontal axis mirrors its zoom onto the other, and both push the range into the
      // panel, so the panel follows whichever axis is zoomed.
      TopAxis.GetView().OnZoomChange += UpdateZoomBottom;
      BottomAxis.GetView().OnZoomChange += UpdateZoomTop;
      TopAxis.GetView().OnZoomChange += UpdateZoomHorizontal;
      BottomAxis.GetView().OnZoomChange += UpdateZoomHorizontal;
    }
    #endregion
    #region Data
    public double[][] Data {
      get { return data; }
      // Non-null data refits the intensity axis first and then copies its totals into the panel.
      // Ms1SpectrumViewer must already be set, because this setter and AdjustIntensityAxis both
      // read it. A null value only clears the field and triggers no repaint.
      set {
        data = value;
        if (data != null) {
          AdjustIntensityAxis();
          spectrumPanel.YMin = LeftAxis.GetView().TotalMin;
          spectrumPanel.YMax = LeftAxis.GetView().TotalMax;
          Ms1SpectrumViewer.UpdateMsScanNumber();
          LeftAxis.Invalidate();
          Invalidate();
          spectrumPanel.Invalidate();
        }
      }
    }

    /// <summary>
    /// The panel calls this when it finds no data. Without a ViewerMainPanel the request is dropped
    /// and the panel stays blank.
    /// </summary>
    public void FireDataNeeded() {
      if (ViewerMainPanel != null) {
        ViewerMainPanel.ProvideMs1Data();
      }
    }

    /// <summary>
    /// Bottom axis ticks take priority over top axis ticks. Null, returned when neither axis
    /// exists, makes the panel skip the vertical grid.
    /// </summary>
    public double[][] GetXTics() {
      if (bottomAxis != null) {
        return bottomAxis.GetView().GetTics(bottomAxis.Width, bottomAxis.Height);
      }
      if (topAxis != null) {
        return topAxis.GetView().GetTics(topAxis.Width, topAxis.Height);
      }
      return null;
    }

    public double[][] GetYTics() {
      if (leftAxis != null) {
        return leftAxis.GetView().GetTics(leftAxis.Width, leftAxis.Height);
      }
      return null;
    }

    /// <summary>
    /// Clears the data without repainting; the panel's next paint sees null and requests data.
    /// </summary>
    public void InvalidateData() {
      data = null;
    }

    /// <summary>
    /// Finds the peak intensity, in natural-log units when Logarithmic is set. Non-positive
    /// intensities become NaN, and like logs below 0 they never beat the starting 0. The axis then
    /// spans 0 to 3% above the peak: 1e6 gives 1.03e6, or ln(1e6) ≈ 13.82 gives about 14.23.
    /// </summary>
    private void AdjustIntensityAxis() {
      double max = 0;
      double[][] data = this.data;
      if (data == null) return;
      double[] maxVals = data[1];
      double val;
      double t;
      for (int i = 0; i < maxVals.Length; i++) {
        val = maxVals[i];
        if (Logarithmic) {
          t = (val > 0) ? System.Math.Log(val) : double.NaN;
        }
        else {
          t = val;
        }
        if (t > max) {
          max = t;
        }
      }
      // Without a fixed scale each spectrum refits the axis. A peak of 0 sets all bounds to NaN,
      // which the panel maps to the top row.
      if (!Ms1SpectrumViewer.fixedScale) {
        if (leftAxis != null) {
          if (max == 0) {
            LeftAxis.GetView().TotalMin = double.NaN;
            LeftAxis.GetView().TotalMax = double.NaN;
            LeftAxis.GetView().ZoomMin = double.NaN;
            LeftAxis.GetView().ZoomMax = double.NaN;
          } else {
            LeftAxis.GetView().TotalMin = 0;
            LeftAxis.GetView().TotalMax = max * 1.03;
            LeftAxis.GetView().ZoomMin = 0;
            LeftAxis.GetView().ZoomMax = max * 1.03;
          }
        }
      } else {
        // With a fixed scale the axis is kept, except that it is set once from this spectrum while
        // its total minimum is still NaN and the peak is positive.
        if ((leftAxis != null) && ((max > 0) && (double.IsNaN(LeftAxis.GetView().TotalMin)))) {
          LeftAxis.GetView().TotalMin = 0;
          LeftAxis.GetView().TotalMax = max * 1.03;
          LeftAxis.GetView().ZoomMin = 0;
          LeftAxis.GetView().ZoomMax = max * 1.03;
        }
      }
    }
    #endregion
    #region Range
    /// <summary>
    /// One bin per pixel column, which lets the panel use bin indices directly as x coordinates.
    /// </summary>
    public int GetBinCount() {
      return spectrumPanel.Width;
    }

    public double GetMinX() {
      if (bottomAxis != null) {
        return bottomAxis.GetView().ZoomMin;
      }
      if (topAxis != null) {
        return topAxis.GetView().ZoomMin;
      }
      return double.NaN;
    }

    public double GetMaxX() {
      if (bottomAxis != null) {
        return bottomAxis.GetView().ZoomMax;
      }
      if (topAxis != null) {
        return topAxis.GetView().ZoomMax;
      }
      return double.NaN;
    }

    public double GetTotalMinX() {
      if (bottomAxis != null) {
        return bottomAxis.GetView().ZoomMin;
      }
      if (topAxis != null) {
        return topAxis.GetView().ZoomMin;
      }
      return double.NaN;
    }

    public double GetTotalMaxX() {
      if (bottomAxis != null) {
        return bottomAxis.GetView().ZoomMax;
      }
      if (topAxis != null) {
        return topAxis.GetView().ZoomMax;
      }
      return double.NaN;
    }
    #endregion
    #region Provide Data
    /// <summary>
    /// Fetches the spectrum between minMz and maxMz for the given MS1 index. It reads the run's
    /// layer chosen by ViewerMainPanel.Positive and bins the result to the panel width. Assigning
    /// through Data brings the refit and repaints. With a null run or a negative index the current
    /// data is kept, but the axis is refitted either way.
    /// </summary>
    public void ProvideMs1Data(Run run, double minMz, double maxMz, int selectedMs1Index) {
      if (run != null && selectedMs1Index >=0 ) {
        int params_MaxBins = GetBinCount();
        RawFileLayer rawFileLayer = run.GetLayer(ViewerMainPanel.Positive).RawFileLayer;
        Data = rawFileLayer.GetMs1SpectrumOnGrid(selectedMs1Index, minMz, maxMz, params_MaxBins);
      }
      AdjustIntensityAxis();
    }
    #endregion
    #region Simple properties
    public Ms1SpectrumPanel SpectrumPanel {
      get { return spectrumPanel; }
    }

    public Color FillColor {
      get { return spectrumPanel.BackColor; }
      set { spectrumPanel.BackColor = value; }
    }

    /// <summary>
    /// Propagates to every existing axis and the layout panel so the frame matches the plot.
    /// </summary>
    public override Color BackColor {
      get { return base.BackColor; }
      set {
        if (topAxis != null) topAxis.BackColor = value;
        if (bottomAxis != null) bottomAxis.BackColor = value;
        if (leftAxis != null) leftAxis.BackColor = value;
        if (rightAxis != null) rightAxis.BackColor = value;
        tableLayoutPanel1.BackColor = value;
        base.BackColor = value;
      }
    }

    /// <summary>
    /// The getter reads the bottom axis only, and the setter colors each existing axis without
    /// touching the base value.
    /// </summary>
    public override Color LineColor {
      get { return bottomAxis.ForeColor; }
      set {
        if (topAxis != null) topAxis.ForeColor = value;
        if (bottomAxis != null) bottomAxis.ForeColor = value;
        if (leftAxis != null) leftAxis.ForeColor = value;
        if (rightAxis != null) rightAxis.ForeColor = value;
      }
    }

    /// <summary>
    /// This and the tick and font properties below read the bottom axis and write all four axis
    /// views without null checks, so all four axes must exist.
    /// </summary>
    public float LineWidth {
      get { return bottomAxis.GetView().LineWidth; }
      set {
        topAxis.GetView().LineWidth = value;
        bottomAxis.GetView().LineWidth = value;
        leftAxis.GetView().LineWidth = value;
        rightAxis.GetView().LineWidth = value;
      }
    }

    public int MajorTickLength {
      get { return bottomAxis.GetView().MajorTickLength; }
      set {
        topAxis.GetView().MajorTickLength = value;
        bottomAxis.GetView().MajorTickLength = value;
        leftAxis.GetView().MajorTickLength = value;
        rightAxis.GetView().MajorTickLength = value;
      }
    }

    public int MinorTickLength {
      get { return bottomAxis.GetView().MinorTickLength; }
      set {
        topAxis.GetView().MinorTickLength = value;
        bottomAxis.GetView().MinorTickLength = value;
        leftAxis.GetView().MinorTickLength = value;
        rightAxis.GetView().MinorTickLength = value;
      }
    }

    public float MajorTickLineWidth {
      get { return bottomAxis.GetView().MajorTickLineWidth; }
      set {
        topAxis.GetView().MajorTickLineWidth = value;
        bottomAxis.GetView().MajorTickLineWidth = value;
        leftAxis.GetView().MajorTickLineWidth = value;
        rightAxis.GetView().MajorTickLineWidth = value;
      }
    }

    public float MinorTickLineWidth {
      get { return bottomAxis.GetView().MinorTickLineWidth; }
      set {
        topAxis.GetView().MinorTickLineWidth = value;
        bottomAxis.GetView().MinorTickLineWidth = value;
        leftAxis.GetView().MinorTickLineWidth = value;
        rightAxis.GetView().MinorTickLineWidth = value;
      }
    }

    public float NumbersFontSize {
      get { return bottomAxis.GetView().numbersFont.Size; }
      set {
        topAxis.GetView().numbersFont.Size = value;
        bottomAxis.GetView().numbersFont.Size = value;
        leftAxis.GetView().numbersFont.Size = value;
        rightAxis.GetView().numbersFont.Size = value;
      }
    }

    public float LabelFontSize {
      get { return bottomAxis.GetView().labelFont.Size; }
      set {
        topAxis.GetView().labelFont.Size = value;
        bottomAxis.GetView().labelFont.Size = value;
        leftAxis.GetView().labelFont.Size = value;
        rightAxis.GetView().labelFont.Size = value;
      }
    }

    public bool NumbersFontBold {
      get { return bottomAxis.GetView().numbersFont.Bold; }
      set {
        topAxis.GetView().numbersFont.Bold = value;
        bottomAxis.GetView().numbersFont.Bold = value;
        leftAxis.GetView().numbersFont.Bold = value;
        rightAxis.GetView().numbersFont.Bold = value;
      }
    }

    public bool LabelFontBold {
      get { return bottomAxis.GetView().labelFont.Bold; }
      set {
        topAxis.GetView().labelFont.Bold = value;
        bottomAxis.GetView().labelFont.Bold = value;
        leftAxis.GetView().labelFont.Bold = value;
        rightAxis.GetView().labelFont.Bold = value;
      }
    }

    public void InvalidateImage() {
      spectrumPanel.Invalidate();
    }
    #endregion
    #region Update Range
    protected void UpdateZoomBottom(object source, double min, double max) {
      if (bottomAxis != null) {
        BottomAxis.GetView().ZoomMin = min;
        BottomAxis.GetView().ZoomMax = max;
        BottomAxis.Invalidate();
      }
      return;
    }

    protected void UpdateZoomTop(object source, double min, double max) {
      if (topAxis != null) {
        TopAxis.GetView().ZoomMin = min;
        TopAxis.GetView().ZoomMax = max;
        TopAxis.Invalidate();
      }
      return;
    }

    /// <summary>
    /// Order matters here. The range goes into the panel before FireZoomChanged, which reports the
    /// panel's XMin and XMax. Data is cleared before the repaint so the panel requests bins for the
    /// new range.
    /// </summary>
    protected void UpdateZoomHorizontal(object source, double min, double max) {
      spectrumPanel.XMin = min;
      spectrumPanel.XMax = max;
      InvalidateData();
      FireZoomChanged();
      spectrumPanel.Invalidate();
      return;
    }

    /// <summary>
    /// Forwards to whichever of the top and bottom axes exist.
    /// </summary>
    public void UpdateRange(double min, double max, bool full) {
      if (topAxis != null) {
        TopAxis.GetView().UpdateRange(min, max, full);
      }
      if (bottomAxis != null) {
        BottomAxis.GetView().UpdateRange(min, max, full);
      }
    }

    public void WidenRange(double min, double max, bool full) {
      if (topAxis != null) {
        TopAxis.GetView().WidenRange(min, max, full);
      }
      if (bottomAxis != null) {
        BottomAxis.GetView().WidenRange(min, max, full);
      }
    }

    public void FireZoomChanged() {
      if (onZoomChange != null) {
        onZoomChange(this, SpectrumPanel.XMin, SpectrumPanel.XMax);
      }
    }
    #endregion
    #region Designer

    private System.ComponentModel.IContainer components = null;
    protected override void Dispose(bool disposing) {
      if (disposing)
        if (components != null)
          components.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Docks the panel to fill drawPanel with a white background, Line style and zeroed ranges, and
    /// starts with the first pane of topbottomContainer collapsed.
    /// </summary>
    private void InitializeComponent() {
      this.spectrumPanel = new ViewerImpl.Forms.Ms1SpectrumPanel();
      this.topbottomContainer.Panel1.SuspendLayout();
      this.topbottomContainer.Panel2.SuspendLayout();
      this.topbottomContainer.SuspendLayout();
      this.SuspendLayout();
      // 
      // drawPanel
      // 
      this.drawPanel.Controls.Add(this.spectrumPanel);
      // 
      // topbottomContainer
      // 
      this.topbottomContainer.Panel1Collapsed = true;
      // 
      // spectrumPanel
      // 
      this.spectrumPanel.BackColor = System.Drawing.Color.White;
      this.spectrumPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.spectrumPanel.Location = new System.Drawing.Point(0, 0);
      this.spectrumPanel.Margin = new System.Windows.Forms.Padding(0);
      this.spectrumPanel.Name = "spectrumPanel";
      this.spectrumPanel.Size = new System.Drawing.Size(400, 341);
      this.spectrumPanel.Style = ViewerImpl.Forms.SpectrumPlotStyle.Line;
      this.spectrumPanel.TabIndex = 4;
      this.spectrumPanel.XMax = 0;
      this.spectrumPanel.XMin = 0;
      this.spectrumPanel.YMax = 0;
      this.spectrumPanel.YMin = 0;
      // 
      // MsSpectrumPlot
      // 
      this.Name = "MsSpectrumPlot";
      this.topbottomContainer.Panel1.ResumeLayout(false);
      this.topbottomContainer.Panel2.ResumeLayout(false);
      this.topbottomContainer.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion
  }
}
