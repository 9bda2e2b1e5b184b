/*
 * Draws a small intensity map for one run, following the zoom window, colour scale and display
 * settings of ViewerMainPanel's HeatMap. Painting happens in two stages. First, a float grid of
 * Height rows by Width columns is computed on a worker thread with GridValues and cached per raw
 * file path. Second, that grid is rendered once into an UnsafeBitmap back buffer, together with
 * the grid lines, peaks, MS/MS symbols and marked points. OnPaint copies the back buffer to the
 * screen and then draws the selected-scan and mass-trace lines on top. The model-to-view helpers
 * map m/z to x and time to y, with y flipped so that later times appear nearer the top.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BasicLib.Forms.Base;
using BasicLib.Forms.Colors;
using BasicLib.Forms.Scatter;
using BasicLib.Graphic;
using MaxQuant2.Data;
using Rawfiles;
using System.Windows.Forms;
using System.Threading;
using MaxQuant2.Features;

namespace ViewerImpl.Forms {
    public class SmallMapControl : Control {
        private const bool paintBackground = true;

        /// <summary>
        /// Index passed to ViewerMainPanel.GetRun and GetRunLayer to choose the run this control
        /// draws. Setting it does not clear values, so the caller must invalidate the data for a
        /// new run to appear.
        /// </summary>
        private int runIndex;
        public  int RunIndex {
            get {
                return runIndex;
            }
            set {
                runIndex = value;
            }
        }

        /// <summary>
        /// Nearly every member dereferences this panel, including IsInitialized. It must be
        /// assigned before the first paint, or painting throws a NullReferenceException.
        /// </summary>
        private ViewerMainPanel viewerMainPanel;
        public ViewerMainPanel ViewerMainPanel {
            get {
                return viewerMainPanel;
            }
            set {
                viewerMainPanel = value;
            }
        }

        /// <summary>
        /// Intensity grid indexed [row, column], where row 0 is the bottom of the window. Null
        /// means DoPaint will start a recalculation instead of drawing.
        /// </summary>
        private float[,] values;
        /// <summary>
        /// Rendered image of values plus overlays. Null means DoPaint rebuilds it from values on
        /// the next paint.
        /// </summary>
        protected UnsafeBitmap backBuffer;
        /// <summary>
        /// Set while DoPaint fills the back buffer, so that InvalidateImage called from the worker
        /// thread does not null the bitmap in the middle of drawing.
        /// </summary>
        private bool lockBackBuffer;
        private Thread recalcValuesThread;
        /// <summary>
        /// Cached grids keyed by raw file path, so returning to a file whose grid is cached skips
        /// GridValues. The cache is replaced only by InvalidateData(true), which happens on every
        /// size change.
        /// </summary>
        private Dictionary<string, float[,]> valuesBuffer = new Dictionary<string, float[,]>();
        /// <summary>
        /// Starting at -1 guarantees the first paint sees a size change and clears both values and
        /// the cache.
        /// </summary>
        private int prevWidth = -1;
        private int prevHeight = -1;

        /// <summary>
        /// The zoom bounds are read live from the main heat map, so all coordinate conversions
        /// follow its current window without being copied here.
        /// </summary>
        private double ZoomXMin {
            get {
                return ViewerMainPanel.HeatMap.WindowXMin;
            }
        }

        private double ZoomXMax {
            get {
                return ViewerMainPanel.HeatMap.WindowXMax;
            }
        }

        private double ZoomYMin {
            get {
                return ViewerMainPanel.HeatMap.WindowYMin;
            }
        }

        private double ZoomYMax {
            get {
                return ViewerMainPanel.HeatMap.WindowYMax;
            }
        }

        private ColorScale ColorScale {
            get {
                return ViewerMainPanel.ColorScale;
            }
        }

        private ShowPeakMode ShowPeakMode {
            get {
                return ViewerMainPanel.HeatMap.ShowPeakMode;
            }
        }

        private VisibleData VisibleData {
            get {
                return ViewerMainPanel.HeatMap.visibleData;
            }
        }
        private int Blur {
            get {
                return ViewerMainPanel.HeatMap.blur;
            }
        }
        private PeakColorMode PeakColorMode {
            get {
                return ViewerMainPanel.HeatMap.PeakColorMode;
            }
        }
        private int PeakLineWidth {
            get {
                return ViewerMainPanel.HeatMap.PeakLineWidth;
            }
        }

        protected override sealed void OnPaint(PaintEventArgs e) {
            DoPaint(new CGraphics(e.Graphics));
        }

        public void DoPaint(IGraphics g) {
            if (!Visible) {
                return;
            }

            // While values are being recalculated, DoPaint returns before drawing anything else,
            // so this text is what stays visible. Once a back buffer exists, it is drawn at 0,0
            // over the text.
            Brush textBrush = new SolidBrush(ForeColor);
            if (IsInitialized()) {
                g.DrawString("Loading...", Font, textBrush, Width/2-20, Height/2-10);
            }

            if (!IsInitialized()) {
                return;
            }

            // The grid dimensions equal the control's pixel size, so a resize makes every cached
            // grid the wrong shape; all of them are discarded, not just the current one.
            if (Width != prevWidth || Height != prevHeight) {
                InvalidateData(true);
            }
            prevHeight = Height;
            prevWidth = Width;

            // When no grid exists, this pass only starts the worker and draws nothing more. The
            // worker calls Invalidate when it finishes, which triggers the paint that actually
            // renders.
            if (ValuesNeedRecalc()) {
                RecalcValues();
            } else {
                // The back buffer is rebuilt only after InvalidateImage has dropped it, so
                // repeated paints reuse one rendered bitmap.
                if (backBuffer == null) {
                    lockBackBuffer = true;
                    backBuffer = new UnsafeBitmap(Width, Height);
                    backBuffer.LockBitmap();
                    PaintOnBackBuffer();
                    backBuffer.UnlockBitmap();
                    lockBackBuffer = false;
                }
                PaintOnGraphics(g);
            }
        }

        /// <summary>
        /// Copies the cached bitmap, then draws the overlays that are not cached: a red horizontal
        /// line at the selected MS1 scan time when this run is the selected file, and one vertical
        /// line per mass trace. If drawing the bitmap throws, the overlays are skipped for this
        /// pass.
        /// </summary>
        protected void PaintOnGraphics(IGraphics g) {
            if (backBuffer == null) {
                return;
            }
            try {
                g.DrawImageUnscaled(backBuffer.Bitmap, 0, 0);
            } catch (Exception) {
                return;
            }

            if (this.ViewerMainPanel.ShowTraces) {
                    if (RunIndex == this.ViewerMainPanel.selectedFileIndex){
                        int ms1SpectrumIndex = this.ViewerMainPanel.selectedMs1Index;
                        if (ms1SpectrumIndex >= 0) {
                            RawFileLayer rawFileLayer = this.ViewerMainPanel.RawFileLayer;
                            float t = rawFileLayer.Ms1Rt[ms1SpectrumIndex];
                            int y = ModelToViewY(t);
                            // A negative y means the time lies above ZoomYMax. For example, with a
                            // window of 0–100, Height 200 and t = 120: 200 − round(1.2·200) − 1 =
                            // −41, so the line is skipped.
                            if (y >= 0) {
                                g.DrawLine(Pens.Red, 0, y, Width, y);
                            }
                        }
                    }

                    // MassTraces and MassTraceColors are read by the same index, so the colour
                    // list must have at least as many entries as the trace list.
                    for (int i = 0; i < this.ViewerMainPanel.MassTraces.Count; i++) {
                        double m = this.ViewerMainPanel.MassTraces[i];
                        Color traceColor = this.ViewerMainPanel.MassTraceColors[i];
                        Pen tracePen = new Pen(traceColor);
                        int x = ModelToViewX(m);
                        g.DrawLine(tracePen, x, 0, x, Height);
                    }
                }
        }

        /// <summary>
        /// Only one worker runs at a time: any running calculation is aborted before the new one
        /// starts, so its result never reaches values.
        /// </summary>
        protected void RecalcValues() {
            if (recalcValuesThread != null) {
                recalcValuesThread.Abort();
            }

            recalcValuesThread = new Thread(RecalcValuesImpl);
            recalcValuesThread.Start();
        }

        /// <summary>
        /// Runs on the worker thread. A cache hit reuses the stored grid; otherwise GridValues
        /// fills a new one. Either way the image is dropped and a repaint is requested. Nothing
        /// happens when the run layer is missing or the cache is null.
        /// </summary>
        protected void RecalcValuesImpl() {
            if (this.ViewerMainPanel.GetRunLayer(runIndex) == null || valuesBuffer == null) {
                return;
            }

            if (valuesBuffer.ContainsKey(this.ViewerMainPanel.GetRun(runIndex).RawFilePath)) {
                values = valuesBuffer[this.ViewerMainPanel.GetRun(runIndex).RawFilePath];
                InvalidateImage();
                Invalidate();
                return;
            }
            // Each axis is given as start, step per pixel and pixel count. For example, with ZoomY
            // 10–70 and Height 120, rows start at 10 with a step of 0.5; with ZoomX 400–900 and
            // Width 250, columns step by 2 m/z.
            GridValues gv = new GridValues(this.ViewerMainPanel.GetRunLayer(runIndex), ZoomYMin, (ZoomYMax - ZoomYMin) / Height,
                                           Height, ZoomXMin, (ZoomXMax - ZoomXMin) / Width, Width, Blur,
                                           this.VisibleData, this.ViewerMainPanel.Positive, this.ViewerMainPanel.RecalMasses, this.ViewerMainPanel.RecalTimes);
            gv.Start();
            values = gv.Values;
            InvalidateImage();
            Invalidate();
            // The grid is cached under the raw file path after the repaint is requested. Later
            // paints of the same file at the same size then skip GridValues.
            valuesBuffer[this.ViewerMainPanel.GetRun(runIndex).RawFilePath] = values;
        }

        /// <summary>
        /// Drops the rendered image so the next paint rebuilds it. While lockBackBuffer is set, the
        /// request is ignored and the bitmap being drawn is kept.
        /// </summary>
        public virtual void InvalidateImage() {
            if (!lockBackBuffer) {
                backBuffer = null;
            }
        }
        /// <summary>
        /// Clearing values makes the next paint start a recalculation. Passing true also empties
        /// the per-file cache, so every file is recomputed.
        /// </summary>
        public void InvalidateData(bool deleteBuffer) {
            values = null;
            if (deleteBuffer) {
                valuesBuffer = new Dictionary<string, float[,]>();
            }
        }

        protected bool IsInitialized() {
            return this.ViewerMainPanel.GetRun(runIndex) != null;
        }

        public bool ValuesNeedRecalc() {
            return values == null;
        }

        /// <summary>
        /// Layers are drawn in order onto the bitmap, each over the previous: intensity pixels,
        /// grid, peaks, MS/MS symbols, and finally the heat map's marked points. The colour scale
        /// is adjusted to the current grid before any pixel is coloured.
        /// </summary>
        protected void PaintOnBackBuffer() {
            ColorScale.Adjust(values);
            
            for (int x = 0; x < Width; x++) {
                for (int y = 0; y < Height; y++) {
                    Color c = ColorScale.GetColor(values[y, x]);
                    // Grid row 0 is the lowest time, so it goes to the bottom pixel row: row y
                    // becomes pixel Height − y − 1.
                    backBuffer.SetPixel(x, Height - y - 1, c);
                }
            }

            PaintGrid();

            RunLayer run = this.ViewerMainPanel.GetRunLayer(runIndex);
            PeakListLayer peakList = run.PeakListLayer;
            // The peak list and raw file are wrapped in views that match VisibleData (full scan,
            // AIF or SIM), so PaintPeaks works on the scans of the chosen data type. Any other
            // VisibleData value throws.
            if (ShowPeakMode != ShowPeakMode.None && peakList != null) {
                RawFileLayer rawFile = run.RawFileLayer;
                IPeakListLayer visiblePeakList;
                IRawFileLayer visibleRawFile;
                switch (VisibleData) {
                    case VisibleData.ms:
                        visiblePeakList = new PeakListFullScan(peakList, rawFile);
                        visibleRawFile = new RawFileFullScan(rawFile);
                        break;
                    case VisibleData.msms:
                        visiblePeakList = new PeakListAif(peakList, rawFile);
                        visibleRawFile = new RawFileAif(rawFile);
                        break;
                    case VisibleData.sim:
                        visiblePeakList = new PeakListSim(peakList, rawFile);
                        visibleRawFile = new RawFileSim(rawFile);
                        break;
                    default:
                        throw new Exception("Never get here.");
                }
                PaintPeaks(backBuffer, visiblePeakList, visibleRawFile);
            }

            // Without combined data, MS/MS scans are drawn only in their unidentified style. With
            // combined data, each scan is classified as identified or unidentified by looking up
            // an MS/MS hit.
            CombinedData combinedData = this.ViewerMainPanel.GetRun(runIndex).GetCombinedData();
            if (combinedData == null) {
                RawFileLayer rawFile = run.RawFileLayer;
                bool showOnlySelected = this.ViewerMainPanel.ShowOnlySelectedMsms;
                if (!showOnlySelected) {
                    // All MS/MS scans in the window are drawn unless only selected ones are
                    // wanted. The selected ones are drawn afterwards in the selection colour, so
                    // they end up on top.
                    List<System.Tuple<int, byte>> msms = rawFile.GetMs2InRectangle(ZoomXMin, ZoomXMax, (float)ZoomYMin, (float)ZoomYMax);
                    PaintMsms(msms, backBuffer, false, false, this.ViewerMainPanel.RecalTimes);
                }
                List<System.Tuple<int, byte>> selectedMsms = this.ViewerMainPanel.Ms2Selection.GetSelectionInRectangle(ZoomXMin, ZoomXMax, (float)ZoomYMin, (float)ZoomYMax, rawFile);
                PaintMsms(selectedMsms, backBuffer, false, true, this.ViewerMainPanel.RecalTimes);
            } else {
                RawFileLayer rawFile = run.RawFileLayer;
                int[] ms2ScanNumbers = rawFile.Ms2ScanNumbers;
                List<System.Tuple<int, byte>> identified = new List<System.Tuple<int, byte>>();
                List<System.Tuple<int, byte>> unidentified = new List<System.Tuple<int, byte>>();
                bool showOnlySelected = this.ViewerMainPanel.ShowOnlySelectedMsms;
                if (!showOnlySelected) {
                    List<System.Tuple<int, byte>> ms2 = rawFile.GetMs2InRectangle(ZoomXMin, ZoomXMax, (float)ZoomYMin, (float)ZoomYMax);
                    // Item1 indexes the MS/MS scan and Item2 indexes into that scan's
                    // fragmentation-type array. A scan counts as identified only when
                    // MaxQuantParams is set and GetMsmsHit returns a hit for its scan number and
                    // Item2.
                    foreach (System.Tuple<int, byte> is2 in ms2) {
                        MsLib.Fragment.FragmentationType type = MsLib.Fragment.FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(is2.Item1)[is2.Item2]);
                        bool positive = type.SymbolVisibleIdentified || type.SymbolVisibleUnidentified;
                        // Types that show no symbol in either state are dropped before the hit
                        // lookup.
                        if (!positive)
                        {
                            continue;
                        }
                        bool isIdentified = false;
                        if (this.ViewerMainPanel.MaxQuantParams != null) {
                            MsLib.Data.MsmsHit hit = combinedData.GetMsmsHit(this.ViewerMainPanel.MaxQuantParams, this.ViewerMainPanel.GetRun(runIndex).RawFileName, ms2ScanNumbers[is2.Item1], is2.Item2);
                            if (hit != null) {
                                isIdentified = true;
                            }
                        }
                        if (isIdentified) {
                            identified.Add(is2);
                        } else {
                            unidentified.Add(is2);
                        }
                    }
                    PaintMsms(identified.ToArray(), backBuffer, true, false, this.ViewerMainPanel.RecalTimes);
                    PaintMsms(unidentified.ToArray(), backBuffer, false, false, this.ViewerMainPanel.RecalTimes);
                    // The lists are emptied so the selected scans below are classified into fresh
                    // lists and not drawn again with the unselected ones.
                    identified.Clear();
                    unidentified.Clear();
                }
                
                List<System.Tuple<int, byte>> selectedMsms = this.ViewerMainPanel.Ms2Selection.GetSelectionInRectangle(ZoomXMin, ZoomXMax, (float)ZoomYMin, (float)ZoomYMax, rawFile);
                foreach (System.Tuple<int, byte> is2 in selectedMsms){
                    MsLib.Fragment.FragmentationType type = MsLib.Fragment.FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(is2.Item1)[is2.Item2]);
                    bool positive = type.SymbolVisibleIdentified || type.SymbolVisibleUnidentified;
                    if (!positive){
                        continue;
                    }
                    bool isIdentified = false;
                    if (this.ViewerMainPanel.MaxQuantParams != null) {
                        MsLib.Data.MsmsHit hit = combinedData.GetMsmsHit(this.ViewerMainPanel.MaxQuantParams, this.ViewerMainPanel.GetRun(runIndex).RawFileName, ms2ScanNumbers[is2.Item1], is2.Item2);
                        if (hit != null){
                            isIdentified = true;
                        }
                    }
                    if (isIdentified){
                        identified.Add(is2);
                    } else {
                        unidentified.Add(is2);
                    }
                }
                PaintMsms(identified.ToArray(), backBuffer, true, true, this.ViewerMainPanel.RecalTimes);
                PaintMsms(unidentified.ToArray(), backBuffer, false, true, this.ViewerMainPanel.RecalTimes);
            }
            // The marked points are drawn last, so they stay visible above the peaks and MS/MS
            // symbols.
            if (this.ViewerMainPanel.HeatMap.Masses.Count > 0) {
                PaintPoints(backBuffer, HeatMapView.pointColor, HeatMapView.pointSymbol);
            } 
        }

        /// <summary>
        /// Masses[i] and Times[i] form one point. path[0] and path[1] hold the x and y offsets of
        /// the symbol drawn around each point.
        /// </summary>
        protected void PaintPoints(UnsafeBitmap bitmap, Color c, int[][] path) {
            for (int i = 0; i < this.ViewerMainPanel.HeatMap.Masses.Count; i++) {
                int x = ModelToViewX(this.ViewerMainPanel.HeatMap.Masses[i]);
                int y = ModelToViewY(this.ViewerMainPanel.HeatMap.Times[i]);
                bitmap.DrawPath(c, x, y, path[0], path[1]);
            }
        }

        /// <summary>
        /// Draws one symbol per parent m/z for each listed MS/MS entry. Shape, size and colour come
        /// from the fragmentation type's identified or unidentified settings, and entries whose
        /// type hides that state are skipped. Selected entries use the selection colour and may
        /// also get an isolation-window rectangle.
        /// </summary>
        protected void PaintMsms(IList<System.Tuple<int, byte>> ind, UnsafeBitmap bitmap, bool identified, bool selected, bool recalTimes) {
            RunLayer runLayer = this.ViewerMainPanel.GetRunLayer(runIndex);
            RawFileLayer rawFile = runLayer.RawFileLayer;
            PeakListLayer peakList = runLayer.PeakListLayer;
            int[] xs = null, ys = null;
            foreach (System.Tuple<int, byte> p in ind) {
                MsLib.Fragment.FragmentationType type = MsLib.Fragment.FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(p.Item1)[p.Item2]);
                bool positive = identified ? type.SymbolVisibleIdentified : type.SymbolVisibleUnidentified;
                if (!positive) {
                    continue;
                }
                float ms2rt = rawFile.GetMs2Time(p.Item1);
                // The MS1 index is looked up with the uncalibrated MS/MS time, before any
                // recalibration is applied.
                int ms1index = rawFile.GetMs1IndexFromRt(ms2rt);
                if (recalTimes) {
                    ms2rt = peakList.GetCalibratedRtFromRt(ms2rt);
                }
                int ytime = ModelToViewY(ms2rt);
                double[] parentMasses = rawFile.GetMs2ParentMz(p.Item1);
                foreach (double m in parentMasses) {
                    double mass = (double)m;
                    int xmass = ModelToViewX(mass);
                    BasicLib.Symbol.SymbolType symbolType = identified ? type.SymbolTypeIdentified : type.SymbolTypeUnidentified;
                    int symbolSize = identified ? type.SymbolSizeIdentified : type.SymbolSizeUnidentified;
                    Color symbolColor = identified ? type.SymbolColorIdentified : type.SymbolColorUnidentified;
                    float[] ms1span = rawFile.GetMs1TimeSpan(ms1index);
                    float ms1starttime = ms1span[0];
                    float ms1endtime = ms1span[1];
                    if (recalTimes) {
                        ms1starttime = peakList.GetCalibratedRtFromRt(ms1starttime);
                        ms1endtime = peakList.GetCalibratedRtFromRt(ms1endtime);
                    }
                    if (selected) {
                        symbolColor = HeatMapView.selectedColor;
                        symbolType.GetPath(symbolSize, out xs, out ys);
                        // Selected symbols sit at the midpoint of the MS1 scan's time span. For
                        // example, a span of 30.2 to 30.6 places the symbol at 30.4. The min and
                        // abs keep this correct if the two ends are reversed.
                        bitmap.DrawPath(symbolColor, xmass, ModelToViewY(Math.Min(ms1starttime, ms1endtime) + Math.Abs(ms1endtime - ms1starttime) / 2), xs, ys);
                        if (this.ViewerMainPanel.HeatMap.isolationWindow) {
                            double iw = rawFile.GetMs2IsolationWidth(p.Item1);
                            // A NaN isolation width gives no rectangle. Otherwise the box spans
                            // mass ± width/2, so 500 with a width of 2 covers 499–501 and the MS1
                            // time span.
                            if (!double.IsNaN(iw)) {
                                int x0 = ModelToViewX(mass - iw / 2), x1 = ModelToViewX(mass + iw / 2);
                                int y0 = ModelToViewY(ms1starttime), y1 = ModelToViewY(ms1endtime);
                                int width = Math.Abs(x1 - x0), height = Math.Abs(y0 - y1);

                                bitmap.DrawRectangle(symbolColor, x0, Math.Min(y0, y1), width, height);
                            }
                        }
                    } else {
                        symbolType.GetPath(symbolSize, out xs, out ys);
                        // Unselected symbols use the span midpoint only when the span has two
                        // entries; otherwise they stay at the MS/MS time itself.
                        if (ms1span.Length == 2) {
                            ytime = ModelToViewY(Math.Min(ms1starttime, ms1endtime) + Math.Abs(ms1endtime - ms1starttime) / 2);
                        }
                        bitmap.DrawPath(symbolColor, xmass, ytime, xs, ys);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the peaks inside the zoom window. Each peak is first filtered by ShowPeakMode,
        /// which requires the relevant cluster, multiplet, polymer or charge-pair link, and then
        /// coloured by PeakColorMode. An index of −1 means no link and gives light grey, while any
        /// other index picks a predefined colour. Isotope cluster indices are loaded on first use.
        /// </summary>
        private void PaintPeaks(UnsafeBitmap b, IPeakListLayer peakList, IRawFileLayer rawFile) {
            if (this.ShowPeakMode == ShowPeakMode.None) {
                return;
            }
            int[] visibleIndex = peakList.GetPeaksInRectangle(ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, this.ViewerMainPanel.RecalTimes);
            if (visibleIndex.Length == 0) {
                return;
            }
            if (peakList.IsotopeClusterIndices == null) {
                peakList.ReadIsotopeClusterIndices();
            }
            Dictionary<int, int> multiplet2chargePair = peakList.GetMultiplet2ChargePair();
            foreach (int i in visibleIndex){
                Peak peak = peakList.GetPeak(i);
                int isotopeClusterIndex = peakList.IsotopeClusterIndices[i];
                int multipletIndex = -1;
                int polymerIndex = -1;
                int chargePairIndex = -1;
                // Multiplet and polymer indices are known only through an isotope cluster, and a
                // charge pair only through a multiplet. A peak without a cluster therefore has all
                // four indices equal to −1.
                if (isotopeClusterIndex != -1) {
                    IsotopeCluster isotopeCluster = peakList.GetIsotopeCluster(isotopeClusterIndex);
                    multipletIndex = isotopeCluster.MultipletIndex;
                    polymerIndex = isotopeCluster.PolymerIndex;
                }
                if (multipletIndex != -1) {
                    if (multiplet2chargePair.ContainsKey(multipletIndex)) {
                        chargePairIndex = multiplet2chargePair[multipletIndex];
                    }
                }
                if (this.ShowPeakMode == ShowPeakMode.Multiplet && multipletIndex == -1) {
                    continue;
                }
                if (this.ShowPeakMode == ShowPeakMode.Isotope && isotopeClusterIndex == -1) {
                    continue;
                }
                if (this.ShowPeakMode == ShowPeakMode.Polymer && polymerIndex == -1) {
                    continue;
                }
				if (this.ShowPeakMode == ShowPeakMode.ChargePair && chargePairIndex == -1) {
					continue;
				}
                Color peakColor;
                // An unrecognised colour mode throws, so a new PeakColorMode value must be handled
                // here.
                switch (this.PeakColorMode) {
                    case PeakColorMode.ByIsotopeCluster:
                        peakColor = isotopeClusterIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(isotopeClusterIndex);
                        break;
                    case PeakColorMode.ByMultiplet:
                        peakColor = multipletIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(multipletIndex);
                        break;
                    case PeakColorMode.ByPeak:
                        peakColor = FormUtil.GetPredefinedColor(i);
                        break;
                    case PeakColorMode.ByCharge:
                        peakColor = isotopeClusterIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(peakList.GetIsotopeCluster(isotopeClusterIndex).Charge);
                        break;
                    case PeakColorMode.ByPolymer:
                        if (isotopeClusterIndex == -1) {
                            peakColor = Color.LightGray;
                        } else {
                            int pi = peakList.GetIsotopeCluster(isotopeClusterIndex).PolymerIndex;
                            peakColor = pi == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(pi);
                        }
                        break;
                    case PeakColorMode.ByChargePair:
                        peakColor = chargePairIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(chargePairIndex);
                        break;
                    case PeakColorMode.ByAifParent:
                        int aifParentIndex = peakList.GetAifParentIndex(i);
                        peakColor = aifParentIndex == -1 ? Color.LightGray : FormUtil.GetPredefinedColor(aifParentIndex);
                        break;
                    default:
                        throw new Exception("Unknown case.");
                }
                PaintPeak(b, peak, peakColor, peakList, rawFile, this.ViewerMainPanel.RecalTimes);
            }
        }

        /// <summary>
        /// Outlines one peak scan by scan. For each scan it draws vertical lines at the centre and
        /// at the min and max m/z from the scan's top time to its bottom time, plus slanted lines
        /// from the previous scan's bottom to this scan's top. Horizontal caps are drawn at the
        /// first and last scan.
        /// </summary>
        private void PaintPeak(UnsafeBitmap b, Peak peak, Color color, IPeakListLayer peakList, IRawFileLayer rawFile, bool recalTimes) {
            int prevReachMassSard = -1;
            int prevScanTop = -1;
            int prevReachMassLeft = -1;
            int prevReachMassRight = -1;
            for (int i = 0; i < peak.Count; i++) {
                int reachMassCenter = ModelToViewX(peak.GetCenterMz(i));
                int reachMassLeft = ModelToViewX(peak.GetMinMz(i));
                int reachMassRight = ModelToViewX(peak.GetMaxMz(i));
                int index = peak.GetScanIndex(i);
                float[] timeSpan = rawFile.GetTimeSpan(index);
                float scanTop = timeSpan[0];
                float scanBottom = timeSpan[1];
                if (recalTimes) {
                    scanTop = peakList.GetCalibratedRtFromRt(scanTop);
                    scanBottom = peakList.GetCalibratedRtFromRt(scanBottom);
                }
                // Scans wholly outside the time window are skipped without resetting the previous
                // positions. The next drawn scan therefore connects to the last drawn one, and a
                // skipped first or last scan loses its cap.
                if (scanBottom <= ZoomYMin || scanTop >= ZoomYMax) {
                    continue;
                }
                int topTime = ModelToViewY(scanTop);
                int bottomTime = ModelToViewY(scanBottom);
                if (i == 0) {
                    b.DrawLine(color, reachMassLeft, topTime, reachMassRight, topTime, false, PeakLineWidth);
                }
                if (i == peak.Count - 1) {
                    b.DrawLine(color, reachMassLeft, bottomTime, reachMassRight, bottomTime, false, PeakLineWidth);
                }
                if (prevScanTop != -1) {
                    b.DrawLine(color, prevReachMassSard, prevScanTop, reachMassCenter, topTime, true, PeakLineWidth);
                    b.DrawLine(color, prevReachMassLeft, prevScanTop, reachMassLeft, topTime, false, PeakLineWidth);
                    b.DrawLine(color, prevReachMassRight, prevScanTop, reachMassRight, topTime, false, PeakLineWidth);
                }
                b.DrawLine(color, reachMassCenter, topTime, reachMassCenter, bottomTime, true, PeakLineWidth);
                b.DrawLine(color, reachMassLeft, topTime, reachMassLeft, bottomTime, false, PeakLineWidth);
                b.DrawLine(color, reachMassRight, topTime, reachMassRight, bottomTime, false, PeakLineWidth);
                // The next scan's connecting lines start from this scan's bottom time, so
                // consecutive scans form one continuous outline.
                prevScanTop = bottomTime;
                prevReachMassSard = reachMassCenter;
                prevReachMassLeft = reachMassLeft;
                prevReachMassRight = reachMassRight;
            }
        }

        /// <summary>
        /// Paints the analytical grid of the plot's window.
        /// </summary>
        protected void PaintGrid() {
            // For each axis, the first tic array is drawn whenever a grid is enabled, and the
            // second only with FullGrid. The zero lines are then drawn at model value 0 on either
            // axis, wherever that lands, even off the bitmap.
            if (ViewerMainPanel.HeatMap.XTics != null && ViewerMainPanel.HeatMap.VerticalGrid != GridType.NoGrid) {
                Color gridColor = ViewerMainPanel.HeatMap.VerticalGridColor;
                double[][] xt = ViewerMainPanel.HeatMap.XTics;
                foreach (int x in xt[0].Select(ModelToViewX)) {
                    int ix = x;
                    backBuffer.DrawLine(gridColor, ix, 0, ix, Height - 1, true, ViewerMainPanel.HeatMap.VerticalGridWidth);
                }
                if (ViewerMainPanel.HeatMap.VerticalGrid == GridType.FullGrid) {
                    foreach (int x in xt[1].Select(ModelToViewX)) {
                        int ix = x;
                        backBuffer.DrawLine(gridColor, ix, 0, ix, Height - 1, true, ViewerMainPanel.HeatMap.VerticalGridWidth);
                    }
                }
            }

            if (ViewerMainPanel.HeatMap.YTics != null && ViewerMainPanel.HeatMap.HorizontalGrid != GridType.NoGrid) {
                Color gridColor = ViewerMainPanel.HeatMap.HorizontalGridColor;
                double[][] yt = ViewerMainPanel.HeatMap.YTics;
                foreach (int y in yt[0].Select(ModelToViewY)) {
                    int iy = y;
                    backBuffer.DrawLine(gridColor, 0, iy, Width - 1, iy, true, ViewerMainPanel.HeatMap.HorizontalGridWidth);
                }
                if (ViewerMainPanel.HeatMap.HorizontalGrid == GridType.FullGrid) {
                    foreach (int y in yt[1].Select(ModelToViewY)) {
                        int iy = y;
                        backBuffer.DrawLine(gridColor, 0, iy, Width - 1, iy, true, ViewerMainPanel.HeatMap.HorizontalGridWidth);
                    }
                }
            }

            if (ViewerMainPanel.HeatMap.HorizontalZeroVisible) {
                Color zc = ViewerMainPanel.HeatMap.HorizontalZeroColor;
                int zy = ModelToViewY(0);
                backBuffer.DrawLine(zc, 0, zy, Width - 1, zy, false, ViewerMainPanel.HeatMap.HorizontalZeroWidth);
            }
            if (ViewerMainPanel.HeatMap.VerticalZeroVisible) {
                Color zc = ViewerMainPanel.HeatMap.VerticalZeroColor;
                int zx = ModelToViewX(0);
                backBuffer.DrawLine(zc, zx, 0, zx, Height - 1, false, ViewerMainPanel.HeatMap.VerticalZeroWidth);
            }
        }

        /// <summary>
        /// Linear map in which ZoomXMin goes to 0 and ZoomXMax to Width, one past the last pixel.
        /// For example, with a window of 400–1400 and Width 500, m/z 900 maps to 250.
        /// </summary>
        protected int ModelToViewX(double m) {
            return (int)Math.Round((m - ZoomXMin)/(ZoomXMax - ZoomXMin)*Width);
        }

        /// <summary>
        /// Flipped so that ZoomYMin lands on the bottom row (Height − 1) and ZoomYMax on −1. For
        /// example, with a window of 0–100 and Height 200, t = 25 gives 50 and then 149.
        /// </summary>
        protected int ModelToViewY(double t) {
            int y = (int)Math.Round((t - ZoomYMin)/(ZoomYMax - ZoomYMin)*Height);
            return Height - y - 1;
        }

        /// <summary>
        /// Unrounded inverse of ModelToViewX. With a window of 400–1400 and Width 500, x = 250
        /// gives 900.
        /// </summary>
        public double ViewToModelX(int x) {
            return ZoomXMin + x * (ZoomXMax - ZoomXMin) / Width;
        }

        /// <summary>
        /// Undoes the flip, then scales. With a window of 0–100 and Height 200, y = 149 becomes 50
        /// and maps back to 25.
        /// </summary>
        public float ViewToModelY(int y) {
            y = Height - 1 - y;
            return (float)(ZoomYMin + y*(ZoomYMax - ZoomYMin)/Height);
        }
    }
}
