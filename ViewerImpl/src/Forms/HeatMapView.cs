/*
 * Renders a run's signal as a heat map of m/z, on the horizontal axis, against retention time,
 * which rises upward, and lets the mouse zoom, pan, select MS/MS scans and define a window.
 * OnPaint drives the work. When the intensity grid is missing, it starts a worker thread that
 * takes the grid from a cache keyed by raw file path or computes it. When the back buffer is
 * missing, it draws the grid, grid lines, peaks, MS/MS markers and added points onto that bitmap.
 * Each paint then copies the back buffer to the screen and adds real-time peaks, traces, the
 * window rectangle and the drag indicator on top. Changing zoom, size, blur or visible data
 * discards the cached grids, while display options discard only the back buffer.
 */
using BasicLib.Forms.Base;
using BasicLib.Forms.Colors;
using BasicLib.Forms.Scatter;
using BasicLib.Graphic;
using BasicLib.Num;
using BasicLib.Symbol;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MaxQuant2.Realtime;
using MsLib.Data;
using MsLib.Fragment;
using Rawfiles;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ViewerImpl.Forms {
  public class HeatMapView : BasicView {
    #region member variables

    /// <summary>
    /// Masses and Times are parallel lists: AddPoints appends to both, and PaintPoints reads Times
    /// at each index of Masses, so the two must keep equal lengths.
    /// </summary>
    public List<double> Masses { get; private set; }

    public List<double> Times { get; private set; }

    public double RealTime { get; set; }

    public ColorScale ColorScale { get; set; }

    /// <summary>
    /// When set, OnPaintBackground skips the base background, and PaintOnGraphics overlays these
    /// peaks on every paint rather than storing them in the back buffer.
    /// </summary>
    public RealTimePeak[] RealTimePeaks { get; set; }

    /// <summary>
    /// Read by PaintRealTimePeaks: 1 and 2 colour by isotope cluster index, 3 and 4 by label index,
    /// and the even values also drop peaks whose index is negative; any other value draws every
    /// peak in magenta.
    /// </summary>
    public int RealTimeColoring { get; set; }

    /// <summary>
    /// When this panel is set, the redirect properties below read run, polarity, calibration flags,
    /// traces and selection from it; when it is null they fall back to local fields or fixed
    /// defaults.
    /// </summary>
    internal ViewerMainPanel ViewerMainPanel { get; set; }

    /// <summary>
    /// Intensity grid indexed [row, column], where the column is the x pixel and row 0 is the
    /// lowest time, so reading it for screen row j needs row height - 1 - j; null means OnPaint
    /// must recalculate it.
    /// </summary>
    private float[,] values;
    private Run run;
    private Ms2Selection selection;
    /// <summary>
    /// The most recently started grid computation, kept so that the next RecalcValuesImpl can abort
    /// it before starting another.
    /// </summary>
    private GridValues gridValues;
    private double zoomXMin;
    private double zoomXMax;
    private double zoomYMin;
    private double zoomYMax;
    /// <summary>
    /// Holds the heat map and every static layer at the current size; InvalidateImage sets it to
    /// null so that the next OnPaint redraws it through PaintOnBackBuffer.
    /// </summary>
    protected UnsafeBitmap backBuffer;
    /// <summary>
    /// Set only while OnPaint fills the back buffer, so that InvalidateImage calls made during that
    /// drawing cannot null the bitmap partway through.
    /// </summary>
    private bool lockBackBuffer;

    #endregion

    public static Color selectedColor = Color.Red;
    /// <summary>
    /// Each symbol table holds x offsets in row 0 and y offsets in row 1, paired by index and
    /// handed to DrawPath around the marker's centre pixel, so both rows must have the same length.
    /// </summary>
    public static int[][] identifiedMsmsSymbol = new int[][] {
      new int[] {-3,-3,-3,-3,-3,-3,-3,-2,-1, 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 2, 1, 0,-1,-2},
      new int[] {-3,-2,-1, 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 2, 1, 0,-1,-2,-3,-3,-3,-3,-3,-3}
    };
    public static int[][] unidentifiedMsmsSymbol = new int[][] {
      new int[] {0,0,0,0,0,0,0,-3,-2,-1,1,2,3},
      new int[] {-3,-2,-1,0,1,2,3,0,0,0,0,0,0}
    };
    public static Color pointColor = Color.Magenta;
    public static int[][] pointSymbol = new int[][] {
      new int[] {-2,-1,0,1,2, 1, 0,-1},
      new int[] {0,  1,2,1,0,-1,-2,-1}
    };

    private int peakLineWidth = 3;
    private PeakColorMode peakColorMode = PeakColorMode.ByMultiplet;
    private ShowPeakMode showPeakMode = ShowPeakMode.None;

    #region public getters and setters

    public MaxQuantParams MaxQuantParams { get; set; }

    /// <summary>
    /// Passed to the grid computation; because cached grids are keyed only by raw file path, the
    /// setter must discard the whole cache for a new blur to take effect.
    /// </summary>
    internal int blur = 0;

    public int Blur {
      get { return blur; }
      set {
        blur = value;
        InvalidateData(true);
        Invalidate();
      }
    }

    public int PeakLineWidth {
      get { return peakLineWidth; }
      set {
        peakLineWidth = value;
        InvalidateImage();
        Invalidate();
      }
    }

    /// <summary>
    /// When true, PaintMsms adds an isolation-width rectangle around each selected MS/MS marker;
    /// the value can only be written from outside.
    /// </summary>
    internal bool isolationWindow = true;
    public bool ShowIsolationWindow {
      set { isolationWindow = value; }
    }

    /// <summary>
    /// Chooses whether the grid and peak wrappers use full-scan, all-ion (msms) or SIM data; the
    /// setter discards both the grid cache and the back buffer.
    /// </summary>
    internal VisibleData visibleData;
    public VisibleData VisibleData {
      get { return visibleData; }
      set { 
        visibleData = value;
        InvalidateData(true);
        InvalidateImage();
        Invalidate();
      }
    }

    public PeakColorMode PeakColorMode {
      get { return peakColorMode; }
      set {
        peakColorMode = value;
        InvalidateImage();
        Invalidate();
      }
    }

    public ShowPeakMode ShowPeakMode {
      get { return showPeakMode; }
      set {
        showPeakMode = value;
        InvalidateImage();
        Invalidate();
      }
    }

    #endregion

    #region value redirects

    /// <summary>
    /// Prefers the panel's run, so a run assigned here is used only while no ViewerMainPanel is
    /// set.
    /// </summary>
    public Run Run {
      get {
        return ViewerMainPanel != null ? ViewerMainPanel.Run : run;
      }
      set { run = value; }
    }

    /// <summary>
    /// Without a panel, the positive layer of the run is used.
    /// </summary>
    bool Positive {
      get {
        return ViewerMainPanel == null || ViewerMainPanel.Positive;
      }
    }

    /// <summary>
    /// Null when there is no run; IsInitialized, the recalculation methods and the layer shortcuts
    /// below depend on this.
    /// </summary>
    RunLayer RunLayer {
      get {
        return null == Run ? null : Run.GetLayer(Positive);
      }
    }

    Rawfiles.RawFileLayer RawFileLayer {
      get {
        return RunLayer != null ? RunLayer.RawFileLayer : null;
      }
    }

    PeakListLayer PeakListLayer {
      get {
        return RunLayer != null ? RunLayer.PeakListLayer : null;
      }
    }

    bool RecalTimes {
      get {
        return ViewerMainPanel != null && ViewerMainPanel.RecalTimes;
      }
    }

    bool RecalMasses {
      get {
        return ViewerMainPanel != null && ViewerMainPanel.RecalMasses;
      }
    }

    bool ShowTraces {
      get {
        return ViewerMainPanel != null && ViewerMainPanel.ShowTraces;
      }
    }

    /// <summary>
    /// Defaults to true without a panel, so a standalone view paints only selected MS/MS scans.
    /// </summary>
    bool ShowOnlySelectedMsms {
      get {
        return ViewerMainPanel == null || ViewerMainPanel.ShowOnlySelectedMsms;
      }
    }

    public Ms2Selection Ms2Selection {
      get {
        return ViewerMainPanel != null ? ViewerMainPanel.Ms2Selection : selection;
      }
      set { selection = value; }
    }

    List<Color> MassTraceColors {
      get {
        return ViewerMainPanel != null ? ViewerMainPanel.MassTraceColors : null;
      }
    }

    List<double> MassTraces {
      get {
        return ViewerMainPanel != null ? ViewerMainPanel.MassTraces : null;
      }
    }

    /// <summary>
    /// Returns -1 without a panel, which PaintOnGraphics treats as no selected MS1 scan, so no red
    /// time line is drawn.
    /// </summary>
    int SelectedMs1Index {
      get {
        return ViewerMainPanel != null ? ViewerMainPanel.selectedMs1Index : -1;
      }
    }

    #endregion

    #region constructor and initialization

    /// <summary>
    /// Starts with grids off, mouse mode None, empty point lists and RealTime set to NaN; zoom
    /// values keep their defaults until the owner sets them.
    /// </summary>
    public HeatMapView() {
      VerticalGrid = GridType.None;
      HorizontalGrid = GridType.None;
      VerticalGridWidth = 1;
      HorizontalGridWidth = 1;
      VerticalGridColor = Color.LightGray;
      HorizontalGridColor = Color.LightGray;
      MouseMode = ZoomablePlaneMouseMode.None;
      VerticalZeroWidth = 1;
      HorizontalZeroWidth = 1;
      VerticalZeroColor = Color.Black;
      HorizontalZeroColor = Color.Black;
      MouseMode = ZoomablePlaneMouseMode.None;
      Times = new List<double>();
      Masses = new List<double>();
      RealTime = double.NaN;
    }

    /// <summary>
    /// Nulling values makes the next OnPaint start a recalculation. Passing true also replaces the
    /// cache with a new dictionary, which RecalcValuesImpl detects by reference so that it can drop
    /// a grid computed for the old settings.
    /// </summary>
    public void InvalidateData(bool deleteBuffer) {
      values = null;
      if (deleteBuffer) {
        valuesBuffer = new Dictionary<string, float[,]>();
      }
    }

    /// <summary>
    /// Keyed only by Run.RawFilePath, so each cached grid is valid only for the zoom, size, blur
    /// and visible data in force when it was stored, and any change to those must replace the
    /// dictionary.
    /// </summary>
    private Dictionary<string, float[,]> valuesBuffer = new Dictionary<string, float[,]>();
    
    public bool ValuesNeedRecalc() {
      return null == values;
    }

    /// <summary>
    /// With real-time peaks the base background is never painted; otherwise it is skipped only
    /// while a drag is in progress and a grid exists.
    /// </summary>
    protected override void OnPaintBackground(IGraphics g, int width, int height) {
      if (RealTimePeaks != null) { return; }
      if (!IsDragging() || ValuesNeedRecalc()) {
        base.OnPaintBackground(g, width, height);
      }
    }

    /// <summary>
    /// Appends the points to be drawn by PaintPoints, so both lists must have the same length; only
    /// the back buffer is discarded, and the intensity grid is kept.
    /// </summary>
    public void AddPoints(List<double> mass, List<double> time) {
      Masses.AddRange(mass);
      Times.AddRange(time);
      InvalidateImage();
      Invalidate();
    }

    protected bool IsInitialized() {
      return null != Run;
    }

    #endregion

    #region paint-related methods

    /// <summary>
    /// Queries the peak indices inside the zoom rectangle, lazily loads the cluster indices, and
    /// derives each peak's cluster, multiplet, polymer and charge-pair index, each -1 when absent.
    /// It filters by showPeakMode and colours by peakColorMode, using light gray for -1. For
    /// example, a peak in cluster 5 whose multiplet is 2 gets predefined colour 2 under
    /// ByMultiplet. A peak with no cluster is skipped under ShowPeakMode.Multiplet, while show
    /// modes other than the four checked draw every peak in the rectangle.
    /// </summary>
    private void PaintPeaks(UnsafeBitmap b, IPeakListLayer peakList, IRawFileLayer rawFile, int width, int height) {      
      if (showPeakMode == ShowPeakMode.None) { return; }
      int[] ind = peakList.GetPeaksInRectangle(ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, RecalTimes);
      if (ind.Length == 0) { return; }
      if (peakList.IsotopeClusterIndices == null) { peakList.ReadIsotopeClusterIndices(); }
      // Maps a multiplet index to its charge-pair index; multiplets missing from the map leave
      // chargePairIndex at -1.
      Dictionary<int, int> multiplet2ChargePair = peakList.GetMultiplet2ChargePair();
      foreach (int i in ind) {
        Peak peak = peakList.GetPeak(i);
        int isotopeClusterIndex = peakList.IsotopeClusterIndices[i];        
        int multipletIndex = -1;
        int polymerIndex = -1;
        int chargePairIndex = -1;
        if (isotopeClusterIndex != -1) {
          IsotopeCluster ci = peakList.GetIsotopeCluster(isotopeClusterIndex);
          multipletIndex = ci.MultipletIndex;
          polymerIndex = ci.PolymerIndex;
        }
        if (multipletIndex != -1) {
          if (multiplet2ChargePair.ContainsKey(multipletIndex)) {
            chargePairIndex = multiplet2ChargePair[multipletIndex];
          } 
        }
        if (showPeakMode == ShowPeakMode.Multiplet && multipletIndex == -1) { continue; }
        if (showPeakMode == ShowPeakMode.Isotope && isotopeClusterIndex == -1) { continue; }
        if (showPeakMode == ShowPeakMode.Polymer && polymerIndex == -1) { continue; }
        if (showPeakMode == ShowPeakMode.ChargePair && chargePairIndex == -1) { continue; }
        Color col;
        // Every mode except ByPeak and ByAifParent goes through the isotope cluster, so a peak
        // with no cluster is light gray in all of those modes.
        switch (peakColorMode) {
          case PeakColorMode.ByIsotopeCluster: col = isotopeClusterIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(isotopeClusterIndex); break;
          case PeakColorMode.ByMultiplet: col = multipletIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(multipletIndex); break;
          case PeakColorMode.ByPeak: col = FormUtil.GetPredefinedColor(i); break;
          case PeakColorMode.ByCharge: col = isotopeClusterIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(peakList.GetIsotopeCluster(isotopeClusterIndex).Charge); break;
          case PeakColorMode.ByPolymer: 
            if (isotopeClusterIndex == -1) {
              col = Color.LightGray; 
            } else {
              int pi = peakList.GetIsotopeCluster(isotopeClusterIndex).PolymerIndex;
              col = pi == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(pi);
            }
            break;
          case PeakColorMode.ByChargePair: col = chargePairIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(chargePairIndex); break;
          case PeakColorMode.ByAifParent:
            int pi2 = peakList.GetAifParentIndex(i);
            col = pi2 == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(pi2);
            break;
          // Any colour mode not listed here stops painting with an exception.
          default: throw new Exception("Unknown case.");
        }
        PaintPeak(b, peak, col, peakList, rawFile, RecalTimes, width, height);
      }
    }

    /// <summary>
    /// Draws each candidate as a blue unidentified-style marker and each sequenced entry as a red
    /// identified-style marker; the sequenced list is drawn second, so its markers cover candidates
    /// at the same spot.
    /// </summary>
    protected void PaintRealTimeSequencing(UnsafeBitmap b, int width, int height) {
      int[][] symbol;
      if (candidates != null) {
        symbol = unidentifiedMsmsSymbol;
        foreach (Candidate candidate in candidates) {
          Candidate c = candidate;
          double mz = c.Mz;
          double t = c.Time;
          int i = ModelToViewX(mz, width);
          int j = ModelToViewY(t, height);
          b.DrawPath(Color.Blue, i, j, symbol[0], symbol[1]);
        }
      }
      if (sequenced != null) {
        symbol = identifiedMsmsSymbol;
        foreach (Candidate candidate in sequenced) {
          Candidate c = candidate;
          double mz = c.Mz;
          double t = c.Time;
          int i = ModelToViewX(mz, width);
          int j = ModelToViewY(t, height);
          b.DrawPath(Color.Red, i, j, symbol[0], symbol[1]);
        }
      }
    }

    /// <summary>
    /// Set through SetRealTimeCandidates, which also rebuilds mzSeq and rtSeq as parallel copies of
    /// each candidate's m/z and time; OnMouseMoved hit-tests those lists and reads SumIntensity
    /// back from this list by the same index.
    /// </summary>
    internal List<Candidate> candidates = null;
    List<Candidate> sequenced = null;
    protected internal List<double>
      mzSeq = new List<double>(),
      rtSeq = new List<double>();

    /// <summary>
    /// Draws each real-time peak in the colour chosen by realTimeColoring; see the RealTimeColoring
    /// property for the meaning of its values.
    /// </summary>
    protected void PaintRealTimePeaks(UnsafeBitmap b, RealTimePeak[] realTimePeaks1, int realTimeColoring, int width, int height) {
      foreach (RealTimePeak peak in realTimePeaks1) {
        Color col = Color.Magenta;
        int ind;
        switch (realTimeColoring) {
          case 1: case 2:
            ind = peak.IsotopeClusterIndex;
            if (ind < 0) {
              if (realTimeColoring == 2) { continue; }
              col = Color.LightGray;
            }  else {
              col = FormUtil.GetPredefinedColor(ind);
            }
            break;
          case 3: case 4:
            ind = peak.LabelIndex;
            if (ind < 0) {
              if (realTimeColoring == 4) { continue; }
              col = Color.LightGray;
            } else {
              col = FormUtil.GetPredefinedColor(ind);
            }
            break;
        }
        PaintPeak(b, peak, col, width, height);
      }
    }

    /// <summary>
    /// Draws one real-time peak scan by scan. Each scan gives three x positions (centre, minimum
    /// and maximum mass) and a y span from its MS1 time span. The scan gets three vertical
    /// segments, caps across the min–max width at the first and last scan, and three connectors
    /// from the previous drawn scan's upper end. Scans wholly outside the zoomed time range are
    /// skipped without updating the previous position. For example, with zoom Y 0–20 and height
    /// 200, the span 10.0–10.5 maps to rows 99 and 94.
    /// </summary>
    private void PaintPeak(UnsafeBitmap b, RealTimePeak peak, Color color, int width, int height) {
      // x00 = -1 marks that no scan has been drawn yet, so the first visible scan gets no
      // connectors.
      int y00 = -1, x00 = -1, x01 = -1, x11 = -1;
      for (int k = 0; k < peak.Count; k++) {
        int x0 = ModelToViewX(peak.GetCenterMass(k), width);
        int x01k = ModelToViewX(peak.GetMinMass(k), width);
        int x11k = ModelToViewX(peak.GetMaxMass(k), width);
        int ind = peak.GetScanIndex(k);
        float[] span = RawFileLayer.GetMs1TimeSpan(ind);
        if (span[1] <= ZoomYMin || span[0] >= ZoomYMax) { continue; }
        int y0 = ModelToViewY(span[0], height);
        int y = ModelToViewY(span[1], height);
        if (k == 0) {
          b.DrawLine(color, x01k, y0, x11k, y0, false, peakLineWidth);
        }
        if (k == peak.Count - 1) {
          b.DrawLine(color, x01k, y, x11k, y, false, peakLineWidth);
        }
        if (x00 != -1) {
          b.DrawLine(color, x00, y00, x0, y0, true, peakLineWidth);
          b.DrawLine(color, x01, y00, x01k, y0, false, peakLineWidth);
          b.DrawLine(color, x11, y00, x11k, y0, false, peakLineWidth);
        }
        b.DrawLine(color, x0, y0, x0, y, true, peakLineWidth);
        b.DrawLine(color, x01k, y0, x01k, y, false, peakLineWidth);
        b.DrawLine(color, x11k, y0, x11k, y, false, peakLineWidth);
        y00 = y;
        x00 = x0;
        x01 = x01k;
        x11 = x11k;
      }
    }

    /// <summary>
    /// Same drawing as the real-time overload, but time spans come from the raw file wrapper and,
    /// when calibratedRt is set, both ends pass through the peak list's retention-time calibration
    /// before the zoom test.
    /// </summary>
    private void PaintPeak(UnsafeBitmap b, Peak peak, Color color, IPeakListLayer peakList, IRawFileLayer rawFile,  bool calibratedRt, int width, int height) {
      int y00 = -1, x00 = -1, x01 = -1, x11 = -1;
      for (int k = 0; k < peak.Count; k++) {
        int x0 = ModelToViewX(peak.GetCenterMz(k), width);
        int x01k = ModelToViewX(peak.GetMinMz(k), width);
        int x11k = ModelToViewX(peak.GetMaxMz(k), width);
        int ind = peak.GetScanIndex(k);
        float[] span = rawFile.GetTimeSpan(ind);
        float tm1 = span[0], tm2 = span[1];
        if (calibratedRt) {
          tm1 = peakList.GetCalibratedRtFromRt(tm1);
          tm2 = peakList.GetCalibratedRtFromRt(tm2);
        }
        if (tm2 <= ZoomYMin || tm1 >= ZoomYMax) { continue; }
        int y0 = ModelToViewY(tm1, height);
        int y = ModelToViewY(tm2, height);
        if (k == 0) {
          b.DrawLine(color, x01k, y0, x11k, y0, false, peakLineWidth);
        }
        if (k == peak.Count - 1) {
          b.DrawLine(color, x01k, y, x11k, y, false, peakLineWidth);
        }
        if (x00 != -1) {
          b.DrawLine(color, x00, y00, x0, y0, true, peakLineWidth);
          b.DrawLine(color, x01, y00, x01k, y0, false, peakLineWidth);
          b.DrawLine(color, x11, y00, x11k, y0, false, peakLineWidth);
        }
        b.DrawLine(color, x0, y0, x0, y, true, peakLineWidth);
        b.DrawLine(color, x01k, y0, x01k, y, false, peakLineWidth);
        b.DrawLine(color, x11k, y0, x11k, y, false, peakLineWidth);
        y00 = y;
        x00 = x0;
        x01 = x01k;
        x11 = x11k;
      }
    }

    /// <summary>
    /// Each tuple holds an MS2 scan index and a byte that indexes that scan's fragmentation-type
    /// array. A scan is skipped when its fragmentation type hides the symbol for the identified or
    /// unidentified state being painted. One marker is drawn for each parent m/z. Selected markers
    /// use selectedColor and may get an isolation rectangle, and the continue then skips the
    /// unselected drawing.
    /// </summary>
    protected void PaintMsms(IList<Tuple<int, byte>> ind, UnsafeBitmap bitmap, bool identified, bool selected, bool calibratedRt, int width, int height) {
      RawFileLayer rawFile = RawFileLayer;
      PeakListLayer peakList = PeakListLayer;    
      foreach (Tuple<int, byte> ii in ind) {
        var fragType = FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(ii.Item1)[ii.Item2]);
        bool isVisible = identified ? fragType.SymbolVisibleIdentified : fragType.SymbolVisibleUnidentified;
        if (!isVisible) { continue; }
        var time = rawFile.GetMs2Time(ii.Item1);
        // The MS1 scan at the MS2 time provides the time span used to place markers and to bound
        // the isolation rectangle vertically.
        var ms1Ind = rawFile.GetMs1IndexFromRt(time);
        if (calibratedRt) {
          time = peakList.GetCalibratedRtFromRt(time);
        }
        // Default vertical position at the MS2 time; it is replaced by the MS1 span midpoint when
        // the span has two entries.
        int k = ModelToViewY(time, height);
        double[] mz = rawFile.GetMs2ParentMz(ii.Item1);
        foreach (double dmz in mz) {
          int j = ModelToViewX(dmz, width);
          BasicLib.Symbol.SymbolType sym = identified ? fragType.SymbolTypeIdentified : fragType.SymbolTypeUnidentified;
          int size = identified ? fragType.SymbolSizeIdentified : fragType.SymbolSizeUnidentified;
          Color col = identified ? fragType.SymbolColorIdentified : fragType.SymbolColorUnidentified;
          var span = rawFile.GetMs1TimeSpan(ms1Ind);
          var ma = span[0];
          var mi = span[1];
          if (calibratedRt) {
            ma = peakList.GetCalibratedRtFromRt(ma);
            mi = peakList.GetCalibratedRtFromRt(mi);
          }
          if (selected) {
            col = selectedColor;
            int[] xcoords, ycoords;
            sym.GetPath(size, out xcoords, out ycoords);
            // The y position is the midpoint of the MS1 span, whichever end is larger: with ends
            // 10.2 and 10.6 it is 10.2 + 0.4 / 2 = 10.4.
            bitmap.DrawPath(
              col,
              j,
              ModelToViewY(((Math.Min(ma, mi) + Math.Abs(mi - ma) / 2)), height),
              xcoords,
              ycoords
            );
            if (isolationWindow) {
              // The rectangle spans the parent m/z plus and minus half the isolation width, so m/z
              // 500 with width 2 covers 499 to 501, and vertically it covers the MS1 span; a NaN
              // width draws no rectangle.
              var width_isol = rawFile.GetMs2IsolationWidth(ii.Item1);
              if (!double.IsNaN(width_isol)) {
                var mz1 = ModelToViewX(dmz - width_isol / 2, width);
                var mz2 = ModelToViewX(dmz + width_isol / 2, width);
                var t1 = ModelToViewY(ma, height);
                var t2 = ModelToViewY(mi, height);
                var w = Math.Abs(mz2 - mz1);
                var h = Math.Abs(t1 - t2);
                bitmap.DrawRectangle(col, mz1, Math.Min(t1, t2), w, h);
              }
            }
            continue;
          }
          {
            int[] xcoords, ycoords;
            sym.GetPath(size, out xcoords, out ycoords);
            if (span.Length == 2) {
              k = ModelToViewY(((Math.Min(ma, mi) + Math.Abs(mi - ma) / 2)), height);
            }
            bitmap.DrawPath(col, j, k, xcoords, ycoords);
          }
        }
      }
    }

    /// <summary>
    /// Draws the points added through AddPoints with the given symbol.
    /// </summary>
    protected void PaintPoints(UnsafeBitmap bitmap, Color c, int[][] path, int width, int height) {
      for (int i = 0; i < Masses.Count; i++) {
        int x = ModelToViewX(Masses[i], width);
        int y = ModelToViewY(Times[i], height);
        bitmap.DrawPath(c, x, y, path[0], path[1]);
      }
    }

    /// <summary>
    /// Converts screen row j (0 at the top) to the grid row, so with height 100, j = 0 reads row
    /// 99, the highest time; this requires a computed grid of the current size.
    /// </summary>
    protected double GetValueAt(int i, int j, int height) {
      return values[height - 1 - j, i];
    }

    /// <summary>
    /// Requires a computed grid, a locked back buffer and a non-null RunLayer. It fills the pixels
    /// from the grid, flipping rows, then draws grid lines, peaks, MS/MS markers and added points
    /// in that order. Each layer overwrites the earlier ones, so points end on top.
    /// </summary>
    protected void PaintOnBackBuffer(int width, int height) {
      // Adjusting the colour scale to the current grid comes before any GetColor call, so the
      // colours follow this grid's values.
      ColorScale.Adjust(values);
      for (int i = 0; i < width; i++)
        for (int j = 0; j < height; j++) {
          Color c = ColorScale.GetColor(values[j, i]);
          backBuffer.SetPixel(i, height - j - 1, c);
        }
      PaintGrid(width, height);
      RunLayer rl = RunLayer;

      PeakListLayer peakList1 = rl.PeakListLayer;
      if (showPeakMode != ShowPeakMode.None && peakList1 != null) {
        RawFileLayer rawFile1 = rl.RawFileLayer;
        IPeakListLayer peakList2; IRawFileLayer rawFile2;
        // The wrappers adapt the run's peak list and raw file to the visible data kind, so
        // PaintPeaks and the time spans use the same scans as the heat map; any other kind throws.
        switch (visibleData) {
          case VisibleData.ms:
            peakList2 = new PeakListFullScan(peakList1, rawFile1);
            rawFile2 = new RawFileFullScan(rawFile1);
            break;
          case VisibleData.msms:
            peakList2 = new PeakListAif(peakList1, rawFile1);
            rawFile2 = new RawFileAif(rawFile1);
            break;
          case VisibleData.sim:
            peakList2 = new PeakListSim(peakList1, rawFile1);
            rawFile2 = new RawFileSim(rawFile1);
            break;
          default:
            throw new Exception("Never get here.");
        }
        PaintPeaks(backBuffer, peakList2, rawFile2, width, height);
      }

      CombinedData cd = Run.GetCombinedData();
      RawFileLayer rawFile = rl.RawFileLayer;
      bool showOnlySelected = ShowOnlySelectedMsms;
      
      IList<Tuple<int, byte>> observable, selections;
      // Without combined identification data, every MS/MS marker is painted as unidentified: first
      // all scans in the rectangle (unless only selections are shown), then the selections on top.
      if (null == cd) {
        if (!showOnlySelected) {
          observable = 
            rawFile.GetMs2InRectangle(
              ZoomXMin, ZoomXMax, (float)ZoomYMin, (float)ZoomYMax);
          PaintMsms(observable, backBuffer, false, false, RecalTimes, width, height);
        }
        selections = Ms2Selection.GetSelectionInRectangle(ZoomXMin, ZoomXMax, (float)ZoomYMin, (float)ZoomYMax, rawFile);
        PaintMsms(selections, backBuffer, false, true, RecalTimes, width, height);
      } else {
        // Maps an MS2 index to its scan number, which is the key GetMsmsHit needs.
        int[] numbers = rawFile.Ms2ScanNumbers;
        List<Tuple<int, byte>> identified = new List<Tuple<int, byte>>();
        List<Tuple<int, byte>> unidentified = new List<Tuple<int, byte>>();
        // A scan counts as identified only when MaxQuantParams is set and a hit exists, so with no
        // parameters every scan is unidentified. Unidentified markers are painted after identified
        // ones.
        if (!showOnlySelected) {
          observable =
            rawFile.GetMs2InRectangle(
              ZoomXMin, ZoomXMax, (float)ZoomYMin, (float)ZoomYMax);
          foreach (Tuple<int, byte> ii in observable) {
            FragmentationType fragType = FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(ii.Item1)[ii.Item2]);
            bool isVisible = fragType.SymbolVisibleIdentified || fragType.SymbolVisibleUnidentified;
            if (!isVisible) { continue; }
            bool ident = false;
            if (MaxQuantParams != null) {
              MsmsHit hit = cd.GetMsmsHit(MaxQuantParams, Run.RawFileName, numbers[ii.Item1], ii.Item2);
              if (hit != null) {
                ident = true;
              }
            }
            if (ident) {
              identified.Add(ii);
            } else {
              unidentified.Add(ii);  
            }
          }
          PaintMsms(identified.ToArray(), backBuffer, true, false, RecalTimes, width, height);
          PaintMsms(unidentified.ToArray(), backBuffer, false, false, RecalTimes, width, height);
          // The lists are emptied and reused for the selections, which are painted after the
          // unselected markers so that selection highlights lie on top.
          identified.Clear();
          unidentified.Clear();
        }
        selections = Ms2Selection.GetSelectionInRectangle(ZoomXMin, ZoomXMax, (float)ZoomYMin, (float)ZoomYMax, rawFile);
        foreach (Tuple<int, byte> ii in selections) {
          FragmentationType fragType = FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(ii.Item1)[ii.Item2]);
          bool isVisible = fragType.SymbolVisibleIdentified || fragType.SymbolVisibleUnidentified;
          if (!isVisible) { continue; }
          bool ident = false;
          if (MaxQuantParams != null) {
            MsmsHit hit = cd.GetMsmsHit(MaxQuantParams, Run.RawFileName, numbers[ii.Item1], ii.Item2);
            if (hit != null) {
              ident = true;
            }
          }
          if (ident) {
            identified.Add(ii);
          } else {
            unidentified.Add(ii);  
          }
        }
        PaintMsms(identified.ToArray(), backBuffer, true, true, RecalTimes, width, height);
        PaintMsms(unidentified.ToArray(), backBuffer, false, true, RecalTimes, width, height);
      }
      if (Masses.Count > 0) PaintPoints(backBuffer, pointColor, pointSymbol, width, height);
    }
    #endregion

    #region public methods

    /// <summary>
    /// Synchronous counterpart of RecalcValuesImpl: it reuses the cached grid for this raw file or
    /// computes one on the calling thread. The step per pixel is the zoom range over the pixel
    /// count, so zoom Y 10–30 at height 200 gives 0.1 time units per row. The new grid is cached
    /// only after the repaint request.
    /// </summary>
    public void ForceRecalcValuesWithoutThread(int width, int height) {
      if (RunLayer == null) {
        return;
      }
      if (valuesBuffer == null) { return; }
      if (valuesBuffer.ContainsKey(Run.RawFilePath)) {
        values = valuesBuffer[Run.RawFilePath];
        InvalidateImage();
        Invalidate();
        return;
      }
      values = MsUtil.GetValuesOnGrid(
        RunLayer.RawFileLayer,
        RunLayer.PeakListLayer,
        ZoomYMin,
        (ZoomYMax - ZoomYMin) / height,
        height,
        ZoomXMin,
        (ZoomXMax - ZoomXMin) / width,
        width,
        blur,
        visibleData,
        RecalMasses, RecalTimes);
      InvalidateImage();
      Invalidate();
      valuesBuffer[Run.RawFilePath] = values;
    }

    /// <summary>
    /// Runs on the worker thread started by RecalcValues. It captures the current cache dictionary
    /// before computing, so that a cache replaced during the computation can be detected and the
    /// resulting grid dropped.
    /// </summary>
    protected void RecalcValuesImpl(int width, int height) {
      if (RunLayer == null) {
        return;
      }
      if (valuesBuffer == null) { return; }
      if (valuesBuffer.ContainsKey(Run.RawFilePath)) {
        values = valuesBuffer[Run.RawFilePath];
        InvalidateImage();
        Invalidate();
        return;
      }
      Dictionary<string, float[,]> buffer = valuesBuffer;
      if (gridValues != null) {
        gridValues.Abort();
        gridValues = null;
      }
      GridValues grid = gridValues = new GridValues(RunLayer,
        ZoomYMin,
        (ZoomYMax - ZoomYMin) / height,
        height,
        ZoomXMin,
        (ZoomXMax - ZoomXMin) / width,
        width,
        blur,
        visibleData,
        Positive,
        RecalMasses, RecalTimes);
      grid.Start();
      // values is taken from this thread's GridValues object once Start has computed it. A grid
      // that was aborted, or whose zoom, size or data changed meanwhile (which replaces the cache),
      // is dropped. Invalidate then requests a repaint, and the grid is cached under the raw file
      // path.
      if (grid.Values == null || buffer != valuesBuffer) { return; }
      values = grid.Values;
      InvalidateImage();
      Invalidate();
      buffer[Run.RawFilePath] = values;
    }

    /// <summary>
    /// Converts a pixel rectangle to m/z and time and passes it to the panel's MS/MS selection, so
    /// it needs ViewerMainPanel to be set. Callers pass the larger pixel y as y1 because larger
    /// pixel rows are lower times.
    /// </summary>
    public void Select(int x1, int x2, int y1, int y2, bool add, int width, int height) {
      if (Run == null) { return; }
      ViewerMainPanel.SelectMs2InRectangle(
        ViewToModelX(x1, width), ViewToModelX(x2, width), 
        ViewToModelY(y1, height), ViewToModelY(y2, height), 
        add, false
      );
    }

    /// <summary>
    /// Selects within 2 pixels on each side of the click; y + 2 comes first because it maps to the
    /// lower time.
    /// </summary>
    public void SelectAt(int x, int y, bool add, int width, int height) {
      if (Run == null) { return; }
      ViewerMainPanel.SelectMs2InRectangle(
        ViewToModelX(x - 2, width), ViewToModelX(x + 2, width),
        ViewToModelY(y + 2, height), ViewToModelY(y - 2, height),
        add, true
      );
    }

    /// <summary>
    /// Returns NaN when there is no grid or when the pixel falls outside it, as happens when the
    /// view size has changed since the grid was computed.
    /// </summary>
    protected internal double GetIntensity(int i, int j, int height) {
      if (values == null) return double.NaN;
      try {
        return values[height - 1 - j, i];
      } catch (IndexOutOfRangeException) {
        return double.NaN;
      }
    }

    public void SetRealTimeSequencing(List<Candidate> seq) {
      sequenced = seq;
    }

    /// <summary>
    /// Rebuilds mzSeq and rtSeq from the new list; null leaves both empty and turns off the tooltip
    /// in OnMouseMoved.
    /// </summary>
    public void SetRealTimeCandidates(List<Candidate> can) {
      candidates = can;
      mzSeq.Clear();
      rtSeq.Clear();
      if (candidates != null) {
        foreach (Candidate c in candidates) {
          mzSeq.Add(c.Mz);
          rtSeq.Add(c.Time);
        }
      }
    }

    #endregion

    #region the painting method

    /// <summary>
    /// Copies the back buffer to the screen, and any exception in that copy ends the paint.
    /// Real-time peaks and sequencing are drawn on a fresh bitmap each time, which MakeTransparent
    /// lets the heat map show through, so they never enter the back buffer.
    /// </summary>
    protected void PaintOnGraphics(IGraphics g, int width, int height) {
      if (null == backBuffer) {
        return;
      }
      try {
        g.DrawImageUnscaled(backBuffer.Bitmap, 0, 0);
      } catch (Exception) {
        return;
      }

      if (RealTimePeaks != null) {
        var bp = new UnsafeBitmap(width, height);
        bp.LockBitmap();
        PaintRealTimePeaks(bp, RealTimePeaks, RealTimeColoring, width, height);
        PaintRealTimeSequencing(bp, width, height);
        bp.UnlockBitmap();
        Bitmap p = bp.Bitmap;
        p.MakeTransparent();
        g.DrawImageUnscaled(p, 0, 0);
      }

      // The red horizontal line marks the selected MS1 scan's retention time. Each mass trace gets
      // a vertical line in the colour at the same index, so MassTraces and MassTraceColors must
      // have the same length.
      if (ShowTraces) {
        int selected = SelectedMs1Index;
        if (selected >= 0) {
          var rf = RawFileLayer;
          float t = rf.Ms1Rt[selected];
          int y = ModelToViewY(t, height);
          g.DrawLine(Pens.Red, 0, y, width, y);
        }
        for (int i = 0; i < MassTraces.Count; i++) {
          double m = MassTraces[i];
          Color col = MassTraceColors[i];
          Pen pen = new Pen(col);
          int x = ModelToViewX(m, width);
          g.DrawLine(pen, x, 0, x, height);
        }
      }
    }
    #endregion

    #region Status label & red dots on mouse move
    /// <summary>
    /// Writes the mouse position (in the associated plane) onto the provided StatusLabel.
    /// </summary>
    /// <param name="e"></param>
    protected override void OnMouseMoved(BasicMouseEventArgs e) {
      if (statusLabel == null) return;
      if (MouseMode == ZoomablePlaneMouseMode.None) {
        statusLabel.Text = null;
      }

      double x = ViewToModelX(e.X, e.Width);
      double y = ViewToModelY(e.Y, e.Height);
      // Uses the screen pixel directly as the grid index, since each grid column and row matches
      // one pixel at the computed size.
      double i = GetIntensity(e.X, e.Y, e.Height);
      x = NumUtils.RoundSignificantDigits(x, 7);
      y = NumUtils.RoundSignificantDigits(y, 5);
      i = NumUtils.RoundSignificantDigits(i, 5);
      // The status text is written only when an abundance exists, so in mode None, where the text
      // was cleared above, the label stays empty outside the grid.
      if (!double.IsNaN(i))
        statusLabel.Text = "m/z=" + x + ", t=" + y + ", Abundance=" + i;
      // Lists every candidate within 5 pixels of the cursor, one per line; when none match, an
      // empty string is passed to the tooltip.
      if (candidates != null) {
        double mz1 = ViewToModelX(e.X - 5, e.Width);
        double mz2 = ViewToModelX(e.X + 5, e.Width);
        double t1 = ViewToModelY(e.Y + 5, e.Height);
        double t2 = ViewToModelY(e.Y - 5, e.Height);
        string txt = "";
        for (int j = 0; j < mzSeq.Count && j < rtSeq.Count; j++) {
          double mz = mzSeq[j];
          double rt = rtSeq[j];
          if (mz >= mz1 && mz <= mz2 && rt >= t1 && rt <= t2) {
            if (txt.Length > 0) { txt += "\n"; }
            txt += "m/z=" + mz + ", t=" + rt + ", Abundance=" + candidates[j].SumIntensity;
          }
        }
        e.ViewToolTip(txt);
      }
    }
    #endregion

    #region events

    /// <summary>
    /// Raised with a pixel range for x and y plus a flag; FireZoom and FireMove build the ranges
    /// from the indicator points.
    /// </summary>
    public event ViewZoom2DChangeHandler OnZoomChange;

    public event InvalidateDependantsHandler OnInvalidateDependants;

    public ZoomablePlaneMouseMode MouseMode		{ get; set; }

    public Color IndicatorColor	{ get; set; }

    public double TotalXMin	{ get; set; }

    public double TotalXMax	{ get; set; }

    public double TotalYMin	{ get; set; }

    public double TotalYMax	{ get; set; }

    public Color	HorizontalGridColor	{ get; set; }

    public Color	VerticalGridColor	{ get; set; }

    public int HorizontalGridWidth	{ get; set; }

    public int VerticalGridWidth { get; set; }

    public Color	HorizontalZeroColor	{ get; set; }

    public Color	VerticalZeroColor	{ get; set; }

    public int HorizontalZeroWidth	{ get; set; }

    public int VerticalZeroWidth	{ get; set; }

    public bool	HorizontalZeroVisible	{ get; set; }

    public bool	VerticalZeroVisible	{ get; set; }

    public double[][]	XTics	{ get; set; }

    public double[][]	YTics	{ get; set; }

    public GridType HorizontalGrid { get; set; }

    public GridType VerticalGrid { get; set; }

    public virtual string SuggestedExportName {
      get { return null; }
    }
    #endregion

    public int PrevWidth {
        set { prevWidth = value; }
    }

    public int PrevHeight {
        set { prevHeight = value; }
    }

    /// <summary>
    /// Index 1 is the press point and index 2 the current drag point; -1 means no gesture is in
    /// progress, which IsDragging and OnPaint test.
    /// </summary>
    private int indicatorX1 = -1, indicatorX2 = -1;
    private int indicatorY1 = -1, indicatorY2 = -1;
    private int prevWidth = -1, prevHeight = -1;
    private bool paintBackground = true;

    /// <summary>
    /// NaN means no window is defined; HasWindow and OnPaint check only windowXMin.
    /// </summary>
    private double windowXMin = double.NaN;
    private double windowXMax = double.NaN;
    private double windowYMin = double.NaN;
    private double windowYMax = double.NaN;

    #region defined windows

    public bool HasWindow {
      get { return !double.IsNaN(windowXMin); }
    }

    public double WindowXMin {
      get { return windowXMin; }
      set { windowXMin = value; }
    }

    public double WindowXMax {
      get { return windowXMax; }
      set { windowXMax = value; }
    }

    public double WindowYMin {
      get { return windowYMin; } set { windowYMin = value; } 
    }

    public double WindowYMax {
      get { return windowYMax; } set { windowYMax = value; }
    }

    #endregion

    public bool PaintBackground {
      get { return paintBackground; }
      set { paintBackground = value; }
    }

    public void SetStatusLabel(ToolStripStatusLabel statusLabel1) {
      statusLabel = statusLabel1;
    }

    public ToolStripStatusLabel statusLabel;

    /// <summary>
    /// Draws the first tic row whenever the grid type is not None and the second row only with
    /// GridType.Full. Zero lines are drawn at model value 0 when enabled, with the same mapping as
    /// the data.
    /// </summary>
    protected void PaintGrid(int width, int height)
    {
      if (null != XTics && VerticalGrid != GridType.None) {
        Color col = VerticalGridColor;
        double[][] ds = XTics;
        foreach (int x in ds[0].Select(m => ModelToViewX(m, width))) {
           backBuffer.DrawLine(col, x, 0, x, height - 1, true, VerticalGridWidth);
        }
        if (VerticalGrid == GridType.Full) {
          foreach (int x in ds[1].Select(m => ModelToViewX(m, width))) {
            backBuffer.DrawLine(col, x, 0, x, height - 1, true, VerticalGridWidth);
          }
        }
      }

      if (null != YTics && HorizontalGrid != GridType.None) {
        Color col = HorizontalGridColor;
        double[][] ds = YTics;
        foreach (int y in ds[0].Select(t => ModelToViewY(t, height))) {
          backBuffer.DrawLine(col, 0, y, width - 1, y, true, HorizontalGridWidth);
        }
        if (HorizontalGrid == GridType.Full) {
          foreach (int y in ds[1].Select(t => ModelToViewY(t, height))) {
            backBuffer.DrawLine(col, 0, y, width - 1, y, true, HorizontalGridWidth);
          }
        }
      }

      // draw the zero lines
      if (HorizontalZeroVisible) {
        Color col = HorizontalZeroColor;
        int y = ModelToViewY(0.0, height);
        backBuffer.DrawLine(col, 0, y, width - 1, y, false, HorizontalZeroWidth);
      }

      if (VerticalZeroVisible) {
        Color col = VerticalZeroColor;
        int x = ModelToViewX(0.0, width);
        backBuffer.DrawLine(col, x, 0, x, height - 1, false, VerticalZeroWidth);
      }
    }

    /// <summary>
    /// Each zoom setter widens the total range to include the new bound and discards the grid
    /// cache, but does not repaint by itself.
    /// </summary>
    public double ZoomXMin {
      get { return zoomXMin; }
      set {
        zoomXMin = value;
        TotalXMin = Math.Min(zoomXMin, TotalXMin);
        InvalidateData(true);
      }
    }

    public double ZoomXMax {
      get { return zoomXMax; }
      set {
        zoomXMax = value;
        TotalXMax = Math.Max(zoomXMax, TotalXMax);
        InvalidateData(true);
      }
    }

    public double ZoomYMin {
      get { return zoomYMin; }
      set {
        zoomYMin = value;
        TotalYMin = Math.Min(zoomYMin, TotalYMin);
        InvalidateData(true);
      }
    }

    public double ZoomYMax {
      get { return zoomYMax; }
      set {
        zoomYMax = value;
        TotalYMax = Math.Max(zoomYMax, TotalYMax);
        InvalidateData(true);
      }
    }

    #region coordinate conversion

    /// <summary>
    /// Linear mapping from m/z to pixel column: with zoom 400–1400 and width 500, m/z 900 maps to
    /// 0.5 × 500 = 250.
    /// </summary>
    protected int ModelToViewX(double m, int width) {
      return (int)Math.Round((m - ZoomXMin) / (ZoomXMax - ZoomXMin) * width);
    }

    /// <summary>
    /// Flips the axis so that time rises upward: with zoom 0–60 and height 300, t = 30 gives 150
    /// and then row 149; ZoomYMin maps to the bottom row, height - 1.
    /// </summary>
    protected int ModelToViewY(double t, int height) {
      int y = (int)Math.Round((t - ZoomYMin) / (ZoomYMax - ZoomYMin) * height);
      return height - y - 1;
    }

    /// <summary>
    /// Inverse of ModelToViewX without rounding, so column 250 in the example above gives back 900.
    /// </summary>
    public double ViewToModelX(int x, int width) {
      return ZoomXMin + x * (ZoomXMax - ZoomXMin) / width;
    }

    /// <summary>
    /// Undoes the flip first: row 149 at height 300 becomes 150, which gives 0 + 150 × 60 / 300 =
    /// 30.
    /// </summary>
    public float ViewToModelY(int y, int height) {
      y = height - 1 - y;
      return (float)(ZoomYMin + y * (ZoomYMax - ZoomYMin) / height);
    }

    #endregion

    #region internal state variables

    /// <summary>
    /// True from mouse down until the indicators are reset, which happens on mouse up, after a move
    /// click and on double click.
    /// </summary>
    protected bool IsDragging() {
      return indicatorX1 != -1 || indicatorX2 != -1;
    }

    /// <summary>
    /// False for a press without motion, since both points still equal the press point; this
    /// separates clicks from drags.
    /// </summary>
    internal bool HasMoved() {
      return indicatorX1 != indicatorX2 || indicatorY1 != indicatorY2;
    }

    /// <summary>
    /// Notifies dependants first, then aborts any running worker so that only the newest size
    /// computes a grid.
    /// </summary>
    private void RecalcValues(int width, int height) {
      FireInvalidateDependants();
      if (null != recalcValuesThread) recalcValuesThread.Abort();
      recalcValuesThread = new System.Threading.Thread(() => RecalcValuesImpl(width, height));
      recalcValuesThread.Start();
    }

    protected internal System.Threading.Thread recalcValuesThread;


    private void FireInvalidateDependants() {
      if (OnInvalidateDependants != null) {
        OnInvalidateDependants(this, new EventArgs());
      }
    }

    #endregion

    #region overriden paint method

    /// <summary>
    /// Paint order matters here. The "Loading..." text is drawn first and later covered by the back
    /// buffer. A size change discards the cache. A missing grid starts a recalculation and ends
    /// this paint, and the worker's Invalidate triggers the next one; during a drag no
    /// recalculation starts at all. The back buffer is then built if needed and copied, followed by
    /// the window rectangle and the drag indicator.
    /// </summary>
    protected override void OnPaint(BasicLib.Graphic.IGraphics g, int width, int height) {
      if (!Visible) {
        return;
      }

      Brush b = new SolidBrush(ForeColor);

      if (paintBackground && IsInitialized()) {
        if (!IsDragging()) {
          g.DrawString("Loading...", Font, b, width / 2 - 20, height / 2 - 10);
        }
      }


      if (!IsInitialized()) {
        return;
      }
      if (width != prevWidth || height != prevHeight) {
        InvalidateData(true);
      }
      prevHeight = height;
      prevWidth = width;

      if (ValuesNeedRecalc()) {
        if (IsDragging()) {
          return;
        }
        RecalcValues(width, height);
        return;
      }
      if (null == backBuffer) {
        lockBackBuffer = true;
        backBuffer = new UnsafeBitmap(width, height);
        backBuffer.LockBitmap();
        PaintOnBackBuffer(width, height);
        backBuffer.UnlockBitmap();
        lockBackBuffer = false;
      }
      PaintOnGraphics(g, width, height);

      if (!double.IsNaN(windowXMin)) {
        System.Drawing.Pen pen = new Pen(Color.Blue);
        int x1 = ModelToViewX(windowXMin, width);
        int x2 = ModelToViewX(windowXMax, width);
        int y1 = ModelToViewY(windowYMin, height);
        int y2 = ModelToViewY(windowYMax, height);
        g.DrawRectangle(pen, Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x1 - x2), Math.Abs(y1 - y2));
      }

      // The indicator is drawn only while all four coordinates are set, that is, during a gesture.
      if (indicatorX1 == -1 || indicatorX2 == -1 || indicatorY1 == -1 || indicatorY2 == -1) {
        return;
      }

      g.SmoothingMode = SmoothingMode.AntiAlias;
      Pen p2 = new Pen(ForeColor);
      switch (MouseMode) {
        case ZoomablePlaneMouseMode.Zoom:
        case ZoomablePlaneMouseMode.Select:
        case ZoomablePlaneMouseMode.DefineWindow:
          Brush fill = new SolidBrush(IndicatorColor);
          g.FillRectangle(fill, MinIndicatorX, MinIndicatorY, DeltaIndicatorX, DeltaIndicatorY);
          g.DrawRectangle(p2, MinIndicatorX, MinIndicatorY, DeltaIndicatorX, DeltaIndicatorY);
          break;
        case ZoomablePlaneMouseMode.Move:
          g.DrawEllipse(p2, indicatorX1 - 2, indicatorY1 - 2, 4, 4);
          g.DrawEllipse(p2, indicatorX2 - 2, indicatorY2 - 2, 4, 4);
          g.DrawLine(p2, indicatorX1, indicatorY1, indicatorX2, indicatorY2);
          break;
      }
      g.SmoothingMode = SmoothingMode.Default;
    }

    /// <summary>
    /// Does nothing while the back buffer is being filled; otherwise the next OnPaint rebuilds it.
    /// </summary>
    public virtual void InvalidateImage() {
      if (lockBackBuffer) {
        return;
      }
      backBuffer = null;
    }

    #endregion

    #region dependant properties

    internal int MinIndicatorX {
      get { return Math.Min(indicatorX1, indicatorX2); }
    }

    internal int MaxIndicatorX {
      get { return Math.Max(indicatorX1, indicatorX2); }
    }

    private int DeltaIndicatorX {
      get { return Math.Abs(indicatorX1 - indicatorX2); }
    }

    internal int MinIndicatorY {
      get { return Math.Min(indicatorY1, indicatorY2); }
    }

    internal int MaxIndicatorY {
      get { return Math.Max(indicatorY1, indicatorY2); }
    }

    private int DeltaIndicatorY {
      get { return Math.Abs(indicatorY1 - indicatorY2); }
    }

    #endregion

    #region mouse-related methods

    /// <summary>
    /// Caps the drag so that a pan cannot move the zoom past the total range. With zoom X 100–200,
    /// TotalXMin 50, width 100 and a press at x = 40, indicatorX2 is capped at 40 + 50 × 100 / 100
    /// = 90. That is a 50-pixel pan, worth exactly the 50 m/z left below the zoom. The Y bounds
    /// work the same way with the axis flipped.
    /// </summary>
    internal void MoveIntoRanges(int width, int height) {
      indicatorX2 = Math.Min(indicatorX2,
        (int) Math.Round(indicatorX1 + (zoomXMin - TotalXMin)*width/(zoomXMax - zoomXMin)));
      indicatorX2 = Math.Max(indicatorX2,
        (int)Math.Round(indicatorX1 + (zoomXMax - TotalXMax) * width / (zoomXMax - zoomXMin)));
      indicatorY2 = Math.Min(indicatorY2,
        (int)Math.Round(indicatorY1 + (TotalYMax - zoomYMax) * height / (zoomYMax - zoomYMin)));
      indicatorY2 = Math.Max(indicatorY2,
        (int)Math.Round(indicatorY1 + (TotalYMin - zoomYMin) * height / (zoomYMax - zoomYMin)));
    }

    public void DefineWindow(double minX, double maxX, double minY, double maxY) {
      windowXMax = maxX;
      windowXMin = minX;
      windowYMax = maxY;
      windowYMin = minY;
    }

    /// <summary>
    /// Reports the view shifted by the drag distance: a drag from x = 100 to x = 130 gives dx = -30
    /// and the x range -30 to width - 30.
    /// </summary>
    internal void FireMove(int width, int height) {
      int dx = indicatorX1 - indicatorX2;
      int dy = indicatorY1 - indicatorY2;
      if (OnZoomChange != null) {
        OnZoomChange(this, dx, width + dx, dy, height + dy, true);
      }
    }

    /// <summary>
    /// Reports the indicator rectangle in pixels, ordered min to max; a double click sends it with
    /// all indicators at -1 and the flag false.
    /// </summary>
    public void FireZoom(bool relativeToVisibleAxis) {
      if (OnZoomChange != null) {
        OnZoomChange(this, MinIndicatorX, MaxIndicatorX, MinIndicatorY, MaxIndicatorY, relativeToVisibleAxis);
      }
    }

    #region events

    /// <summary>
    /// Both corners start at the press point, so IsDragging turns true and HasMoved stays false
    /// until a drag.
    /// </summary>
    protected override void OnMouseIsDown(BasicMouseEventArgs e) {
      if (MouseMode == ZoomablePlaneMouseMode.None) {
        return;
      }
      indicatorX1 = e.X;
      indicatorX2 = indicatorX1;
      indicatorY1 = e.Y;
      indicatorY2 = indicatorY1;
    }
    
    /// <summary>
    /// Completes the gesture for the current mode, then resets the indicators to -1 and repaints.
    /// Select and DefineWindow take the larger pixel y first so that the lower time comes first.
    /// </summary>
    protected override void OnMouseIsUp(BasicMouseEventArgs e) {
      if (MouseMode == ZoomablePlaneMouseMode.None) {
        return;
      }
      switch (MouseMode) {
        case ZoomablePlaneMouseMode.Zoom:
          FireZoom(true);
          break;
        case ZoomablePlaneMouseMode.Move:
          if (HasMoved()) {
            FireMove(e.Width, e.Height);
          }
          break;
        case ZoomablePlaneMouseMode.Select:
          if (HasMoved()) {
            bool add = e.ControlPressed;
            Select(MinIndicatorX, MaxIndicatorX, MaxIndicatorY, MinIndicatorY, add, e.Width, e.Height);
          }
          break;
        case ZoomablePlaneMouseMode.DefineWindow:
          if (HasMoved()) {
            DefineWindow(
              ViewToModelX(MinIndicatorX, e.Width), 
              ViewToModelX(MaxIndicatorX, e.Width), 
              ViewToModelY(MaxIndicatorY, e.Height), 
              ViewToModelY(MinIndicatorY, e.Height)
            );
          }
          break;
      }
      indicatorX1 = -1; indicatorX2 = -1;
      indicatorY1 = -1; indicatorY2 = -1;
      Invalidate();
    }

    /// <summary>
    /// A click in Move mode recentres the view on the clicked pixel: the second point is set to the
    /// centre, clamped by MoveIntoRanges and fired as a move. In Zoom and Select mode a click
    /// selects nearby MS/MS scans, and in DefineWindow mode it first clears the window.
    /// </summary>
    protected override void OnMouseClick(BasicMouseEventArgs e) {
      if (MouseMode == ZoomablePlaneMouseMode.None) {
        return;
      }
      switch (MouseMode) {
        case ZoomablePlaneMouseMode.Move:
          if (!HasMoved()) {
            indicatorX1 = e.X; indicatorX2 = e.Width / 2; 
            indicatorY1 = e.Y; indicatorY2 = e.Height / 2;
            MoveIntoRanges(e.Width, e.Height);
            FireMove(e.Width, e.Height);
            indicatorX1 = -1; indicatorX2 = -1;
            indicatorY1 = -1; indicatorY2 = -1;
            Invalidate();
          }
          break;
        case ZoomablePlaneMouseMode.Zoom:
        case ZoomablePlaneMouseMode.Select:
          if (!HasMoved()) {
            bool add = e.ControlPressed;
            SelectAt(e.X, e.Y, add, e.Width, e.Height);
          }
          break;
        case ZoomablePlaneMouseMode.DefineWindow:
          if (!HasMoved()) {
            windowXMax = double.NaN;
            windowXMin = double.NaN;
            windowYMax = double.NaN;
            windowYMin = double.NaN;
            bool add = e.ControlPressed;
            SelectAt(e.X, e.Y, add, e.Width, e.Height);
            Invalidate();
          }
          break;
      }
    }
    
    /// <summary>
    /// Resets any gesture and asks for a zoom with the flag false and the -1 indicator values.
    /// </summary>
    protected override void OnMouseDoubleClick(BasicMouseEventArgs e) {
      indicatorX1 = -1; indicatorX2 = -1;
      indicatorY1 = -1; indicatorY2 = -1;
      FireZoom(false);
      Invalidate();
    }

    /// <summary>
    /// Keeps the current corner inside the view; in Move mode it is also limited so that the pan
    /// stays within the total range.
    /// </summary>
    protected override void OnMouseDragged(BasicMouseEventArgs e) {
      if (MouseMode == ZoomablePlaneMouseMode.None) {
        return;
      }
      indicatorX2 = e.X;
      indicatorX2 = Math.Max(0, indicatorX2);
      indicatorX2 = Math.Min(e.Width - 1, indicatorX2);
      indicatorY2 = e.Y;
      indicatorY2 = Math.Max(0, indicatorY2);
      indicatorY2 = Math.Min(e.Height - 1, indicatorY2);
      if (MouseMode == ZoomablePlaneMouseMode.Move) {
        MoveIntoRanges(e.Width, e.Height);
      }
      Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) {
      if (statusLabel != null) {
        statusLabel.Text = null;
      }
    }

    /// <summary>
    /// Stops the worker thread before the base disposal so that no recalculation keeps running
    /// after the control is disposed.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (recalcValuesThread != null) {
        recalcValuesThread.Abort();
        recalcValuesThread = null;
      }
      base.Dispose(disposing);
    }

    #endregion
    #endregion
  }
}
