/*
 * Shows a live table of work processes, read from marker files in ProcFolder. Start launches a
 * background thread that polls once a second. Each poll scans the folder on that thread, then
 * rebuilds the shared processTable on the UI thread through Invoke and repaints it. Stop aborts
 * the thread and runs one last poll. A task counts as running while only its started marker
 * exists; a finished or error marker replaces it, and finished tasks are listed only while the
 * Show all button is checked. KillProcesses ends running local processes by their id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;
using BasicLib.Forms.Table;
using BasicLib.Util;
using Utils;
using Utils.Util;
using MaxQuant2.Basic;

namespace MaxQuant2.Forms
{
    public partial class PerformancePanel : UserControl
    {
        /// <summary>
        /// Pause between polls, so the first poll comes one second after Start.
        /// </summary>
        private const int updateSpeedMs = 1000;

        private TableView processTableView;
        /// <summary>
        /// Built once in InitTable and shown by processTableView; after construction its rows are
        /// changed only inside the Invoke in UpdateStep.
        /// </summary>
        private DataTable2 processTable;
        /// <summary>
        /// Written by the button handler on the UI thread and read by ReadProcessInfo on the poll
        /// thread; a change takes effect at the next poll.
        /// </summary>
        private bool showFinished;

        /// <summary>
        /// Null while no poll thread runs; Start and Stop keep at most one alive.
        /// </summary>
        private Thread updateThread;
        
        /// <summary>
        /// When true, KillProcesses kills nothing, not even local tasks.
        /// </summary>
        public bool runOnCluster;


        public PerformancePanel()
        {
            InitializeComponent();

            InitTable();

            processTableView.TableModel = processTable;
            processTableView.Sortable = true;
            processTableView.HasRemoveRowsMenuItems = false;
        }

        /// <summary>
        /// The column set depends on the build: BuildType.clusterVersion adds Type, Machine,
        /// Standard Output and Standard Error. ID comes first in both builds, and UpdateStep relies
        /// on this when it reads column 0 as identifiers.
        /// </summary>
        private void InitTable()
        {
            processTable = new DataTable2("Processes", "");
            processTable.AddColumn("ID", 50, ColumnType.String, "Identifier of process.");
            if (BuildType.clusterVersion)
            {
                processTable.AddColumn("Type", 50, ColumnType.String, "Type of WorkDispatcher.");
            }
            processTable.AddColumn("Start time", 130, ColumnType.String, "Time at which job started.");
            processTable.AddColumn("Running time", 90, ColumnType.String, "Total running time of the process.");
            processTable.AddColumn("Status", 70, ColumnType.String, "The status of the process (running/finished/error)");
            if (BuildType.clusterVersion)
            {
                processTable.AddColumn("Machine", 70, ColumnType.String, "Source type.");
            }
            processTable.AddColumn("Title", 250, ColumnType.String, "The name of the process.");
            processTable.AddColumn("Description", 500, ColumnType.String, "Description of the input for the process.");
            
            if (BuildType.clusterVersion)
            {
                processTable.AddColumn("Standard Output", 500, ColumnType.String, "Path of Standard Output file.");
                processTable.AddColumn("Standard Error", 500, ColumnType.String, "Path of Standard Error file.");
            }
        }

        public void Start()

        {
            // Calling Stop first means a second Start replaces the running poll thread instead of
            // adding another.
            Stop();
            updateThread = new Thread(UpdateLoop);
            updateThread.Start();
        }

        /// <summary>
        /// Does nothing when no poll thread was started; else a last poll shows how the tasks
        /// ended.
        /// </summary>
        public void Stop()
        {
            if (updateThread != null)
            {
                updateThread.Abort();
                updateThread = null;
                UpdateStep();
            }
        }

        public void KillProcesses()
        {
            try
            {
                // Reads the marker folder again rather than the table. Any failure here, such as a
                // repeated identifier, ends the whole call silently through the outer catch.
                var processInfos = ReadProcessInfo();
                foreach (var pinfo in processInfos.GetValues())
                {
                    // Only unfinished local tasks are targeted, and none when runOnCluster is set;
                    // their Id must parse as an operating-system process id.
                    if (!pinfo.Finished && pinfo.Type == WorkType.local && !runOnCluster)
                    {
                        try
                        {
                            // A non-numeric Id, a process that has already exited or a refused
                            // kill all land in the catch below, which logs the failure and moves
                            // on to the next task.
                            var process = Process.GetProcessById(int.Parse(pinfo.Id));
                            process.Kill();
                        }
                        catch (Exception)
                        {
                            Logger.Error("PerformancePanel", "Could not kill process " + pinfo.Id);
                        }
                    }
                }
            }
            catch (Exception)
            {}
        }

        private void UpdateStep()
        {
            // A null or missing folder means there is nothing to show; this check also keeps
            // Directory.GetFiles in ReadProcessInfo from throwing on a missing folder.
            if (ProcFolder == null)
            {
                return;
            }

            if (!Directory.Exists(ProcFolder))
            {
                return;
            }

            try
            {

                // The folder is read on the calling thread, so on the poll thread the file access
                // stays off the UI thread; only the table edit below is marshalled.
                Dictionary<string, ProcessInfo> processInfos = ReadProcessInfo();

                // The table is changed on the UI thread, where the view paints and sorts it.
                Action rebuild = () =>
                {
                processTable.Clear();
                string[] identifiers = processTable.GetStringValuesInColumn(0);

                // Rows whose column-0 ID is a key of processInfos are updated in place and the key
                // is removed, so the loop below adds only the remaining keys as new rows.
                for (int i = 0; i < identifiers.Length; i++)
                {
                    if (processInfos.ContainsKey(identifiers[i]))
                    {
                        DataRow2 row = processTable.GetRow(i);
                        UpdateRow(row, processInfos[identifiers[i]]);
                        processInfos.Remove(identifiers[i]);
                    }
                }

                foreach (var pinfo in processInfos.GetValues())
                {
                    var row = processTable.NewRow();
                    UpdateRow(row, pinfo);
                    processTable.AddRow(row);
                }
                };
                // Invoke blocks until the UI thread has rebuilt the table; if the read or the
                // Invoke throws, the poll ends without repainting.
                Invoke(rebuild);
            }
            catch (Exception)
            { return; }

            try
            {
                // The repaint has to run on the UI thread. Invoke throws once the control's handle
                // is gone, and that is ignored. Mono's Invalidate(true) reaches only the direct
                // children, so the table inside panel1 is invalidated itself.
                Action action = () => { Invalidate(true); processTableView.Invalidate(); };
                Invoke(action);
            }
            catch (Exception) {}
        }

        private void UpdateRow(DataRow2 row, ProcessInfo pinfo)
        {
            // Optional columns are written only when InitTable created them, that is in the
            // cluster build; the GetColumnIndex check keeps writes away from absent columns.
            if (processTable.GetColumnIndex("Machine") >= 0)
            {
                row["Machine"] = pinfo.Machine;
            }

            row["ID"] = pinfo.Id;
            if (processTable.GetColumnIndex("Type") >= 0)
            {
                row["Type"] = pinfo.Type;
            }
            // The invariant culture keeps the start-time text the same whatever the machine's
            // locale.
            row["Start time"] = pinfo.StartTime.ToString(CultureInfo.InvariantCulture);
            row["Running time"] = StringUtil.GetTimeString(pinfo.RunningTime);
            // Finished wins over Error: a task with both flags shows Done, and one with neither
            // shows Running.
            row["Status"] = pinfo.Finished ? "Done" : (pinfo.Error ? "Error" : "Running");
            row["Title"] = pinfo.Title;
            row["Description"] = pinfo.Description;
            if (processTable.GetColumnIndex("Standard Output") >= 0)
            {
                row["Standard Output"] = pinfo.Stdout;
            }
            if (processTable.GetColumnIndex("Standard Error") >= 0)
            {
                row["Standard Error"] = pinfo.Stderr;
            }
            // This runs after Description was set, so an error message replaces the description in
            // that cell.
            if (pinfo.ErrorMessage != null)
            {
                row["Description"] = pinfo.ErrorMessage;
            }
        }

        private Dictionary<string, ProcessInfo> ReadProcessInfo()
        {
            Dictionary<string, ProcessInfo> pinfos = new Dictionary<string, ProcessInfo>();
            if (ProcFolder == null)
            {
                return pinfos;
            }

            // starts is a list because matched entries are removed below; finishes and errors stay
            // as read.
            List<string> starts = new List<string>(Directory.GetFiles(ProcFolder, "*.started.txt"));
            string[] finishes = Directory.GetFiles(ProcFolder, "*.finished.txt");
            string[] errors = Directory.GetFiles(ProcFolder, "*.error.txt");

            foreach (string file in finishes)
            {
                string fs = file;
                // Pairs markers by name: job1.finished.txt maps to job1.started.txt, and the
                // paired started file is dropped so the task is listed once, under its later
                // state.
                string start = fs.Replace(".finished.", ".started.");
                if (File.Exists(start) && starts.Contains(start))
                {
                    starts.Remove(start);
                }
            }

            foreach (string file in errors)
            {
                string fs = file;
                string start = fs.Replace(".error.", ".started.");
                if (File.Exists(start) && starts.Contains(start))
                {
                    starts.Remove(start);
                }
            }

            List<string> showFiles = new List<string>();
            showFiles.AddRange(starts);
            // Error markers are always listed, finished ones only while showFinished is set; for
            // example, started plus finished markers with Show all off leave the task out
            // entirely.
            showFiles.AddRange(errors);
            if (showFinished)
            {
                showFiles.AddRange(finishes);
            }

            foreach (string showFile in showFiles)
            {
                // Each listed file becomes one ProcessInfo. Dictionary.Add throws on a repeated
                // UniqueIdentifier, and both callers catch that, so the poll or the kill pass is
                // dropped.
                ProcessInfo pinfo = new ProcessInfo(showFile);
                pinfos.Add(pinfo.UniqueIdentifier, pinfo);
            }

            return pinfos;
        }

        private void UpdateLoop()
        {
            // Never returns on its own; it ends only when Stop aborts the thread.
            while (true)
            {
                Thread.Sleep(updateSpeedMs);
                UpdateStep();
            }
        }

        private void ShowFinishedButtonClick(object sender, EventArgs e)
        {
            // Only the flag changes here; finished rows appear or vanish at the next poll, up to a
            // second later.
            showFinished = showFinishedButton.Checked;
            Invalidate(true);
        }

        /// <summary>
        /// Folder holding the marker files; null disables polling and empties the kill lookup.
        /// </summary>
        public string ProcFolder
        { get; set; }
    }
}
