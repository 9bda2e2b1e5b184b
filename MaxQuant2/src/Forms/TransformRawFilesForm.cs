/*
 * Windows Forms window that lists raw files in a table and then either converts or tests them, as
 * chosen by the constructor flag. Start runs a BackgroundWorker that launches two threads. One
 * polls the disk every second and sets each row's Status from the output, temp and error files.
 * The other deletes old results and runs the work, either through a local WorkDispatcher or
 * through a JobHandler when ClusterParams is set. The static ConvertFile writes one file's scans
 * to a temp file, logging each scan. Stop, closing the form and the finalizer all call Abort on
 * the running handler or dispatcher and re-enable the controls.
 */
using BasicLib.Forms.Help;
using BasicLib.Forms.Table;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Worker;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using Rawfiles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Utils.Util;
using Utils.WinCluster;

namespace MaxQuant2.Forms
{
    public class TransformRawFilesForm : Form
    {
        /// <summary>
        /// True selects conversion and false selects testing. It also decides whether the Exclude
        /// column exists and which file names ConverterUtils derives for outputs and temp files.
        /// </summary>
        readonly bool transform;
        /// <summary>
        /// Set only for a cluster conversion. It is read by Abort.
        /// </summary>
        JobHandler jobhandler;
        /// <summary>
        /// Holds the last local dispatcher that was started, so that Abort reaches the one running
        /// now.
        /// </summary>
        WorkDispatcher dispatcher;
        /// <summary>
        /// Path of the parameter file written by GetFileTestTasks next to the first file. The
        /// worker's completion handler deletes it.
        /// </summary>
        string mqparfile;

        private BackgroundWorker backgroundWorker;
        private StatusStrip statusStrip1;
        private ToolStripProgressBar progressBar;
        private TableLayoutPanel tableLayoutPanel2;
        private TableView dataGridView;
        private Panel panel5;
        private GroupBox processorsGroupBox;
        private NumericUpDown processorsNumericUpDown;
        private HelpLabel helpLabel8;
        private HelpLabel helpLabel7;
        private HelpLabel helpLabel5;
        private Button selectFilesButton;
        private Button selectFolderButton;
        private Button removeFilesButton;
        private Button startButton;
        private HelpLabel helpLabel1;
        private Button stopButton;

        /// <summary>
        /// When non-null, work is submitted through JobHandler instead of a local dispatcher.
        /// </summary>
        ClusterParams clusterParams;
        /// <summary>
        /// Must be set before a test run, because GetFileTestTasks writes the file list into it and
        /// TestFiles reads ProcessFolder from it.
        /// </summary>
        BasicParams maxQuantParams;

        public ClusterParams ClusterParams { get => clusterParams; set => clusterParams = value; }
        public BasicParams MaxQuantParams { get => maxQuantParams; set => maxQuantParams = value; }

        /// <summary>
        /// Keeps the UpdateTable polling loop running while true.
        /// </summary>
        bool update = true;

        private IContainer components = null;

        /// <summary>
        /// The table model is created after InitializeComponent because it needs dataGridView to
        /// exist. The lines that follow override the designer's header height of 47 and its
        /// Sortable setting of true.
        /// </summary>
        public TransformRawFilesForm(bool transform)
        {
            this.transform = transform;

            InitializeComponent();

            this.dataGridView.TableModel = CreateFileTable();
            this.dataGridView.ColumnHeaderHeight = 33;

            this.dataGridView.Sortable = false;
            this.dataGridView.HasRemoveRowsMenuItems = false;
            this.dataGridView.HasStatisticsMenuItem = false;

            this.Text = transform ? "Convert raw files" : "Test raw files";
        }

        /// <summary>
        /// Sealed, so assigning Text in the constructor cannot reach an override in a derived
        /// class.
        /// </summary>
        public sealed override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        /// <summary>
        /// Sends an abort to any handler or dispatcher still referenced when the form is collected.
        /// </summary>
        ~TransformRawFilesForm()
        {
            Abort();
        }

        /// <summary>
        /// Abort runs before base.OnClosing raises the Closing event, so running work is told to
        /// stop even if a handler later cancels the close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Abort();
            base.OnClosing(e);
        }

        /// <summary>
        /// The Exclude column exists only in conversion mode. AddRawFile writes that column only
        /// under the same condition. UpdateTable fills Status with Error, Done, Running or Waiting.
        /// </summary>
        private DataTable2 CreateFileTable()
        {
            DataTable2 table = new DataTable2("File table", "Table containing all raw files that are being tested.");
            table.AddColumn("File", 370, ColumnType.STRING, new ColumnDescription("File path of the raw file."));
            table.AddColumn("Size", 80, ColumnType.STRING, new ColumnDescription("File size of the raw file."));
            if (transform)
                table.AddColumn("Exclude", 100, ColumnType.STRING, new ColumnDescription("List of excluded scans."));
            table.AddColumn("Status", 80, ColumnType.STRING, new ColumnDescription("Current scan."));
            return table;
        }

        /// <summary>
        /// Called from the worker thread, so the table and the thread count are read on the UI
        /// thread through Invoke and passed out through captured locals. The thread count is read
        /// inside the loop, so an empty table yields nthreads = 0.
        /// </summary>
        private string[] GetFilePaths(out int nthreads)
        {
            DataTable2 fileTable = (DataTable2)dataGridView.TableModel;
            int n = fileTable.RowCount;
            string[] filenames2 = new string[n];
            int nthreads2 = 0;
            Action action = () =>
            {
                for (int i = 0; i < n; i++)
                {
                    DataRow2 row = fileTable.GetRow(i);
                    string filename = (string)row["File"];
                    filenames2[i] = filename;
                    nthreads2 = (int)processorsNumericUpDown.Value;
                }
            };
            Invoke(action);
            nthreads = nthreads2;
            return filenames2;
        }

        private void SelectFilesButtonClick(object sender, EventArgs e)
        {
            OpenFiles();
        }

        private void SelectFolderButtonClick(object sender, EventArgs e)
        {
            OpenFolder();
        }

        private void RemoveFilesButtonClick(object sender, EventArgs e)
        {
            Delete();
        }

        /// <summary>
        /// IsBusy guards RunWorkerAsync, which throws if a run is still in progress. The controls
        /// stay disabled in that case, and any exception is shown in a message box.
        /// </summary>
        private void StartTestButtonClick(object sender, EventArgs e)
        {
            try
            {
                Disable();
                progressBar.Visible = true;
                if (!backgroundWorker.IsBusy)
                {
                    backgroundWorker.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Abort re-enables the controls at once. CancelAsync only raises the worker's
        /// CancellationPending flag.
        /// </summary>
        private void StopButtonClick(object sender, EventArgs e)
        {
            Abort();
            backgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Both fields are null until a run has assigned them, so each is checked before use.
        /// Enable always runs, even when nothing was started.
        /// </summary>
        private void Abort()
        {
            if (jobhandler != null)
            {
                jobhandler.Abort();
            }
            if (dispatcher != null)
            {
                dispatcher.Abort();
            }
            Enable();
        }

        /// <summary>
        /// While a run is active, Stop is the only enabled command.
        /// </summary>
        private void Disable()
        {
            this.selectFilesButton.Enabled = false;
            this.selectFolderButton.Enabled = false;
            this.removeFilesButton.Enabled = false;
            this.processorsNumericUpDown.Enabled = false;

            this.startButton.Enabled = false;
            this.stopButton.Enabled = true;
        }

        private void Enable()
        {
            this.selectFilesButton.Enabled = true;
            this.selectFolderButton.Enabled = true;
            this.removeFilesButton.Enabled = true;
            this.processorsNumericUpDown.Enabled = true;

            this.startButton.Enabled = true;
            this.stopButton.Enabled = false;
        }

        /// <summary>
        /// Runs on its own thread, started by BackgroundWorkerDoWork.
        /// </summary>
        private void DoWork()
        {
            int nthreads;
            string[] fileNames = GetFilePaths(out nthreads);
            foreach (string filename in fileNames)
            {
                // Earlier output, temp and error files are removed first, so UpdateTable shows
                // Waiting instead of the previous run's Done or Error.
                string outFilename = ConverterUtils.GetOutFilename(filename, transform);
                if (File.Exists(outFilename)) File.Delete(outFilename);

                string tmpFilename = ConverterUtils.GetTmpFilename(filename, transform);
                if (File.Exists(tmpFilename)) File.Delete(tmpFilename);

                string errorFilename = ConverterUtils.GetErrorFilename(filename);
                if (File.Exists(errorFilename)) File.Delete(errorFilename);
            }
            if (transform)
            {
                // One RawFileConverter covers all files with the chosen thread count. The last
                // argument is true for a cluster run, and the same object is then handed to
                // JobHandler.
                WorkDispatcher dispatcher = new RawFileConverter(nthreads, fileNames, null, ClusterParams != null);
                if (this.ClusterParams == null)
                {
                    this.dispatcher = dispatcher;
                    this.dispatcher.Start();
                }
                else
                {
                    jobhandler = new JobHandler(this.ClusterParams, null);
                    jobhandler.Start("Run " + Text,
                        new List<WorkDispatcher> { dispatcher });
                }
            }
            else
            {
                if (this.ClusterParams == null)
                {
                    // Each task is started in turn. this.dispatcher is assigned before Start so
                    // that Abort can reach the task that is running.
                    IList<WorkDispatcher> list = GetFileTestTasks(fileNames);
                    foreach (WorkDispatcher work in list)
                    {
                        this.dispatcher = work;
                        work.Start();
                    }
                }
                else
                {
                    // On the cluster, tests go through TestFiles, which retries with newly
                    // excluded scans.
                    TestFiles(fileNames);
                }
            }
        }

        /// <summary>
        /// Clears the polling flag on the UI thread, using Invoke when called from another thread.
        /// </summary>
        private void StopUpdateTable()
        {
            Action action = () => this.update = false;
            if (this.InvokeRequired)
            {
                this.Invoke(action);
            }
            else
            {
                this.update = false;
            }
        }

        /// <summary>
        /// Polls until update is false or an Invoke throws, for example after the form has been
        /// disposed. Each pass rebuilds every row's Status and repaints, then sleeps one second.
        /// </summary>
        private void UpdateTable()
        {
            while (update)
            {
                Action action = () =>
                {
                    DataTable2 fileTable = (DataTable2)dataGridView.TableModel;
                    for (int i = 0; i < fileTable.RowCount; i++)
                    {
                        DataRow2 row = fileTable.GetRow(i);
                        string filename = (string)row["File"];
                        string outFilename = ConverterUtils.GetOutFilename(filename, transform);
                        string tmpFilename = ConverterUtils.GetTmpFilename(filename, transform);
                        string errorFilename = ConverterUtils.GetErrorFilename(filename);
                        // Precedence is error, then output, then temp, then waiting. For example,
                        // if both the temp file and the error file exist, the row shows Error.
                        if (File.Exists(errorFilename))
                        {
                            row["Status"] = "Error";
                        }
                        else
                        {
                            if (File.Exists(outFilename))
                            {
                                row["Status"] = "Done";
                            }
                            else
                            {
                                if (File.Exists(tmpFilename))
                                {
                                    row["Status"] = "Running";
                                }
                                else
                                    row["Status"] = "Waiting";
                            }
                        }
                    }
                };
                try
                {
                    Invoke(action);
                    // Invalidate(true) repaints the form and its child controls, so the new status
                    // values become visible.
                    Action action2 = () => Invalidate(true);
                    Invoke(action2);
                    Thread.Sleep(1000);
                }
                catch (Exception)
                {
                    // Any failure ends the polling loop silently.
                    return;
                }
            }
        }

        private void AddRawFiles(IEnumerable<string> fileNames)
        {
            foreach (string fileName in fileNames)
            {
                AddRawFile(fileName);
            }
        }

        /// <summary>
        /// Duplicates are detected by exact, case-sensitive string equality. So "a.raw" and "A.RAW"
        /// are both added.
        /// </summary>
        private void AddRawFile(string name)
        {
            DataTable2 fileTable = (DataTable2)dataGridView.TableModel;
            for (int i = 0; i < fileTable.RowCount; i++)
            {
                if (fileTable.GetRow(i)["File"].Equals(name))
                {
                    return;
                }
            }

            DataRow2 row = fileTable.NewRow();
            row["File"] = name;
            row["Size"] = StringUtil.GetFileSizeString(name);

            string excludeFilename = ConverterUtils.GetExcludeFilename(name);
            // The Exclude column exists only in conversion mode, so it is filled only then. The
            // lines of the exclude file are joined with ";".
            if (File.Exists(excludeFilename) && transform)
            {
                string[] excludes = File.ReadAllLines(excludeFilename);
                row["Exclude"] = StringUtils.Concat(";", excludes);
            }

            fileTable.AddRow(row);
        }

        private void AddRawFilesInFolder(string path)
        {
            // Both the suffixes and each file name are upper-cased, which makes the match
            // case-insensitive.
            string[] suffixes = ArrayUtils.ToArray(RawFileUtil.GetSuffixesUpper());
            List<string> paths = new List<string>();
            // Lists only the top-level files of the folder; subfolders are not searched.
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
            {
                string ufile = file.ToUpper();
                bool found = false;
                foreach (string suffix in suffixes)
                {
                    // break keeps a file that matches several suffixes from being added more than
                    // once.
                    if (ufile.EndsWith(suffix))
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    paths.Add(file);
                }
            }
            AddRawFiles(paths.ToArray());
            dataGridView.Invalidate(true);
        }

        private void OpenFiles()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            dialog.Filter = RawFileUtil.GetFileDialogFilter();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                AddRawFiles(dialog.FileNames);
            }
            dataGridView.Invalidate(true);
        }

        private void OpenFolder()
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                AddRawFilesInFolder(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Rows are collected before any is removed, because removing by index would shift later
        /// rows. For example, with rows 2 and 5 selected, removing row 2 first would move the old
        /// row 5 to index 4.
        /// </summary>
        private void Delete()
        {
            DataTable2 table = (DataTable2)dataGridView.TableModel;
            List<DataRow2> rows = new List<DataRow2>();
            foreach (int i in dataGridView.GetSelectedRows())
            {
                rows.Add(table.GetRow(i));
            }

            foreach (DataRow2 row in rows)
            {
                table.RemoveRow(row);
            }
            dataGridView.Invalidate(true);
        }

        /// <summary>
        /// Runs on a worker thread. The polling thread t1 is started and never joined. This thread
        /// checks every second whether t2 has finished.
        /// </summary>
        private void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // The controls are disabled on the UI thread through Invoke; the start handler has
            // already disabled them there.
            Invoke(new Action(Disable));
            Thread t1 = new Thread(new ThreadStart(UpdateTable));
            t1.Start();
            Exception error = null;
            Thread t2 = new Thread(() =>
            {
                try
                {
                    DoWork();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            t2.Start();
            while (t2.IsAlive)
            {
                Thread.Sleep(1000);
            }
            if (error != null)
            {
                // The original exception is kept as InnerException, which the completion handler
                // reads. BackgroundWorker hands the thrown exception to RunWorkerCompleted as
                // e.Error.
                throw new Exception(error.Message, error);
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends. It reports the outcome, re-enables the
        /// controls, deletes the temporary parameter file and hides the progress bar if it still
        /// exists.
        /// </summary>
        private void BackgroundWorkerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                string error = "Error Message: " + e.Error.Message;
                Exception inner = e.Error.InnerException;
                if (inner != null)
                {
                    error += "\n" + inner.Message;
                }
                MessageBox.Show(error);
                this.progressBar.Visible = false;
            }
            else if (e.Cancelled)
            {
                MessageBox.Show("Canceled", "Error");
            }
            else
            {
                MessageBox.Show("Done", "Complete");
            }
            Enable();
            if (mqparfile != null && File.Exists(mqparfile))
            {
                File.Delete(mqparfile);
            }
            if (progressBar != null && !progressBar.IsDisposed)
            {
                progressBar.Visible = false;
            }
        }

        /// <summary>
        /// Runs the test tasks on the cluster. If that throws, then for each file with a temp file
        /// whose last line is not the start marker, the first tab-separated field of that line is
        /// appended to the exclude file. The test then runs again on only the files that had a temp
        /// file. If no scan was newly excluded, the exception is passed on.
        /// </summary>
        private void TestFiles(IList<string> files)
        {
            IList<WorkDispatcher> list = GetFileTestTasks(files);

            try
            {
                // Blocks until the cluster run ends. A failed run shows up as an exception, which
                // the catch below handles.
                JobHandler handler = new JobHandler(ClusterParams, MaxQuantParams.ProcessFolder);
                handler.Start("Test Rawfiles extensiv", list);
            }
            catch (Exception)
            {
                List<string> newFiles = new List<string>();
                bool excluded = false;
                foreach (string filename in files)
                {
                    string tmpFilename = ConverterUtils.GetTmpFilename(filename, false);
                    string excludeFilename = ConverterUtils.GetExcludeFilename(filename);
                    if (File.Exists(tmpFilename))
                    {
                        string[] tmpLines = File.ReadAllLines(tmpFilename);
                        if (!tmpLines.Last().StartsWith("<start>"))
                        {
                            // Keeps the first tab-separated field of the last line. For example,
                            // the line "1234\tmsms\t56" yields "1234".
                            string lastMs2Index = tmpLines.Last().Split(new string[] { "\t" }, StringSplitOptions.None)[0];
                            // A scan excluded before means the last run got no further.
                            excluded |= !File.Exists(excludeFilename) || !File.ReadAllLines(excludeFilename).Contains(lastMs2Index);
                            StreamWriter writer = new StreamWriter(excludeFilename, true);
                            writer.WriteLine(lastMs2Index);
                            writer.Close();
                        }
                        // A file that has a temp file is retried even if its last line is the
                        // start marker.
                        newFiles.Add(filename);
                    }
                }
                // A bare throw rethrows the original exception with its stack intact. This also
                // ends the recursion when no new scan was excluded.
                if (!excluded) throw;
                // Each retry covers only the files that produced a temp file. The retry rewrites
                // the parameter file with that smaller list.
                TestFiles(newFiles);
            }
        }

        /// <summary>
        /// Returns a list holding a single RawFileExtensiveTester that covers all the given files.
        /// With an empty list, no parameter file is written and the tester receives a null path.
        /// </summary>
        private IList<WorkDispatcher> GetFileTestTasks(IList<string> files)
        {
            IList<WorkDispatcher> list = new List<WorkDispatcher>();
            mqparfile = null;

            if (mqparfile == null && files.Count > 0)
            {
                // The file is named "mqpar.tmp" and placed in the directory of the first file. It
                // is overwritten on each call.
                mqparfile = Path.Combine(Path.GetDirectoryName(files[0]), "mqpar.tmp");
                // Changes the shared parameter object in place, so later runs see this file list.
                MaxQuantParams.FilePaths = files.ToArray();
                MaxQuantParams.Write(mqparfile);
            }

            list.Add(new RawFileExtensiveTester(mqparfile, MaxQuantParams, null, 1, false));

            return list;
        }

        /// <summary>
        /// Converts one file on the calling thread; files ending in .mrf, in any case, are skipped.
        /// Data goes to a temp file that is renamed only on success, so an existing output file
        /// means a finished conversion, which UpdateTable relies on. Before each scan is read, its
        /// line is written to the log and flushed, so if reading that scan fails or hangs, the last
        /// log line names it.
        /// </summary>
        public static void ConvertFile(string file)
        {
            if (file.ToLower().EndsWith(".mrf")) return;
            string tmpFilename = ConverterUtils.GetTmpFilename(file, true);
            string logFilename = ConverterUtils.GetLogFilename(file);
            string excludeFilename = ConverterUtils.GetExcludeFilename(file);
            HashSet<int> excludes = new HashSet<int>();
            // A value of -1 means there is no cutoff. ReadExcludedIds may set a cutoff scan number
            // and fill the set of skipped scans.
            int exclude = -1;
            if (File.Exists(excludeFilename))
                ConverterUtils.ReadExcludedIds(excludes, excludeFilename, ref exclude);
            var converter = new MaxQuantRawFileWriter();
            StreamWriter logWriter = new StreamWriter(logFilename);
            try
            {
                converter.InitWriter(tmpFilename);
                RawFile rawfile = RawFileUtil.CreateRawFile(file);
                RawFileLayer layer = rawfile.GetPosLayer();

                // Header line giving the total number of MS1 and MS2 scans.
                logWriter.WriteLine("<start> total scans: " + (layer.Ms1Count + layer.Ms2Count));
                logWriter.Flush();

                for (int i = 0; i < layer.Ms1Count; i++)
                {
                    int scanNumber = layer.GetScanNumberFromMs1Index(i);
                    // A scan at or above the cutoff ends the whole conversion, not just this scan.
                    if (exclude != -1 && scanNumber >= exclude)
                    {
                        logWriter.WriteLine("stop " + scanNumber + "\tfull\t" + i);
                        break;
                    }
                    if (excludes.Contains(scanNumber))
                    {
                        logWriter.WriteLine("skip " + scanNumber + "\tfull\t" + i);
                        continue;
                    }
                    logWriter.WriteLine(scanNumber + "\tfull\t" + i);
                    logWriter.Flush();
                    Spectrum masses = layer.GetMs1Spectrum(i);
                    double low = 0, high = 0;
                    layer.GetMs1MassRange(i, out low, out high);
                    converter.AddSpectrum(scanNumber, 0, masses.masses, masses.intensities, low, high, layer.Ms1Rt[i], layer.Ms1Tic[i], new double[0], 0, false, true,
                       FragmentationTypeEnum.UNKNOWN, layer.GetMs1MassAnalyzer(i));

                    // MS2 scans are found by probing scanNumber+1, +2 and so on until no MS2 index
                    // matches. For example, with MS1 at 100 and MS2 at 101 and 102 but nothing at
                    // 103, the loop stops at j = 3.
                    bool stop = false;
                    int j = 1;
                    while (true)
                    {
                        int index = layer.GetMs2IndexFromScanNumber(scanNumber + j);
                        if (index == -1) break;

                        int scanNumber_ = scanNumber + j;
                        // A cutoff hit here sets stop, which ends the outer loop as well.
                        if (exclude != -1 && scanNumber_ >= exclude)
                        {
                            logWriter.WriteLine("stop " + scanNumber_ + "\tmsms\t" + index);
                            stop = true;
                            break;
                        }
                        if (excludes.Contains(scanNumber_))
                        {
                            logWriter.WriteLine("skip " + scanNumber_ + "\tmsms\t" + index);
                            // j must advance before continue, otherwise the same excluded scan
                            // would be probed forever.
                            j++;
                            continue;
                        }
                        logWriter.WriteLine(scanNumber_ + "\tmsms\t" + index);
                        logWriter.Flush();
                        Spectrum masses2 = layer.GetMs2Spectrum(index, false);
                        layer.GetMs2MassRange(index, out low, out high);
                        converter.AddSpectrum(scanNumber_, 0, masses2.masses, masses2.intensities, low, high, layer.Ms2Rt[index], layer.Ms2Tic[index],
                           layer.GetMs2ParentMz(index), layer.GetMs2MonoisotopicMz(index), true, layer.GetMs2SignalType(index) == SignalType.PROFILE,
                           layer.GetMs2FragmentationType(index)[0], layer.GetMs2MassAnalyzer(index));
                        j++;
                    }
                    if (stop)
                        break;
                }
                converter.FinishWriting();
                // The rename to the output name happens only after FinishWriting.
                if (File.Exists(tmpFilename))
                    File.Move(tmpFilename, ConverterUtils.GetOutFilename(file, true));

                logWriter.Write("<end> Reached the total amout of " + layer.Ms1Count +
                    " ms scans and " + layer.Ms2Count + " ms2 scans.");
                logWriter.Close();
            }
            catch (Exception e)
            {
                // The log is closed before it is moved. Any earlier error file is replaced, and
                // the exception text is appended to the new one.
                logWriter.Close();
                string errorFilename = ConverterUtils.GetErrorFilename(file);
                if (File.Exists(errorFilename)) File.Delete(errorFilename);
                File.Move(logFilename, errorFilename);
                File.AppendAllText(errorFilename, e.ToString());
                Logger.Error("TransformRawFilesForm", e);
            }
        }

        /// <summary>
        /// Disposes the designer's component container when disposing is true, then defers to the
        /// base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The thread count ranges from 1 to 1024 and defaults to 1. The worker
        /// supports cancellation. The constructor overrides the header height, the sorting setting
        /// and the title after this runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.progressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.dataGridView = new BasicLib.Forms.Table.TableView();
            this.panel5 = new System.Windows.Forms.Panel();
            this.selectFilesButton = new System.Windows.Forms.Button();
            this.selectFolderButton = new System.Windows.Forms.Button();
            this.startButton = new System.Windows.Forms.Button();
            this.removeFilesButton = new System.Windows.Forms.Button();
            this.helpLabel1 = new BasicLib.Forms.Help.HelpLabel();
            this.helpLabel7 = new BasicLib.Forms.Help.HelpLabel();
            this.stopButton = new System.Windows.Forms.Button();
            this.helpLabel8 = new BasicLib.Forms.Help.HelpLabel();
            this.helpLabel5 = new BasicLib.Forms.Help.HelpLabel();
            this.processorsGroupBox = new System.Windows.Forms.GroupBox();
            this.processorsNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.statusStrip1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.panel5.SuspendLayout();
            this.processorsGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.processorsNumericUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // backgroundWorker
            // 
            this.backgroundWorker.WorkerSupportsCancellation = true;
            this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BackgroundWorkerDoWork);
            this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BackgroundWorkerRunWorkerCompleted);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.progressBar});
            this.statusStrip1.Location = new System.Drawing.Point(0, 486);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(1047, 22);
            this.statusStrip1.TabIndex = 22;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // progressBar
            // 
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(100, 16);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar.Visible = false;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.BackColor = System.Drawing.Color.Transparent;
            this.tableLayoutPanel2.ColumnCount = 2;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 119F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Controls.Add(this.dataGridView, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.panel5, 0, 0);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(1047, 486);
            this.tableLayoutPanel2.TabIndex = 23;
            // 
            // dataGridView
            // 
            this.dataGridView.AutoScroll = true;
            this.dataGridView.BackColor = System.Drawing.Color.LightGray;
            this.dataGridView.ColumnHeaderHeight = 47;
            this.dataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView.HasHelp = true;
            this.dataGridView.HasRemoveRowsMenuItems = false;
            this.dataGridView.HasStatisticsMenuItem = false;
            this.dataGridView.Location = new System.Drawing.Point(119, 0);
            this.dataGridView.Margin = new System.Windows.Forms.Padding(0);
            this.dataGridView.MultiSelect = true;
            this.dataGridView.Name = "dataGridView";
            this.dataGridView.RowHeaderWidth = 70;
            this.dataGridView.Size = new System.Drawing.Size(928, 486);
            this.dataGridView.Sortable = true;
            this.dataGridView.TabIndex = 17;
            this.dataGridView.TableModel = null;
            this.dataGridView.VisibleX = 0;
            this.dataGridView.VisibleY = 0;
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.selectFilesButton);
            this.panel5.Controls.Add(this.selectFolderButton);
            this.panel5.Controls.Add(this.startButton);
            this.panel5.Controls.Add(this.removeFilesButton);
            this.panel5.Controls.Add(this.helpLabel1);
            this.panel5.Controls.Add(this.helpLabel7);
            this.panel5.Controls.Add(this.stopButton);
            this.panel5.Controls.Add(this.helpLabel8);
            this.panel5.Controls.Add(this.helpLabel5);
            this.panel5.Controls.Add(this.processorsGroupBox);
            this.panel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel5.Location = new System.Drawing.Point(3, 3);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(113, 480);
            this.panel5.TabIndex = 18;
            // 
            // selectFilesButton
            // 
            this.selectFilesButton.Location = new System.Drawing.Point(6, 9);
            this.selectFilesButton.Name = "selectFilesButton";
            this.selectFilesButton.Size = new System.Drawing.Size(80, 23);
            this.selectFilesButton.TabIndex = 46;
            this.selectFilesButton.Text = "Load files";
            this.selectFilesButton.UseVisualStyleBackColor = true;
            this.selectFilesButton.Click += new System.EventHandler(this.SelectFilesButtonClick);
            // 
            // selectFolderButton
            // 
            this.selectFolderButton.Location = new System.Drawing.Point(6, 38);
            this.selectFolderButton.Name = "selectFolderButton";
            this.selectFolderButton.Size = new System.Drawing.Size(80, 23);
            this.selectFolderButton.TabIndex = 48;
            this.selectFolderButton.Text = "Load folder";
            this.selectFolderButton.UseVisualStyleBackColor = true;
            this.selectFolderButton.Click += new System.EventHandler(this.SelectFolderButtonClick);
            // 
            // startButton
            // 
            this.startButton.Location = new System.Drawing.Point(6, 96);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(80, 23);
            this.startButton.TabIndex = 56;
            this.startButton.Text = "Start";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler(this.StartTestButtonClick);
            // 
            // removeFilesButton
            // 
            this.removeFilesButton.Location = new System.Drawing.Point(6, 67);
            this.removeFilesButton.Name = "removeFilesButton";
            this.removeFilesButton.Size = new System.Drawing.Size(80, 23);
            this.removeFilesButton.TabIndex = 49;
            this.removeFilesButton.Text = "Remove files";
            this.removeFilesButton.UseVisualStyleBackColor = true;
            this.removeFilesButton.Click += new System.EventHandler(this.RemoveFilesButtonClick);
            // 
            // helpLabel1
            // 
            this.helpLabel1.BackColor = System.Drawing.Color.White;
            this.helpLabel1.HelpText = "Starts the rawfile tests.";
            this.helpLabel1.HelpTitle = "Start";
            this.helpLabel1.Location = new System.Drawing.Point(87, 96);
            this.helpLabel1.Name = "helpLabel1";
            this.helpLabel1.Size = new System.Drawing.Size(17, 23);
            this.helpLabel1.TabIndex = 57;
            // 
            // helpLabel7
            // 
            this.helpLabel7.BackColor = System.Drawing.Color.White;
            this.helpLabel7.HelpText = "Remove the selected files from the table.";
            this.helpLabel7.HelpTitle = "Remove files";
            this.helpLabel7.Location = new System.Drawing.Point(87, 67);
            this.helpLabel7.Name = "helpLabel7";
            this.helpLabel7.Size = new System.Drawing.Size(17, 23);
            this.helpLabel7.TabIndex = 52;
            // 
            // stopButton
            // 
            this.stopButton.Enabled = false;
            this.stopButton.Location = new System.Drawing.Point(6, 125);
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size(80, 23);
            this.stopButton.TabIndex = 58;
            this.stopButton.Text = "Stop";
            this.stopButton.UseVisualStyleBackColor = true;
            this.stopButton.Click += new System.EventHandler(this.StopButtonClick);
            // 
            // helpLabel8
            // 
            this.helpLabel8.BackColor = System.Drawing.Color.White;
            this.helpLabel8.HelpText = "Load all raw files within a specified folder.";
            this.helpLabel8.HelpTitle = "Load folder";
            this.helpLabel8.Location = new System.Drawing.Point(87, 38);
            this.helpLabel8.Name = "helpLabel8";
            this.helpLabel8.Size = new System.Drawing.Size(17, 23);
            this.helpLabel8.TabIndex = 53;
            // 
            // helpLabel5
            // 
            this.helpLabel5.BackColor = System.Drawing.Color.White;
            this.helpLabel5.HelpText = "Load individual raw files that should be processed with MaxQuant.";
            this.helpLabel5.HelpTitle = "Load files";
            this.helpLabel5.Location = new System.Drawing.Point(87, 9);
            this.helpLabel5.Name = "helpLabel5";
            this.helpLabel5.Size = new System.Drawing.Size(17, 23);
            this.helpLabel5.TabIndex = 50;
            // 
            // processorsGroupBox
            // 
            this.processorsGroupBox.Controls.Add(this.processorsNumericUpDown);
            this.processorsGroupBox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.processorsGroupBox.ForeColor = System.Drawing.Color.Black;
            this.processorsGroupBox.Location = new System.Drawing.Point(0, 434);
            this.processorsGroupBox.Name = "processorsGroupBox";
            this.processorsGroupBox.Size = new System.Drawing.Size(113, 46);
            this.processorsGroupBox.TabIndex = 54;
            this.processorsGroupBox.TabStop = false;
            this.processorsGroupBox.Text = "Number of threads";
            // 
            // processorsNumericUpDown
            // 
            this.processorsNumericUpDown.Dock = System.Windows.Forms.DockStyle.Fill;
            this.processorsNumericUpDown.Location = new System.Drawing.Point(3, 16);
            this.processorsNumericUpDown.Margin = new System.Windows.Forms.Padding(5);
            this.processorsNumericUpDown.Maximum = new decimal(new int[] {
            1024,
            0,
            0,
            0});
            this.processorsNumericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.processorsNumericUpDown.Name = "processorsNumericUpDown";
            this.processorsNumericUpDown.Size = new System.Drawing.Size(107, 20);
            this.processorsNumericUpDown.TabIndex = 23;
            this.processorsNumericUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // TransformRawFilesForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(1047, 508);
            this.Controls.Add(this.tableLayoutPanel2);
            this.Controls.Add(this.statusStrip1);
            this.Name = "TransformRawFilesForm";
            this.Text = "Convert raw files";
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.panel5.ResumeLayout(false);
            this.processorsGroupBox.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.processorsNumericUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
