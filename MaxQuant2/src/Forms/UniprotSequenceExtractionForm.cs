/*
 * Lets the user pick the Swiss-Prot, TrEMBL and splice-variant FASTA files, counts the proteins
 * per species found in them, and writes FASTA files holding only the sequences of the species
 * selected in the table. The species counts are cached in conf\spSpecies.txt under the executable
 * path: UpdateList rebuilds that file on a background thread, and FillTable reads it back into the
 * table, both at construction and after each update. DoWork runs on a second background thread and
 * streams each input file through ParseFile into one or more output writers. Disable and Enable
 * lock and unlock the controls around either thread, and the Cancel button aborts whichever thread
 * has been started.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using BasicLib.Forms.Table;
using BasicLib.Util;
using Utils.Parser;
using Utils.Util;

namespace MaxQuant2.Forms
{
    public partial class UniprotSequenceExtractionForm : Form
    {
        /// <summary>
        /// Holds the most recent extraction thread; CancelButtonClick aborts it.
        /// </summary>
        private System.Threading.Thread workThread;

        public UniprotSequenceExtractionForm()
        {
            InitializeComponent();
            // The model must be set before FillTable, which receives that same model cast to
            // IDataTable.
            tableView1.TableModel = CreateTable();
            FillTable((IDataTable)tableView1.TableModel);
            cancelButton.Enabled = false;
        }

        /// <summary>
        /// Loads the cached species counts, skipping the header line and empty lines. Each row is
        /// Species, Swiss-Prot, TrEMBL, Splice variants and Total, separated by tabs. A missing
        /// file leaves the table empty, and a count that is not an integer makes int.Parse throw.
        /// </summary>
        private static void FillTable(IDataTable ft)
        {
            string filepath = FileUtils.executablePath + "\\conf\\spSpecies.txt";
            if (!File.Exists(filepath)) return;
            var sr = new StreamReader(filepath);
            sr.ReadLine();
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                string[] str = line.Split('\t');
                var dataRow = ft.NewRow();
                dataRow["Species"] = str[0];
                dataRow["Swiss-Prot"] = int.Parse(str[1]);
                dataRow["TrEMBL"] = int.Parse(str[2]);
                dataRow["Splice variants"] = int.Parse(str[3]);
                dataRow["Total"] = int.Parse(str[4]);
                ft.AddRow(dataRow);
            }
            sr.Close();
        }

        /// <summary>
        /// Builds an empty table whose column names are the keys that FillTable writes into.
        /// </summary>
        private static ITableModel CreateTable()
        {
            var table = new DataTable2("Species", "List of species for which at least one protein sequence is present in the uniprot fasta files.");
            table.AddColumn("Species", 160, ColumnType.String, new ColumnDescription("File path of the raw file."), Visibility.Standard);
            table.AddColumn("Swiss-Prot", 80, ColumnType.Int, new ColumnDescription("Number of proteins in Swiss-Prot."), Visibility.Standard);
            table.AddColumn("TrEMBL", 80, ColumnType.Int, new ColumnDescription("Number of proteins in TrEMBL."), Visibility.Standard);
            table.AddColumn("Splice variants", 80, ColumnType.Int, new ColumnDescription("Number of splice variants."), Visibility.Standard);
            table.AddColumn("Total", 80, ColumnType.Int, new ColumnDescription("Total number of proteins."), Visibility.Standard);
            return table;
        }

        /// <summary>
        /// Cancelling the close and hiding the form keeps the instance, its paths and any running
        /// thread alive, so the form can be shown again.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Visible = false;
        }

        private void SpButtonClick(object sender, EventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = FileUtils.fastaFilter };
            var res = ofd.ShowDialog();
            if (res != DialogResult.OK) return;
            spTextBox.Text = ofd.FileName;
        }

        private void TrButtonClick(object sender, EventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = FileUtils.fastaFilter };
            var res = ofd.ShowDialog();
            if (res != DialogResult.OK) return;
            trTextBox.Text = ofd.FileName;
        }

        private void SpliceButtonClick(object sender, EventArgs e)
        {
            var ofd = new OpenFileDialog { Filter = FileUtils.fastaFilter };
            var res = ofd.ShowDialog();
            if (res != DialogResult.OK) return;
            spliceTextBox.Text = ofd.FileName;
        }

        /// <summary>
        /// Besides filling in the output folder, scans that folder's files by lowercased name. A
        /// name containing both uniprot_sprot and varsplic counts only as the splice-variant file.
        /// When several files match, the last one returned by GetFiles wins.
        /// </summary>
        private void SelectFolderButtonClick(object sender, EventArgs e)
        {
            var folderDialog = new FolderBrowserDialog();
            var res = folderDialog.ShowDialog();
            if (res != DialogResult.OK) return;
            string path = folderDialog.SelectedPath;
            outputFolderTextBox.Text = path;
            string[] files = Directory.GetFiles(path);
            foreach (string t in files)
            {
                string s = t.ToLower();
                if (s.Contains(".fas") && s.Contains("uniprot_sprot") && !s.Contains("varsplic"))
                    spTextBox.Text = t;
                if (s.Contains(".fas") && s.Contains("uniprot_trembl"))
                    trTextBox.Text = t;
                if (s.Contains(".fas") && s.Contains("varsplic"))
                    spliceTextBox.Text = t;
            }
        }

        private void UpdateSpeciesButtonClick(object sender, EventArgs e)
        {
            Disable();
            // The count runs off the UI thread because all three FASTA files are parsed in full.
            updateThread = new System.Threading.Thread(UpdateList);
            updateThread.Start();
        }

        private System.Threading.Thread updateThread;

        /// <summary>
        /// Runs on updateThread. Each species found in any of the three files becomes one line of
        /// the cache file. For example, 3 Swiss-Prot, 5 TrEMBL and 1 splice entries give the line
        /// "Homo sapiens\t3\t5\t1\t9".
        /// </summary>
        private void UpdateList()
        {
            // A file that fails to parse ends the update with its error, and the table stays as it was.
            string message = "Done.";
            try
            {
                var spMap = GetSpeciesMap(spTextBox.Text);
                var trMap = GetSpeciesMap(trTextBox.Text);
                var spliceMap = GetSpeciesMap(spliceTextBox.Text);
                // The key lists are joined, then sorted and deduplicated, so a species found in
                // several files appears once.
                var allKeys = ArrayUtils.Concat(ArrayUtils.Concat(ArrayUtils.GetKeys(spMap), ArrayUtils.GetKeys(trMap)), ArrayUtils.GetKeys(spliceMap));
                allKeys = ArrayUtils.UniqueValuesSorted(allKeys);
                string filepath = FileUtils.executablePath + "\\conf\\spSpecies.txt";
                if (File.Exists(filepath)) File.Delete(filepath);
                var sw = new StreamWriter(filepath);
                // FillTable skips this header line, so its wording does not have to match the
                // column names.
                sw.WriteLine("Species\tSwiss-Prot\tTrEMBL\tSplice var\tTotal");
                foreach (string sp in allKeys)
                {
                    int sum = 0;
                    var sb = new StringBuilder(sp + "\t");
                    int sps = spMap.ContainsKey(sp) ? spMap[sp] : 0;
                    sb.Append(sps);
                    sum += sps;
                    sb.Append("\t");
                    int trs = trMap.ContainsKey(sp) ? trMap[sp] : 0;
                    sb.Append(trs);
                    sum += trs;
                    sb.Append("\t");
                    int spls = spliceMap.ContainsKey(sp) ? spliceMap[sp] : 0;
                    sb.Append(spls);
                    sum += spls;
                    sb.Append("\t");
                    sb.Append(sum);
                    sw.WriteLine(sb);
                }
                sw.Close();
                // The table is filled again from the file just written.
                this.Invoke(new Action(() =>
                {
                    ITableModel table = CreateTable();
                    FillTable((IDataTable)table);
                    tableView1.TableModel = table;
                }));
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            // The message box and Enable are marshalled to the UI thread, both after a success and
            // after an exception.
            this.Invoke(new Action(() => MessageBox.Show(message)));
            this.Invoke(new Action(Enable));
        }

        /// <summary>
        /// Counts FASTA records per species name, taken as the header text after "OS=" up to the
        /// next key. For "... OS=Homo sapiens GN=ABC PE=1", str1 is "Homo sapiens GN=ABC PE=1", its
        /// first "=" is at 15, and subtracting 3 removes " GN" to give "Homo sapiens". With no
        /// later "=", i2 is negative and the whole remainder is used.
        /// </summary>
        private static Dictionary<string, int> GetSpeciesMap(string s)
        {
            var map = new Dictionary<string, int>();
            var fp = new FastaParser(s, delegate(string header, string sequence)
            {
                int i1 = header.IndexOf("OS=", StringComparison.InvariantCulture) + 3;
                string str1 = header.Substring(i1);
                int i2 = str1.IndexOf("=", StringComparison.InvariantCulture) - 3;
                string sp = i2 >= 0 ? str1.Substring(0, i2) : str1;
                if (!map.ContainsKey(sp)) map.Add(sp, 0);
                map[sp]++;
            });
            fp.Parse();
            return map;
        }

        private void StartButtonClick(object sender, EventArgs e)
        {
            // Checking the selection here, on the UI thread, keeps DoWork from starting with no
            // species and therefore no writers.
            var selRows = tableView1.GetSelectedRows();
            if (selRows.Length == 0)
            {
                MessageBox.Show("Please selecct at least one row in the table");
                return;
            }
            Disable();
            workThread = new System.Threading.Thread(DoWork);
            workThread.Start();
        }

        /// <summary>
        /// Runs on workThread. It reads the selection, the output folder and the single-file flag,
        /// opens the writers, and then passes the three inputs through ParseFile in the order
        /// Swiss-Prot, TrEMBL, splice variants.
        /// </summary>
        private void DoWork()
        {
            int[] selRows = tableView1.GetSelectedRows();
            var selSpecies = new string[selRows.Length];
            var t = tableView1.TableModel;
            int speciesIndex = t.GetColumnIndex("Species");
            for (int i = 0; i < selRows.Length; i++)
                selSpecies[i] = (string)t.GetEntry(selRows[i], speciesIndex);
            // Sorting is required: ParseFile finds species with Array.BinarySearch, and the index
            // it returns must match the writer created at the same position below.
            Array.Sort(selSpecies);
            string outFolder = outputFolderTextBox.Text;
            bool singleFile = singleFileCheckBox.Checked;
            // An output file that can't be created or an input file that fails to parse ends the
            // run with its error; the records written so far are kept.
            StreamWriter[] writer = { };
            string message = "Done.";
            try
            {
                if (singleFile)
                {
                    writer = new[] { new StreamWriter(outFolder + "\\Uniprot.combined.fasta") };
                    // Every output file starts with this line, before any record.
                    writer[0].WriteLine("#>.*\\|(.*)\\|");
                }
                else
                {
                    writer = new StreamWriter[selSpecies.Length];
                    for (int i = 0; i < writer.Length; i++)
                    {
                        // Each file is named after its species, with characters replaced by
                        // StringUtil.ReplaceCharactersForFilename, for example
                        // Uniprot.<species>.fasta in the output folder.
                        string s1 = outFolder + "\\Uniprot." + StringUtil.ReplaceCharactersForFilename(selSpecies[i]) + ".fasta";
                        writer[i] = new StreamWriter(s1);
                        writer[i].WriteLine("#>.*\\|(.*)\\|");
                    }
                }
                ParseFile(spTextBox.Text, writer, selSpecies, singleFile);
                ParseFile(trTextBox.Text, writer, selSpecies, singleFile);
                ParseFile(spliceTextBox.Text, writer, selSpecies, singleFile);
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            finally
            {
                foreach (var wr in writer)
                    wr?.Close();
            }
            this.Invoke(new Action(() => MessageBox.Show(message)));
            this.Invoke(new Action(Enable));
        }

        /// <summary>
        /// Leaves only Cancel usable while a thread is running.
        /// </summary>
        private void Disable()
        {
            cancelButton.Enabled = true;
            spTextBox.Enabled = spButton.Enabled = label1.Enabled = spliceTextBox.Enabled = spliceButton.Enabled =
            trTextBox.Enabled = trButton.Enabled = label2.Enabled = label3.Enabled =
            selectFolderButton.Enabled = updateSpeciesButton.Enabled =
            startButton.Enabled = tableView1.Enabled = selectOutputFolderButton.Enabled = outputFolderTextBox.Enabled =
            label4.Enabled = singleFileCheckBox.Enabled = false;
        }

        /// <summary>
        /// The exact reverse of Disable; it is invoked on the UI thread when a thread finishes or
        /// is cancelled.
        /// </summary>
        private void Enable()
        {
            cancelButton.Enabled = false;
            spTextBox.Enabled = spButton.Enabled = label1.Enabled = spliceTextBox.Enabled = spliceButton.Enabled =
            trTextBox.Enabled = trButton.Enabled = label2.Enabled = label3.Enabled =
            selectFolderButton.Enabled = updateSpeciesButton.Enabled =
            startButton.Enabled = tableView1.Enabled = selectOutputFolderButton.Enabled = outputFolderTextBox.Enabled =
            label4.Enabled = singleFileCheckBox.Enabled = true;
        }

        /// <summary>
        /// Copies every record whose species is in selSpecies to its writer. The writer is
        /// writer[0] in single-file mode, otherwise the writer at the species' index in the sorted
        /// array. The species is extracted exactly as in GetSpeciesMap, so the names match those
        /// shown in the table.
        /// </summary>
        private static void ParseFile(string s, IList<StreamWriter> writer, string[] selSpecies, bool singleFile)
        {
            var fp = new FastaParser(s, delegate(string header, string sequence)
            {
                int i1 = header.IndexOf("OS=", StringComparison.InvariantCulture) + 3;
                string str1 = header.Substring(i1);
                int i2 = str1.IndexOf("=", StringComparison.InvariantCulture) - 3;
                string sp = i2 >= 0 ? str1.Substring(0, i2) : str1;
                int i3 = Array.BinarySearch(selSpecies, sp);
                // A negative index means the species was not selected, so the record is dropped.
                if (i3 < 0) return;
                StreamWriter wr = singleFile ? writer[0] : writer[i3];
                wr.WriteLine(">" + header);
                // The sequence is written as the pieces returned by StringUtils.Split with length
                // 80, one piece per line.
                string[] p = StringUtils.Split(sequence, 80);
                foreach (string s1 in p) wr.WriteLine(s1);
            });
            fp.Parse();
        }

        private void SelectOutputFolderButtonClick(object sender, EventArgs e)
        {
            var fbd = new FolderBrowserDialog();
            var res = fbd.ShowDialog();
            if (res != DialogResult.OK) return;
            outputFolderTextBox.Text = fbd.SelectedPath;
        }

        /// <summary>
        /// Aborts whichever threads have been started and re-enables the controls once for each
        /// thread found.
        /// </summary>
        private void CancelButtonClick(object sender, EventArgs e)
        {
            if (workThread != null)
            {
                workThread.Abort();
                this.Invoke(new Action(Enable));
            }
            if (updateThread != null)
            {
                updateThread.Abort();
                this.Invoke(new Action(Enable));
            }
        }
    }
}
