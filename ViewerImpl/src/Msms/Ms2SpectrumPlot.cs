/*
 * Hosts an MS2 spectrum graph in a WinForms plot control, with numeric axes around it and a top
 * area holding a spectrum header and one sequence plot per peptide hit. ProvideMs2Data reads the
 * viewer's MS2 selection and returns at most three Spectra, each built from filtered MSMS data,
 * the raw file, and the first and second hits found in the "combined" folder beside the raw file.
 * Combined data and the protein set are held in static fields shared by every instance and
 * reloaded only when that folder changes. Zooming the top or bottom axis copies the range to the
 * other axis and into the graph. UpdateTopPanel creates peptide plots keyed by spectrum index and
 * PeptideId, and UpdateData refreshes them when a plot or the header raises Changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BasicLib.Forms.Axis;
using BasicLib.Forms.Scatter;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Forms.Ms2;
using MaxQuant2.Search;
using MsLib.Analyzer;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using Rawfiles;
using Utils;
using Utils.Forms.Basic;
using ViewerImpl.Forms;
using ViewerImpl.SpectrumView;

namespace ViewerImpl.Msms
{
    public class Ms2SpectrumPlot : BasePlot
    {
        /// <summary>
        /// Tag passed to Logger.Debug and Logger.Warn so messages from this control can be told
        /// apart.
        /// </summary>
        private const string classname = "Ms2SpectrumPlot";

        /// <summary>
        /// Static, so every instance shares it; LoadCombinedData clears it when the combined folder
        /// changes, and LoadProteinSet recreates it on the next use.
        /// </summary>
        private static ProteinSet proteinSet;
        /// <summary>
        /// Folder the static caches belong to; LoadCombinedData compares each requested folder
        /// against it to decide whether the cached CombinedData can be reused.
        /// </summary>
        private static string combinedPath;
        private static CombinedData combinedData;
        /// <summary>
        /// Holds only spectrumHeader, added in the constructor; UpdateData reads it as legends[0],
        /// and the color and width setters walk it.
        /// </summary>
        private readonly List<SpectrumHeader> legends;
        /// <summary>
        /// Starts with the designer peptidePlot only; UpdateTopPanel replaces the whole list, and
        /// GetPeptidePlot searches it by Reference.
        /// </summary>
        private List<PeptidePlot> peptidePlots;

        private Ms2SpectrumPanel spectrumPanel;
        private TableLayoutPanel topContainer;
        private SpectrumHeader spectrumHeader;
        private TableLayoutPanel peptidePlotPanel;
        private PeptidePlot peptidePlot;
        private ViewerMainPanel _viewerMainPanel;
        /// <summary>
        /// With FullZoom set, UpdateRange stores the full m/z range here and AdjustXAxis uses it
        /// instead of the spectrum panel's current XMin/XMax.
        /// </summary>
        private double _xMax;
        private double _xMin;
        private bool _fullZoom;
        private Image _surfaceImage;

        /// <summary>
        /// Gets or sets the viewer main panel providing the MS2 selection
        /// </summary>
        public ViewerMainPanel ViewerMainPanel
        {
            private get { return _viewerMainPanel; }
            set { _viewerMainPanel = value; }
        }

        /// <summary>
        /// Gets or sets SpectrumPlot XMax
        /// if FullZoom is true, XMax is total max value
        /// </summary>
        public double XMax
        {
            private get { return _xMax; }
            set { _xMax = value; }
        }

        /// <summary>
        /// Gets or sets SpectrumPlot XMin
        /// if FullZoom is true, Xmin is total min value
        /// </summary>
        public double XMin
        {
            private get { return _xMin; }
            set { _xMin = value; }
        }

        /// <summary>
        /// Gets or set FullZoom status
        /// if true, XMax and XMin are total
        /// </summary>
        public bool FullZoom
        {
            private get { return _fullZoom; }
            set { _fullZoom = value; }
        }

        /// <summary>
        /// Gets chromatogram plot surface image
        /// </summary>
        public Image SurfaceImage
        {
            get { return _surfaceImage; }
            set { _surfaceImage = value; }
        }

        #region CONSTRUCTOR

        private IContainer components = null;

        /// <summary>
        /// InitializeComponent must run first because every statement below uses spectrumPanel,
        /// peptidePlot or spectrumHeader, which it creates.
        /// </summary>
        public Ms2SpectrumPlot()
            : base()
        {
            InitializeComponent();

            // Initial settings
            spectrumPanel.SpectrumPlot = this;
            // Seeding both lists with the designer controls lets FillColor, BackColor, LineColor
            // and LineWidth reach them before UpdateTopPanel has built any plots.
            peptidePlots = new List<PeptidePlot> { peptidePlot };
            legends = new List<SpectrumHeader> { spectrumHeader };

            ResizeRedraw = true;

            topbottomContainer.Panel1Collapsed = false;

            // The top and bottom axes copy each other's zoom window so both always show the same
            // m/z range, and both also feed UpdateZoomHorizontal, which moves the graph to that
            // range.
            TopAxis.GetView().OnZoomChange +=
                new ZoomChangeHandler(UpdateZoomBottom);
            BottomAxis.GetView().OnZoomChange +=
                new ZoomChangeHandler(UpdateZoomTop);
            TopAxis.GetView().OnZoomChange +=
                new ZoomChangeHandler(UpdateZoomHorizontal);
            BottomAxis.GetView().OnZoomChange +=
                new ZoomChangeHandler(UpdateZoomHorizontal);

            // Plots cloned in UpdateTopPanel get this same Changed handler, so any peptide plot
            // can trigger a refresh.
            peptidePlot.Changed += UpdateData;
            peptidePlot.HighlightFragment +=
                new HighlightEvent(spectrumPanel.HighlightFragment);
            SpectrumHeader.Changed += UpdateData;

            // Double-clicking the m/z axis resets the zoom to the graph's own mass range.
            BottomAxis.DoubleClick +=
                BottomAxisOnDoubleClick;
        }

        /// <summary>
        /// Passes NaN for both bounds to SetMassRange, then reads the graph's resulting MinMz and
        /// MaxMz back and runs them through UpdateRange so the axes match the graph.
        /// </summary>
        private void BottomAxisOnDoubleClick(
            object sender,
            EventArgs eventArgs
        )
        {
            SpectrumPanel.Graph.SetMassRange(
                double.NaN,
                double.NaN
            );
            UpdateRange(
                SpectrumPanel.Graph.MinMz,
                SpectrumPanel.Graph.MaxMz);
        }
        #endregion

        #region PROPERTY

        /// <summary>
        /// Gets Ms2SpectrumPanel
        /// </summary>
        public Ms2SpectrumPanel SpectrumPanel
        {
            get { return spectrumPanel; }
        }

        /// <summary>
        /// Gets SpectrumHeader
        /// </summary>
        public SpectrumHeader SpectrumHeader
        {
            get { return spectrumHeader; }
        }

        /// <summary>
        /// Gets PeptidePlot
        /// </summary>
        public PeptidePlot PeptidePlot
        {
            get { return peptidePlot; }
        }

        /// <summary>
        /// Sets whether SpectrumHeader is visible or not
        /// </summary>
        public bool IsSpectrumHeaderVisible
        {
            set { spectrumHeader.Visible = value; }
        }

        /// <summary>
        /// Hides or shows the whole panel holding every peptide plot, not only the designer one.
        /// </summary>
        public bool IsPeptidePlotVisible
        {
            set { peptidePlotPanel.Visible = value; }
        }

        /// <summary>
        /// Gets or sets the panel shown in the TopPanel<para/>
        /// setting null collapses the TopPanel
        /// </summary>
        /// <remarks>
        /// previous TopPanel is not deleted
        /// </remarks>
        public Control TopPanel
        {
            // Returns topContainer, which is null after a control other than a TableLayoutPanel
            // has been set, because the setter uses an "as" cast.
            get { return topContainer; }
            set
            {
                // Null only collapses Panel1; the controls already in it stay there.
                if (value == null)
                {
                    topbottomContainer.Panel1Collapsed = true;
                }
                else
                {
                    // Removes the previous top control from the panel without disposing it.
                    topbottomContainer.Panel1.Controls.Clear();

                    topContainer = value as TableLayoutPanel;
                    // The minimum size is only ever lowered: with Panel1MinSize 50 and a new
                    // control whose minimum height is 30, both the minimum size and the splitter
                    // distance become 30, while a control taller than 50 leaves them unchanged.
                    if (value.MinimumSize.Height < topbottomContainer.Panel1MinSize)
                    {
                        topbottomContainer.Panel1MinSize = value.MinimumSize.Height;
                        topbottomContainer.SplitterDistance = value.MinimumSize.Height;
                    }
                    topbottomContainer.Panel1.Controls.Add(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the background color for the drawpanel
        /// </summary>
        public Color FillColor
        {
            // The setter recolors the spectrum panel, every peptide plot currently in the list and
            // the header; plots created later by cloning take the template plot's colors instead.
            get { return spectrumPanel.BackColor; }
            set
            {
                spectrumPanel.BackColor = value;
                foreach (var item in peptidePlots)
                {
                    item.FillColor = value;
                }
                foreach (var item in legends)
                {
                    item.FillColor = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the background color for this control.
        /// </summary>
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                // The axis fields and both lists are null until construction has assigned them, so
                // each is checked before it is used.
                if (topAxis != null) topAxis.BackColor = value;
                if (bottomAxis != null) bottomAxis.BackColor = value;
                if (leftAxis != null) leftAxis.BackColor = value;
                if (rightAxis != null) rightAxis.BackColor = value;
                base.BackColor = value;
                if (peptidePlots != null)
                {
                    foreach (var plot in peptidePlots)
                    {
                        plot.BackColor = value;
                    }
                }
                if (legends != null)
                {
                    foreach (var plot in legends)
                    {
                        plot.BackColor = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the color for the all lines
        /// </summary>
        public override Color LineColor
        {
            // The getter reads only the bottom axis; the setter colors the four axes, the peptide
            // plots and the header, but not the spectrum panel.
            get
            {
                return bottomAxis.ForeColor;
            }
            set
            {
                if (topAxis != null) topAxis.ForeColor = value;
                if (bottomAxis != null) bottomAxis.ForeColor = value;
                if (leftAxis != null) leftAxis.ForeColor = value;
                if (rightAxis != null) rightAxis.ForeColor = value;
                if (peptidePlots != null)
                {
                    foreach (var plot in peptidePlots)
                    {
                        plot.ForeColor = value;
                    }
                }
                if (legends != null)
                {
                    foreach (var plot in legends)
                    {
                        plot.ForeColor = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the border width for all axes
        /// </summary>
        public float LineWidth
        {
            // The getter reports the bottom axis only; the setter writes to all four axis views
            // without null checks, so the axes must exist.
            get { return bottomAxis.GetView().LineWidth; }
            set
            {
                topAxis.GetView().LineWidth = value;
                bottomAxis.GetView().LineWidth = value;
                leftAxis.GetView().LineWidth = value;
                rightAxis.GetView().LineWidth = value;
                foreach (var item in peptidePlots)
                {
                    item.BorderWidth = value;
                }
                foreach (var item in legends)
                {
                    item.BorderWidth = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the length of the major ticks for all axes in pixels
        /// </summary>
        public int MajorTickLength
        {
            // Like the tick and font properties below, the getter returns the bottom axis value
            // and the setter copies one value to all four axis views.
            get { return bottomAxis.GetView().MajorTickLength; }
            set
            {
                topAxis.GetView().MajorTickLength = value;
                bottomAxis.GetView().MajorTickLength = value;
                leftAxis.GetView().MajorTickLength = value;
                rightAxis.GetView().MajorTickLength = value;
            }
        }

        /// <summary>
        /// Gets or sets the length of the minor ticks for all axes in pixels
        /// </summary>
        public int MinorTickLength
        {
            get { return bottomAxis.GetView().MinorTickLength; }
            set
            {
                topAxis.GetView().MinorTickLength = value;
                bottomAxis.GetView().MinorTickLength = value;
                leftAxis.GetView().MinorTickLength = value;
                rightAxis.GetView().MinorTickLength = value;
            }
        }

        /// <summary>
        /// Gets or sets the line width for the major ticks for all axes
        /// </summary>
        public float MajorTickLineWidth
        {
            get { return bottomAxis.GetView().MajorTickLineWidth; }
            set
            {
                topAxis.GetView().MajorTickLineWidth = value;
                bottomAxis.GetView().MajorTickLineWidth = value;
                leftAxis.GetView().MajorTickLineWidth = value;
                rightAxis.GetView().MajorTickLineWidth = value;
            }
        }
        /// <summary>
        /// Gets or sets the line width for the minor ticks for all axes
        /// </summary>
        public float MinorTickLineWidth
        {
            get { return bottomAxis.GetView().MinorTickLineWidth; }
            set
            {
                topAxis.GetView().MinorTickLineWidth = value;
                bottomAxis.GetView().MinorTickLineWidth = value;
                leftAxis.GetView().MinorTickLineWidth = value;
                rightAxis.GetView().MinorTickLineWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets the font size of numbers font for all axes
        /// </summary>
        public float NumbersFontSize
        {
            get { return bottomAxis.GetView().numbersFont.Size; }
            set
            {
                topAxis.GetView().numbersFont.Size = value;
                bottomAxis.GetView().numbersFont.Size = value;
                leftAxis.GetView().numbersFont.Size = value;
                rightAxis.GetView().numbersFont.Size = value;
            }
        }

        /// <summary>
        /// Gets or sets the font size of label font for all axes
        /// </summary>
        public float LabelFontSize
        {
            get { return bottomAxis.GetView().labelFont.Size; }
            set
            {
                topAxis.GetView().labelFont.Size = value;
                bottomAxis.GetView().labelFont.Size = value;
                leftAxis.GetView().labelFont.Size = value;
                rightAxis.GetView().labelFont.Size = value;
            }
        }

        /// <summary>
        /// Gets or sets numbers are displayed in bold style
        /// </summary>
        public bool NumbersFontBold
        {
            get { return bottomAxis.GetView().numbersFont.Bold; }
            set
            {
                topAxis.GetView().numbersFont.Bold = value;
                bottomAxis.GetView().numbersFont.Bold = value;
                leftAxis.GetView().numbersFont.Bold = value;
                rightAxis.GetView().numbersFont.Bold = value;
            }
        }

        /// <summary>
        /// Gets or sets labels are displayed in bold style
        /// </summary>
        public bool LabelFontBold
        {
            get { return bottomAxis.GetView().labelFont.Bold; }
            set
            {
                topAxis.GetView().labelFont.Bold = value;
                bottomAxis.GetView().labelFont.Bold = value;
                leftAxis.GetView().labelFont.Bold = value;
                rightAxis.GetView().labelFont.Bold = value;
            }
        }

        #endregion

        #region ABSTRACT METHOD IMPLEMENT

        /// <summary>
        /// Disposes the surface image and the static protein set, and forgets the static combined
        /// data and path; because these are shared, the next load from any instance rebuilds them.
        /// </summary>
        public void Dispose()
        {
            base.Dispose();
            if (SurfaceImage != null)
            {
                SurfaceImage.Dispose();
            }
            if (proteinSet != null)
            {
                proteinSet.Dispose();
                proteinSet = null;
            }
            combinedData = null;
            combinedPath = null;
        }

        /// <summary>
        /// Drops the spectrum panel's data and disposes the cached surface image so the next paint
        /// draws it again.
        /// </summary>
        public void InvalidateData()
        {
            spectrumPanel.InvalidateData();
            if (SurfaceImage != null)
            {
                SurfaceImage.Dispose();
            }
        }

        #endregion

        #region PROVIDE MS2 DATA

        /// <summary>
        /// Get current selected MS2 data<para/>
        /// Return no more than three spectra
        /// </summary>
        public IList<Spectra> ProvideMs2Data()
        {
            // Returns null rather than an empty list when there is no main panel or nothing is
            // selected.
            if (ViewerMainPanel == null) return null;

            IList<Spectra> dataList = null;
            Ms2Selection ms2Selection = ViewerMainPanel.Ms2Selection;

            // Each selection entry pairs an index into the raw file's Ms2ScanNumbers (Item1) with
            // a precursor index (Item2).
            if (ms2Selection.Any())
            {
                foreach (var ms2 in ms2Selection.GetSelection())
                {
                    Run run = ViewerMainPanel.Run;
                    // A missing Run stops the loop and returns whatever spectra were collected so
                    // far.
                    if (run == null) { return dataList; }
                    var rawFilePath = run.RawFilePath;
                    var rawFile = run.GetPosLayer().RawFileLayer;
                    //combinedData와 rawdata에서 MS2 데이터를 각각 불러오고, 이를 합하여 하나의 Spectra객체를 얻어냄
                    if (dataList == null)
                    {
                        dataList = new List<Spectra>();
                    }
                    dataList.Add(
                        ProvideMs2Data(
                            rawFile.Ms2ScanNumbers[ms2.Item1],
                            ms2.Item2,
                            run.GetPosLayer(), rawFilePath
                        )
                    );
                    // Stops once three spectra have been added, the first moment Count exceeds 2.
                    if (dataList.Count > 2) break;
                }
            }

            // Numbers the hits one after another across all spectra, so hits in the first spectrum
            // with two hits get 0 and 1 and a hit in the second gets 2. UpdateTopPanel and
            // UpdateData key plots by (spectrum index, PeptideId), and GetAnnotations filters by
            // these ids.
            if (dataList != null)
            {
                var n = 0;
                foreach (var spectra in dataList)
                {
                    foreach (var hit in spectra.Hits)
                    {
                        hit.PeptideId = n++;
                    }
                }
            }

            return dataList;
        }

        /// <summary>
        /// A scan with exactly one precursor reads from MsmsData; a scan with any other precursor
        /// count reads from MsmsDataMsx.
        /// </summary>
        public Spectra ProvideMs2Data(int scanNumber, byte precursor, RunLayer run, string rawFilePath)
        {
            var rawFile = run.RawFileLayer;
            var index = rawFile.GetMs2IndexFromScanNumber(scanNumber);
            var msmsData = rawFile.GetPrecursorCount(index) == 1 ? run.MsmsData : run.MsmsDataMsx;
            return ProvideMs2Data(scanNumber, precursor, rawFile, rawFilePath, msmsData);
        }

        /// <summary>
        /// Builds one Spectra in a fixed order: the filtered MSMS spectrum, raw metadata and
        /// spectrum, fragment settings chosen by the mass analyzer read from the raw file, then up
        /// to two peptide hits. GetRawData must come before the settings lookup because it sets
        /// MassAnalyzer.
        /// </summary>
        private static Spectra ProvideMs2Data(int scanNumber, byte precursor, Rawfiles.RawFileLayer rawFile, string rawFilePath, MsmsData msmsData)
        {
            // For a raw file at data\run1.raw, the folder is data\combined.
            var combinedPath = Path.Combine(Path.GetDirectoryName(rawFilePath), "combined");
            var cdata = LoadCombinedData(combinedPath);
            var mqpar = cdata.GetMqParams();

            var spectra1 = new Spectra
            {
                ScanNumber = scanNumber,
                PrecursorIndex = precursor,
            };
            try
            {
                // On success the filtered spectrum becomes Spectrum[0] and the raw spectrum added
                // by GetRawData follows it; on failure only the raw spectrum is present.
                spectra1.Spectrum.Add(
                    ViewerUtil.GetFilteredMs2Spectrum(
                        spectra1.ScanNumber,
                        spectra1.PrecursorIndex,
                        msmsData,
                        out _,
                        out _)
                );
            }
            catch (Exception)
            {
                Logger.Debug(classname, "Can not find MsmsData");
            }
            GetRawData(rawFile, spectra1);
            //Setting MqParams
            if (mqpar != null)
            {
                spectra1.FragmentSpectrumSettings = mqpar.GetFragmentSpectrumSettings(
                    spectra1.MassAnalyzer.ToString());
            }
            //Setting Spectra
            spectra1.RawFileName = Path.GetFileNameWithoutExtension(rawFilePath);
            spectra1.RawFilePath = rawFilePath;
            spectra1.CombinedPath = combinedPath;
            // The stylesheet is static, so the tolerance of the most recently loaded spectrum
            // applies to everything drawn with it.
            StyleConstant.stylesheet.Tolerance = spectra1.FragmentSpectrumSettings.Tolerance.Value;
            // An empty array stands in when no parameters were loaded, so later code can read
            // FixedModifications without checking for null.
            spectra1.FixedModifications = mqpar != null ? mqpar.fixedModifications : new string[0];

            try
            {
                // The first and second hits are fetched in separate try blocks so that a failure
                // on one still lets the other be added; Hits therefore ends with zero, one or two
                // entries.
                var hit1 = cdata.GetMsmsHit(
                    mqpar,
                    spectra1.RawFileName,
                    spectra1.ScanNumber,
                    spectra1.PrecursorIndex
                );
                AddToSpectra(cdata, spectra1, mqpar, hit1);
            }
            catch (Exception e)
            {
                Logger.Warn(classname, e.Message);
            }

            try
            {
                var hit2 = cdata.GetSecondMsmsHit(
                    mqpar,
                    spectra1.RawFileName,
                    spectra1.ScanNumber,
                    spectra1.PrecursorIndex
                );
                AddToSpectra(cdata, spectra1, mqpar, hit2);
            }
            catch (Exception e)
            {
                Logger.Warn(classname, e.Message);
            }

            GC.Collect();
            return spectra1;
        }

        /// <summary>
        /// A null hit adds nothing. Otherwise the hit is added first, so a later failure looking up
        /// proteins or genes is only logged and leaves a hit without protein details.
        /// </summary>
        private static void AddToSpectra(CombinedData cdata, Spectra spectra1, MaxQuantParams mqpar, MsmsHit hit)
        {
            if (hit != null)
            {
                var peptide = cdata.GetPeptide(hit);
                var peptideHit = new PeptideHit(
                    peptide.Sequence, hit, mqpar.fixedModifications)
                {
                    Mass = peptide.Mass,
                    Visible = true,
                };
                spectra1.Hits.Add(peptideHit);
                // Relies on the static combinedPath that LoadCombinedData set earlier in the same
                // ProvideMs2Data call.
                var ps = LoadProteinSet();
                try
                {
                    if (ps != null)
                    {
                        peptideHit.ProteinIDs = peptide
                            .GetProteinIds(cdata, ps);
                        peptideHit.ProteinNames = peptide
                            .GetProteinNames(cdata, ps);
                        peptideHit.GeneNames = peptide
                            .GetGeneNames(cdata, ps);
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(classname, e.Message);
                }
            }
        }

        /// <summary>
        /// With no open raw file layer, the overload below opens one from spectra.RawFilePath. Any
        /// failure shows a message box and leaves whichever metadata fields were already set.
        /// </summary>
        private static void GetRawData(
            RawFileLayer rawFile,
            Spectra spectra)
        {
            if (rawFile == null)
            {
                GetRawData(spectra);
                return;
            }

            try
            {
                var index = rawFile.GetMs2IndexFromScanNumber(spectra.ScanNumber);
                spectra.NumPrecursors = rawFile.GetPrecursorCount(index);
                spectra.SignalType = rawFile.GetMs2SignalType(index);
                spectra.MassAnalyzer =
                    MassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(index));
                // The fragmentation types are stored per precursor, so PrecursorIndex selects the
                // entry for this precursor.
                spectra.FragmentationType =
                    FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(index)[spectra.PrecursorIndex]);

                spectra.Spectrum.Add(
                    ViewerUtil.GetMs2Spectrum(index, rawFile));
            }
            catch (Exception)
            {
                MessageBox.Show(
                    "Try to access raw file index " +
                    spectra.RawFilePath +
                    " scannumber: " + spectra.ScanNumber +
                    " precursor: " + spectra.PrecursorIndex);
            }
        }

        /// <summary>
        /// Opens a temporary Run for the spectrum's raw file path and disposes its raw file layer
        /// once the data has been read.
        /// </summary>
        private static void GetRawData(Spectra spectra)
        {
            if (spectra != null)
            {
                Run run = new Run(spectra.RawFilePath);
                RawFileLayer rawFile = run.GetPosLayer().RawFileLayer;
                GetRawData(rawFile, spectra);
                rawFile.Dispose();
            }
        }
        //Provide methods

        private static ProteinSet LoadProteinSet()
        {
            // Loads the set lazily from the "ps" folder under combinedPath and keeps it until the
            // folder changes or Dispose runs.
            return proteinSet ??
                   (proteinSet = new ProteinSet(combinedPath + "\\ps"));
        }

        private static CombinedData LoadCombinedData(
            string combinedFolder)
        {
            // A new or different folder invalidates both caches; loading runs from the same folder
            // twice reuses the first CombinedData, while switching folders rebuilds it and later
            // the protein set.
            if ((string.IsNullOrEmpty(combinedPath) ||
                 combinedPath != combinedFolder))
            {
                combinedPath = combinedFolder;
                combinedData = null;
                proteinSet = null;
            }
            return combinedData ??
                   (combinedData = new CombinedData(combinedPath));
        }
        #endregion

        #region SPECTRUM PLOT

        /// <summary>
        /// Returns tick values computed for the bottom axis at its current pixel size, or null when
        /// there is no axis; GetYTic does the same for the left axis.
        /// </summary>
        internal double[][] GetXTic()
        {
            if (bottomAxis != null)
                return bottomAxis.GetView().GetTics(bottomAxis.Width, bottomAxis.Height);
            return null;
        }

        internal double[][] GetYTic()
        {
            if (leftAxis != null)
                return leftAxis.GetView().GetTics(leftAxis.Width, leftAxis.Height);
            return null;
        }

        /// <summary>
        /// Sets the bottom axis to the zoom window reported by the top axis; UpdateZoomTop is the
        /// reverse.
        /// </summary>
        private void UpdateZoomBottom(object source, double min, double max)
        {
            if (bottomAxis != null)
            {
                bottomAxis.GetView().ZoomMin = min;
                bottomAxis.GetView().ZoomMax = max;
                bottomAxis.Invalidate();
            }
        }

        private void UpdateZoomTop(object source, double min, double max)
        {
            if (topAxis != null)
            {
                topAxis.GetView().ZoomMin = min;
                topAxis.GetView().ZoomMax = max;
                topAxis.Invalidate();
            }
        }

        /// <summary>
        /// FullZoom is cleared only when both ends differ from the total range; with total 100–2000
        /// and zoom 100–1500 the minimum still matches, so FullZoom keeps its value. The graph then
        /// gets the new mass range and is laid out and repainted with its children.
        /// </summary>
        private void UpdateZoomHorizontal(object source, double min, double max)
        {
            var n = source as NumericAxis;
            if (n != null &&
                (n.GetView().TotalMax != n.GetView().ZoomMax
                 && n.GetView().TotalMin != n.GetView().ZoomMin))
            {
                FullZoom = false;
            }
            spectrumPanel.Graph.SetMassRange(min, max);
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate(true);
        }

        /// <summary>
        /// Does nothing until the spectrum panel holds spectra. A header source reloads legends[0]
        /// with the current spectra; a peptide plot source refreshes the plots of every spectrum.
        /// </summary>
        private void UpdateData(object source, EventArgs e)
        {
            if (spectrumPanel != null &&
                spectrumPanel.Spectra != null)
            {
                if (source is SpectrumHeader)
                {
                    var sh = legends[0];
                    sh.InvalidateData();
                    sh.Spectra = spectrumPanel.Spectra;
                    sh.Invalidate();
                }

                for (var i = 0;
                         i < spectrumPanel.Spectra.Count;
                         i++)
                {
                    var spectra = spectrumPanel.Spectra[i];
                    if (spectra == null) continue;
                    if (source is PeptidePlot)
                    {
                        // j is bounded by both the total plot count and this spectrum's hit count,
                        // and each plot is found by (spectrum index, PeptideId) rather than by
                        // position.
                        for (var j = 0;
                                 j < peptidePlots.Count
                                 && j < spectra.Hits.Count;
                                 j++)
                        {
                            //같은 scanNumber, precursor이더라도 결과가 둘이상이면 다른 아이디가 붙음
                            var reference = new PairC<int, int>(i,
                                spectra.Hits[j].PeptideId);
                            var pp = GetPeptidePlot(reference);
                            if (pp == null) continue;
                            pp.Sequence = spectra.Hits[j].Sequence;
                            pp.Unit = spectra.FragmentSpectrumSettings.Tolerance.Unit;
                            pp.VarMods = spectra.Hits[j].VarMods;
                            pp.FixedMods = spectra.Hits[j].FixMods;
                            pp.FragmentType = spectra.FragmentationType;
                            pp.Annotations = GetAnnotations(
                                spectra.Hits[j].PeptideId,
                                SpectrumPanel.Graph
                            );
                            // Color.Empty makes the plot take its background from its parent
                            // again.
                            pp.BackColor = Color.Empty;
                            pp.Invalidate();
                        }
                    }
                }
            }
        }
        #endregion

        #region MODIFIER

        /// <summary>
        /// Maps a position to its axis field and sets that axis's total range; a position with no
        /// case leaves every axis unchanged. UpdateZoomAxis does the same for the zoom range.
        /// </summary>
        private void UpdateTotalAxis(AxisPositioning orientation,
                                     double totalmin, double totalmax)
        {
            NumericAxis axis = null;
            switch (orientation)
            {
                case AxisPositioning.Top:
                    axis = topAxis;
                    break;
                case AxisPositioning.Bottom:
                    axis = bottomAxis;
                    break;
                case AxisPositioning.Left:
                    axis = leftAxis;
                    break;
                case AxisPositioning.Right:
                    axis = rightAxis;
                    break;
            }

            if (axis != null)
            {
                var nax = axis;
                nax.GetView().TotalMin = totalmin;
                nax.GetView().TotalMax = totalmax;
            }
        }
        private void UpdateZoomAxis(AxisPositioning orientation,
                                    double zoommin, double zoommax)
        {
            NumericAxis axis = null;
            switch (orientation)
            {
                case AxisPositioning.Top:
                    axis = topAxis;
                    break;
                case AxisPositioning.Bottom:
                    axis = bottomAxis;
                    break;
                case AxisPositioning.Left:
                    axis = leftAxis;
                    break;
                case AxisPositioning.Right:
                    axis = rightAxis;
                    break;
            }

            if (axis != null)
            {
                var nax = axis;
                nax.GetView().ZoomMin = zoommin;
                nax.GetView().ZoomMax = zoommax;
            }
        }

        /// <summary>
        /// Update Ms2SpectrumPanel Range and axis
        /// </summary>
        public void UpdateRange(double min, double max)
        {
            // With FullZoom set, the given range is remembered in XMin/XMax and applied as the
            // full range; otherwise the axes follow the spectrum panel's own XMin/XMax.
            spectrumPanel.Graph.SetMassRange(min, max);
            //Setting Min, Max and ZoomMin, ZoomMax

            if (FullZoom)
            {
                XMin = min;
                XMax = max;
                if (topAxis != null)
                {
                    topAxis.GetView().UpdateRange(XMin, XMax, FullZoom);
                }
                if (bottomAxis != null)
                {
                    bottomAxis.GetView().UpdateRange(XMin, XMax, FullZoom);
                }
            }
            else
            {
                if (topAxis != null)
                {
                    topAxis.GetView().UpdateRange(
                        spectrumPanel.XMin, spectrumPanel.XMax, true);
                }
                if (bottomAxis != null)
                {
                    bottomAxis.GetView().UpdateRange(
                        spectrumPanel.XMin, spectrumPanel.XMax, true);
                }
                FullZoom = false;
            }
        }

        /// <summary>
        /// Update SpectrumPanel YSize value
        /// </summary>
        private void UpdateYSize(double ymin, double ymax, double leftMin, double leftMax)
        {
            SpectrumPanel.YMin = ymin;
            SpectrumPanel.YMax = ymax;
            SpectrumPanel.LeftMin = leftMin;
            SpectrumPanel.LeftMax = leftMax;
        }
        #endregion

        #region AdjustAxis

        /// <summary>
        /// Adjust intensity axis values by the given <c>ymin</c> &amp; <c>ymax</c>
        /// </summary>
        public void AdjustIntensityAxis(double ymin, double ymax)
        {
            // A zero maximum resets both intensity axes to NaN ranges. Otherwise the right axis
            // spans 0 to ymax × 1.2 and the left spans 0 to 120, so 100 on the left lines up with
            // the original ymax: ymax 5000 gives a right axis of 0–6000. Any ymin passed in is
            // replaced by 0.
            if (ymax == 0)
            {
                UpdateTotalAxis(
                    AxisPositioning.Right,
                    double.NaN,
                    double.NaN);
                UpdateZoomAxis(
                    AxisPositioning.Right,
                    double.NaN,
                    double.NaN);

                UpdateTotalAxis(
                    AxisPositioning.Left,
                    double.NaN,
                    double.NaN);
                UpdateZoomAxis(
                    AxisPositioning.Left,
                    double.NaN,
                    double.NaN);
            }
            else
            {
                ymax *= 1.2;
                ymin = 0;
                UpdateTotalAxis(
                    AxisPositioning.Right,
                    ymin,
                    ymax);
                UpdateZoomAxis(
                    AxisPositioning.Right,
                    ymin, ymax);

                UpdateTotalAxis(
                    AxisPositioning.Left,
                    ymin,
                    120);
                UpdateZoomAxis(
                    AxisPositioning.Left,
                    ymin, 120);
            }
            // The left axis's zoom values are read back after the update, so for a zero maximum
            // the panel receives NaN left bounds.
            UpdateYSize(
                ymin,
                ymax,
                leftAxis.GetView().ZoomMin,
                leftAxis.GetView().ZoomMax);
        }

        /// <summary>
        /// Adjust X Axis Value by <c>_spectraPanel.XMax</c> &amp; <c>_spectraPanel.XMin</c>
        /// </summary>
        public void AdjustXAxis()
        {
            // The bottom axis always gets both total and zoom ranges; the top axis gets its total
            // range only under FullZoom and otherwise only its zoom window.
            var xMin = spectrumPanel.XMin;
            var xMax = spectrumPanel.XMax;
            if (FullZoom)
            {
                xMin = XMin;
                xMax = XMax;
            }

            UpdateTotalAxis(AxisPositioning.Bottom, xMin, xMax);
            UpdateZoomAxis(AxisPositioning.Bottom, xMin, xMax);
            if (FullZoom)
            {
                UpdateTotalAxis(AxisPositioning.Top, xMin, xMax);
                UpdateZoomAxis(AxisPositioning.Top, xMin, xMax);
            }
            else
            {
                UpdateZoomAxis(AxisPositioning.Top, xMin, xMax);
            }
        }
        #endregion

        /// <summary>
        /// Overlap all peptides by using spectra list
        /// </summary>
        public void UpdateTopPanel(IList<Spectra> spectra)
        {
            // Reuses a plot whose Reference is (spectrum index, PeptideId) and otherwise clones
            // the designer template and hooks its Changed event. Null spectra are skipped, and
            // MultiplePeptide is set when there are several spectra or several hits in one.
            var newPp = new List<PeptidePlot>();
            for (var i = 0;
                     i < spectra.Count;
                     i++)
            {
                var spectrum = spectra[i];
                if (spectrum == null) continue;
                foreach (var hit in spectrum.Hits)
                {
                    var reference = new PairC<int, int>(i, hit.PeptideId);
                    var pp = GetPeptidePlot(reference);
                    if (pp == null)
                    {
                        pp = (PeptidePlot)peptidePlot.Clone();
                        pp.Reference = reference;
                        pp.Changed += UpdateData;
                    }
                    pp.Sequence = hit.Sequence;
                    pp.Unit = spectrum.FragmentSpectrumSettings.Tolerance.Unit;
                    pp.VarMods = hit.VarMods;
                    pp.FixedMods = hit.FixMods;
                    pp.FragmentType = spectrum.FragmentationType;
                    pp.Annotations = GetAnnotations(hit.PeptideId, SpectrumPanel.Graph);
                    pp.FillColor = Color.Transparent;
                    pp.Source = hit.PeptideId;
                    pp.MultipleGraph = spectra.Count > 1;
                    pp.MultiplePeptide = spectra.Count > 1 || spectrum.Hits.Count > 1;
                    newPp.Add(pp);
                }
            }
            // Plots missing from the new list are removed from the panel by the Clear below.
            peptidePlots = newPp;
            peptidePlotPanel.ColumnStyles.Clear();
            peptidePlotPanel.Controls.Clear();
            for (var i = 0;
                     i < peptidePlots.Count;
                     i++)
            {
                // Columns share the width equally: three plots get 33.3% each.
                peptidePlotPanel.ColumnStyles.Add(
                    new ColumnStyle(
                        SizeType.Percent,
                        100.0f / peptidePlots.Count));
                peptidePlotPanel.Controls.Add(peptidePlots[i], i, 0);
                peptidePlots[i].Invalidate(true);
            }
            peptidePlotPanel.Invalidate(true);
        }

        /// <summary>
        /// Only the highest-priority annotation of each peak is examined, and it is kept when its
        /// PeptideId collection contains the given id; a null graph gives an empty list.
        /// </summary>
        public static List<Annotation> GetAnnotations(
            int source,
            Graph graph
        )
        {
            var annotations = new List<Annotation>();
            if (graph == null) return annotations;
            foreach (var peak in graph.PeakList)
            {
                var a = peak.AnnotationWithHighestPriority();
                if (a != null && a.PeptideId.Contains(source))
                    annotations.Add(a);
            }
            return annotations;
        }

        /// <summary>
        /// Returns the plots found for the given references, skipping any reference that has no
        /// plot.
        /// </summary>
        private IEnumerable<PeptidePlot> GetPeptidePlots(
            IEnumerable<PairC<int, int>> references
        )
        {
            var result = new List<PeptidePlot>();
            foreach (var reference in references)
            {
                var pp = GetPeptidePlot(reference);
                if (pp != null)
                    result.Add(pp);
            }
            return result;
        }

        /// <summary>
        /// Returns the first plot whose Reference equals the given pair, or null when none does.
        /// </summary>
        private PeptidePlot GetPeptidePlot(PairC<int, int> reference)
        {
            if (peptidePlots.Count(x => reference.Equals(x.Reference)) == 0)
                return null;
            return peptidePlots.First(x => reference.Equals(x.Reference));
        }

        /// <summary>
        /// Calls OnChanged on every current plot with the same sender and arguments.
        /// </summary>
        public void PeptidePlotChanged(object o, EventArgs e)
        {
            foreach (var pp in peptidePlots)
            {
                pp.OnChanged(o, e);
            }
        }

        /// <summary>
        /// A null annotation is passed to every plot; otherwise only the plots named in the
        /// annotation's references receive it.
        /// </summary>
        public void HighlightPeptidePlot(Annotation annotation)
        {
            if (annotation == null)
            {
                foreach (var peptidePlot in peptidePlots)
                {
                    var pp = peptidePlot;
                    pp.OnHighlightSequence(annotation);
                }
            }
            else
            {
                foreach (var peptidePlot in GetPeptidePlots(annotation.References))
                {
                    var pp = peptidePlot;
                    if (pp != null)
                        pp.OnHighlightSequence(annotation);
                }
            }
        }

        /// <summary>
        /// Disposes the designer components container before handing disposal to the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the header in row 0 and the peptide plot panel in row 1 of topContainer inside
        /// the upper split panel, and the spectrum panel inside the base class's drawPanel.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            spectrumPanel = new Ms2SpectrumPanel();
            peptidePlotPanel = new TableLayoutPanel();
            peptidePlot = new PeptidePlot();
            topContainer = new TableLayoutPanel();
            spectrumHeader = new SpectrumHeader();
            ((ISupportInitialize)(topbottomContainer)).BeginInit();
            topbottomContainer.Panel1.SuspendLayout();
            topbottomContainer.SuspendLayout();
            peptidePlotPanel.SuspendLayout();
            topContainer.SuspendLayout();
            SuspendLayout();
            // 
            // topbottomContainer.Panel1
            // 
            topbottomContainer.Panel1.Controls.Add(topContainer);
            topbottomContainer.Panel1Collapsed = false;
            topbottomContainer.Size = new Size(679, 597);
            // 
            // spectrumPanel
            // 
            spectrumPanel.AnnotationStyle = AnnotationStyle.Standard;
            spectrumPanel.BackColor = Color.White;
            spectrumPanel.Dock = DockStyle.Fill;
            spectrumPanel.Graph = null;
            spectrumPanel.HorizontalGrid = GridType.None;
            spectrumPanel.HorizontalGridColor = Color.Empty;
            spectrumPanel.HorizontalGridWidth = 0;
            spectrumPanel.HorizontalZeroColor = Color.Empty;
            spectrumPanel.HorizontalZeroVisible = false;
            spectrumPanel.HorizontalZeroWidth = 0;
            spectrumPanel.Location = new Point(0, 0);
            spectrumPanel.Name = "spectrumPanel";
            spectrumPanel.ShowRecalibrationForm = false;
            spectrumPanel.Size = new Size(579, 405);
            spectrumPanel.Spectra = null;
            spectrumPanel.TabIndex = 3;
            spectrumPanel.VerticalGrid = GridType.None;
            spectrumPanel.VerticalGridColor = Color.Empty;
            spectrumPanel.VerticalGridWidth = 0;
            spectrumPanel.VerticalZeroColor = Color.Empty;
            spectrumPanel.VerticalZeroVisible = false;
            spectrumPanel.VerticalZeroWidth = 0;
            // 
            // peptidePlotPanel
            // 
            peptidePlotPanel.AutoSize = true;
            peptidePlotPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            peptidePlotPanel.Controls.Add(peptidePlot);
            peptidePlotPanel.Dock = DockStyle.Fill;
            peptidePlotPanel.Location = new Point(3, 9);
            peptidePlotPanel.Name = "peptidePlotPanel";
            peptidePlotPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            peptidePlotPanel.Size = new Size(673, 76);
            peptidePlotPanel.TabIndex = 1;
            // 
            // peptidePlot
            // 
            peptidePlot.AutoSize = true;
            peptidePlot.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            peptidePlot.BackColor = Color.White;
            peptidePlot.Dock = DockStyle.Fill;
            peptidePlot.ForeColor = Color.Black;
            peptidePlot.Location = new Point(3, 3);
            peptidePlot.Name = "peptidePlot";
            peptidePlot.Reference = null;
            peptidePlot.Size = new Size(667, 70);
            peptidePlot.TabIndex = 0;
            // 
            // topContainer
            // 
            topContainer.AutoSize = true;
            topContainer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            topContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            topContainer.Controls.Add(spectrumHeader, 0, 0);
            topContainer.Controls.Add(peptidePlotPanel, 0, 1);
            topContainer.Dock = DockStyle.Fill;
            topContainer.Location = new Point(0, 0);
            topContainer.Margin = new Padding(0);
            topContainer.Name = "topContainer";
            topContainer.RowStyles.Add(new RowStyle());
            topContainer.RowStyles.Add(new RowStyle());
            topContainer.Size = new Size(679, 88);
            topContainer.TabIndex = 0;
            // 
            // spectrumHeader
            // 
            spectrumHeader.AutoSize = true;
            spectrumHeader.BackColor = Color.White;
            spectrumHeader.Dock = DockStyle.Fill;
            spectrumHeader.ForeColor = Color.Black;
            spectrumHeader.Location = new Point(3, 3);
            spectrumHeader.Name = "spectrumHeader";
            spectrumHeader.Size = new Size(673, 1);
            spectrumHeader.TabIndex = 0;
            // 
            // Ms2SpectrumPlot
            // 
            Name = "Ms2SpectrumPlot";
            Size = new Size(679, 597);
            drawPanel.Controls.Add(spectrumPanel);
            topbottomContainer.Panel1.ResumeLayout(false);
            topbottomContainer.Panel1.PerformLayout();
            ((ISupportInitialize)(topbottomContainer)).EndInit();
            topbottomContainer.ResumeLayout(false);
            peptidePlotPanel.ResumeLayout(false);
            peptidePlotPanel.PerformLayout();
            topContainer.ResumeLayout(false);
            topContainer.PerformLayout();
            ResumeLayout(false);
        }
    }
}
