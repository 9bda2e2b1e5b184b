/*
 * Hosts a three-tab panel: a raw-file table with its toolstrip, a group-specific parameter panel
 * and a global parameter panel. Each file row holds a path, a size text, a "Group N" label, an
 * experiment name and a short fraction number. Rows come from file dialogs, folder scans or
 * explicit lists, and duplicate paths are dropped. Every change to the group column pushes the
 * distinct group numbers to the group-specific panel. ReadTable, ValidateParams and
 * CheckParameters hand the table and selected parameters to callers, and InitParameters must run
 * before the two checks, which read the stored Parameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rawfiles;

using BasicLib.Parse;
using BasicLib.Util;
using BasicLib.Param;
using Utils.Forms;
using BasicLib.Forms.Help;
using BasicLib.Forms.Table;
using MsLib.Mol;
using System.IO;
using MaxQuant2.Data;
using MaxQuant2.Basic;

namespace MaxQuant2.Forms
{
    public class MainParameterPanel : UserControl
    {
        /// <summary>
        /// Set only by InitParameters; stays null until then, so the parameter lookups below fail
        /// if that call has not happened.
        /// </summary>
        private Parameters parameters;
        private TabControl mainTabControl;
        private TabPage rawFilesTabPage;
        private TabPage groupSpecificTabPage;
        /// <summary>
        /// Its model is the DataTable2 built by CreateFileTable, and many methods cast TableModel
        /// back to DataTable2 on that basis.
        /// </summary>
        private TableView tableView;
        /// <summary>
        /// Receives the distinct group numbers found in the table whenever rows are added or a
        /// group is reassigned, so it can show one page per group.
        /// </summary>
        private GroupSpecificPanel groupSpecificPanel;
        private TabPage globalTabPage;
        private ParameterPanel parameterPanel;
        private ToolStrip toolStrip1;
        private HelpToolStripButton loadFilesButton;
        private HelpToolStripButton loadFolderButton;
        private HelpToolStripButton removeFilesButton;
        private ToolStripSeparator toolStripSeparator1;
        private HelpToolStripButton writeTemplateButton;
        private HelpToolStripButton readFromFileButton;
        private HelpToolStripButton setExperimentButton;
        private HelpToolStripButton setFractionButton;
        private HelpToolStripButton noFractionsButton;
        private ToolStripSeparator toolStripSeparator2;
        private HelpToolStripButton setGroupButton;
        private IContainer components = null;

        /// <summary>
        /// Runs after InitializeComponent so these settings override the designer values, such as
        /// the header height of 47, which becomes 33.
        /// </summary>
        public MainParameterPanel()
        {
            InitializeComponent();

            this.tableView.TableModel = CreateFileTable();
            this.tableView.ColumnHeaderHeight = 33;
            this.tableView.Sortable = true;
            this.tableView.HasRemoveRowsMenuItems = false;
            this.tableView.HasStatisticsMenuItem = false;
        }

        /// <summary>
        /// Takes the Parameters from the model and passes them to the global panel, and passes the
        /// model itself to the group-specific panel.
        /// </summary>
        public void InitParameters(IWorkflowModel model)
        {
            parameters = model.GetParameters();
            this.parameterPanel.Init(parameters);
            this.groupSpecificPanel.InitParameters(model);
        }

        /// <summary>
        /// Each of these helpers calls SetValueFromControl first, so the returned value reflects
        /// what the user has typed or chosen in the panel rather than a stale value.
        /// </summary>
        private static string[] GetFastaFiles(Parameters parameters)
        {
            MultiFileParam param = parameters.GetMultiFileParam("Fasta files");
            param.SetValueFromControl();
            return param.Value;
        }

        private static string GetExpDesignFileName(Parameters parameters)
        {
            FileParam param = parameters.GetFileParam("Experimental design");
            param.SetValueFromControl();
            return param.Value;
        }

        private static string[] GetFixedModifications(Parameters parameters)
        {
            MultiChoiceParam modifications = parameters.GetMultiChoiceParam("Fixed modifications");
            modifications.SetValueFromControl();
            return modifications.SelectedValues;
        }

        /// <summary>
        /// An empty or null design file name counts as valid. Only a named file that is missing
        /// produces a message, and null means no problem.
        /// </summary>
        public string CheckParameters()
        {
            if (!String.IsNullOrEmpty(MainParameterPanel.GetExpDesignFileName(this.parameters)) && !File.Exists(MainParameterPanel.GetExpDesignFileName(this.parameters)))
            {
                return "The file " + MainParameterPanel.GetExpDesignFileName(this.parameters) + " does not exist.";
            }

            return null;
        }

        /// <summary>
        /// Each suffix keeps its leading dot, so "a.raw" and "b.RAW" give ".raw" and ".RAW", two
        /// distinct entries, because the set compares case-sensitively.
        /// </summary>
        public IEnumerable<string> GetSuffixes()
        {
            HashSet<string> suffixes = new HashSet<string>();

            foreach (string filename in GetFilenames())
            {
                string suffix = filename.Substring(filename.LastIndexOf('.'));
                if (!suffixes.Contains(suffix))
                {
                    suffixes.Add(suffix);
                }
            }

            return ArrayUtils.ToArray<string>(suffixes);
        }

        public void Disable()
        {
            this.groupSpecificPanel.Disable();
            this.parameterPanel.Disable();

            this.toolStrip1.Enabled = false;
            this.tableView.DisableContent();
        }

        public void Enable()
        {
            this.groupSpecificPanel.Enable();
            this.parameterPanel.Enable();

            this.toolStrip1.Enabled = true;
            this.tableView.EnableContent();
        }

        /// <summary>
        /// The table cells are read inside control.Invoke, which marshals the loop onto the
        /// control's UI thread so this can be called from a worker thread. The local arrays are
        /// captured by the delegate and assigned to the out parameters only after Invoke returns.
        /// Each path is then checked through MsUtil.CalcBasePathPos; a result longer than 250
        /// characters shows a message box and throws.
        /// </summary>
        public void ReadTable(out string[] filePaths, out int[] groupIndices, out string[] experiments, out short[] fractions, Control control)
        {
            DataTable2 fileTable = (DataTable2)tableView.TableModel;
            int n = fileTable.RowCount;
            string[] filePaths2 = new string[n];
            int[] groupIndices2 = new int[n];
            string[] experiments2 = new string[n];
            short[] fractions2 = new short[n];

            Action aux = delegate
            {
                for (int i = 0; i < n; i++)
                {
                    DataRow2 row = fileTable.GetRow(i);
                    string filePath = (string)row["File"];
                    string experiment = (string)row["Experiment"];
                    short fraction = (short)row["Fraction"];

                    // The group cell holds text such as "Group 3", and ToGroup turns it into 3.
                    int groupIndex = ToGroup((string)row["Parameter group"]);

                    filePaths2[i] = filePath;
                    experiments2[i] = experiment;
                    fractions2[i] = fraction;
                    groupIndices2[i] = groupIndex;
                }
            };
            control.Invoke(aux);

            filePaths = filePaths2;
            groupIndices = groupIndices2;
            experiments = experiments2;
            fractions = fractions2;

            foreach (string filePath in filePaths)
            {
                if (MsUtil.CalcBasePathPos(filePath).Length > 250)
                {
                    MessageBox.Show("Your fully qualified path is too long.");
                    throw new Exception("Your fully qualified path is too long.");
                }
            }
        }

        /// <summary>
        /// Parses the text after the first space, e.g. "Group 12": IndexOf gives 5, the substring
        /// is "12" and the result is 12. Text that is not a number after the space makes int.Parse
        /// throw.
        /// </summary>
        private static int ToGroup(string x)
        {
            int z = x.IndexOf(' ');
            string y = x.Substring(z + 1);
            return int.Parse(y);
        }

        /// <summary>
        /// Files added here get group 0, an empty experiment and fraction 32767 (short.MaxValue),
        /// the same fraction that the No fractions action writes.
        /// </summary>
        public void AddRawFiles(IList<string> fileNames)
        {
            foreach (string fileName in fileNames)
            {
                this.AddRawFile(fileName, 0, "", 32767);
            }

            // Group numbers are recollected from the whole table, not just from the new rows, so
            // the group-specific panel always matches every row.
            int columnindex = tableView.TableModel.GetColumnIndex("Parameter group");
            this.groupSpecificPanel.SetGroups(GetCurrentParamGroups(columnindex));
        }

        /// <summary>
        /// groupIndices must have at least fileNames.Count entries. experiments and fractions may
        /// be null, and then each row gets a null experiment or fraction 32767.
        /// </summary>
        public void AddRawFiles(IList<string> fileNames, string[] experiments, short[] fractions, int[] groupIndices)
        {
            for (int i = 0; i < fileNames.Count; i++)
            {
                this.AddRawFile(fileNames[i], groupIndices[i], experiments != null ? experiments[i] : null, fractions != null ? fractions[i] : (short)32767);
            }

            int columnindex = tableView.TableModel.GetColumnIndex("Parameter group");
            this.groupSpecificPanel.SetGroups(GetCurrentParamGroups(columnindex));
        }

        /// <summary>
        /// Paths are compared by exact string equality, so a path already in the table is skipped
        /// silently, while the same file spelled with different case is added again.
        /// </summary>
        private void AddRawFile(string name, int group, string exp, short frac)
        {
            DataTable2 fileTable = (DataTable2)this.tableView.TableModel;
            for (int i = 0; i < fileTable.RowCount; i++)
            {
                if (fileTable.GetRow(i)["File"].Equals(name)) return;
            }

            DataRow2 newRow = fileTable.NewRow();
            newRow["File"] = name;
            // The size column is a formatted text from StringUtil, so sorting on it is textual.
            newRow["Size"] = Utils.Util.StringUtil.GetFileSizeString(name);
            newRow["Parameter group"] = "Group " + group;
            newRow["Fraction"] = frac;
            newRow["Experiment"] = exp;
            fileTable.AddRow(newRow);
        }

        /// <summary>
        /// Only the top level of the folder is scanned. Both the file name and the suffix list are
        /// upper-cased, so "x.raw" matches a suffix "RAW" just as "X.RAW" does.
        /// </summary>
        private void AddRawFilesInFolder(string path)
        {
            string[] suffixesArray = ArrayUtils.ToArray<string>(RawFileUtil.GetSuffixesUpper());
            List<string> fileList = new List<string>();
            string[] filesInDir = Directory.GetFiles(path);

            foreach (string file in filesInDir)
            {
                string fileUpcase = file.ToUpper();

                bool ok = false;
                foreach (string suffixUpcase in suffixesArray)
                {
                    if (fileUpcase.EndsWith(suffixUpcase))
                    {
                        ok = true;
                        break;
                    }
                }

                if (ok) fileList.Add(file);
            }

            // Passing the list through AddRawFiles gives these rows the default group, experiment
            // and fraction and refreshes the group pages.
            this.AddRawFiles(fileList.ToArray());
            this.tableView.Invalidate(true);
        }

        /// <summary>
        /// Column names created here are the keys every other method uses for cell access, so
        /// renaming one here breaks those lookups.
        /// </summary>
        private static DataTable2 CreateFileTable()
        {
            DataTable2 table = new DataTable2("File table", "Table containing all raw files that are being processed together.");

            table.AddColumn("File", 370, ColumnType.String, new ColumnDescription("File path of the raw file."), Visibility.Always);
            table.AddColumn("Size", 80, ColumnType.String, new ColumnDescription("File size of the raw file."), Visibility.Always);
            table.AddColumn("Parameter group", 110, ColumnType.String, new ColumnDescription("The parameter group this raw file is associated with. 'Parameter group' is a concept which allows you to specify different parameter settings to different subsets of raw files. For each parameter group you use in this table there will appear a new parameter group page in the 'Group-specific parameters' section. To assign a parameter group to selected raw files in the table use the right mouse button."), Visibility.Always);
            table.AddColumn("Experiment", 110, ColumnType.String, new ColumnDescription(""), Visibility.Always);
            // Fraction is the only Int16 column, and the code stores short values into it
            // everywhere, e.g. the (short) casts when setting fractions.
            table.AddColumn("Fraction", 110, ColumnType.Int16, new ColumnDescription(""), Visibility.Always);

            return table;
        }

        /// <summary>
        /// The value is a label such as "Group 4". After writing it into every selected row, the
        /// distinct group numbers are recomputed from the whole table and sent to the
        /// group-specific panel.
        /// </summary>
        private void SetSelectedParameterGroups(string value)
        {
            int columnindex = this.tableView.TableModel.GetColumnIndex("Parameter group");
            foreach (int i in this.tableView.GetSelectedRows())
            {
                this.tableView.TableModel.SetEntry(i, columnindex, value);
            }

            this.tableView.Invalidate(true);
            this.groupSpecificPanel.SetGroups(GetCurrentParamGroups(columnindex));
        }

        private void SetSelectedExperiment(string value)
        {
            int columnindex = this.tableView.TableModel.GetColumnIndex("Experiment");
            foreach (int i in this.tableView.GetSelectedRows())
            {
                this.tableView.TableModel.SetEntry(i, columnindex, value);
            }

            this.tableView.Invalidate(true);
        }
        
        /// <summary>
        /// Cycles fractions value1..value2 over the selected rows in the order GetSelectedRows
        /// yields them. Example: value1 = 1, value2 = 3 gives n = 3, and five selected rows get 1,
        /// 2, 3, 1, 2. If value2 is below value1, n is zero or negative and the modulo no longer
        /// gives this cycle, with zero throwing DivideByZeroException.
        /// </summary>
        private void SetSelectedFraction(int value1, int value2)
        {
            int n = value2 - value1 + 1;
            int fraction = 0;
            int columnindex = this.tableView.TableModel.GetColumnIndex("Fraction");
            foreach (int i in this.tableView.GetSelectedRows())
            {
                this.tableView.TableModel.SetEntry(i, columnindex, (short)(fraction % n + value1));
                fraction++;
            }

            this.tableView.Invalidate(true);
        }
        
        /// <summary>
        /// Strips the word "Group" and trims, so "Group 7" yields 7. The list is then reduced to
        /// distinct values by UniqueValues.
        /// </summary>
        private int[] GetCurrentParamGroups(int columnindex)
        {
            List<int> paramGroupList = new List<int>();

            for (int i = 0; i < this.tableView.RowCount; i++)
            {
                int value = int.Parse(((string)this.tableView.TableModel.GetEntry(i, columnindex)).Replace("Group", "").Trim());

                paramGroupList.Add(value);
            }

            return ArrayUtils.UniqueValues<int>(paramGroupList);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, which is shown in a message box: at
        /// least one row, at least one fasta file, every fasta file configured, then the
        /// fixed-modification check.
        /// </summary>
        public bool ValidateParams()
        {
            if (this.tableView.TableModel.RowCount == 0)
            {
                MessageBox.Show("Please specify some .raw files.");
                return false;
            }

            string[] fastaFiles = MainParameterPanel.GetFastaFiles(this.parameters);

            if (fastaFiles.Length == 0)
            {
                MessageBox.Show("Please specify a fasta file.");
                return false;
            }

            // Only fasta files unknown to Tables.ContainsDatabase reach the loop body. Such a file
            // still passes if Tables.FileContainsParseRule accepts it.
            foreach (string fastaFile in fastaFiles.Where(delegate(string fastaFile)
            {
                return !Tables.ContainsDatabase(fastaFile);
            }))
            {
                if (Tables.FileContainsParseRule(fastaFile)) continue;
                MessageBox.Show("The database " + fastaFile + " is not configured.");
                return false;
            }

            string error = this.CheckFixedModifications();

            if (error != null)
            {
                MessageBox.Show(error);
                return false;
            }

            return true;
        }

        private string CheckFixedModifications()
        {
            return null;
        }

        /// <summary>
        /// Each attachment point may be claimed once. Internal modifications claim their amino-acid
        /// letters. Others claim '+' when N-terminal and '-' otherwise, so two N-terminal
        /// modifications, or two modifications on the same residue, return false.
        /// </summary>
        private static bool IsConsistent(IEnumerable<Modification> modifications)
        {
            HashSet<char> siteAttachmentSites = new HashSet<char>();

            foreach (Modification mod in modifications)
            {
                if (mod.IsInternal)
                {
                    foreach (ModificationSite m in mod.Sites)
                    {
                        if (siteAttachmentSites.Contains(m.Aa)) return false;
                        siteAttachmentSites.Add(m.Aa);
                    }
                }
                else
                {
                    char c = mod.IsNterminal ? '+' : '-';
                    if (siteAttachmentSites.Contains(c)) return false;
                    siteAttachmentSites.Add(c);
                }
            }

            return true;
        }

        /// <summary>
        /// Requires at least one row, because the combined folder is derived from the first file,
        /// e.g. "C:\data\a.raw" gives "C:\data\combined". The write-template handler checks the row
        /// count before calling this.
        /// </summary>
        private IEnumerable<string> GetFilenames(out string combinedFolder)
        {
            DataTable2 fileTable = (DataTable2)this.tableView.TableModel;
            var filenames = new string[fileTable.RowCount];

            for (int i = 0; i < filenames.Length; i++)
            {
                filenames[i] = (string)fileTable.GetRow(i)["File"];
            }

            string filename = filenames[0];
            combinedFolder = filename.Substring(0, filename.LastIndexOf("\\")) + "\\combined";
            return filenames;
        }

        public string[] GetFilenames()
        {
            DataTable2 fileTable = (DataTable2)this.tableView.TableModel;
            var filenames = new string[fileTable.RowCount];

            for (int i = 0; i < filenames.Length; i++)
            {
                filenames[i] = (string)fileTable.GetRow(i)["File"];
            }

            return filenames;
        }

        /// <summary>
        /// Taken from the first row only, e.g. "C:\data\a.raw" gives "C:\data". It is null when the
        /// table is empty.
        /// </summary>
        public string BaseFolder
        {
            get
            {
                DataTable2 fileTable = (DataTable2)this.tableView.TableModel;
                if (fileTable.RowCount > 0)
                {
                    string filename = (string)fileTable.GetRow(0)["File"];
                    return filename.Substring(0, filename.LastIndexOf("\\"));
                }
                return null;
            }
        }

        public bool HasFiles
        {
            get
            {
                DataTable2 fileTable = (DataTable2)this.tableView.TableModel;
                return fileTable.RowCount > 0;
            }
        }

        public Parameters Parameters
        {
            get { return this.parameters; }
        }

        public GroupSpecificPanel GroupSpecificPanel
        {
            get { return this.groupSpecificPanel; }
        }

        /// <summary>
        /// The table is repainted even when the dialog is cancelled.
        /// </summary>
        public void OpenFiles()
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = true,
                Filter = RawFileUtil.GetFileDialogFilter(),
            };

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                this.AddRawFiles(dialog.FileNames);
            }
            this.tableView.Invalidate(true);
        }

        public void OpenFolder()
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                this.AddRawFilesInFolder(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Rows are collected first and removed afterwards, because removing while walking by index
        /// would shift later rows and skip them.
        /// </summary>
        internal void ClearRawFileTable()
        {
            DataTable2 fileTable = (DataTable2)tableView.TableModel;
            List<DataRow2> rows = new List<DataRow2>();

            for (int i = 0; i < tableView.RowCount; i++)
            {
                rows.Add(fileTable.GetRow(i));
            }

            foreach (DataRow2 row in rows)
            {
                fileTable.RemoveRow(row);
            }

            tableView.Invalidate(true);
        }

        /// <summary>
        /// Public so it can be hooked to a control's KeyUp event; the Delete key removes the
        /// selected rows.
        /// </summary>
        public void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                this.Delete();
            }
        }

        /// <summary>
        /// Selected indices are turned into row objects before any removal so that each removal
        /// does not change which rows later indices refer to. The group-specific panel is not
        /// updated here.
        /// </summary>
        private void Delete()
        {
            DataTable2 fileTable = (DataTable2)this.tableView.TableModel;
            var rowsToDelete = new List<DataRow2>();
            foreach (var i in this.tableView.GetSelectedRows())
            {
                rowsToDelete.Add(fileTable.GetRow(i));
            }

            foreach (var row in rowsToDelete)
            {
                fileTable.RemoveRow(row);
            }

            tableView.Invalidate(true);
        }

        /// <summary>
        /// The loop runs from the last item down to the first and overwrites num on each match, so
        /// the lowest-index item whose lowercased text satisfies StringUtils.ContainsAll is
        /// selected. An empty strings sequence, or no match, leaves the selection unchanged.
        /// </summary>
        public static void TrySelect(ComboBox box, IEnumerable<string> strings)
        {
            if (!strings.Any<string>()) return;
            int num = -1;

            for (int i = box.Items.Count - 1; i >= 0; i--)
            {
                string s = (string)box.Items[i];
                if (!StringUtils.ContainsAll(s.ToLower(), strings)) continue;
                num = i;
            }

            if (num == -1) return;
            box.SelectedIndex = num;
            return;
        }

        private void LoadFilesButtonClick(object sender, EventArgs e)
        {
            OpenFiles();
        }

        private void LoadFolderButtonClick(object sender, EventArgs e)
        {
            OpenFolder();
        }

        private void RemoveFilesButtonClick(object sender, EventArgs e)
        {
            this.Delete();
        }

        /// <summary>
        /// The panel is disabled while the template is written and re-enabled afterwards, and the
        /// success message is shown even when the writer could not open the file.
        /// </summary>
        private void WriteTemplateButtonClick(object sender, EventArgs e)
        {
            DataTable2 fileTable = (DataTable2)this.tableView.TableModel;
            if (fileTable.RowCount == 0)
            {
                MessageBox.Show("Please specify some raw files.");
                return;
            }

            string folder;
            IEnumerable<string> filenames = this.GetFilenames(out folder);

            this.Disable();
            MainParameterPanel.WriteExperimentalDesignTemplate(folder, filenames);
            MessageBox.Show("Done writing a template file to " + folder + "\\experimentalDesignTemplate.txt");
            this.Enable();
        }

        /// <summary>
        /// The template goes into the given folder, which is created if absent, under a fixed name.
        /// Each line is the file name without folder or extension followed by two tabs, leaving
        /// Fraction and Experiment empty, e.g. "C:\data\run1.raw" gives "run1". If the file cannot
        /// be opened, a message is shown and nothing is written.
        /// </summary>
        private static void WriteExperimentalDesignTemplate(string path, IEnumerable<string> names)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string fileName = path + "\\experimentalDesignTemplate.txt";
            StreamWriter sw;

            try
            {
                sw = new StreamWriter(fileName);
            }
            catch (Exception)
            {
                MessageBox.Show("Could not write file " + fileName + ". Maybe it already exists and is open in some other inferior software.");
                return;
            }

            sw.WriteLine("Name\tFraction\tExperiment");
            foreach (string name in names)
            {
                int a = name.LastIndexOf("\\");
                int e = name.LastIndexOf(".");
                string shortName = name.Substring(a + 1, e - a - 1);
                string line = shortName + "\t\t";
                sw.WriteLine(line);
            }
            sw.Close();
        }

        /// <summary>
        /// Reads a tab-separated design file and requires a Name column. Experiment and Fraction
        /// columns are optional, and each one is applied only if present. Names match rows by file
        /// name without extension, and names with no matching row are ignored.
        /// </summary>
        private void ReadFromFileButtonClick(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog() { Title = "Read experimental design...", Filter = "Tab-separated text files|*.txt" };
            DialogResult result = ofd.ShowDialog();
            if (result != DialogResult.OK)
            {
                return;
            }

            string fileName = ofd.FileName;

            bool hasNameColumn = TabSep.HasColumn("Name", fileName);
            if (!hasNameColumn)
            {
                MessageBox.Show("A 'Name' column is required in the experimental design file.");
                return;
            }

            bool hasFractionColumn = TabSep.HasColumn("Fraction", fileName);
            bool hasExperimentColumn = TabSep.HasColumn("Experiment", fileName);

            string[] nameArray = TabSep.GetColumn("Name", fileName);
            string[] experimentArray = null;
            if (hasExperimentColumn)
            {
                experimentArray = TabSep.GetColumn("Experiment", fileName);
            }

            short[] fractionArray = null;
            if (hasFractionColumn)
            {
                string[] fractionStringArray = TabSep.GetColumn("Fraction", fileName);
                fractionArray = new short[fractionStringArray.Length];
                for (int i = 0; i < fractionStringArray.Length; i++)
                {
                    // A blank or non-numeric fraction, such as the empty cells a fresh template
                    // contains, becomes 32767, as when no fraction is given.
                    bool parsed = short.TryParse(fractionStringArray[i], out fractionArray[i]);
                    if (!parsed)
                    {
                        fractionArray[i] = 32767;
                    }
                }
            }

            Dictionary<string, int> nameToRowMap = CreateNameToRowMap();
            DataTable2 fileTable = (DataTable2)this.tableView.TableModel;

            for (int j = 0; j < nameArray.Length; j++)
            {
                if (!nameToRowMap.ContainsKey(nameArray[j]))
                    continue;

                int index = nameToRowMap[nameArray[j]];
                DataRow2 ar = fileTable.GetRow(index);

                if (hasExperimentColumn)
                {
                    ar["Experiment"] = experimentArray[j];
                }

                if (hasFractionColumn)
                {
                    ar["Fraction"] = fractionArray[j];
                }
            }

            this.tableView.Invalidate(true);
        }

        /// <summary>
        /// Keys are file names without folder or extension. Two rows with the same such name, e.g.
        /// in different folders, make Dictionary.Add throw ArgumentException.
        /// </summary>
        private Dictionary<string, int> CreateNameToRowMap()
        {
            var nameToRowMap = new Dictionary<string, int>();
            DataTable2 fileTable = (DataTable2)this.tableView.TableModel;
            for (int i = 0; i < fileTable.RowCount; i++)
            {
                DataRow2 row = fileTable.GetRow(i);
                string path = (string)row["File"];
                string f = Path.GetFileNameWithoutExtension(path);
                nameToRowMap.Add(f, i);
            }
            return nameToRowMap;
        }

        private void SetExperimentButtonClick(object sender, EventArgs e)
        {
            var form = new StringQueryForm("");
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                this.SetSelectedExperiment(form.Value);
            }
        }

        /// <summary>
        /// The dialog starts at 1..1, and the value it returns is passed on as the range cycled by
        /// SetSelectedFraction.
        /// </summary>
        private void SetFractionButtonClick(object sender, EventArgs e)
        {
            var form = new IntMinMaxQueryForm(1, 1, -1, 32767);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                this.SetSelectedFraction(form.Value1, form.Value2);                
            }
        }

        /// <summary>
        /// Applies to every row, not only selected ones: each file becomes its own experiment,
        /// named after the file without extension, with fraction 32767.
        /// </summary>
        private void NoFractionsButtonClick(object sender, EventArgs e)
        {
            ITableModel fileTable = this.tableView.TableModel;

            int filecol = fileTable.GetColumnIndex("File");
            int expcol = fileTable.GetColumnIndex("Experiment");
            int fraccol = fileTable.GetColumnIndex("Fraction");

            for (int i = 0; i < fileTable.RowCount; i++)
            {
                string path = (string)fileTable.GetEntry(i, filecol);
                string f = Path.GetFileNameWithoutExtension(path);

                fileTable.SetEntry(i, expcol, f);
                fileTable.SetEntry(i, fraccol, (short)32767);
            }

            this.tableView.Invalidate(true);
        }
        
        /// <summary>
        /// Offers the fixed labels "Group 0" to "Group 9". Their "Group N" text is the format that
        /// ToGroup and GetCurrentParamGroups parse.
        /// </summary>
        private void SetGroupButtonClick(object sender, EventArgs e)
        {
            string[] optionsList = new string[] { "Group 0", "Group 1", "Group 2", "Group 3", "Group 4", "Group 5", "Group 6", "Group 7", "Group 8", "Group 9" };
            
            EditParameterGroupForm form = new EditParameterGroupForm(optionsList);
            form.ShowDialog(this);
            
            if (form.Ok)
                this.SetSelectedParameterGroups(form.Group);
            
            form.Dispose();
        }

        /// <summary>
        /// Disposes the designer component container when disposing is true, then the base control.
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
        /// Builds the tabs, table, toolstrip and panels, and binds each toolstrip button's Click
        /// event to its handler in this class. The table model is left null here and set by the
        /// constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainParameterPanel));
            this.mainTabControl = new System.Windows.Forms.TabControl();
            this.rawFilesTabPage = new System.Windows.Forms.TabPage();
            this.tableView = new BasicLib.Forms.Table.TableView();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.loadFilesButton = new BasicLib.Forms.Help.HelpToolStripButton();
            this.loadFolderButton = new BasicLib.Forms.Help.HelpToolStripButton();
            this.removeFilesButton = new BasicLib.Forms.Help.HelpToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.writeTemplateButton = new BasicLib.Forms.Help.HelpToolStripButton();
            this.readFromFileButton = new BasicLib.Forms.Help.HelpToolStripButton();
            this.setExperimentButton = new BasicLib.Forms.Help.HelpToolStripButton();
            this.setFractionButton = new BasicLib.Forms.Help.HelpToolStripButton();
            this.noFractionsButton = new BasicLib.Forms.Help.HelpToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.setGroupButton = new BasicLib.Forms.Help.HelpToolStripButton();
            this.groupSpecificTabPage = new System.Windows.Forms.TabPage();
            this.globalTabPage = new System.Windows.Forms.TabPage();
            this.parameterPanel = new BasicLib.Param.ParameterPanel();
            this.groupSpecificPanel = new MaxQuant2.Forms.GroupSpecificPanel();
            this.mainTabControl.SuspendLayout();
            this.rawFilesTabPage.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.groupSpecificTabPage.SuspendLayout();
            this.globalTabPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainTabControl
            // 
            this.mainTabControl.Controls.Add(this.rawFilesTabPage);
            this.mainTabControl.Controls.Add(this.groupSpecificTabPage);
            this.mainTabControl.Controls.Add(this.globalTabPage);
            this.mainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainTabControl.Location = new System.Drawing.Point(0, 0);
            this.mainTabControl.Name = "mainTabControl";
            this.mainTabControl.SelectedIndex = 0;
            this.mainTabControl.Size = new System.Drawing.Size(977, 696);
            this.mainTabControl.TabIndex = 2;
            // 
            // rawFilesTabPage
            // 
            this.rawFilesTabPage.BackColor = System.Drawing.Color.White;
            this.rawFilesTabPage.Controls.Add(this.tableView);
            this.rawFilesTabPage.Controls.Add(this.toolStrip1);
            this.rawFilesTabPage.Location = new System.Drawing.Point(4, 22);
            this.rawFilesTabPage.Name = "rawFilesTabPage";
            this.rawFilesTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.rawFilesTabPage.Size = new System.Drawing.Size(969, 670);
            this.rawFilesTabPage.TabIndex = 0;
            this.rawFilesTabPage.Text = "Raw files";
            this.rawFilesTabPage.UseVisualStyleBackColor = true;
            // 
            // tableView
            // 
            this.tableView.AutoScroll = true;
            this.tableView.BackColor = System.Drawing.Color.LightGray;
            this.tableView.ColumnHeaderHeight = 47;
            this.tableView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableView.HasFilter = false;
            this.tableView.HasHelp = true;
            this.tableView.HasRemoveRowsMenuItems = false;
            this.tableView.HasStatisticsMenuItem = false;
            this.tableView.Location = new System.Drawing.Point(3, 28);
            this.tableView.Margin = new System.Windows.Forms.Padding(0);
            this.tableView.MultiSelect = true;
            this.tableView.Name = "tableView";
            this.tableView.RowHeaderWidth = 70;
            this.tableView.Size = new System.Drawing.Size(963, 639);
            this.tableView.Sortable = true;
            this.tableView.TabIndex = 17;
            this.tableView.TableModel = null;
            this.tableView.VisibleX = 0;
            this.tableView.VisibleY = 0;
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.loadFilesButton,
            this.loadFolderButton,
            this.removeFilesButton,
            this.toolStripSeparator1,
            this.writeTemplateButton,
            this.readFromFileButton,
            this.setExperimentButton,
            this.setFractionButton,
            this.noFractionsButton,
            this.toolStripSeparator2,
            this.setGroupButton});
            this.toolStrip1.Location = new System.Drawing.Point(3, 3);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(963, 25);
            this.toolStrip1.TabIndex = 21;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // loadFilesButton
            // 
            this.loadFilesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.loadFilesButton.HelpText = "Load individual raw files that should be processed with MaxQuant.";
            this.loadFilesButton.HelpTitle = null;
            this.loadFilesButton.Image = ((System.Drawing.Image)(resources.GetObject("loadFilesButton.Image")));
            this.loadFilesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.loadFilesButton.Name = "loadFilesButton";
            this.loadFilesButton.Size = new System.Drawing.Size(23, 22);
            this.loadFilesButton.Text = "Load files";
            this.loadFilesButton.Click += new System.EventHandler(this.LoadFilesButtonClick);
            // 
            // loadFolderButton
            // 
            this.loadFolderButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.loadFolderButton.HelpText = "Load all raw files within a specified folder.";
            this.loadFolderButton.HelpTitle = null;
            this.loadFolderButton.Image = ((System.Drawing.Image)(resources.GetObject("loadFolderButton.Image")));
            this.loadFolderButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.loadFolderButton.Name = "loadFolderButton";
            this.loadFolderButton.Size = new System.Drawing.Size(23, 22);
            this.loadFolderButton.Text = "Load folder";
            this.loadFolderButton.Click += new System.EventHandler(this.LoadFolderButtonClick);
            // 
            // removeFilesButton
            // 
            this.removeFilesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.removeFilesButton.HelpText = "Remove the selected files from the table.";
            this.removeFilesButton.HelpTitle = null;
            this.removeFilesButton.Image = ((System.Drawing.Image)(resources.GetObject("removeFilesButton.Image")));
            this.removeFilesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.removeFilesButton.Name = "removeFilesButton";
            this.removeFilesButton.Size = new System.Drawing.Size(23, 22);
            this.removeFilesButton.Text = "Remove files";
            this.removeFilesButton.Click += new System.EventHandler(this.RemoveFilesButtonClick);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // writeTemplateButton
            // 
            this.writeTemplateButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.writeTemplateButton.HelpText = resources.GetString("writeTemplateButton.HelpText");
            this.writeTemplateButton.HelpTitle = null;
            this.writeTemplateButton.Image = ((System.Drawing.Image)(resources.GetObject("writeTemplateButton.Image")));
            this.writeTemplateButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.writeTemplateButton.Name = "writeTemplateButton";
            this.writeTemplateButton.Size = new System.Drawing.Size(23, 22);
            this.writeTemplateButton.Text = "Write template";
            this.writeTemplateButton.Click += new System.EventHandler(this.WriteTemplateButtonClick);
            // 
            // readFromFileButton
            // 
            this.readFromFileButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.readFromFileButton.HelpText = null;
            this.readFromFileButton.HelpTitle = null;
            this.readFromFileButton.Image = ((System.Drawing.Image)(resources.GetObject("readFromFileButton.Image")));
            this.readFromFileButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.readFromFileButton.Name = "readFromFileButton";
            this.readFromFileButton.Size = new System.Drawing.Size(23, 22);
            this.readFromFileButton.Text = "Read from file";
            this.readFromFileButton.Click += new System.EventHandler(this.ReadFromFileButtonClick);
            // 
            // setExperimentButton
            // 
            this.setExperimentButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.setExperimentButton.HelpText = null;
            this.setExperimentButton.HelpTitle = null;
            this.setExperimentButton.Image = ((System.Drawing.Image)(resources.GetObject("setExperimentButton.Image")));
            this.setExperimentButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.setExperimentButton.Name = "setExperimentButton";
            this.setExperimentButton.Size = new System.Drawing.Size(23, 22);
            this.setExperimentButton.Text = "Set experiment";
            this.setExperimentButton.Click += new System.EventHandler(this.SetExperimentButtonClick);
            // 
            // setFractionButton
            // 
            this.setFractionButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.setFractionButton.HelpText = null;
            this.setFractionButton.HelpTitle = null;
            this.setFractionButton.Image = ((System.Drawing.Image)(resources.GetObject("setFractionButton.Image")));
            this.setFractionButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.setFractionButton.Name = "setFractionButton";
            this.setFractionButton.Size = new System.Drawing.Size(23, 22);
            this.setFractionButton.Text = "Set fraction";
            this.setFractionButton.Click += new System.EventHandler(this.SetFractionButtonClick);
            // 
            // noFractionsButton
            // 
            this.noFractionsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.noFractionsButton.HelpText = null;
            this.noFractionsButton.HelpTitle = null;
            this.noFractionsButton.Image = ((System.Drawing.Image)(resources.GetObject("noFractionsButton.Image")));
            this.noFractionsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.noFractionsButton.Name = "noFractionsButton";
            this.noFractionsButton.Size = new System.Drawing.Size(23, 22);
            this.noFractionsButton.Text = "No fractions";
            this.noFractionsButton.Click += new System.EventHandler(this.NoFractionsButtonClick);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // setGroupButton
            // 
            this.setGroupButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.setGroupButton.HelpText = null;
            this.setGroupButton.HelpTitle = null;
            this.setGroupButton.Image = ((System.Drawing.Image)(resources.GetObject("setGroupButton.Image")));
            this.setGroupButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.setGroupButton.Name = "setGroupButton";
            this.setGroupButton.Size = new System.Drawing.Size(23, 22);
            this.setGroupButton.Text = "Set parameter group";
            this.setGroupButton.Click += new System.EventHandler(this.SetGroupButtonClick);
            // 
            // groupSpecificTabPage
            // 
            this.groupSpecificTabPage.BackColor = System.Drawing.Color.White;
            this.groupSpecificTabPage.Controls.Add(this.groupSpecificPanel);
            this.groupSpecificTabPage.Location = new System.Drawing.Point(4, 22);
            this.groupSpecificTabPage.Name = "groupSpecificTabPage";
            this.groupSpecificTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.groupSpecificTabPage.Size = new System.Drawing.Size(969, 670);
            this.groupSpecificTabPage.TabIndex = 1;
            this.groupSpecificTabPage.Text = "Group-specific parameters";
            this.groupSpecificTabPage.UseVisualStyleBackColor = true;
            // 
            // globalTabPage
            // 
            this.globalTabPage.Controls.Add(this.parameterPanel);
            this.globalTabPage.Location = new System.Drawing.Point(4, 22);
            this.globalTabPage.Name = "globalTabPage";
            this.globalTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.globalTabPage.Size = new System.Drawing.Size(969, 670);
            this.globalTabPage.TabIndex = 7;
            this.globalTabPage.Text = "Global parameters";
            this.globalTabPage.UseVisualStyleBackColor = true;
            // 
            // parameterPanel
            // 
            this.parameterPanel.AutoScroll = true;
            this.parameterPanel.CollapsedDefault = false;
            this.parameterPanel.Collapsible = true;
            this.parameterPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.parameterPanel.Location = new System.Drawing.Point(3, 3);
            this.parameterPanel.Margin = new System.Windows.Forms.Padding(0);
            this.parameterPanel.Name = "parameterPanel";
            this.parameterPanel.Size = new System.Drawing.Size(963, 664);
            this.parameterPanel.TabIndex = 54;
            // 
            // groupSpecificPanel
            // 
            this.groupSpecificPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupSpecificPanel.Location = new System.Drawing.Point(3, 3);
            this.groupSpecificPanel.Name = "groupSpecificPanel";
            this.groupSpecificPanel.Size = new System.Drawing.Size(963, 664);
            this.groupSpecificPanel.TabIndex = 0;
            // 
            // MainParameterPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.mainTabControl);
            this.Name = "MainParameterPanel";
            this.Size = new System.Drawing.Size(977, 696);
            this.mainTabControl.ResumeLayout(false);
            this.rawFilesTabPage.ResumeLayout(false);
            this.rawFilesTabPage.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.groupSpecificTabPage.ResumeLayout(false);
            this.globalTabPage.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
