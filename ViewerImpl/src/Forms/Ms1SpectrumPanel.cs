/*
 * Draws one MS1 spectrum from data held by the owning Ms1SpectrumPlot, one bin per pixel column.
 * Painting runs in two passes. The background pass fills the back color and draws grid and zero
 * lines at the plot's axis tick positions. The foreground pass either asks the plot for fresh data
 * or renders the current data in the chosen style. A width change discards the plot's data so bins
 * are requested again for the new width, and model values reach pixels through ModelToViewX and
 * ModelToViewY using the ranges the plot copies in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BasicLib.Forms.Scatter;
using BasicLib.Graphic;
using Utils;
using Utils.Num;

namespace ViewerImpl.Forms {
  public class Ms1SpectrumPanel : BaseDrawControl {
    #region Members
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
    /// The visible model range. The plot fills the X pair from the axis zoom and the Y pair from
    /// the left axis totals, which are natural-log values when the plot is logarithmic.
    /// </summary>
    private double xMin;
    private double xMax;
    private double yMin;
    private double yMax;
    /// <summary>
    /// The width seen at the last paint; DoPaint compares against it to detect a resize.
    /// </summary>
    private int oldWidth;
    private SpectrumPlotStyle style = SpectrumPlotStyle.Line;
    private Ms1SpectrumPlot msSpectrumPlot;
    #endregion
    #region Properties
    public Color HorizontalGridColor {
      get { return horizontalGridColor; }
      set { horizontalGridColor = value; }
    }

    public Color VerticalGridColor {
      get { return verticalGridColor; }
      set { verticalGridColor = value; }
    }

    public int HorizontalGridWidth {
      get { return horizontalGridWidth; }
      set { horizontalGridWidth = value; }
    }

    public int VerticalGridWidth {
      get { return verticalGridWidth; }
      set { verticalGridWidth = value; }
    }

    public Color HorizontalZeroColor {
      get { return horizontalZeroColor; }
      set { horizontalZeroColor = value; }
    }

    public Color VerticalZeroColor {
      get { return verticalZeroColor; }
      set { verticalZeroColor = value; }
    }

    public int HorizontalZeroWidth {
      get { return horizontalZeroWidth; }
      set { horizontalZeroWidth = value; }
    }

    public int VerticalZeroWidth {
      get { return verticalZeroWidth; }
      set { verticalZeroWidth = value; }
    }

    public bool HorizontalZeroVisible {
      get { return horizontalZeroVisible; }
      set { horizontalZeroVisible = value; }
    }

    public bool VerticalZeroVisible {
      get { return verticalZeroVisible; }
      set { verticalZeroVisible = value; }
    }

    public GridType HorizontalGrid {
      get { return horizontalGrid; }
      set { horizontalGrid = value; }
    }

    public GridType VerticalGrid {
      get { return verticalGrid; }
      set { verticalGrid = value; }
    }

    public double XMin {
      get { return xMin; }
      set { xMin = value; }
    }

    public double XMax {
      get { return xMax; }
      set { xMax = value; }
    }

    public double YMin {
      get { return yMin; }
      set { yMin = value; }
    }

    public double YMax {
      get { return yMax; }
      set { yMax = value; }
    }

    public int OldWidth {
      private get { return oldWidth; }
      set { oldWidth = value; }
    }

    public Ms1SpectrumPlot MsSpectrumPlot {
      private get { return msSpectrumPlot; }
      set { msSpectrumPlot = value; }
    }
    #endregion
    #region Constructors
    public Ms1SpectrumPanel() {
      // -1 never equals a real width, so the first paint discards any data and requests bins for
      // the actual width.
      oldWidth = -1;
      Name = "MsSpectrumPanel";
    }
    #endregion
    #region Style
    public SpectrumPlotStyle Style {
      get { return style; }
      set {
        style = value;
        // Repaint at once; the existing data is reused for the new style.
        Invalidate();
      }
    }
    #endregion
    #region Paint
    protected override void OnPaint(PaintEventArgs e) {
      DoPaint(new CGraphics(e.Graphics));
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
      DoPaintBackground(new CGraphics(e.Graphics));
    }

    /// <summary>
    /// Grid lines sit at the tick positions the axes computed, so they line up with the labels.
    /// Index 0 of a tick array holds major positions and index 1 minor ones. Major draws only the
    /// first array, while Minor draws both with the same pen. Until a plot is attached only the
    /// fill is drawn.
    /// </summary>
    public override void DoPaintBackground(IGraphics g) {
      SolidBrush brush = new SolidBrush(BackColor);
      g.FillRectangle(brush, 0, 0, Width, Height);
      brush.Dispose();
      if (msSpectrumPlot != null) {
        if ((msSpectrumPlot.GetXTics() != null) && (verticalGrid != GridType.None)) {
          Pen pen = new Pen(verticalGridColor, verticalGridWidth);
          double[][] tics = msSpectrumPlot.GetXTics();
          double[] pos = tics[0];
          double d; int x;
          for (int i = 0; i < pos.Length; i++) {
            d = pos[i];
            x = ModelToViewX(d);
            g.DrawLine(pen, x, 0, x, Height - 1);
          }
          if (verticalGrid == GridType.Minor) {
            pos = tics[1];
            for (int i = 0; i < pos.Length; i++) {
              d = pos[i];
              x = ModelToViewX(d);
              g.DrawLine(pen, x, 0, x, Height - 1);
            }
          }
          pen.Dispose();
        }
        if ((msSpectrumPlot.GetYTics() != null) && (horizontalGrid != GridType.None)) {
          Pen pen = new Pen(horizontalGridColor, horizontalGridWidth);
          double[][] tics = msSpectrumPlot.GetYTics();
          double[] pos = tics[0];
          double d; int y;
          for (int i = 0; i < pos.Length; i++) {
            d = pos[i];
            y = ModelToViewY(d, msSpectrumPlot.Logarithmic);
            g.DrawLine(pen, 0, y, Width - 1, y);
          }
          if (horizontalGrid == GridType.Minor) {
            pos = tics[1];
            for (int i = 0; i < pos.Length; i++) {
              d = pos[i];
              y = ModelToViewY(d, msSpectrumPlot.Logarithmic);
              g.DrawLine(pen, 0, y, Width - 1, y);
            }
          }
          pen.Dispose();
        }
        if (horizontalZeroVisible) {
          // With a logarithmic plot, 0 is clamped to 1 before the log, so this line lands at ln 1
          // = 0.
          int y = ModelToViewY(0, msSpectrumPlot.Logarithmic);
          g.DrawLine(new Pen(horizontalZeroColor, horizontalZeroWidth), 0, y, Width - 1, y);
        }
        if (verticalZeroVisible) {
          int x = ModelToViewX(0);
          g.DrawLine(new Pen(verticalZeroColor, verticalZeroWidth), x, 0, x, Height - 1);
        }
      }
    }

    /// <summary>
    /// A paint either requests data or draws it, never both. A null Data makes the plot ask for
    /// data, and the Data setter repaints this panel once the new arrays arrive.
    /// </summary>
    public override void DoPaint(IGraphics g) {
      if (!Visible) return;
      if (msSpectrumPlot == null) return;
      // GetBinCount returns Width, so after a resize the old bins no longer match pixel columns
      // and are dropped.
      if (Width != OldWidth) {
        msSpectrumPlot.InvalidateData();
        OldWidth = Width;
      }
      if (msSpectrumPlot.Data == null) {
        msSpectrumPlot.FireDataNeeded();
      }
      else {
        Pen blackPen = new Pen(System.Drawing.Color.Black);
        double[][] data = msSpectrumPlot.Data;
        // data[0] supplies each column's minimum and data[1] its maximum.
        PaintProfile(g, blackPen, data[0], data[1]);
      }
    }

    /// <summary>
    /// Each index in valids serves as both array index and x pixel, which holds because the plot
    /// requests one bin per column. Consecutive valid columns are joined through their minima. Each
    /// column then gets a bar from its maximum down to its minimum.
    /// </summary>
    private void PaintLine(IGraphics g, Pen pen, System.Collections.Generic.IList<double> minVals, System.Collections.Generic.IList<double> maxVals, System.Collections.Generic.IList<int> valids) {
      int ci;
      double yi, yj;
      int x, y;
      // connect points
      for (ci = 0; ci < valids.Count - 1; ci++) {
        yi = minVals[valids[ci]];
        yj = minVals[valids[ci + 1]];
        // With an empty Y range, both 0 before any data, the connecting lines are skipped.
        if (YMin != YMax) {
          y = ModelToViewY(yi, msSpectrumPlot.Logarithmic);
          int y2 = ModelToViewY(yj, msSpectrumPlot.Logarithmic);
          g.DrawLine(pen, valids[ci], y, valids[ci + 1], y2);
        }
      }
      // draw vertical lines (error bars)
      foreach (int i in valids) {
        double max = maxVals[i];
        yi = minVals[i];
        y = ModelToViewY(max, msSpectrumPlot.Logarithmic);
        int y2 = ModelToViewY(yi, msSpectrumPlot.Logarithmic);
        // Skip bars that would collapse to a single row.
        if (y != y2) {
          g.DrawLine(pen, i, y, i, y2);
        }
      }
      // The loops above simply run zero times on an empty list; this guard protects the index
      // reads below.
      if (valids.Count < 1) return;
      // at start / end extrapolate to zero
      if (valids[0] > 0) {
        if (minVals[valids[0]] == 0) {
          g.DrawLine(pen, 0, Height - 1, valids[0], Height - 1);
        }
      }
      if (valids[valids.Count - 1] < (Width - 1)) {
        if (minVals[valids[valids.Count - 1]] == 0) {
          g.DrawLine(pen, valids[valids.Count - 1], Height - 1, Width, Height - 1);
        }
      }
    }

    /// <summary>
    /// Marks each valid column's maximum with a diagonal cross spanning two pixels either way.
    /// </summary>
    private void PaintPoints(IGraphics g, Pen pen, System.Collections.Generic.IList<double> maxVals, System.Collections.Generic.IEnumerable<int> valids) {
      double val;
      int y;
      // draw crosses
      foreach (int i in valids) {
        val = maxVals[i];
        y = ModelToViewY(val, msSpectrumPlot.Logarithmic);
        g.DrawLine(pen, i + 2, y + 2, i - 2, y - 2);
        g.DrawLine(pen, i + 2, y - 2, i - 2, y + 2);
      }
    }

    /// <summary>
    /// Draws a stick from each valid column's maximum down to the bottom row.
    /// </summary>
    private void PaintSticks(IGraphics g, Pen pen, System.Collections.Generic.IList<double> maxVals, System.Collections.Generic.IEnumerable<int> valids) {
      double val;
      int y;
      foreach (int i in valids) {
        val = maxVals[i];
        y = ModelToViewY(val, msSpectrumPlot.Logarithmic);
        g.DrawLine(pen, i, y, i, Height - 1);
      }
    }

    /// <summary>
    /// Only minVals decides which columns are valid. LinesPoints draws the line first and the
    /// crosses on top, and a style other than Line, LinesPoints or Sticks draws nothing.
    /// </summary>
    private void PaintProfile(IGraphics g, Pen pen, double[] minVals, System.Collections.Generic.IList<double> maxVals) {
      int[] valids = NumUtil.ValidEntries(minVals);
      if ((style == SpectrumPlotStyle.Line) || (style == SpectrumPlotStyle.LinesPoints)) PaintLine(g, pen, minVals, maxVals, valids);
      if (style == SpectrumPlotStyle.LinesPoints) PaintPoints(g, pen, maxVals, valids);
      if (style == SpectrumPlotStyle.Sticks) PaintSticks(g, pen, maxVals, valids);
    }
    #endregion
    #region Mapping
    /// <summary>
    /// Maps XMin to column 0 and XMax to column Width-1, rounded. With XMin 400, XMax 600 and Width
    /// 201, a value of 500 gives 0.5 * 200 = 100.
    /// </summary>
    public int ModelToViewX(double val) {
      return (int) Math.Round((val - XMin) / (XMax - XMin) * (Width - 1));
    }

    public int ModelToViewY(double t, bool logarithmic) {
      // A NaN range, which the plot sets when no positive intensity exists, maps every value to
      // the top row.
      if (Double.IsNaN(YMin) || Double.IsNaN(YMax)) {
        return 0;
      }
      // Values at or below 1 clamp to ln 1 = 0, which keeps Log away from zero and negatives.
      if (logarithmic) t = Math.Log(Math.Max(1, t));
      // Scales by Height and then flips the result so that larger values go up. With YMin 0, YMax
      // 100 and Height 200, t = 50 gives y = 100 and row 99. YMin lands on row Height-1 and YMax
      // on row -1.
      int y = (int) Math.Round((t - YMin) / (YMax - YMin) * (Height));
      return Height - y - 1;
    }
    #endregion
  }
}
