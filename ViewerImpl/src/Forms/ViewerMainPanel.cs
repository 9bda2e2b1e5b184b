/*
 * Loads mass-spectrometry runs on a background worker, lists them in a file table, and keeps the
 * heat map, the two info strips, the MS1 spectrum and the chromatogram in step with the chosen
 * file, ion polarity, MS1 scan and MS/MS selection. The file table's row order and the runs list
 * stay parallel, so selectedFileIndex addresses both, and Positive picks which layer of that run
 * every layer property returns. Toolbar handlers each check one item of a menu group, push the
 * setting to the heat map and invalidate it. Zoom events are wired both ways: the plane's
 * horizontal axis with the MS1 spectrum and its vertical axis with the chromatogram. Static
 * helpers turn an evidence record into the m/z values drawn as mass traces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Utils;
using BasicLib.Forms;
using BasicLib.Forms.Base;
using BasicLib.Forms.Colors;
using BasicLib.Forms.Table;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MaxQuant2.Features;
using MaxQuant2.Forms.Ms2;
using MaxQuant2.Realtime;
using MaxQuant2.Search;
using MsLib;
using MsLib.Data;
using MsLib.Fragment;
using MsLib.Mol;
using Rawfiles;
using ViewerImpl.Msms;

namespace ViewerImpl.Forms
{
    public partial class ViewerMainPanel : UserControl
    {
        /// <summary>
        /// Row of the file table and, in the same position, index into runs;
        /// RawFileSelectionChanged writes it and Run reads it. It starts at 0, so Run returns the
        /// first loaded run before any row has been selected.
        /// </summary>
        internal int selectedFileIndex;
        /// <summary>
        /// Index into the current layer's MS1 scans, or -1 for no scan. A file or polarity switch
        /// does not reset it: RawFileSelectionChanged and KeepSelectionsInLayer clamp it to the new
        /// layer's scan count instead.
        /// </summary>
        public int selectedMs1Index;

        /// <summary>
        /// InitializeComponent must run first because every later step uses the designer's
        /// controls. heatMap can read ColorScale here because colorsForm is created by its field
        /// initializer, which runs before the constructor body.
        /// </summary>
        public ViewerMainPanel()
        {
            InitializeComponent();
            Positive = true;
            Ms2Selection = new Ms2Selection();
            MassTraces = new List<double>();
            MassTraceColors = new List<Color>();
            // The designer leaves these back-references null; each embedded viewer reaches the
            // panel's run, layer and selection only through this reference.
            ms1SpectrumViewer.ViewerMainPanel = this;
            chromatogramViewer.ViewerMainPanel = this;
            threeDViewer.ViewerMainPanel = this;
            multiMapViewer.ViewerMainPanel = this;
            fileListForm = new FileListForm { TopMost = true};
            // The overlay, simulation and mass-info buttons are shown in every build type except
            // Full.
            loadPointsButton.Visible = Utils.BuildType.versionType != VersionType.Full;
            realtimeButton.Visible = Utils.BuildType.versionType != VersionType.Full;
            massInfoButton.Visible = Utils.BuildType.versionType != VersionType.Full;
            // One heat map is shared by the plane viewer, the time strip and the mass strip, so it
            // has to exist before either strip is built.
            heatMap = new HeatMapView {ColorScale = ColorScale, ViewerMainPanel = this};
            timeInfoStrip = new TimeInfoStrip();
            timeInfoStrip.GetView().Horizontal = false;
            timeInfoStrip.GetView().HeatMap = heatMap;
            timeInfoStrip.GetView().ViewerMainPanel = this;
            massInfoStrip = new MassInfoControl {HeatMap = heatMap, ViewerMainPanel = this};
            // The plane viewer hosts the heat map as its zoomable plane, with the time strip on
            // the vertical axis and the mass strip on the horizontal one.
            planeViewer.InitializeZoomablePlane(heatMap);
            planeViewer.InitializeVerticalInfoStrip(timeInfoStrip);
            planeViewer.InitializeHorizontalInfoStrip(massInfoStrip);
            planeViewer.OnHorizontalZoomChange += UpdateZoomHorizontal;
            planeViewer.OnVerticalZoomChange += UpdateZoomVertical;
            planeViewer.PerformLayout();
            // Grid selection is the only path that sets selectedFileIndex. Multi-select is off, so
            // GetSelectedRows holds at most one row.
            fileListForm.RawFilesDataGridView.SelectionChanged += RawFileSelectionChanged;
            fileListForm.RawFilesDataGridView.ColumnHeaderHeight = 22;
            fileListForm.RawFilesDataGridView.MultiSelect = false;
            fileListForm.LoadButton.Click += LoadRawFilesButtonClick;
            ms1SpectrumViewer.OnZoomChanged += UpdateZoomFromMs1;
            chromatogramViewer.OnZoomChanged += UpdateZoomFromChromatogram;
            // A change to the color scale rebuilds the heat-map image without reloading its data.
            ColorScale.OnColorChange += UpdateColor;
        }

        #region public members

        /// <summary>
        /// The setter also forwards the parameters to the heat map. CreateRawFileTable reads the
        /// value present when the table is first built, so only parameters set before the first
        /// load add the Slice and Experiment columns.
        /// </summary>
        public MaxQuantParams MaxQuantParams
        {
            get { return mqpar; }
            set { mqpar = value;
                heatMap.MaxQuantParams = mqpar;
            }
        }
        /// <summary>
        /// Counts paths already taken from the load queue, including a file whose Run is still
        /// being constructed, because WorkOnLoadQueue adds the path before calling LoadRawFileImpl.
        /// </summary>
        public int RawFileCount { get { return allRawFilePaths.Count; } }
        /// <summary>
        /// Reflects the toggle button directly; the button checks itself on click and starts out
        /// checked.
        /// </summary>
        public bool ShowOnlySelectedMsms
        {
            get { return showOnlySelectedMs2Button.Checked; }
        }

        public HeatMapView HeatMap
        {
            get { return heatMap; }
        }

        /// <summary>
        /// Holds (MS/MS index, precursor) pairs relative to the current RawFileLayer; a polarity
        /// switch resets it through KeepSelectionsInLayer.
        /// </summary>
        public Ms2Selection Ms2Selection { get; set; }

        /// <summary>
        /// Parallel to MassTraceColors: entry i of one pairs with entry i of the other, so code
        /// that changes one list has to change the other as well.
        /// </summary>
        public List<double> MassTraces { get; set; }

        public List<Color> MassTraceColors { get; set; }

        /// <summary>
        /// Set from outside; WorkOnLoadQueue calls it after every load pass, so it must be assigned
        /// before the first file is loaded.
        /// </summary>
        public IViewerRightSide ViewerRightSide { get; set; }

        /// <summary>
        /// Chooses the layer returned by RawFileLayer, PeakListLayer and RunLayer; the constructor
        /// starts in positive mode.
        /// </summary>
        public bool Positive { get; set; }

        /// <summary>
        /// Set from outside and may be null; Ms2SelectionChanged checks for null, while OnKeyDown
        /// and SelectMs2FromInput call it directly.
        /// </summary>
        public IMs2SpectrumViewer Ms2SpectrumViewer { get; set; }

        

        /// <summary>
        /// Selects MS/MS scans inside an m/z and retention-time rectangle of the current layer. add
        /// and toggle are handed to Ms2Selection unchanged, and the spectrum and heat map are then
        /// repainted.
        /// </summary>
        public void SelectMs2InRectangle(double minMass, double maxMass, float minRt, float maxRt,
                                                bool add, bool toggle)
        {
            var layer = RawFileLayer;
            Ms2Selection.SelectInRectangle(minMass, maxMass, minRt, maxRt, add, toggle, layer);
            Ms2SelectionChanged();
        }

        /// <summary>
        /// The heat map writes its status text to the given label.
        /// </summary>
        public void SetStatusLabel(ToolStripStatusLabel slabel)
        {
            heatMap.SetStatusLabel(slabel);
        }

        /// <summary>
        /// Switches to the evidence's file, zooms the map onto its m/z traces and retention-time
        /// span, and replaces the mass traces with those m/z values. Example: traces 500.0, 500.5
        /// and 501.0 at charge 2 give minX 499.5, maxX 501.5 and xDiff 2, so the view spans 498.9
        /// to 502.1; a time span of 30 to 31 gives a window of 29.95 to 31.05 and a view of 29.7 to
        /// 31.3.
        /// </summary>
        internal void ShowEvidenceInMap(AbstractEvidence evidence, string filename, CombinedData cdata)
        {
            if (evidence != null)
            {
                // SelectFile only changes the grid row; selectedFileIndex, which the next lines
                // read through the parameters and layers, is set by RawFileSelectionChanged.
                SelectFile(filename);
                int charge = evidence.Charge;
                GroupParams param = MaxQuantParams.GetGroupParamsForFile(selectedFileIndex);
                // The traces come from the current peak-list layer, so they depend on the file and
                // polarity selected when this line runs.
                IList<double> xTraces = GetMzTraces(evidence, cdata, PeakListLayer, param);
                // Other evidence types have no traces; the method then returns before the final
                // invalidation, leaving the map unchanged.
                if (xTraces == null) return;
                // The window takes the first and last traces as its m/z edges and pads each side
                // by 1/charge, e.g. 0.5 at charge 2.
                double minX = xTraces[0] - 1.0/charge;
                double maxX = xTraces[xTraces.Count - 1] + 1.0/charge;
                double yTrace = evidence.RetentionTimeMin;
                double eyTrace = evidence.RetentionTimeMax;
                float rt = evidence.RetentionTime;
                var layer = RawFileLayer;
                // Assigned directly, so Ms1SelectionChanged is not raised at this point.
                int ind = layer.GetMs1IndexFromRt(rt);
                selectedMs1Index = ind;
                double yDiff = eyTrace - yTrace;
                double xDiff = maxX - minX;
                // The defined window is 5% taller than the evidence's time span on each side,
                // while the zoom below adds 30% on every side, so the window sits inside the
                // visible area.
                heatMap.DefineWindow(minX, maxX, yTrace - 0.05 * yDiff, eyTrace + 0.05 * yDiff);
                planeViewer.SetHorizontalZoom(minX - xDiff * 0.3, maxX + xDiff * 0.3);
                planeViewer.SetVerticalZoom(yTrace - yDiff * 0.3, eyTrace + yDiff * 0.3);
                // Both lists are rebuilt from the same traces, which keeps their indices paired.
                MassTraces.Clear();
                MassTraces.AddRange(xTraces);
                MassTraceColors.Clear();
                int i = 0;
                // Colors are assigned by position: trace i gets predefined color i.
                foreach (double massTrace in xTraces)
                {
                    MassTraceColors.Add(FormUtil.GetPredefinedColor(i++));
                }
            }
            // Also reached when evidence is null, so the map is reloaded and repainted in that
            // case too.
            heatMap.InvalidateData(true);
            heatMap.Invalidate();
        }

        /// <summary>
        /// Chooses the trace computation by the evidence's runtime type and returns null for any
        /// type that is not handled. Only the isotope and multiplet variants read pll.
        /// </summary>
        public static IList<double> GetMzTraces(AbstractEvidence evidence, CombinedData cdata, PeakListLayer pll, GroupParams param)
        {
            if (evidence is MultipletEvidence)
            {
                return GetMzTracesMulti((MultipletEvidence)evidence, pll);
            }
            if (evidence is IsotopeEvidence)
            {
                return GetMzTracesIso((IsotopeEvidence)evidence, cdata, pll, param);
            }
            if (evidence is PeakMsmsEvidence)
            {
                return GetMzTracesPeak(param, evidence, cdata);
            }
            return null;
        }

        /// <summary>
        /// Builds two m/z values for the identified peptide at this charge, then repeats them once
        /// per label state shifted by that state's mass. Example: mass 1000 at charge 2 gives 500 +
        /// MassProton, plus a second value C13C12Diff/2 above it.
        /// </summary>
        private static IList<double> GetMzTracesPeak(GroupParams param, AbstractEvidence evidence, CombinedData cdata)
        {
            ModificationSpecificPeptide msp = cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId);
            IdentifiedPeptide ip = cdata.GetPeptideAt(msp.PeptideId);
            String seq = ip.Sequence;
            int charge = evidence.Charge;
            // m/z is the neutral mass divided by charge plus one proton mass.
            double mz = msp.Mass/charge + MolUtil.MassProton;
            List<double> traces = new List<double>(new[] { mz, mz + MolUtil.C13C12Diff / charge});
            // The best hit is used without a null check, so the evidence needs one here.
            MsmsHit mh = evidence.GetBestPepMsmsHit();
            int i1 = mh.MultipletIndexArray[0];
            // Without at least two label states only the unshifted pair is returned.
            if (param.multiplicity < 2)
            {
                return traces;
            }
            // Per label state: baseMasses sums non-internal modifications once; deltaMasses keeps
            // internal ones, to be scaled later by residue counts.
            double[] baseMasses = new double[param.multiplicity];
            double[][] deltaMasses = new double[param.multiplicity][];
            for (int i = 0; i < param.multiplicity; i++)
            {
                baseMasses[i] = 0.0;
                deltaMasses[i] = new double[param.labels[i].Length];
                for (int j = 0; j < param.labels[i].Length; j++)
                {
                    var mod = Tables.Modifications[param.labels[i][j]];
                    // Internal labels sit on residues and scale with their count; the others are
                    // stored as NaN and added only once, to the state's base mass.
                    if (mod.IsInternal)
                    {
                        deltaMasses[i][j] = mod.DeltaMass;
                    }
                    else
                    {
                        deltaMasses[i][j] = double.NaN;
                        baseMasses[i] += mod.DeltaMass;
                    }
                }
            }
            // State mass = base plus delta times residue count for each label tied to an amino
            // acid. Example: one internal label of 8 on an amino acid that occurs twice in the
            // sequence gives 16; at charge 2 that state's pair moves up by 8.
            double[] masses = new double[param.multiplicity];
            for (int i = 0; i < param.multiplicity; i++)
            {
                masses[i] = baseMasses[i];
                for (int j = 0; j < param.labels[i].Length; j++)
                {
                    var label = LabelModification.GetAminoAcidFromLabel(param.labels[i][j]);
                    if (label != null)
                    {
                        int cnt = ReQuantification.GetAaCount(label.Letter, seq);
                        masses[i] += deltaMasses[i][j] * cnt;
                    }
                }
            }
            // Output order is grouped by state, each state contributing its pair of values in
            // turn.
            List<double> result = new List<double>();
            foreach(double m in masses)
            {
                foreach(double trace in traces)
                {
                    result.Add(m/charge + trace);
                }
                // With a negative multiplet index only the first state's pair is emitted.
                if (i1 < 0) break;
            }
            return result;
        }

        /// <summary>
        /// Starts from the measured centre masses of the cluster's peaks and, for a labeled
        /// peptide, repeats them once for each delta. Example: peaks 500.0 and 500.5 at charge 2
        /// with deltas 0 and 8 give 500.0, 500.5, 504.0, 504.5.
        /// </summary>
        private static IList<double> GetMzTracesIso(IsotopeEvidence evidence, CombinedData cdata,
            PeakListLayer pll, GroupParams param)
        {
            int index = evidence.IsotopeId;
            int charge = evidence.Charge;
            IsotopeCluster clust = pll.GetIsotopeCluster(index);
            List<double> m = new List<double>();
            // Member order is kept, so the output follows the cluster's own peak order.
            foreach (int p in clust.Members)
            {
                double m1 = pll.GetPeak(p).CenterMass;
                m.Add(m1);
            }
            MsmsHit mh = evidence.GetBestPepMsmsHit();
            // A missing best hit, a negative multiplet index or fewer than two label states all
            // return the measured masses alone.
            if (mh == null) return m;
            int i1 = mh.MultipletIndexArray[0];
            if (i1 < 0) return m;
            if (param.multiplicity < 2) return m;
            double[] baseMasses = new double[param.multiplicity];
            double[][] deltaMasses = new double[param.multiplicity][];
            for (int i = 0; i < param.multiplicity; i++)
            {
                baseMasses[i] = 0.0;
                deltaMasses[i] = new double[param.labels[i].Length];
                for (int j = 0; j < param.labels[i].Length; j++)
                {
                    var mod = Tables.Modifications[param.labels[i][j]];
                    if (mod.IsInternal)
                    {
                        deltaMasses[i][j] = mod.DeltaMass;
                    }
                    else
                    {
                        deltaMasses[i][j] = double.NaN;
                        baseMasses[i] += mod.DeltaMass;
                    }
                }
            }
            ModificationSpecificPeptide msp = cdata.GetModifiedPeptideAt(evidence.ModifiedPeptideId);
            IdentifiedPeptide ip = cdata.GetPeptideAt(msp.PeptideId);
            String seq = ip.Sequence;
            double[] masses = new double[param.multiplicity];
            for (int i = 0; i < param.multiplicity; i++)
            {
                masses[i] = baseMasses[i];
                for (int j = 0; j < param.labels[i].Length; j++)
                {
                    var label = LabelModification.GetAminoAcidFromLabel(param.labels[i][j]);
                    if (label != null)
                    {
                        int cnt = ReQuantification.GetAaCount(label.Letter, seq);
                        masses[i] += deltaMasses[i][j] * cnt;
                    }
                }
            }
            // The shifts come from ReQuantification.CalcDeltasForNplets for the hit's multiplet
            // index and the state masses computed above.
            double[] deltas = ReQuantification.CalcDeltasForNplets(i1, masses);
            List<double> mm = new List<double>();
            // The outer loop runs over deltas, so the output is grouped by delta, each group
            // holding all measured masses.
            foreach(double dd in deltas)
            {
                foreach(double m0 in m)
                {
                    mm.Add(dd/charge + m0);
                }
            }
            return mm;
        }

        /// <summary>
        /// Flattens the centre masses of every peak in every isotope cluster of the multiplet,
        /// cluster by cluster. Charge is not needed, since these are measured m/z values.
        /// ShowEvidenceInMap takes the first and last entries as the window edges, so the order
        /// produced here decides that window.
        /// </summary>
        private static IList<double> GetMzTracesMulti(MultipletEvidence evidence, PeakListLayer pll)
        {
            int index = evidence.MultipletId;
            Multiplet np = pll.GetMultiplet(index);
            List<double> result = new List<double>();
            foreach (int isotopeClusterIndex in np.IsotopeClusterIndices)
            {
                IsotopeCluster clust = pll.GetIsotopeCluster(isotopeClusterIndex);
                foreach (int p in clust.Members)
                {
                    double m = pll.GetPeak(p).CenterMass;
                    result.Add(m);
                }
            }
            return result;
        }

        /// <summary>
        /// Applies the scan selection for the first file name that matches a loaded run, then
        /// stops. The selection uses the layer of the matched run.
        /// </summary>
        internal void SelectMs2(Dictionary<string, List<Tuple<int, byte>>> toSelect)
        {
            if (toSelect == null) return;
            string firstMatch = null;
            foreach (string filename in toSelect.Keys)
            {
                Run run = GetRun(filename);
                // Only a loaded key is remembered, so the file switch at the end targets the run
                // whose selection was applied.
                if (string.IsNullOrEmpty(firstMatch) && run != null)
                {
                    firstMatch = filename;
                }
                if (run != null)
                {
                    var runLayer = run.GetLayer(Positive);
                    // add and toggle are both false, so the key's list replaces the current
                    // selection. The layer is null when the run lacks the current polarity.
                    bool changed = Ms2Selection.Select(toSelect[filename], false, false,
                        runLayer == null ? null : runLayer.RawFileLayer);
                    if (changed)
                    {
                        Ms2SelectionChanged();
                    }
                    break;
                }
            }
            if (!string.IsNullOrEmpty(firstMatch))
            {
                SelectFile(firstMatch);
            }
        }

        /// <summary>
        /// Unlike SelectMs2, firstMatch is the first key enumerated even when that file is not
        /// loaded, and every loaded key is processed; the last loaded key therefore sets
        /// selectedMs1Index.
        /// </summary>
        internal void SelectMs1(Dictionary<string, List<int>> toSelect)
        {
            if (toSelect == null) return;
            string firstMatch = null;
            foreach (string filename in toSelect.Keys)
            {
                Run run = GetRun(filename);
                if (string.IsNullOrEmpty(firstMatch))
                {
                    firstMatch = filename;
                }
                if (run != null)
                {
                    // An empty list gives -1, meaning no MS1 scan.
                    selectedMs1Index = toSelect[filename].Count > 0 ? toSelect[filename][0] : -1;
                    Ms1SelectionChanged();
                }
            }
            // SelectFile does nothing when the name has no row, or when that row is already
            // selected.
            if (!string.IsNullOrEmpty(firstMatch))
            {
                SelectFile(firstMatch);
            }
        }

        #endregion

        #region private members

        /// <summary>
        /// Every path taken from the queue, in load order; used to skip duplicates, to count files
        /// and to map a file name back to its path.
        /// </summary>
        private readonly List<string> allRawFilePaths = new List<string>();
        /// <summary>
        /// Created with the panel and only hidden and shown again afterwards, so its ColorScale
        /// object, shared with the heat map, stays the same for the panel's lifetime.
        /// </summary>
        private readonly ColorsForm colorsForm = new ColorsForm();
        /// <summary>
        /// Also the lock object that guards loadThread, so enqueueing and starting or retiring the
        /// worker happen together.
        /// </summary>
        private readonly Queue<String> loadQueue = new Queue<string>();
        /// <summary>
        /// Appended in the same step as its table row in LoadRawFileImpl, so runs[i] belongs to row
        /// i.
        /// </summary>
        private readonly List<Run> runs = new List<Run>();
        private readonly FileListForm fileListForm;
        private readonly HeatMapView heatMap;
        private readonly TimeInfoStrip timeInfoStrip;
        /// <summary>
        /// Kept only as a Control; its sole later use is repainting after the traces are cleared.
        /// </summary>
        private readonly Control massInfoStrip;
        /// <summary>
        /// The worker draining loadQueue, or null after it has finished; read and replaced only
        /// under the loadQueue lock, except in Dispose.
        /// </summary>
        private Thread loadThread;
        private MaxQuantParams mqpar;
        private DataTable2 rawFileTable;
        /// <summary>
        /// These flags record which optional columns exist, so LoadRawFileImpl writes only to
        /// columns the table has.
        /// </summary>
        private bool rawFileTableHasSlice;
        private bool rawFileTableHasExperiment;
        /// <summary>
        /// Created on first use and again after it has been disposed.
        /// </summary>
        private RealtimeSimulationForm simulationForm;

        /// <summary>
        /// Name is always a column; Slice and Experiment are added only when parameters are already
        /// present and report fractions or experiments. With no parameters the table keeps a single
        /// column and both flags stay false.
        /// </summary>
        private void CreateRawFileTable()
        {
            rawFileTable = new DataTable2("SampleTable", "");
            rawFileTable.AddColumn("Name", 400, ColumnType.String, "", Visibility.Default);
            if (mqpar == null) return;
            if (mqpar.HasFractions)
            {
                rawFileTable.AddColumn("Slice", 50, ColumnType.Int, "", Visibility.Default);
                rawFileTableHasSlice = true;
            }
            if (mqpar.HasExperiments)
            {
                rawFileTable.AddColumn("Experiment", 80, ColumnType.String, "", Visibility.Default);
                rawFileTableHasExperiment = true;
            }
        }

        /// <summary>
        /// Runs on loadThread. It drains the queue, then marshals all grid, form and property
        /// updates to the UI thread with Invoke, reloads the parameters and result tables from the
        /// first run's folder, and shows the first file.
        /// </summary>
        private void WorkOnLoadQueue()
        {
            // Duplicate paths are collected and reported in a single message after the loop.
            List<String> existingFiles = new List<string>();
            while (true)
            {
                String rawFile;
                // Only the dequeue is locked; the slow load runs outside the lock so LoadRawFile
                // can keep enqueueing meanwhile.
                lock (loadQueue)
                {
                    if (loadQueue.Count == 0) break;
                    rawFile = loadQueue.Dequeue();
                }
                if (!allRawFilePaths.Contains(rawFile)) // keine Raw-Files doppelt laden
                {
                    allRawFilePaths.Add(rawFile);
                    LoadRawFileImpl(rawFile);
                }
                else
                {
                    existingFiles.Add(rawFile);
                }
            }
            // Reached when every dequeued file was a duplicate; creating the table here lets the
            // RowCount check below read it.
            if (rawFileTable == null)
            {
                CreateRawFileTable();
            }
            // The table is attached to the grid only once. Sorting stays off so row i keeps
            // matching runs[i], which RawFileSelectionChanged relies on.
            Invoke(new Action(() =>
            {
                if (fileListForm.RawFilesDataGridView.TableModel == null && rawFileTable != null)
                {
                    fileListForm.RawFilesDataGridView.TableModel = rawFileTable;
                    fileListForm.RawFilesDataGridView.Sortable = false;
                }
            }));
            Invoke(new Action(RepaintRawFileTable));
            if (existingFiles.Count > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("The following raw files have already been loaded:");
                foreach (String file in existingFiles)
                {
                    sb.Append("\r\n" + file);
                }
                MessageBox.Show(sb.ToString());
            }
            // Parameters and result tables are taken from a folder named combined beside the first
            // run's raw file, e.g. /data/run1.raw leads to /data/combined. This repeats on every
            // pass and always uses runs[0].
            if (runs.Count > 0)
            {
                var path1 = runs[0].RawFilePath;
                var combinedFolder = Path.Combine(Path.GetDirectoryName(path1), "combined");
                CombinedData cdata = new CombinedData(combinedFolder);
                var mqpar1 = cdata.GetMqParams();
                // Assigned through Invoke because the setter passes the parameters on to the heat
                // map control.
                Invoke(new Action(() => MaxQuantParams = mqpar1));
                Invoke(new Action(() => ViewerRightSide.SetResultTables(combinedFolder)));
            }
            // Each pass ends by selecting row 0, so the first file becomes the shown one even when
            // later files were added.
            if (rawFileTable.RowCount > 0)
            {
                Invoke(new Action(() => fileListForm.RawFilesDataGridView.SetSetectedViewIndex(0)));
            }

            Invoke(new Action(() => Invalidate(true)));
            // The first scan of the shown file is the selected one now; under Mono, Invalidate(true)
            // does not reach the spectrum below the panel's direct children.
            Invoke(new Action(Ms1SelectionChanged));
            // This check and LoadRawFile's thread test take the same lock, so a file enqueued
            // after the loop's last dequeue is seen either here or there.
            lock (loadQueue)
            {
                if (loadQueue.Count > 0)
                {
                    loadThread = new Thread(WorkOnLoadQueue);
                    loadThread.Start();
                }
                else
                {
                    loadThread = null;
                }
            }
        }

        /// <summary>
        /// Called through Invoke from the worker so the grid is focused and repainted on the UI
        /// thread.
        /// </summary>
        private void RepaintRawFileTable()
        {
            fileListForm.RawFilesDataGridView.Select();
            fileListForm.RawFilesDataGridView.Invalidate();
        }

        /// <summary>
        /// Reads a tab-separated file whose header names a mass and a time column, parses every
        /// following row into the two lists, and hands them to the heat map as overlay points.
        /// </summary>
        private void AddPointList(String name)
        {
            StreamReader sr = new StreamReader(name);
            string line = sr.ReadLine();
            // Columns are matched case-insensitively to mass or mass0 and time or time0. Example:
            // the header ID, Mass, Time gives imass 1 and itime 2.
            string[] fields = line.Split('\t');
            int imass = -1, itime = -1;
            for (int i = 0; i < fields.Length; i++)
            {
                var f = fields[i].ToLower();
                // Both columns are checked in a single pass, so when both Mass and Mass0 are
                // present the later of the two wins.
                if (f.Equals("mass") || f.Equals("mass0")) imass = i;
                if (f.Equals("time") || f.Equals("time0")) itime = i;
            }
            // A missing column closes the reader and reports it before any row is read.
            if (imass == -1)
            {
                sr.Close();
                MessageBox.Show("No column called 'Mass' found.");
                return;
            }
            if (itime == -1)
            {
                sr.Close();
                MessageBox.Show("No column called 'Time' found.");
                return;
            }
            List<double> massList = new List<double>();
            List<double> timeList = new List<double>();
            // Double.Parse uses the current culture, so the decimal separator in the file has to
            // match it.
            while ((line = sr.ReadLine()) != null)
            {
                var lineFields = line.Split('\t');
                double mass = Double.Parse(lineFields[imass]);
                massList.Add(mass);
                double time = Double.Parse(lineFields[itime]);
                timeList.Add(time);
            }
            // A file with only a header adds no points.
            if (massList.Count > 0)
            {
                heatMap.AddPoints(massList, timeList);
            }
            sr.Close();
        }

        /// <summary>
        /// Stores the simulation's current time, peaks, coloring, candidates and sequenced list on
        /// the heat map and repaints the time strip every call. The heat map is repainted only when
        /// peaks were given and its values need no recalculation.
        /// </summary>
        public void RealtimeRepaint(double realTime, RealTimePeak[] realTimePeaks, int realTimeColoring,
            List<Candidate> candidates, List<Candidate> sequenced)
        {
            heatMap.RealTime = realTime;
            heatMap.RealTimePeaks = realTimePeaks;
            heatMap.RealTimeColoring = realTimeColoring;
            heatMap.SetRealTimeSequencing(sequenced);
            heatMap.SetRealTimeCandidates(candidates);
            timeInfoStrip.Invalidate();
            if (realTimePeaks != null && !heatMap.ValuesNeedRecalc())
            {
                heatMap.Invalidate();
            }
        }

        /// <summary>
        /// Event-handler shape: the sender carries a boxed bool. Any sender that is not a bool
        /// makes the cast yield null and leaves Enabled unchanged.
        /// </summary>
        internal void EnableForm(object sender, EventArgs e)
        {
            var answer = sender as Boolean?;
            if (answer != null)
            {
                var enable = (bool)answer;
                Enabled = enable;
            }
        }

        /// <summary>
        /// Color edits change only the rendering, so the image is rebuilt while the loaded data are
        /// kept.
        /// </summary>
        private void UpdateColor()
        {
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }

        /// <summary>
        /// Matches on the file name without extension, e.g. /d/run1.raw matches run1. When paths in
        /// different folders share a name the first loaded one wins, and First throws
        /// InvalidOperationException when none match.
        /// </summary>
        internal String GetRawfilePath(String rawfilename)
        {
            return allRawFilePaths.First(x => Path.GetFileNameWithoutExtension(x) == rawfilename);
        }




        /// <summary>
        /// Clears all nine blur items before one is checked. SelectBlur reaches this from the
        /// loading worker through WidenRanges; an InvalidOperationException while unchecking is
        /// swallowed.
        /// </summary>
        private void DeselectBlur()
        {
            try
            {
                noBlurToolStripMenuItem.Checked = false;
                oneScanToolStripMenuItem.Checked = false;
                twoScansToolStripMenuItem.Checked = false;
                threeScansToolStripMenuItem.Checked = false;
                fourScansToolStripMenuItem.Checked = false;
                fiveScansToolStripMenuItem.Checked = false;
                sixScansToolStripMenuItem.Checked = false;
                sevenScansToolStripMenuItem.Checked = false;
                eightScansToolStripMenuItem.Checked = false;
            }
            catch (InvalidOperationException)
            {

            }
        }


        /// <summary>
        /// Clears all ten width items; like DeselectBlur, it swallows InvalidOperationException.
        /// </summary>
        private void DeselectPeakLineWidth()
        {
            try
            {
                oneWidthToolStripMenuItem.Checked = false;
                twoWidthToolStripMenuItem.Checked = false;
                threeWidthToolStripMenuItem.Checked = false;
                fourWidthToolStripMenuItem.Checked = false;
                fiveWidthToolStripMenuItem.Checked = false;
                sixWidthToolStripMenuItem.Checked = false;
                sevenWidthToolStripMenuItem.Checked = false;
                eightWidthToolStripMenuItem.Checked = false;
                nineWidthToolStripMenuItem.Checked = false;
                tenWidthToolStripMenuItem.Checked = false;
            }
            catch (InvalidOperationException)
            {

            }
        }

        /// <summary>
        /// The coloring items behave like radio buttons: each handler clears the group, then checks
        /// its own item.
        /// </summary>
        private void DeselectPeakColoring()
        {
            isotopeClusterColorToolStripMenuItem.Checked = false;
            aifParentColorToolStripMenuItem.Checked = false;
            silacClusterColorToolStripMenuItem.Checked = false;
            chargeColorToolStripMenuItem.Checked = false;
            chargePairColorToolStripMenuItem.Checked = false;
            peakColorToolStripMenuItem.Checked = false;
        }

        /// <summary>
        /// Same single-choice pattern for the peak-visibility group.
        /// </summary>
        private void DeselectPeakVisibility()
        {
            showAllToolStripMenuItem1.Checked = false;
            showIsotopeToolStripMenuItem.Checked = false;
            showChargePairToolStripMenuItem.Checked = false;
            showSilacToolStripMenuItem.Checked = false;
            showNoneToolStripMenuItem.Checked = false;
        }

        /// <summary>
        /// Same pattern for the MS, SIM and MS/MS data group.
        /// </summary>
        private void DeselectDataVisibility()
        {
            showMsToolStripMenuItem.Checked = false;
            showMsmsToolStripMenuItem.Checked = false;
            showSimToolStripMenuItem.Checked = false;
        }

        /// <summary>
        /// Checks the blur item for 0 to 8 and stores the value on the heat map. Any other value
        /// checks nothing but is still stored; WidenRanges passes the range count minus one, so 3
        /// mass ranges select "2 Scans" and 0 ranges store -1.
        /// </summary>
        private void SelectBlur(int ind)
        {
            try
            {
                DeselectBlur();
                switch (ind)
                {
                    case 0:
                        noBlurToolStripMenuItem.Checked = true;
                        break;
                    case 1:
                        oneScanToolStripMenuItem.Checked = true;
                        break;
                    case 2:
                        twoScansToolStripMenuItem.Checked = true;
                        break;
                    case 3:
                        threeScansToolStripMenuItem.Checked = true;
                        break;
                    case 4:
                        fourScansToolStripMenuItem.Checked = true;
                        break;
                    case 5:
                        fiveScansToolStripMenuItem.Checked = true;
                        break;
                    case 6:
                        sixScansToolStripMenuItem.Checked = true;
                        break;
                    case 7:
                        sevenScansToolStripMenuItem.Checked = true;
                        break;
                    case 8:
                        eightScansToolStripMenuItem.Checked = true;
                        break;
                }
                // Inside the try, so an exception thrown while checking leaves the heat map's
                // previous blur value in place.
                heatMap.Blur = ind;
            }
            catch (InvalidOperationException)
            {

            }
        }

        /// <summary>
        /// Widths 1 to 10 each have an item; there is no item for 0.
        /// </summary>
        private void SelectPeakLineWidth(int ind)
        {
            try
            {
                DeselectPeakLineWidth();
                switch (ind)
                {
                    case 1:
                        oneWidthToolStripMenuItem.Checked = true;
                        break;
                    case 2:
                        twoWidthToolStripMenuItem.Checked = true;
                        break;
                    case 3:
                        threeWidthToolStripMenuItem.Checked = true;
                        break;
                    case 4:
                        fourWidthToolStripMenuItem.Checked = true;
                        break;
                    case 5:
                        fiveWidthToolStripMenuItem.Checked = true;
                        break;
                    case 6:
                        sixWidthToolStripMenuItem.Checked = true;
                        break;
                    case 7:
                        sevenWidthToolStripMenuItem.Checked = true;
                        break;
                    case 8:
                        eightWidthToolStripMenuItem.Checked = true;
                        break;
                    case 9:
                        nineWidthToolStripMenuItem.Checked = true;
                        break;
                    case 10:
                        tenWidthToolStripMenuItem.Checked = true;
                        break;
                }
                heatMap.PeakLineWidth = ind;
            }
            catch (InvalidOperationException)
            {

            }
        }

        /// <summary>
        /// Moves the grid selection to the row whose Name equals filename, using a case-sensitive
        /// comparison. An unknown name or a row that is already selected changes nothing. The
        /// grid's table model has to be set, which happens after the first load.
        /// </summary>
        private void SelectFile(string filename)
        {
            int index = -1;
            var table = fileListForm.RawFilesDataGridView.TableModel;
            for (int i = 0; i < table.RowCount; i++)
            {
                String entry = (String)table.GetEntry(i, "Name");
                if (entry.Equals(filename))
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
            {
                return;
            }
            int previous = -1;
            int[] selected = fileListForm.RawFilesDataGridView.GetSelectedRows();
            if (selected.Length > 0)
            {
                previous = selected[0];
            }
            // Skipping a reselection of the same row spares the full file-switch refresh in
            // RawFileSelectionChanged.
            if (previous == index)
            {
                return;
            }
            fileListForm.RawFilesDataGridView.SetSetectedViewIndex(index);
        }

        /// <summary>
        /// Returns once every name is queued; the files load later on the worker.
        /// </summary>
        public void LoadRawFiles(IList<String> fileNames)
        {
            foreach (var name in fileNames)
            {
                LoadRawFile(name);
            }
        }

        /// <summary>
        /// A single worker drains the queue. A new thread starts only when none is running. A file
        /// queued just as the worker finishes its loop is picked up by a follow-up worker.
        /// </summary>
        private void LoadRawFile(String file)
        {
            lock (loadQueue)
            {
                loadQueue.Enqueue(file);
                if (loadThread == null || !loadThread.IsAlive)
                {
                    loadThread = new Thread(WorkOnLoadQueue);
                    loadThread.Start();
                }
            }
        }

        /// <summary>
        /// Repaints the time strip and makes the MS1 spectrum fetch fresh data for the selected
        /// scan.
        /// </summary>
        private void Ms1SelectionChanged()
        {
            if (timeInfoStrip != null)
            {
                timeInfoStrip.Invalidate();
            }
            if (ms1SpectrumViewer != null)
            {
                ms1SpectrumViewer.InvalidateData();
                ms1SpectrumViewer.Invalidate(true);
            }
        }

        /// <summary>
        /// The MS/MS spectrum is refreshed when a viewer has been assigned, and the heat map image
        /// is rebuilt.
        /// </summary>
        private void Ms2SelectionChanged()
        {
            if (Ms2SpectrumViewer != null)
            {
                Ms2SpectrumViewer.InvalidateData();
                Ms2SpectrumViewer.Invalidate(true);
            }
            if (heatMap != null)
            {
                heatMap.InvalidateImage();
                heatMap.Invalidate();
            }
        }

        /// <summary>
        /// Runs on the loading worker. It opens the run, widens the shared axis and intensity
        /// ranges, adds the file's table row with optional slice and experiment, then appends the
        /// run.
        /// </summary>
        private void LoadRawFileImpl(String rawFilePath)
        {
            var run = new Run(rawFilePath);
            // The table is built on the first load, using whatever parameters are set at that
            // moment.
            if (rawFileTable == null)
            {
                CreateRawFileTable();
            }
            WidenRanges(run);
            if (rawFileTable != null)
            {
                DataRow2 row = rawFileTable.NewRow();
                row["Name"] = run.RawFileName;
                if (MaxQuantParams != null)
                {
                    if (MaxQuantParams.HasFractions && rawFileTableHasSlice)
                    {
                        // The file's position in the parameters is found by raw file name and then
                        // indexes both Fractions and Experiments.
                        int ind = MaxQuantParams.GetRawFileIndex(run.RawFileName);
                        int slice = MaxQuantParams.Fractions[ind];
                        // A slice equal to int.MaxValue leaves the cell empty.
                        if (slice != int.MaxValue)
                        {
                            row["Slice"] = slice;
                        }
                    }
                    int findex = MaxQuantParams.GetRawFileIndex(run.RawFileName);
                    if (MaxQuantParams.HasExperiments && rawFileTableHasExperiment)
                    {
                        String expName = MaxQuantParams.Experiments[findex];
                        if (expName != null)
                        {
                            row["Experiment"] = expName;
                        }
                    }
                }
                rawFileTable.AddRow(row);
            }
            // The run is appended right after its row, so the two stay in the same order.
            runs.Add(run);
        }

        /// <summary>
        /// Extends the plane, the spectrum and the chromatogram so their ranges cover this file as
        /// well as all files loaded before it. The color scale maximum only grows: a stored 1e6
        /// stays when a file peaks at 5e5. Blur is then set from the file's MS1 mass-range count.
        /// </summary>
        private void WidenRanges(Run run)
        {
            RawFile rawFile = run.RawFile;
            planeViewer.WidenRange(rawFile.Ms1MassMin, rawFile.Ms1MassMax, rawFile.StartTime, rawFile.EndTime, false);
            ms1SpectrumViewer.SpectrumPlot.WidenRange(rawFile.Ms1MassMin, rawFile.Ms1MassMax, false);
            chromatogramViewer.SpectrumPlot.WidenRange(rawFile.StartTime, rawFile.EndTime, false);
            colorsForm.ColorScale.Max = Math.Max(colorsForm.ColorScale.Max, rawFile.MaxIntensity);
            // WidenRanges runs on the loading worker, so the color form's repaint is marshalled to
            // the UI thread.
            Invoke(new Action(() => colorsForm.Invalidate(true)));
            SelectBlur(rawFile.GetLayer(Positive).Ms1MassRangeCount - 1);
        }

        /// <summary>
        /// No range check is done here; callers clamp the index first. Repaints happen only when
        /// the index actually changes, and the heat map is included only while traces are shown.
        /// </summary>
        public void SelectMs1(int index)
        {
            bool changed = index != selectedMs1Index;
            selectedMs1Index = index;
            if (changed)
            {
                Ms1SelectionChanged();
                if (ShowTraces)
                {
                    heatMap.Invalidate();
                }
            }
        }

        /// <summary>
        /// Same spectrum as GetFilteredMs2Spectrum, with the analyzer and fragmentation outputs
        /// discarded.
        /// </summary>
        public static MsLib.Data.Spectrum GetMsmsPeakList(RunLayer run, int scanNumber, byte precursor)
        {
            string massAnalyzer, fragmentation;
            return GetFilteredMs2Spectrum(scanNumber, precursor, run, out massAnalyzer, out fragmentation);
        }

        private static AbstractSpectrum GetFilteredMs2Spectrum(int scannumber, byte precursor, RunLayer run,
            out string massAnalyzer, out string fragmentation)
        {
            RawFileLayer rfl = run.RawFileLayer;
            int ind = rfl.GetMs2IndexFromScanNumber(scannumber);
            // A scan with exactly one precursor reads MsmsData; any other count, e.g. 3, reads
            // MsmsDataMsx.
            MsmsData data = rfl.GetPrecursorCount(ind) == 1 ? run.MsmsData : run.MsmsDataMsx;
            return ViewerImpl.SpectrumView.ViewerUtil.GetFilteredMs2Spectrum(scannumber, precursor, data, out massAnalyzer,
                                                              out fragmentation);
        }

        /// <summary>
        /// Resolves the selected run, then its layer for the current polarity, then that layer's
        /// raw data; null at any missing step.
        /// </summary>
        public RawFileLayer RawFileLayer
        {
            get
            {
                var run = Run;
                var runLayer = run == null ? null : run.GetLayer(Positive);
                return runLayer == null ? null : runLayer.RawFileLayer;
            }
        }

        public PeakListLayer PeakListLayer
        {
            get
            {
                var run = Run;
                var runLayer = run == null ? null : run.GetLayer(Positive);
                return runLayer == null ? null : runLayer.PeakListLayer;
            }
        }

        /// <summary>
        /// Returns the first run whose RawFileName equals filename exactly, or null.
        /// </summary>
        private Run GetRun(string filename)
        {
            foreach (Run run in runs)
            {
                if (run.RawFileName.Equals(filename))
                {
                    return run;
                }
            }
            return null;
        }

        /// <summary>
        /// Only validates its arguments: it throws for an empty or null path and for a null
        /// provider, and does nothing else.
        /// </summary>
        public void ProvideRun(Ms2SpectrumPlot dataProvider, string rawfilePath)
        {
            if (string.IsNullOrEmpty(rawfilePath))
            {
                throw new Exception("Could not ProvideRun " + rawfilePath);
            }
            if (dataProvider == null)
            {
                throw new Exception("DataProvider is null.");
            }
        }

        /// <summary>
        /// Mirror of UpdateZoomHorizontal: the MS1 spectrum's m/z range drives the plane's
        /// horizontal axis.
        /// </summary>
        private void UpdateZoomFromMs1(object source, double min, double max)
        {
            planeViewer.SetHorizontalZoom(min, max);
        }

        private void UpdateZoomFromChromatogram(object source, double min, double max)
        {
            planeViewer.SetVerticalZoom(min, max);
        }

        /// <summary>
        /// Keeps the spectrum's visible m/z range, marks its data stale, clears the maximum
        /// intensity to NaN, then supplies the selected run and MS1 scan for that range.
        /// </summary>
        internal void ProvideMs1Data()
        {
            double minX = ms1SpectrumViewer.SpectrumPlot.GetMinX();
            double maxX = ms1SpectrumViewer.SpectrumPlot.GetMaxX();
            ms1SpectrumViewer.InvalidateData();
            ms1SpectrumViewer.SpectrumPlot.MaxIntensity = double.NaN;
            ms1SpectrumViewer.SpectrumPlot.ProvideMs1Data(Run, minX, maxX, selectedMs1Index);
        }

        /// <summary>
        /// Like ProvideMs1Data, but along the time axis; the range is passed as float.
        /// </summary>
        internal void ProvideChromatogramData()
        {
            float minX = (float)chromatogramViewer.SpectrumPlot.GetMinX();
            float maxX = (float)chromatogramViewer.SpectrumPlot.GetMaxX();
            chromatogramViewer.InvalidateData();
            chromatogramViewer.SpectrumPlot.MaxIntensity = double.NaN;
            chromatogramViewer.SpectrumPlot.ProvideChromatogramData(Run, minX, maxX);
        }

        /// <summary>
        /// Before any row is selected this is runs[0], because selectedFileIndex starts at 0.
        /// </summary>
        internal Run Run
        {
            get { return runs.Count == 0 ? null : runs[selectedFileIndex]; }
        }

        /// <summary>
        /// Only an empty list yields null; any other index out of range throws.
        /// </summary>
        internal Run GetRun(int index)
        {
            return runs.Count == 0 ? null : runs[index];
        }

        internal RunLayer RunLayer
        {
            get
            {
                var run = Run;
                return run == null ? null : run.GetLayer(Positive);
            }
        }

        internal RunLayer GetRunLayer(int index)
        {
            var run = GetRun(index);
            return run == null ? null : run.GetLayer(Positive);
        }

        private void UpdateZoomHorizontal(object source, double min, double max)
        {
            ms1SpectrumViewer.SetZoom(min, max);
        }

        private void UpdateZoomVertical(object source, double min, double max)
        {
            chromatogramViewer.SetZoom(min, max);
        }

        #endregion

        /// <summary>
        /// Switches the panel to the newly selected row: label, file index, a clamped MS1 scan,
        /// then a data reload of the heat map.
        /// </summary>
        private void RawFileSelectionChanged(object source, EventArgs e)
        {
            int[] selected = fileListForm.RawFilesDataGridView.GetSelectedRows();
            if (selected.Length > 0)
            {
                int index = selected[0];
                ITableModel tableModel = fileListForm.RawFilesDataGridView.TableModel;
                String name = (String)tableModel.GetEntry(index, "Name");
                // Label text is set through Invoke so the update runs on the UI thread.
                Invoke(new Action(() => toolStripLabel1.Text = name));
                selectedFileIndex = index;
                // The previous scan index is kept where it fits: index 1200 on a file with 800 MS1
                // scans becomes 799.
                Invoke(new Action(() => SelectMs1(Math.Min(selectedMs1Index, RawFileLayer.Ms1Count - 1))));
                // The first file shown switches the heat map out of mouse mode None into Zoom; a
                // mode chosen later is kept.
                if (heatMap.MouseMode == ZoomablePlaneMouseMode.None)
                {
                    heatMap.MouseMode = ZoomablePlaneMouseMode.Zoom;
                }
                heatMap.InvalidateData(false);
                heatMap.Invalidate();
            }
        }

        /// <summary>
        /// Each data-type handler clears the group, sets the heat map's visible data and checks its
        /// own item.
        /// </summary>
        private void ShowMsToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectDataVisibility();
            heatMap.VisibleData = VisibleData.ms;
            showMsToolStripMenuItem.Checked = true;
        }

        private void ShowSimToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectDataVisibility();
            heatMap.VisibleData = VisibleData.sim;
            showSimToolStripMenuItem.Checked = true;
        }

        private void ShowMsmsToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectDataVisibility();
            heatMap.VisibleData = VisibleData.msms;
            showMsmsToolStripMenuItem.Checked = true;
        }

        /// <summary>
        /// The dialog is modal; once it closes the heat map image is rebuilt, since its settings
        /// may have changed.
        /// </summary>
        private void MsmsButtonClick(object sender, EventArgs e)
        {
            var frm = new MsmsForm(FragmentationType.AllTypes);
            frm.ShowDialog();
            frm.Dispose();
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }

        /// <summary>
        /// Shared object: the heat map got this same scale in the constructor, and its
        /// OnColorChange drives UpdateColor.
        /// </summary>
        internal ColorScale ColorScale
        {
            get { return colorsForm.ColorScale; }
        }

        /// <summary>
        /// Restores a minimized color form and shows it with the panel as owner; the same form
        /// instance is reused every time.
        /// </summary>
        private void ColorsButtonClick(object sender, EventArgs e)
        {
            colorsForm.Visible = false;
            if (colorsForm.WindowState == FormWindowState.Minimized)
            {
                colorsForm.WindowState = FormWindowState.Normal;
            }
            colorsForm.BringToFront();
            colorsForm.Focus();
            colorsForm.Show(this);
        }

        /// <summary>
        /// With CheckOnClick the button's state has already flipped when Click fires, so Checked is
        /// the new setting.
        /// </summary>
        private void LogButtonClick(object sender, EventArgs e)
        {
            ColorScale.IsLogarithmic = logButton.Checked;
            colorsForm.BringToFront();
            colorsForm.Invalidate(true);
        }

        /// <summary>
        /// Each blur handler passes its item's scan count, 0 for No Blur.
        /// </summary>
        private void NoBlurToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectBlur(0);
        }

        private void OneScanToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectBlur(1);
        }

        private void TwoScansToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectBlur(2);
        }

        private void ThreeScansToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectBlur(3);
        }

        private void FourScansToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectBlur(4);
        }

        private void FiveScansToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectBlur(5);
        }

        private void SixScansToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectBlur(6);
        }

        private void SevenScansToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectBlur(7);
        }

        private void EightScansToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectBlur(8);
        }

        /// <summary>
        /// Each visibility handler clears the group, checks its item and sets the matching
        /// ShowPeakMode.
        /// </summary>
        private void ShowNoneToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectPeakVisibility();
            showNoneToolStripMenuItem.Checked = true;
            heatMap.ShowPeakMode = ShowPeakMode.None;
        }

        private void ShowSilacToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectPeakVisibility();
            showSilacToolStripMenuItem.Checked = true;
            heatMap.ShowPeakMode = ShowPeakMode.Multiplet;
        }

        private void ShowIsotopeToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectPeakVisibility();
            showIsotopeToolStripMenuItem.Checked = true;
            heatMap.ShowPeakMode = ShowPeakMode.Isotope;
        }

        private void ShowChargePairToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectPeakVisibility();
            showChargePairToolStripMenuItem.Checked = true;
            heatMap.ShowPeakMode = ShowPeakMode.ChargePair;
        }

        private void ShowAllToolStripMenuItem1Click(object sender, EventArgs e)
        {
            DeselectPeakVisibility();
            showAllToolStripMenuItem1.Checked = true;
            heatMap.ShowPeakMode = ShowPeakMode.All;
        }

        /// <summary>
        /// Each coloring handler clears the group, checks its item and sets the matching
        /// PeakColorMode.
        /// </summary>
        private void SilacClusterColorToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectPeakColoring();
            silacClusterColorToolStripMenuItem.Checked = true;
            heatMap.PeakColorMode = PeakColorMode.ByMultiplet;
        }

        private void IsotopeClusterColorToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectPeakColoring();
            isotopeClusterColorToolStripMenuItem.Checked = true;
            heatMap.PeakColorMode = PeakColorMode.ByIsotopeCluster;
        }

        private void ChargeColorToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectPeakColoring();
            chargeColorToolStripMenuItem.Checked = true;
            heatMap.PeakColorMode = PeakColorMode.ByCharge;
        }

        private void ChargePairColorToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectPeakColoring();
            chargePairColorToolStripMenuItem.Checked = true;
            heatMap.PeakColorMode = PeakColorMode.ByChargePair;
        }

        private void AifParentColorToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectPeakColoring();
            aifParentColorToolStripMenuItem.Checked = true;
            heatMap.PeakColorMode = PeakColorMode.ByAifParent;
        }

        private void PeakColorToolStripMenuItemClick(object sender, EventArgs e)
        {
            DeselectPeakColoring();
            peakColorToolStripMenuItem.Checked = true;
            heatMap.PeakColorMode = PeakColorMode.ByPeak;
        }

        /// <summary>
        /// Each width handler passes the number shown on its item.
        /// </summary>
        private void OneWidthToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectPeakLineWidth(1);
        }

        private void TwoWidthToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectPeakLineWidth(2);
        }

        private void ThreeWidthToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectPeakLineWidth(3);
        }

        private void FourWidthToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectPeakLineWidth(4);
        }

        private void FiveWidthToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectPeakLineWidth(5);
        }

        private void SixWidthToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectPeakLineWidth(6);
        }

        private void SevenWidthToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectPeakLineWidth(7);
        }

        private void EightWidthToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectPeakLineWidth(8);
        }

        private void NineWidthToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectPeakLineWidth(9);
        }

        private void TenWidthToolStripMenuItemClick(object sender, EventArgs e)
        {
            SelectPeakLineWidth(10);
        }

        /// <summary>
        /// Takes one .txt file; a cancelled dialog leaves the overlay untouched.
        /// </summary>
        private void LoadPointsButtonClick(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog { Multiselect = false, Filter = @"Tab Separated Files (*.txt)|*.txt" };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                AddPointList(dlg.FileName);
            }
        }

        /// <summary>
        /// A single simulation form is reused, and a new one is created after the old one has been
        /// disposed.
        /// </summary>
        private void RealTimeButtonClick(object sender, EventArgs e)
        {
            if (simulationForm == null || simulationForm.IsDisposed)
            {
                simulationForm = new RealtimeSimulationForm(this);
            }
            if (simulationForm.WindowState == FormWindowState.Minimized)
            {
                simulationForm.WindowState = FormWindowState.Normal;
            }
            // The form is hidden before Show(this) so it is displayed again with the panel as
            // owner.
            simulationForm.Visible = false;
            simulationForm.Show(this);
            simulationForm.BringToFront();
            simulationForm.Focus();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Forwards keys to the MS/MS viewer, which has to be assigned by then.
            Ms2SpectrumViewer.KeyDownImpl(e);
        }

        /// <summary>
        /// Shows the file list form, which was created TopMost in the constructor.
        /// </summary>
        private void FilesButtonClick(object sender, EventArgs e)
        {
            fileListForm.Visible = true;
        }

        /// <summary>
        /// All chosen files are queued for the background loader.
        /// </summary>
        private void LoadRawFilesButtonClick(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog { Multiselect = true, Filter = RawFileUtil.GetFileDialogFilter() };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                LoadRawFiles(dlg.FileNames);
            }
        }

        /// <summary>
        /// The button image is read from the panel's resources again to show the chosen polarity.
        /// </summary>
        private void NegativeToolStripMenuItemClick(object sender, EventArgs e)
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ViewerMainPanel));
            polarityDropDownButton.Image = (Image)(resources.GetObject("negativeToolStripMenuItem.Image"));
            // Positive has to change before KeepSelectionsInLayer, because RawFileLayer reads it
            // to pick the new layer.
            Positive = false;
            KeepSelectionsInLayer();
            // The data is reloaded because the other polarity has its own layer.
            heatMap.InvalidateData(true);
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }

        /// <summary>
        /// Mirror of NegativeToolStripMenuItemClick with Positive set to true.
        /// </summary>
        private void PositiveToolStripMenuItemClick(object sender, EventArgs e)
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ViewerMainPanel));
            polarityDropDownButton.Image = (Image)(resources.GetObject("positiveToolStripMenuItem.Image"));
            Positive = true;
            KeepSelectionsInLayer();
            heatMap.InvalidateData(true);
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }




        /// <summary>
        /// The layer of the other polarity may hold fewer scans, or none: the selected MS1 scan is
        /// kept inside it (the first one where none was selected), and the MS/MS selection moves to
        /// its first MS/MS scan.
        /// </summary>
        private void KeepSelectionsInLayer()
        {
            RawFileLayer rfl = RawFileLayer;
            if (rfl == null)
            {
                return;
            }
            // Example: index -1 with 500 MS1 scans becomes 0, and index 900 becomes 499.
            SelectMs1(Math.Min(Math.Max(selectedMs1Index, 0), rfl.Ms1Count - 1));
            GoToFirstMs2Scan();
        }

        /// <summary>
        /// Turns the scan number typed in the spectrum viewer into an MS1 index via
        /// ArrayUtils.FloorIndex and selects it; nothing happens without a layer.
        /// </summary>
        public void SelectMs1FromInput()
        {
            int scanNumber = ms1SpectrumViewer.GetScanNumberFromControl();
            RawFileLayer rfl = RawFileLayer;
            if (rfl == null)
            {
                return;
            }
            // A negative index from the lookup is clamped to the first scan.
            int index = ArrayUtils.FloorIndex(rfl.Ms1ScanNumbers, scanNumber);
            if (index < 0)
            {
                index = 0;
            }
            SelectMs1(index);
        }

        /// <summary>
        /// Copies the spectrum's m/z zoom to the map, then centres the time axis on the selected
        /// scan's retention time.
        /// </summary>
        public void ShowMs1RegionInMap()
        {
            if (selectedMs1Index < 0)
            {
                return;
            }
            double xmin, xmax;
            // The horizontal zoom is applied before the layer check, so it takes effect even when
            // no layer is available.
            ms1SpectrumViewer.GetZoom(out xmin, out xmax);
            planeViewer.SetHorizontalZoom(xmin, xmax);
            RawFileLayer rfl = RawFileLayer;
            if (rfl == null)
            {
                return;
            }
            double time = rfl.Ms1Rt[selectedMs1Index];
            // A time of 20 gives a vertical range of 18.6 to 21.4.
            planeViewer.SetVerticalZoom(time - 1.4, time + 1.4);
            planeViewer.Invalidate();
        }

        /// <summary>
        /// Maps a typed scan number and precursor onto the current layer and selects that single
        /// pair.
        /// </summary>
        public void SelectMs2FromInput()
        {
            byte precursor;
            int scanNumber = Ms2SpectrumViewer.GetScanNumberFromControl(out precursor);
            RawFileLayer rfl = RawFileLayer;
            if (rfl == null)
            {
                return;
            }
            int index = ArrayUtils.FloorIndex(rfl.Ms2ScanNumbers, scanNumber);
            if (index < 0)
            {
                index = 0;
            }
            // An index beyond the MS/MS scans ends the call without changing the selection.
            if (!(index < rfl.Ms2Mz.Length))
            {
                return;
            }
            // A precursor number past the scan's last one is clamped to it: 5 on a scan with 2
            // precursors becomes 1.
            int maxPrec = rfl.Ms2Mz[index].Length;
            if (!(precursor < maxPrec))
            {
                precursor = (byte)(maxPrec - 1);
            }
            SingleSelectMs2(index, precursor);
        }

        /// <summary>
        /// Replaces the whole MS/MS selection with one pair and refreshes the views.
        /// </summary>
        private void SingleSelectMs2(int ind, byte precursor)
        {
            var selection = new List<Tuple<int, byte>>();
            selection.Add(new Tuple<int, byte>(ind, precursor));
            Ms2Selection.Select(selection, false, false, RawFileLayer);
            Ms2SelectionChanged();
        }

        /// <summary>
        /// Zooms the map onto the first selected MS/MS scan; other selected entries are ignored.
        /// </summary>
        public void ShowMs2RegionInMap()
        {
            if (!Ms2Selection.Any())
            { 
                return;
            }
            Tuple<int, byte> selection = Ms2Selection.GetSelection()[0];
            var rfl = RawFileLayer;
            double mass = rfl.Ms2Mz[selection.Item1][selection.Item2];
            // An m/z of 600 gives a horizontal range of 594 to 606.
            double minMass = mass - 6;
            double maxMass = mass + 6;
            planeViewer.SetHorizontalZoom(minMass, maxMass);
            double time = rfl.Ms2Rt[selection.Item1];
            planeViewer.SetVerticalZoom(time - 1.4, time + 1.4);
            planeViewer.Invalidate();
        }

        /// <summary>
        /// Each navigation call hands the current layer to Ms2Selection and repaints afterwards.
        /// </summary>
        public void GoToFirstMs2Scan()
        {
            Ms2Selection.SelectFirstScan(RawFileLayer);
            Ms2SelectionChanged();
        }

        public void GoToLastMs2Scan()
        {
            Ms2Selection.SelectLastScan(RawFileLayer);
            Ms2SelectionChanged();
        }

        public void GoToNextMs2Scan()
        {
            Ms2Selection.SelectNextScan(RawFileLayer);
            Ms2SelectionChanged();
        }

        public void GoToPreviousMs2Scan()
        {
            Ms2Selection.SelectPreviousScan(RawFileLayer);
            Ms2SelectionChanged();
        }

        /// <summary>
        /// Returns the first selected scan and its precursor, or -1 with precursor 0 when nothing
        /// is selected.
        /// </summary>
        public int GetSelectedMs2Index(out byte precursor)
        {
            if (Ms2Selection.Any())
            {
                Tuple<int, byte> selection = Ms2Selection.GetSelection()[0];
                precursor = selection.Item2;
                return selection.Item1;
            }
            precursor = 0;
            return -1;
        }

        /// <summary>
        /// Only forces a rebuild; the button's state is read through ShowOnlySelectedMsms.
        /// </summary>
        private void ShowOnlySelectedMs2ButtonClick(object sender, EventArgs e)
        {
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }

        /// <summary>
        /// Only forces a rebuild; the button's state is read through ShowTraces.
        /// </summary>
        private void ShowTracesButtonClick(object sender, EventArgs e)
        {
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }

        public bool ShowTraces
        {
            get
            {
                return showTracesButton.Checked;
            }
        }

        /// <summary>
        /// A peak count of zero still counts as processed; only a missing layer or a negative count
        /// gives false.
        /// </summary>
        public bool IsProcessed
        {
            get
            {
                return PeakListLayer == null ? false :PeakListLayer.PeakCount >= 0;
            }
        }

        /// <summary>
        /// RecalMasses and RecalTimes expose their toggles; the matching click handlers reload the
        /// heat map data.
        /// </summary>
        public bool RecalMasses
        {
            get { return recalibratedMassesButton.Checked; }
        }

        public bool RecalTimes
        {
            get { return recalibratedTimesButton.Checked; }
        }

        /// <summary>
        /// Exposes the empty MS/MS tab so the MS/MS viewer can be placed in it.
        /// </summary>
        public Control Ms2TabPage
        {
            get
            {
                return ms2TabPage;
            }
        }

        /// <summary>
        /// Both lists are cleared together to keep them paired; the mass strip and the heat map are
        /// repainted.
        /// </summary>
        private void ClearTracesButtonClick(object sender, EventArgs e)
        {
            MassTraces.Clear();
            MassTraceColors.Clear();
            heatMap.InvalidateImage();
            heatMap.Invalidate();
            massInfoStrip.Invalidate(true);
            MassTracesChanged();
        }

        /// <summary>
        /// Public hook that only repaints the heat map.
        /// </summary>
        public void MassTracesChanged()
        {
            heatMap.Invalidate();
        }

        private void RecalibratedMassesButtonClick(object sender, EventArgs e)
        {
            heatMap.InvalidateData(true);
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }

        /// <summary>
        /// Copies the plane's current visible ranges into the heat map's window bounds.
        /// </summary>
        public void SetWindowFromView()
        {
            heatMap.WindowXMin = planeViewer.MinX;
            heatMap.WindowXMax = planeViewer.MaxX;
            heatMap.WindowYMin = planeViewer.MinY;
            heatMap.WindowYMax = planeViewer.MaxY;
        }

        private void RecalibratedTimesButtonClick(object sender, EventArgs e)
        {
            heatMap.InvalidateData(true);
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }

        private void MassInfoButtonClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Disposes the designer components, drops the paths of loaded runs from the path list,
        /// disposes the base control, then aborts a loader that is still set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Only paths of runs that were loaded are removed; paths whose load had not finished
            // remain.
            foreach (Run r in runs)
            {
                allRawFilePaths.Remove(r.RawFilePath);
            }
            base.Dispose(disposing);
            if (loadThread != null)
            {
                loadThread.Abort();
            }
        }
    }
}
