/*
 * Shows a Windows Forms dialog where the user picks an output folder, image size, format,
 * annotation, data and directory style, and a thread count, then exports spectrum images for a set
 * of raw files. The constructor fills the combo boxes from static lookup tables and builds a
 * status table with one row per raw file. Start disables the settings and runs a BackgroundWorker,
 * which builds an ExportDispatcher, copies the chosen settings into it on the UI thread, and runs
 * it. Progress text and percentages travel through the worker's progress event to the status
 * strip. When the worker finishes or the user cancels, the form raises OnParentEnable and closes
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using BasicLib.Forms.Table;
using BasicLib.Util;
using MsLib.Enums;
using ViewerImpl.Forms;

using Size = System.Drawing.Size;

namespace ViewerImpl.Export
{
    /// <summary>
    /// ExportForm Handles the formdialog to export images. As selected options and provides the input to the exportdispatchers.
    /// </summary>
    public class ExportForm : Form
    {
        /// <summary>
        /// Dictionary containing the label of the options and the annotation style (regular, expert, all, none).
        /// </summary>
        private static readonly Dictionary<string, AnnotationStyle> annotationOptions =
            new Dictionary<string, AnnotationStyle>
                {
                    { "regular", AnnotationStyle.Regular },
                    { "expert", AnnotationStyle.Expert },
                    { "none", AnnotationStyle.None }
                };

        /// <summary>
        /// Dictionary containing the label of the options and the data style (Filtered, raw).
        /// </summary>
        private static readonly Dictionary<string, DataStyle> datastyleDict = new Dictionary<string, DataStyle>
            {
                { "filtered", DataStyle.Filtered },
                { "raw", DataStyle.Raw }
            };

        /// <summary>
        /// Maps directory combo labels to DirectoryStyle. Only the keys are used, as combo items;
        /// the DirectoryStyle property reads the selected index, not this map.
        /// </summary>
        private static readonly Dictionary<string, DirectoryStyle> directoryDict = new Dictionary<string, DirectoryStyle>
            {
                { "all in one folder", DirectoryStyle.AllinOne },
                { "one per rawfile", DirectoryStyle.OnePerFile }
            };

        /// <summary>
        /// Backing delegate for OnParentEnable. It is raised with a bool as the sender (false in
        /// the constructor, true in Enable) and empty EventArgs.
        /// </summary>
        private EventHandler be;

        /// <summary>
        /// Custom accessors update the backing delegate without a lock, so handlers can be added or
        /// removed from any thread.
        /// </summary>
        public event EventHandler OnParentEnable
        {
            add
            {
                EventHandler h;
                // Lock-free update: snapshot the field, build a combined delegate, and swap it in
                // only if the field still holds the snapshot. If another thread changed it in
                // between, CompareExchange returns that newer value and the loop retries with it.
                for (;;)
                {
                    h = be;
                    var h2 = (EventHandler)Delegate.Combine(h, value);

                    var h3 = Interlocked.CompareExchange(ref be, h2, h);

                    if (h3 != h)
                        continue;
                    break;
                }
            }

            remove
            {
                EventHandler h;
                for (;;)
                {
                    // Same compare-and-swap retry as in add, but removing the handler.
                    // Delegate.Remove returns null once the last handler is gone.
                    h = be;
                    var h2 = (EventHandler)Delegate.Remove(h, value);

                    var h3 = Interlocked.CompareExchange(ref be, h2, h);

                    if (h3 != h)
                        continue;
                    break;
                }
            }
        }

        #region  private members

        /// <summary>
        /// Per raw file path, the list of (int, byte) entries to export. The list length becomes
        /// the file's Total column, and the whole map goes to the dispatcher unchanged.
        /// </summary>
        private readonly Dictionary<string, List<Tuple<int, byte>>> scanIndices;

        private readonly List<string> rawFiles;

        /// <summary>
        /// File names already given a table row; used by AddRawFiles to detect repeats.
        /// </summary>
        private readonly HashSet<string> files = new HashSet<string>();

        #endregion

        #region public members

        /// <summary>
        /// The folder name for the selected images
        /// </summary>
        private string folderName;

        /// <summary>
        /// Converts the selected index straight to a DirectoryStyle value, so the order of the
        /// combo items must match the enum's numeric values (index 0 gives the value 0). When
        /// called off the UI thread, the read is marshalled with Invoke and its result passed back
        /// through dirStyle.
        /// </summary>
        public DirectoryStyle DirectoryStyle
        {
            get
            {
                if (directoryStruct.InvokeRequired)
                {
                    directoryStruct.Invoke(
                        new System.Action(
                            () =>
                            dirStyle =
                            (DirectoryStyle)Enum.ToObject(typeof(DirectoryStyle), directoryStruct.SelectedIndex)));
                }
                else
                {
                    dirStyle = (DirectoryStyle)Enum.ToObject(typeof(DirectoryStyle), directoryStruct.SelectedIndex);
                }

                return dirStyle;
            }
        }

        /// <summary>
        /// Returns the annotation style
        /// </summary>
        public AnnotationStyle AnnotationStyle
        {
            get
            {
                // Invoke is synchronous, so annotStyle is already set when the return below runs.
                // The selected text is always a key, because the constructor fills the combo from
                // annotationOptions.
                if (annotationComboBox.InvokeRequired)
                {
                    annotationComboBox.Invoke(
                        new System.Action(() => annotStyle = annotationOptions[(string)annotationComboBox.SelectedItem]));
                }
                else
                {
                    annotStyle = annotationOptions[(string)annotationComboBox.SelectedItem];
                }

                return annotStyle;
            }
        }

        /// <summary>
        /// Returns the data style
        /// </summary>
        public DataStyle DataStyle
        {
            get
            {
                // The designer adds "all" and "filtered", but the constructor clears them and
                // loads the datastyleDict keys, so the lookup finds the selected text.
                if (dataStyleComboBox.InvokeRequired)
                {
                    dataStyleComboBox.Invoke(
                        new System.Action(
                            () => dataStyle = datastyleDict[dataStyleComboBox.SelectedItem.ToString()]));
                }
                else
                {
                    dataStyle = datastyleDict[dataStyleComboBox.SelectedItem.ToString()];
                }

                return dataStyle;
            }
        }

        /// <summary>
        /// Returns a System.Drawing.Imaging.ImageFormat for formats GDI+ can write, and otherwise
        /// the upper-cased format name as a string. For example, "svg" gives the string "SVG",
        /// while "jpeg" gives ImageFormat.Jpeg. Callers therefore get one of two types.
        /// </summary>
        public object ImageFormat
        {
            get
            {
                if (imageFormatComboBox.InvokeRequired)
                {
                    imageFormatComboBox.Invoke(
                        new System.Action(() => format = (string)imageFormatComboBox.SelectedItem));
                }
                else
                {
                    format = ((string)imageFormatComboBox.SelectedItem).ToUpper();
                }

                // Upper-cases again because the Invoke branch stores the raw item text.
                format = format.ToUpper();
                switch (format)
                {
                    case "PNG":
                        return System.Drawing.Imaging.ImageFormat.Png;
                    case "JPEG":
                        return System.Drawing.Imaging.ImageFormat.Jpeg;
                    case "GIF":
                        return System.Drawing.Imaging.ImageFormat.Gif;
                    case "BMP":
                        return System.Drawing.Imaging.ImageFormat.Bmp;
                }

                return format;
            }
        }

        /// <summary>
        /// Builds a new array on each call, in a fixed order: information panel, fragmentation
        /// table, surface plot. Consumers index into it by position.
        /// </summary>
        public bool[] AdditionalExports
        {
            get
            {
                var additionalExports = new[]
                    {
                        exportInformationPanel.Checked, 
                        exportFragmentationTable.Checked, 
                        exportSurfacePlot.Checked
                    };
                return additionalExports;
            }
        }

        /// <summary>
        /// The table holding the status of the files.
        /// </summary>
        public DataTable2 FileTable
        {
            get
            {
                return fileTable;
            }
        }

        /// <summary>
        /// Width of images.
        /// </summary>
        private int spectrumWidth;

        /// <summary>
        /// Height of images.
        /// </summary>
        private int spectrumHeight;

        /// <summary>
        /// The selected image format.
        /// </summary>
        private string format;

        /// <summary>
        /// These three fields only carry values out of the Invoke lambdas in the property getters.
        /// </summary>
        private DirectoryStyle dirStyle;

        private AnnotationStyle annotStyle;

        private DataStyle dataStyle;

        /// <summary>
        /// Dispatcher to export the images.
        /// </summary>
        private ExportDispatcher dispatcher;

        #endregion

        # region Constructors

        /// <summary>
        /// Constructor of this window - intialized the controls of this user interphase.
        /// </summary>
        /// <param name="scanIndices">Scan indices to export per raw file.</param>
        /// <param name="rawFiles">List of raw files which need to be exported.</param>
        public ExportForm(
            Dictionary<string, List<Tuple<int, byte>>> scanIndices, List<string> rawFiles)
        {
            // annotationOptions is static and shared by every instance, so the ContainsKey checks
            // keep a second form from throwing on a duplicate key. This must happen before the
            // combo is filled below for the extra options to appear.
            if (Utils.BuildType.versionType == Utils.VersionType.Internal)
            {
                if (!annotationOptions.ContainsKey("expert"))
                {
                    annotationOptions.Add("expert", AnnotationStyle.Expert);
                }

                if (!annotationOptions.ContainsKey("all"))
                {
                    annotationOptions.Add("all", AnnotationStyle.All);
                }
            }

            this.scanIndices = scanIndices;
            this.rawFiles = rawFiles;
            // Creates the controls and wires the worker and button events; everything below uses
            // those controls.
            InitializeComponent();

            // Clears the design-time items so that each entry is a dictionary key, which is what
            // the style getters look up.
            annotationComboBox.Items.Clear();
            foreach (string key in annotationOptions.Keys)
            {
                string key1 = key;
                annotationComboBox.Items.Add(key1);
            }

            annotationComboBox.SelectedIndex = 0;
            dataStyleComboBox.Items.Clear();
            foreach (var key in datastyleDict.Keys)
            {
                var key1 = key;
                dataStyleComboBox.Items.Add(key1);
            }

            dataStyleComboBox.SelectedIndex = 0;
            directoryStruct.Items.Clear();
            foreach (var key in directoryDict.Keys)
            {
                var key1 = key;
                directoryStruct.Items.Add(key1);
            }

            directoryStruct.SelectedIndex = 0;
            // imageFormatComboBox keeps its designer items, so index 0 selects "png".
            imageFormatComboBox.SelectedIndex = 0;
            widthNumericUpDown.Value = 1000;
            heightNumericUpDown.Value = 400;
            // Sends text through the worker's progress path, which ends in
            // BackgroundWorkerProgressChanged setting the status label.
            StatusMessage(0, "Please press <Start> to start process.");
            if (be != null) be(false, new EventArgs());

            // Column names are the keys AddRawFiles uses to fill each row.
            fileTable = new DataTable2("FileTable", string.Empty);
            fileTable.AddColumn("File", 200, ColumnType.String);
            fileTable.AddColumn("Total", 50, ColumnType.String);
            fileTable.AddColumn("Done", 50, ColumnType.Int);
            fileTable.AddColumn("Error", 50, ColumnType.Int);
            fileTable.AddColumn("Status", 70, ColumnType.String);
            fileTable.AddColumn("Running Time", 80, ColumnType.String);

            dataGridView.TableModel = fileTable;
            dataGridView.ColumnHeaderHeight = 22;

            // Adds rows only after the table is bound to the grid, so rows show up as they are
            // added.
            AddRawFiles(scanIndices);
        }
        
        #endregion

        # region Member methods

        /// <summary>
        /// Disable the controls when start exporting so that the user can not change the settings.
        /// </summary>
        private void Disable()
        {
            // Runs on the UI thread through Invoke, so it can be called from any thread. Only
            // Cancel stays usable while the export runs.
            this.Invoke(new System.Action(
                () =>
                {
                    tabPage2.Enabled = false;
                    tableLayoutPanel12.Enabled = false;
                    startButton.Enabled = false;
                    browseButton.Enabled = false;
                    cancelButton.Enabled = true;
                    nThreadNumeric.Enabled = false;
                }));
        }

        /// <summary>
        /// Enables window after exporting is complete.
        /// </summary>
        private void Enable()
        {
            // Signals listeners with a true sender, then disposes and closes this form, so no
            // member should be used after this call.
            if(be != null) be(true, new EventArgs());
            Dispose();
            Close();
        }

        // show a status message together with the current progress
        public void StatusMessage(string message)
        {
            // Reports the dispatcher's current percentage, or 0 before a dispatcher exists, so
            // callers only need to supply text.
            int percent = 0;
            if (dispatcher != null)
            {
                percent = dispatcher.Percent;
            }

            StatusMessage(percent, message);
        }

        private void StatusMessage(int percent, string message)
        {
                backgroundWorker.ReportProgress(percent, message);
        }

        #endregion

        #region tableview

        /// <summary>
        /// This table holds the status of the file which needs to be exported
        /// </summary>
        private readonly DataTable2 fileTable;

        /// <summary>
        /// Read the names of the files to be exported and inserted them into the filetable, the user can check the 
        /// status of the exporting.
        /// </summary>
        /// <param name="fileNames">List of filenames. The filename needs to be different.</param>
        private void AddRawFiles(Dictionary<string, List<Tuple<int, byte>>> fileNames)
        {
            // The key is reduced to a bare file name. The row's File cell is the first rawFiles
            // entry whose name without extension equals it, and First throws if there is none.
            foreach (var val in fileNames.Keys)
            {
                var name = FileUtils.GetFileName(val, false);

                // A name already seen ends the whole loop, so keys after it get no row.
                if (files.Contains(name))
                    return;
                files.Add(name);

                DataRow2 row = (DataRow2)fileTable.NewRow();
                row["File"] = rawFiles.First(x => Path.GetFileNameWithoutExtension(x) == name);
                // Total is the number of entries listed for this file.
                row["Total"] = (fileNames[val]).Count;
                row["Status"] = "Not Started";

                fileTable.AddRow(row);
            }
        }
        #endregion

        #region background worker

        /// <summary>
        /// Does the actual exporting of the images.
        /// </summary>
        /// <param name="sender">Source of the event</param>
        /// <param name="e">On complete event</param>
        private void BackgroundWorkerDoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Runs on the worker thread. NumericUpDown ranges keep width between 100 and 8000 and
            // height between 100 and 5000, so the Size is never zero.
            spectrumWidth = Convert.ToInt32(widthNumericUpDown.Value);
            spectrumHeight = Convert.ToInt32(heightNumericUpDown.Value);
            var size = new Size(spectrumWidth, spectrumHeight);

            int nThread = (int)nThreadNumeric.Value;

            // One output folder per raw file, all set to the chosen folder. With three raw files
            // and the folder D, the list is [D, D, D].
            var rawFileOutputFolder = new List<string>();
            foreach (var name in rawFiles)
            {
                rawFileOutputFolder.Add(folderName);
            }

            this.dispatcher = new ExportDispatcher(nThread, this, scanIndices, rawFiles, ref rawFileOutputFolder, size, 
                gridCheckBox.Checked, null, false);
            // The settings are read on the UI thread and pushed into the dispatcher before Start,
            // so the export uses the options chosen when Start was pressed.
            this.Invoke(new System.Action(
                    () =>
                    {
                        dispatcher.AdditionalExports = AdditionalExports;
                        dispatcher.AnnotationStyle = AnnotationStyle;
                        dispatcher.DataStyle = DataStyle;
                        dispatcher.DirectoryStyle = DirectoryStyle;
                        dispatcher.ImageFormat = ImageFormat;
                    }
                ));
            dispatcher.Start();
            // Checked only after Start returns, so a cancel request marks the result as cancelled
            // rather than stopping this method early.
            if (backgroundWorker.CancellationPending)
            {
                e.Cancel = true;
            }

            // The progress bar reaches 100 and the label reads Done even when the run was
            // cancelled.
            backgroundWorker.ReportProgress(100, "Done.");
        }

        private void BackgroundWorkerRunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Error takes precedence over Cancelled. The message adds the inner exception's stack
            // trace and its own inner exception when they exist, and the caption is the event-args
            // type name, left empty when there is no inner exception.
            if (e.Error != null)
            {
                string errorString = "Error Message: " + e.Error.Message;
                string caption = string.Empty;
                if (e.Error.InnerException != null)
                {
                    if (e.Error.InnerException.StackTrace != null)
                    {
                        errorString +=
                            "\nStackTrace:" + e.Error.InnerException.StackTrace;
                    }

                    if (e.Error.InnerException.InnerException != null)
                    {
                        errorString += "\nInnerException: " +
                            e.Error.InnerException.InnerException;
                    }

                    caption += e.GetType().ToString();
                }

                MessageBox.Show(errorString, caption);
            }
            else if (e.Cancelled)
            {
                MessageBox.Show("Canceled", "Error");
            }
            else
            {
                MessageBox.Show("Done", "Export complete");
            }

            // Every outcome ends by closing the form through Enable.
            Enable();
        }

        private void BackgroundWorkerProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            try
            {
                // Runs on the UI thread. A percentage outside 0–100 makes the setter throw, which
                // the catch turns into a cancel request plus a message box.
                progressBar.Value = e.ProgressPercentage;

                // Non-string user state changes only the bar, not the label.
                if (e.UserState is string)
                {
                    progressLabel.Text = (string)e.UserState;
                    progressLabel.Invalidate();
                }
            }
            catch (Exception exception)
            {
                backgroundWorker.CancelAsync();
                MessageBox.Show(exception.Message, "ExportForm: " + exception.GetType());
            }
        }
        #endregion

        #region userevents

        /// <summary>
        /// Shows a folderbrowser dialog so the user can select the folder to which the images are exported.
        /// </summary>
        /// <param name="sender">source of event</param>
        /// <param name="e">event handler</param>
        private void ImageBrowseButtonClick(object sender, EventArgs e)
        {
            var dialogResult = saveImageFolderDialog.ShowDialog();

            // folderName stays null, or keeps its earlier value, when the dialog is dismissed, and
            // Start checks it for null.
            if (DialogResult.OK == dialogResult)
            {
                folderName = saveImageFolderDialog.SelectedPath;
                imagePathBox.Text = folderName;
            }
        }

        /// <summary>
        /// Exports the images with the selected settings. The folder is checked not to be null and the exporting is done in the background, 
        /// so the gui is not blocked and the progress of exporting can be seen.
        /// </summary>
        /// <param name="sender">Source of the event.</param>
        /// <param name="e">Eventhandler</param>
        private void SaveButtonClick(object sender, EventArgs e)
        {
            if (folderName == null)
            {
                MessageBox.Show(
                    "Please select a valid destination folder.", "Error");
            }
            else
            {
                try
                {
                    // Settings are locked before the worker starts, so the properties it reads
                    // cannot change during the run.
                    Disable();
                    progressBar.Maximum = 100;
                    progressBar.Step = 1;
                    progressBar.Value = 0;

                    // Guards against a second start while a run is in progress, since
                    // RunWorkerAsync throws when the worker is busy.
                    if (!backgroundWorker.IsBusy)
                    {
                        backgroundWorker.RunWorkerAsync();
                    }
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "ExportForm: " + exception.GetType());
                }
            }
        }

        /// <summary>
        /// Cancels the export operation
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">eventhandler.</param>
        private void CancelButtonClick(object sender, EventArgs e)
        {
            // Stops the dispatcher first, then requests cancellation.
            if (dispatcher != null) dispatcher.Abort();
            if (backgroundWorker.IsBusy)
            {
                backgroundWorker.CancelAsync();
            }

            // With nothing running, the form closes at once. Otherwise, RunWorkerCompleted calls
            // Enable when the worker stops.
            if (!backgroundWorker.IsBusy)
            {
                Enable();
            }
        }
        #endregion

        #region designer

        /// <summary>
        /// Holds designer-created components so that Dispose(bool) can release them along with the
        /// form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private StatusStrip statusStrip;
        private ToolStripProgressBar progressBar;
        private ToolStripStatusLabel progressLabel;
        private FolderBrowserDialog saveImageFolderDialog;
        private System.ComponentModel.BackgroundWorker backgroundWorker;
        private TableView dataGridView;
        private TabControl tabControl;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private SplitContainer splitContainer;
        private NumericUpDown widthNumericUpDown;
        private NumericUpDown heightNumericUpDown;
        private NumericUpDown nThreadNumeric;
        private TextBox imagePathBox;
        private Button browseButton;
        private Button cancelButton;
        private Button startButton;
        private Label label11;
        private Label label12;
        private Label label13;
        private Label label21;
        private Label label22;
        private Label label23;
        private Label label24;
        private GroupBox groupBox11;
        private GroupBox groupBox21;
        private GroupBox groupBox22;
        private GroupBox groupBox23;
        private CheckBox exportInformationPanel;
        private CheckBox exportFragmentationTable;
        private CheckBox exportSurfacePlot;
        private CheckBox gridCheckBox;
        private TableLayoutPanel tableLayoutPanel12;
        private TableLayoutPanel tableLayoutPanel11;
        private TableLayoutPanel tableLayoutPanel21;
        private TableLayoutPanel tableLayoutPanel22;
        private TableLayoutPanel tableLayoutPanel23;
        private ComboBox annotationComboBox;
        private ComboBox dataStyleComboBox;
        private ComboBox imageFormatComboBox;
        private ComboBox directoryStruct;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on an explicit Dispose, not from a finalizer,
            // as the disposing flag signals.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. It also sets the value limits (width 100–8000, height 100–5000, threads
        /// 1–1024), enables progress reporting and cancellation on the worker, and attaches the
        /// worker and button handlers this class relies on.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            statusStrip = new StatusStrip();
            progressBar = new ToolStripProgressBar();
            progressLabel = new ToolStripStatusLabel();
            gridCheckBox = new CheckBox();
            saveImageFolderDialog = new FolderBrowserDialog();
            backgroundWorker = new System.ComponentModel.BackgroundWorker();
            tabPage2 = new TabPage();
            groupBox23 = new GroupBox();
            tableLayoutPanel23 = new TableLayoutPanel();
            exportInformationPanel = new CheckBox();
            exportFragmentationTable = new CheckBox();
            exportSurfacePlot = new CheckBox();
            groupBox22 = new GroupBox();
            tableLayoutPanel22 = new TableLayoutPanel();
            label23 = new Label();
            annotationComboBox = new ComboBox();
            label24 = new Label();
            dataStyleComboBox = new ComboBox();
            groupBox21 = new GroupBox();
            tableLayoutPanel21 = new TableLayoutPanel();
            label21 = new Label();
            label22 = new Label();
            heightNumericUpDown = new NumericUpDown();
            widthNumericUpDown = new NumericUpDown();
            tabPage1 = new TabPage();
            tableLayoutPanel11 = new TableLayoutPanel();
            splitContainer = new SplitContainer();
            tableLayoutPanel12 = new TableLayoutPanel();
            directoryStruct = new ComboBox();
            imagePathBox = new TextBox();
            label12 = new Label();
            label11 = new Label();
            label13 = new Label();
            imageFormatComboBox = new ComboBox();
            dataGridView = new TableView();
            cancelButton = new Button();
            startButton = new Button();
            browseButton = new Button();
            groupBox11 = new GroupBox();
            nThreadNumeric = new NumericUpDown();
            tabControl = new TabControl();
            statusStrip.SuspendLayout();
            tabPage2.SuspendLayout();
            groupBox23.SuspendLayout();
            tableLayoutPanel23.SuspendLayout();
            groupBox22.SuspendLayout();
            tableLayoutPanel22.SuspendLayout();
            groupBox21.SuspendLayout();
            tableLayoutPanel21.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)heightNumericUpDown).BeginInit();
            ((System.ComponentModel.ISupportInitialize)widthNumericUpDown).BeginInit();
            tabPage1.SuspendLayout();
            tableLayoutPanel11.SuspendLayout();
            splitContainer.Panel1.SuspendLayout();
            splitContainer.Panel2.SuspendLayout();
            splitContainer.SuspendLayout();
            tableLayoutPanel12.SuspendLayout();
            groupBox11.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)nThreadNumeric).BeginInit();
            tabControl.SuspendLayout();
            SuspendLayout();

            // statusStrip
            statusStrip.Items.AddRange(new ToolStripItem[] { progressBar, progressLabel });
            statusStrip.Location = new System.Drawing.Point(0, 283);
            statusStrip.Name = "statusStrip";
            statusStrip.Size = new Size(582, 22);
            statusStrip.TabIndex = 2;
            statusStrip.Text = "statusStrip";

            // progressBar
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(100, 16);

            // progressLabel
            progressLabel.Name = "progressLabel";
            progressLabel.Size = new Size(0, 17);

            // gridCheckBox
            gridCheckBox.AutoSize = true;
            gridCheckBox.Location = new System.Drawing.Point(6, 23);
            gridCheckBox.Name = "gridCheckBox";
            gridCheckBox.Size = new Size(43, 17);
            gridCheckBox.TabIndex = 18;
            gridCheckBox.Text = "grid";
            gridCheckBox.UseVisualStyleBackColor = true;

            // backgroundWorker
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += BackgroundWorkerDoWork;
            backgroundWorker.RunWorkerCompleted += BackgroundWorkerRunWorkerCompleted;
            backgroundWorker.ProgressChanged += BackgroundWorkerProgressChanged;

            // tabPage2
            tabPage2.Controls.Add(groupBox23);
            tabPage2.Controls.Add(groupBox22);
            tabPage2.Controls.Add(groupBox21);
            tabPage2.Location = new System.Drawing.Point(4, 22);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new Padding(3);
            tabPage2.Size = new Size(574, 257);
            tabPage2.TabIndex = 2;
            tabPage2.Text = "Image options";
            tabPage2.UseVisualStyleBackColor = true;

            // groupBox23
            groupBox23.Controls.Add(tableLayoutPanel23);
            groupBox23.Dock = DockStyle.Top;
            groupBox23.Location = new System.Drawing.Point(3, 106);
            groupBox23.Name = "groupBox23";
            groupBox23.Size = new Size(568, 68);
            groupBox23.TabIndex = 2;
            groupBox23.TabStop = false;
            groupBox23.Text = "Export option";

            // tableLayoutPanel23
            tableLayoutPanel23.ColumnCount = 7;
            tableLayoutPanel23.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25F));
            tableLayoutPanel23.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155F));
            tableLayoutPanel23.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25F));
            tableLayoutPanel23.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155F));
            tableLayoutPanel23.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25F));
            tableLayoutPanel23.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155F));
            tableLayoutPanel23.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25F));
            tableLayoutPanel23.Controls.Add(exportInformationPanel, 1, 1);
            tableLayoutPanel23.Controls.Add(exportFragmentationTable, 3, 1);
            tableLayoutPanel23.Controls.Add(exportSurfacePlot, 5, 1);
            tableLayoutPanel23.Dock = DockStyle.Fill;
            tableLayoutPanel23.Location = new System.Drawing.Point(3, 16);
            tableLayoutPanel23.Name = "tableLayoutPanel23";
            tableLayoutPanel23.RowCount = 3;
            tableLayoutPanel23.RowStyles.Add(new RowStyle());
            tableLayoutPanel23.RowStyles.Add(new RowStyle());
            tableLayoutPanel23.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            tableLayoutPanel23.Size = new Size(562, 49);
            tableLayoutPanel23.TabIndex = 0;

            // exportInformationPanel
            exportInformationPanel.AutoSize = true;
            exportInformationPanel.Location = new System.Drawing.Point(28, 3);
            exportInformationPanel.Name = "exportInformationPanel";
            exportInformationPanel.Size = new Size(107, 17);
            exportInformationPanel.TabIndex = 0;
            exportInformationPanel.Text = "Information panel";
            exportInformationPanel.UseVisualStyleBackColor = true;

            // exportFragmentationTable
            exportFragmentationTable.AutoSize = true;
            exportFragmentationTable.Location = new System.Drawing.Point(208, 3);
            exportFragmentationTable.Name = "exportFragmentationTable";
            exportFragmentationTable.Size = new Size(119, 17);
            exportFragmentationTable.TabIndex = 1;
            exportFragmentationTable.Text = "Fragmentation table";
            exportFragmentationTable.UseVisualStyleBackColor = true;

            // exportSurfacePlot
            exportSurfacePlot.AutoSize = true;
            exportSurfacePlot.Location = new System.Drawing.Point(388, 3);
            exportSurfacePlot.Name = "exportSurfacePlot";
            exportSurfacePlot.Size = new Size(83, 17);
            exportSurfacePlot.TabIndex = 2;
            exportSurfacePlot.Text = "Surface plot";
            exportSurfacePlot.UseVisualStyleBackColor = true;

            // groupBox22
            groupBox22.Controls.Add(tableLayoutPanel22);
            groupBox22.Dock = DockStyle.Top;
            groupBox22.Location = new System.Drawing.Point(3, 54);
            groupBox22.Name = "groupBox22";
            groupBox22.Size = new Size(568, 52);
            groupBox22.TabIndex = 1;
            groupBox22.TabStop = false;
            groupBox22.Text = "Style option";

            // tableLayoutPanel22
            tableLayoutPanel22.ColumnCount = 7;
            tableLayoutPanel22.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25F));
            tableLayoutPanel22.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel22.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel22.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25F));
            tableLayoutPanel22.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel22.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel22.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel22.Controls.Add(label23, 1, 0);
            tableLayoutPanel22.Controls.Add(annotationComboBox, 2, 0);
            tableLayoutPanel22.Controls.Add(label24, 4, 0);
            tableLayoutPanel22.Controls.Add(dataStyleComboBox, 5, 0);
            tableLayoutPanel22.Dock = DockStyle.Fill;
            tableLayoutPanel22.Location = new System.Drawing.Point(3, 16);
            tableLayoutPanel22.Name = "tableLayoutPanel22";
            tableLayoutPanel22.RowCount = 2;
            tableLayoutPanel22.RowStyles.Add(new RowStyle());
            tableLayoutPanel22.RowStyles.Add(new RowStyle());
            tableLayoutPanel22.Size = new Size(562, 33);
            tableLayoutPanel22.TabIndex = 0;

            // label23
            label23.Anchor = AnchorStyles.Left;
            label23.AutoSize = true;
            label23.Location = new System.Drawing.Point(28, 7);
            label23.Name = "label23";
            label23.Size = new Size(58, 13);
            label23.TabIndex = 30;
            label23.Text = "Annotation";

            // annotationComboBox
            annotationComboBox.FormattingEnabled = true;
            annotationComboBox.Location = new System.Drawing.Point(92, 3);
            annotationComboBox.Name = "annotationComboBox";
            annotationComboBox.Size = new Size(120, 21);
            annotationComboBox.TabIndex = 38;

            // label24
            label24.Anchor = AnchorStyles.Left;
            label24.AutoSize = true;
            label24.Location = new System.Drawing.Point(243, 7);
            label24.Name = "label24";
            label24.Size = new Size(57, 13);
            label24.TabIndex = 37;
            label24.Text = "Data         ";

            // dataStyleComboBox
            dataStyleComboBox.FormattingEnabled = true;
            dataStyleComboBox.Items.AddRange(new object[] { "all", "filtered" });
            dataStyleComboBox.Location = new System.Drawing.Point(306, 3);
            dataStyleComboBox.Name = "dataStyleComboBox";
            dataStyleComboBox.Size = new Size(120, 21);
            dataStyleComboBox.TabIndex = 39;

            // groupBox21
            groupBox21.Controls.Add(tableLayoutPanel21);
            groupBox21.Dock = DockStyle.Top;
            groupBox21.Location = new System.Drawing.Point(3, 3);
            groupBox21.Name = "groupBox21";
            groupBox21.Size = new Size(568, 51);
            groupBox21.TabIndex = 0;
            groupBox21.TabStop = false;
            groupBox21.Text = "Spectrum dimensions";

            // tableLayoutPanel21
            tableLayoutPanel21.ColumnCount = 7;
            tableLayoutPanel21.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25F));
            tableLayoutPanel21.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel21.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel21.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25F));
            tableLayoutPanel21.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel21.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel21.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138F));
            tableLayoutPanel21.Controls.Add(label21, 1, 0);
            tableLayoutPanel21.Controls.Add(label22, 4, 0);
            tableLayoutPanel21.Controls.Add(heightNumericUpDown, 5, 0);
            tableLayoutPanel21.Controls.Add(widthNumericUpDown, 2, 0);
            tableLayoutPanel21.Dock = DockStyle.Fill;
            tableLayoutPanel21.Location = new System.Drawing.Point(3, 16);
            tableLayoutPanel21.Name = "tableLayoutPanel21";
            tableLayoutPanel21.RowCount = 2;
            tableLayoutPanel21.RowStyles.Add(new RowStyle());
            tableLayoutPanel21.RowStyles.Add(new RowStyle());
            tableLayoutPanel21.Size = new Size(562, 32);
            tableLayoutPanel21.TabIndex = 0;

            // label21
            label21.Anchor = AnchorStyles.Left;
            label21.AutoSize = true;
            label21.Location = new System.Drawing.Point(28, 6);
            label21.Name = "label21";
            label21.Size = new Size(35, 13);
            label21.TabIndex = 27;
            label21.Text = "Width";

            // label22
            label22.Anchor = AnchorStyles.Left;
            label22.AutoSize = true;
            label22.Location = new System.Drawing.Point(220, 6);
            label22.Name = "label22";
            label22.Size = new Size(56, 13);
            label22.TabIndex = 28;
            label22.Text = "Height      ";

            // heightNumericUpDown
            heightNumericUpDown.Location = new System.Drawing.Point(282, 3);
            heightNumericUpDown.Maximum = 5000;
            heightNumericUpDown.Minimum = 100;
            heightNumericUpDown.Name = "heightNumericUpDown";
            heightNumericUpDown.Size = new Size(120, 20);
            heightNumericUpDown.TabIndex = 29;
            heightNumericUpDown.TextAlign = HorizontalAlignment.Right;
            heightNumericUpDown.ThousandsSeparator = true;
            heightNumericUpDown.Value = 400;

            // widthNumericUpDown
            widthNumericUpDown.Location = new System.Drawing.Point(69, 3);
            widthNumericUpDown.Maximum = 8000;
            widthNumericUpDown.Minimum = 100;
            widthNumericUpDown.Name = "widthNumericUpDown";
            widthNumericUpDown.Size = new Size(120, 20);
            widthNumericUpDown.TabIndex = 26;
            widthNumericUpDown.TextAlign = HorizontalAlignment.Right;
            widthNumericUpDown.ThousandsSeparator = true;
            widthNumericUpDown.Value = 1000;

            // tabPage1
            tabPage1.Controls.Add(tableLayoutPanel11);
            tabPage1.Location = new System.Drawing.Point(4, 22);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(3);
            tabPage1.Size = new Size(574, 257);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "General";
            tabPage1.UseVisualStyleBackColor = true;

            // tableLayoutPanel11
            tableLayoutPanel11.ColumnCount = 2;
            tableLayoutPanel11.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.5493F));
            tableLayoutPanel11.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 83.45071F));
            tableLayoutPanel11.Controls.Add(splitContainer, 1, 0);
            tableLayoutPanel11.Controls.Add(cancelButton, 0, 2);
            tableLayoutPanel11.Controls.Add(startButton, 0, 1);
            tableLayoutPanel11.Controls.Add(browseButton, 0, 0);
            tableLayoutPanel11.Controls.Add(groupBox11, 0, 3);
            tableLayoutPanel11.Dock = DockStyle.Fill;
            tableLayoutPanel11.Location = new System.Drawing.Point(3, 3);
            tableLayoutPanel11.Name = "tableLayoutPanel11";
            tableLayoutPanel11.RowCount = 4;
            tableLayoutPanel11.RowStyles.Add(new RowStyle());
            tableLayoutPanel11.RowStyles.Add(new RowStyle());
            tableLayoutPanel11.RowStyles.Add(new RowStyle());
            tableLayoutPanel11.RowStyles.Add(new RowStyle());
            tableLayoutPanel11.Size = new Size(568, 251);
            tableLayoutPanel11.TabIndex = 5;

            // splitContainer
            splitContainer.Dock = DockStyle.Fill;
            splitContainer.Location = new System.Drawing.Point(97, 3);
            splitContainer.Name = "splitContainer";
            splitContainer.Orientation = Orientation.Horizontal;
            splitContainer.Panel1.Controls.Add(tableLayoutPanel12);
            splitContainer.Panel2.Controls.Add(dataGridView);
            tableLayoutPanel11.SetRowSpan(splitContainer, 4);
            splitContainer.Size = new Size(468, 245);
            splitContainer.SplitterDistance = 54;
            splitContainer.TabIndex = 4;

            // tableLayoutPanel12
            tableLayoutPanel12.ColumnCount = 5;
            tableLayoutPanel12.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            tableLayoutPanel12.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            tableLayoutPanel12.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16F));
            tableLayoutPanel12.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            tableLayoutPanel12.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            tableLayoutPanel12.Controls.Add(directoryStruct, 1, 1);
            tableLayoutPanel12.Controls.Add(imagePathBox, 1, 0);
            tableLayoutPanel12.Controls.Add(label11, 0, 0);
            tableLayoutPanel12.Controls.Add(label13, 3, 1);
            tableLayoutPanel12.Controls.Add(imageFormatComboBox, 4, 1);
            tableLayoutPanel12.Controls.Add(label12, 0, 1);
            tableLayoutPanel12.Dock = DockStyle.Fill;
            tableLayoutPanel12.Location = new System.Drawing.Point(0, 0);
            tableLayoutPanel12.Name = "tableLayoutPanel12";
            tableLayoutPanel12.RowCount = 3;
            tableLayoutPanel12.RowStyles.Add(new RowStyle());
            tableLayoutPanel12.RowStyles.Add(new RowStyle());
            tableLayoutPanel12.RowStyles.Add(new RowStyle());
            tableLayoutPanel12.Size = new Size(468, 54);
            tableLayoutPanel12.TabIndex = 3;

            // directoryStruct
            directoryStruct.FormattingEnabled = true;
            directoryStruct.Items.AddRange(new object[] { "all in one", "one per raw file" });
            directoryStruct.Location = new System.Drawing.Point(103, 29);
            directoryStruct.Name = "directoryStruct";
            directoryStruct.Size = new Size(114, 21);
            directoryStruct.TabIndex = 13;

            // imagePathBox
            tableLayoutPanel12.SetColumnSpan(imagePathBox, 4);
            imagePathBox.Dock = DockStyle.Fill;
            imagePathBox.Location = new System.Drawing.Point(103, 3);
            imagePathBox.Name = "imagePathBox";
            imagePathBox.Size = new Size(362, 20);
            imagePathBox.TabIndex = 7;

            // label12
            label12.Anchor = AnchorStyles.Left;
            label12.AutoSize = true;
            label12.Location = new System.Drawing.Point(3, 26);
            label12.Name = "label12";
            label12.Size = new Size(52, 26);
            label12.TabIndex = 26;
            label12.Text = "Directory structure:";
            label12.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // label11
            label11.Anchor = AnchorStyles.Left;
            label11.AutoSize = true;
            label11.Location = new System.Drawing.Point(3, 6);
            label11.Name = "label11";
            label11.Size = new Size(74, 13);
            label11.TabIndex = 9;
            label11.Text = "Output folder: ";
            label11.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // label13
            label13.Anchor = AnchorStyles.Left;
            label13.AutoSize = true;
            label13.Location = new System.Drawing.Point(239, 33);
            label13.Name = "label13";
            label13.Size = new Size(42, 13);
            label13.TabIndex = 32;
            label13.Text = "Format:";

            // imageFormatComboBox
            imageFormatComboBox.FormattingEnabled = true;
            imageFormatComboBox.Items.AddRange(new object[] { "png", "svg", "pdf", "jpeg", "bmp", "gif" });
            imageFormatComboBox.Location = new System.Drawing.Point(339, 29);
            imageFormatComboBox.Name = "imageFormatComboBox";
            imageFormatComboBox.Size = new Size(120, 21);
            imageFormatComboBox.TabIndex = 33;

            // dataGridView
            dataGridView.ColumnHeaderHeight = 47;
            dataGridView.Dock = DockStyle.Fill;
            dataGridView.HasHelp = true;
            dataGridView.HasRemoveRowsMenuItems = false;
            dataGridView.HasStatisticsMenuItem = false;
            dataGridView.Location = new System.Drawing.Point(0, 0);
            dataGridView.Margin = new Padding(0);
            dataGridView.MultiSelect = true;
            dataGridView.Name = "dataGridView";
            dataGridView.RowHeaderWidth = 70;
            dataGridView.Size = new Size(468, 187);
            dataGridView.Sortable = true;
            dataGridView.TabIndex = 34;
            dataGridView.TableModel = null;
            dataGridView.VisibleX = 0;
            dataGridView.VisibleY = 0;

            // cancelButton
            cancelButton.Location = new System.Drawing.Point(3, 61);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(85, 23);
            cancelButton.TabIndex = 1;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += CancelButtonClick;

            // startButton
            startButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            startButton.Location = new System.Drawing.Point(3, 32);
            startButton.Name = "startButton";
            startButton.Size = new Size(85, 23);
            startButton.TabIndex = 0;
            startButton.Text = "Start";
            startButton.UseVisualStyleBackColor = true;
            startButton.Click += SaveButtonClick;

            // browseButton
            browseButton.Location = new System.Drawing.Point(3, 3);
            browseButton.Name = "browseButton";
            browseButton.Size = new Size(85, 23);
            browseButton.TabIndex = 5;
            browseButton.Text = "Select folder";
            browseButton.UseVisualStyleBackColor = true;
            browseButton.Click += ImageBrowseButtonClick;

            // groupBox11
            groupBox11.Controls.Add(nThreadNumeric);
            groupBox11.Location = new System.Drawing.Point(3, 90);
            groupBox11.Name = "groupBox11";
            groupBox11.Size = new Size(84, 59);
            groupBox11.TabIndex = 16;
            groupBox11.TabStop = false;
            groupBox11.Text = "Number of threads";

            // nThreadNumeric
            nThreadNumeric.Anchor = AnchorStyles.Bottom;
            nThreadNumeric.Location = new System.Drawing.Point(6, 33);
            nThreadNumeric.Maximum = 1024;
            nThreadNumeric.Minimum = 1;
            nThreadNumeric.Name = "nThreadNumeric";
            nThreadNumeric.Size = new Size(72, 20);
            nThreadNumeric.TabIndex = 0;
            nThreadNumeric.Value = 1;

            // tabControl
            tabControl.Controls.Add(tabPage1);
            tabControl.Controls.Add(tabPage2);
            tabControl.Dock = DockStyle.Fill;
            tabControl.Location = new System.Drawing.Point(0, 0);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new Size(582, 283);
            tabControl.TabIndex = 5;

            // ExportForm
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(582, 305);
            Controls.Add(tabControl);
            Controls.Add(statusStrip);
            Name = "ExportForm";
            Text = "Export spectra to images";
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            tabPage2.ResumeLayout(false);
            groupBox23.ResumeLayout(false);
            tableLayoutPanel23.ResumeLayout(false);
            tableLayoutPanel23.PerformLayout();
            groupBox22.ResumeLayout(false);
            tableLayoutPanel22.ResumeLayout(false);
            tableLayoutPanel22.PerformLayout();
            groupBox21.ResumeLayout(false);
            tableLayoutPanel21.ResumeLayout(false);
            tableLayoutPanel21.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)heightNumericUpDown).EndInit();
            ((System.ComponentModel.ISupportInitialize)widthNumericUpDown).EndInit();
            tabPage1.ResumeLayout(false);
            tableLayoutPanel11.ResumeLayout(false);
            splitContainer.Panel1.ResumeLayout(false);
            splitContainer.Panel2.ResumeLayout(false);
            splitContainer.ResumeLayout(false);
            tableLayoutPanel12.ResumeLayout(false);
            tableLayoutPanel12.PerformLayout();
            groupBox11.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)nThreadNumeric).EndInit();
            tabControl.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
