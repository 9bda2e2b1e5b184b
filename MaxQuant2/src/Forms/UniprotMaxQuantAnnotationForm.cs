/*
 * Builds a species table from counts saved in conf/uniprotSpecies.txt and writes a tab-separated
 * protein annotation file for the species chosen in that table. The constructor loads the saved
 * counts and preselects a fixed list of species. The update button parses both Uniprot xml files,
 * counts entries per organism name in spCount and trCount, and rewrites the counts file. The start
 * button first parses Pfam into pfamPositionMap, then opens annotWriter and writes the header. It
 * then sorts the chosen names into selectedSpecies, parses Uniprot again so HandleUniprot2 writes
 * matching entries, and closes the writer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using BasicLib.Forms.Table;
using BasicLib.Util;
using PerseusLib.Forms;
using Utils.Parser;

namespace MaxQuant2.Forms
{
    /// <summary>
    /// Lists species from the Swiss-Prot and TrEMBL xml files and writes maxquantAnnot.txt for the
    /// chosen ones. Pfam data is merged into the table by accession.
    /// </summary>
    public class UniprotMaxQuantAnnotationForm : Form
    {
        /// <summary>
        /// Swiss-Prot entry counts keyed by organism name, filled by HandleUniprot during a table
        /// update and replaced by a new dictionary on each update.
        /// </summary>
        private Dictionary<string, UniprotCounter> spCount;
        /// <summary>
        /// TrEMBL entry counts keyed by organism name; an entry lands here instead of spCount when
        /// its IsTrembl flag is set.
        /// </summary>
        private Dictionary<string, UniprotCounter> trCount;

        /// <summary>
        /// Names from the selected rows, sorted in CreateAnnotations before the second Uniprot
        /// pass; TaxonomyMatch reads it on every entry of that pass.
        /// </summary>
        private string[] selectedSpecies;
        /// <summary>
        /// Open only between CreateWriters and CloseWriters inside CreateAnnotations;
        /// HandleUniprot2 writes to it during that window.
        /// </summary>
        private StreamWriter annotWriter;
        private Label label4;
        private TextBox outputFolderTextBox;
        private Button selectOutputFolderButton;
        private Button startButton;
        private Button updateSpeciesButton;
        private Button selectFolderButton;
        private Label label2;
        private Button trButton;
        private TextBox trTextBox;
        private Label label1;
        private Button spButton;
        private TextBox spTextBox;
        private TableView tableView1;
        private Label label3;
        private TextBox pfamTextBox;
        private Button pfamButton;
        private Button phosphoSiteButton;
        private Label label5;

        /// <summary>
        /// Maps a Uniprot accession to its Pfam entries. Entries are separated by ';' and fields by
        /// ','. It is cleared at the start of each run, so earlier runs leave nothing behind.
        /// </summary>
        private readonly Dictionary<string, string> pfamPositionMap = new Dictionary<string, string>();

        /// <summary>
        /// Designer container released in Dispose.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// InitializeComponent must run first because it creates the text boxes and the table view
        /// used next, and the table model must be set before FillTable and SetDefaultSelection read
        /// it.
        /// </summary>
        public UniprotMaxQuantAnnotationForm()
        {
            InitializeComponent();
            spTextBox.Text = @"M:\AnnotationData\uniprot\uniprot_sprot.xml";
            trTextBox.Text = @"M:\AnnotationData\uniprot\uniprot_trembl.xml";
            pfamTextBox.Text = @"M:\AnnotationData\pfam\Pfam-A.full";
            // The default output folder is the same conf folder from which FillTable reads the
            // species file.
            outputFolderTextBox.Text = FileUtils.executablePath + "\\conf";
            tableView1.TableModel = CreateTable();
            FillTable((IDataTable)tableView1.TableModel);
            SetDefaultSelection();
        }

        /// <summary>
        /// Expects each Uniprot string as accession;start;end, since ss[1] and ss[2] are read
        /// without checking the length. For "P1;10;80" the stored entry is
        /// id,name,description,10,80.
        /// </summary>
        public void HandlePfam(PfamEntry entry)
        {
            string[] uniprots = entry.Uniprots;
            for (int i = 0; i < uniprots.Length; i++)
            {
                string u = uniprots[i];
                var ss = u.Split(';');
                string acc = ss[0];
                string id = entry.Identifier;
                // ';' and ',' act as separators in the stored value, so they are replaced in free
                // text to keep the fields from being split the wrong way.
                id = id.Replace(';', '|');
                id = id.Replace(',', '|');
                string name = entry.Name;
                name = name.Replace(';', '|');
                name = name.Replace(',', '|');
                string description = entry.Description;
                description = description.Replace(';', '|');
                description = description.Replace(',', '|');
                // A second Pfam entry for the same accession is appended after a ';'. Duplicates
                // are kept, not merged.
                if (pfamPositionMap.ContainsKey(acc))
                {
                    // Example: if the map holds "a,b,c,10,80" for P1 and a second entry gives id
                    // d, name e, description f with "P1;5;40", the value becomes
                    // "a,b,c,10,80;d,e,f,5,40".
                    var x = pfamPositionMap;
                    string st = acc;
                    string y = x[st];
                    x[st] = y + ";" + id + "," + name + "," + description + "," + ss[1] + "," + ss[2];
                }
                else
                {
                    pfamPositionMap[acc] = id + "," + name + "," + description + "," + ss[1] + "," + ss[2];
                }
            }
        }

        /// <summary>
        /// Selects every row whose species name contains one of the default names, ignoring case.
        /// </summary>
        private void SetDefaultSelection()
        {
            ITableModel ft = tableView1.TableModel;
            // One flag per model row in row order; rows left false are not selected.
            bool[] selectedRows = new bool[ft.RowCount];
            int speciesColIdx = ft.GetColumnIndex("Species");
            for (int i = 0; i < ft.RowCount; i++)
            {
                var species = (string)ft.GetEntry(i, speciesColIdx);
                if (PleaseSelect(species))
                {
                    selectedRows[i] = true;
                }
            }
            // The whole flag array is handed over at once, so earlier selections are replaced
            // rather than extended.
            tableView1.SetSetection(selectedRows);
        }

        /// <summary>
        /// Matches on substrings, so "Escherichia coli" also selects every strain row of that
        /// species.
        /// </summary>
        private static bool PleaseSelect(string s)
        {
            foreach (string spec in defaultSelection)
            {
                // Both sides are lowercased on each call, so "homo sapiens (human)" matches "Homo
                // sapiens"; a match anywhere in the name counts.
                if (s.ToLower().Contains(spec.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the species table from conf/uniprotSpecies.txt, preferring the .gz copy. If
        /// neither file exists, the table stays empty.
        /// </summary>
        private static void FillTable(IDataTable ft)
        {
            string path = FileUtils.executablePath + "\\conf\\uniprotSpecies.txt";
            StreamReader reader;
            // The compressed copy is checked first, so a stale plain file beside a .gz is never
            // read.
            if (File.Exists(path + ".gz"))
            {
                reader = FileUtils.GetReader(path + ".gz");
            }
            else
            {
                if (File.Exists(path))
                {
                    reader = new StreamReader(path);
                }
                else
                {
                    return;
                }
            }
            // The first line is skipped as a header. Blank lines are skipped too. Any other line
            // must have four tab-separated fields with integer counts, or parsing throws.
            reader.ReadLine(); // header
            string str;
            while ((str = reader.ReadLine()) != null)
            {
                if (str.Length == 0)
                {
                    continue;
                }
                // Fields are species, total, Swiss-Prot and TrEMBL in the order
                // UpdateSpeciesButtonClick writes them; fields after the fourth are ignored, and
                // fewer than four throw.
                var ss = str.Split('\t');
                DataRow2 row = ft.NewRow();
                row["Species"] = ss[0];
                row["Total"] = int.Parse(ss[1]);
                row["Swiss-Prot"] = int.Parse(ss[2]);
                row["TrEMBL"] = int.Parse(ss[3]);
                ft.AddRow(row);
            }
            reader.Close();
        }

        /// <summary>
        /// Contains "Macaca mulatta" twice. The HashSet drops the duplicate.
        /// </summary>
        private static readonly HashSet<string> defaultSelection
            = new HashSet<string>(
                new[]
                    {
                        "Homo sapiens", "Mus musculus", "Saccharomyces cerevisiae", "Drosophila melanogaster",
                        "Rattus norvegicus", "Escherichia coli", "Bacillus subtilis", "Caenorhabditis elegans",
                        "Macaca mulatta", "Plasmodium falciparum", "Xenopus laevis", "Danio rerio",
                        "Schizosaccharomyces pombe", "Arabidopsis thaliana", "Xenopus tropicalis", "Gallus gallus",
                        "Trypanosoma brucei", "Trypanosoma cruzi", "Macaca mulatta", "Helicobacter pylori",
                        "Entamoeba histolytica", "Entamoeba dispar", "Entamoeba invadens", "Mycobacterium smegmatis",
                        "Mycobacterium tuberculosis"
                    });

        /// <summary>
        /// The column names here are the keys FillTable writes into and that SetDefaultSelection
        /// and CreateAnnotations look up as "Species", so renaming a column means changing those
        /// strings too.
        /// </summary>
        private static ITableModel CreateTable()
        {
            var ft = new DataTable2("Species", "List of species for which at least one protein sequence is present in the uniprot cml files.");
            ft.AddColumn("Species", 160, ColumnType.String, new ColumnDescription("The species name as it appears in the xml file."),
                Visibility.Visible);
            ft.AddColumn("Total", 80, ColumnType.Int, new ColumnDescription("Total number of proteins."), Visibility.Visible);
            ft.AddColumn("Swiss-Prot", 80, ColumnType.Int, new ColumnDescription("Number of proteins in Swiss-Prot."), Visibility.Visible);
            ft.AddColumn("TrEMBL", 80, ColumnType.Int, new ColumnDescription("Number of proteins in TrEMBL."), Visibility.Visible);
            return ft;
        }

        /// <summary>
        /// Hides the form instead of closing it, so the form and its settings survive to be shown
        /// again.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close keeps the count dictionaries, the Pfam map and the chosen paths
            // in memory between showings.
            e.Cancel = true;
            Visible = false;
        }

        private void SpButtonClick(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = @"XML file (*.xml)|*.xml" };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                spTextBox.Text = dialog.FileName;
            }
        }

        private void TrButtonClick(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = @"XML file (*.xml)|*.xml" };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                trTextBox.Text = dialog.FileName;
            }
        }

        private void SelectOutputFolderButtonClick(object sender, EventArgs e)
        {
            var browser = new FolderBrowserDialog();
            if (browser.ShowDialog() == DialogResult.OK)
            {
                outputFolderTextBox.Text = browser.SelectedPath;
            }
        }

        /// <summary>
        /// Fills both path boxes from a folder. If several files match, the last one listed wins.
        /// </summary>
        private void SelectFolderButtonClick(object sender, EventArgs e)
        {
            var browser = new FolderBrowserDialog();
            if (browser.ShowDialog() == DialogResult.OK)
            {
                string folder = browser.SelectedPath;
                // Only files directly in the chosen folder are listed; the ".xml" test is a
                // substring test, so a name such as uniprot_sprot.xml.gz also matches.
                string[] files = Directory.GetFiles(folder);
                foreach (string file in files)
                {
                    if (file.ToLower().Contains(".xml") && file.ToLower().Contains("uniprot_sprot"))
                    {
                        spTextBox.Text = file;
                    }
                    if (file.ToLower().Contains(".xml") && file.ToLower().Contains("uniprot_trembl"))
                    {
                        trTextBox.Text = file;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds conf/uniprotSpecies.txt from both xml files. The table on screen is only filled
        /// at construction, so it does not change until the form is created again.
        /// </summary>
        private void UpdateSpeciesButtonClick(object sender, EventArgs e)
        {
            // New dictionaries so counts from an earlier update are not added onto.
            spCount = new Dictionary<string, UniprotCounter>();
            trCount = new Dictionary<string, UniprotCounter>();
            // The lines below read spCount and trCount as soon as this constructor returns, so
            // they depend on the parse having finished by then.
            new UniprotParser(spTextBox.Text, trTextBox.Text, true, HandleUniprot);
            // The species list is the sorted union of the names in both databases. A species found
            // in only one database gets 0 for the other.
            string[] species = ArrayUtils.UniqueValuesSorted(ArrayUtils.Concat(ArrayUtils.GetKeys(spCount), ArrayUtils.GetKeys(trCount)));
            string path = FileUtils.executablePath + "\\conf\\uniprotSpecies.txt";
            // Replaces any existing counts file; the header line written next is the one FillTable
            // skips.
            var writer = new StreamWriter(path);
            writer.WriteLine("Species\tTotal\tSwiss-prot\tTrEMBL");
            foreach (string spec in species)
            {
                var sb = new StringBuilder();
                sb.Append(spec);
                int spcount = spCount.ContainsKey(spec) ? spCount[spec].count : 0;
                int trcount = trCount.ContainsKey(spec) ? trCount[spec].count : 0;
                sb.Append("\t" + (spcount + trcount) + "\t" + spcount + "\t" + trcount);
                writer.WriteLine(sb);
            }
            writer.Close();
        }

        private void HandleUniprot(UniprotEntry entry)
        {
            // Each entry goes to exactly one of the two dictionaries, chosen by its IsTrembl flag.
            Count(entry, entry.IsTrembl ? trCount : spCount);
        }

        /// <summary>
        /// An entry listing several organism names counts once under each name.
        /// </summary>
        private static void Count(UniprotEntry entry, IDictionary<string, UniprotCounter> dic)
        {
            foreach (string taxonomy in entry.OrganismNames)
            {
                if (!dic.ContainsKey(taxonomy))
                {
                    // A counter is created the first time a name is seen, so every key has at
                    // least one count.
                    dic.Add(taxonomy, new UniprotCounter());
                }
                // The four false flags are passed as they stand; only the counter's count field is
                // read in this form.
                dic[taxonomy].Add(false, false, false, false);
            }
        }

        /// <summary>
        /// Runs the parsers one after another: Pfam first, then a single Uniprot pass writing one
        /// line per matching entry. Pfam must come first because HandleUniprot2 looks each
        /// accession up in pfamPositionMap.
        /// </summary>
        private void CreateAnnotations(object sender, EventArgs e)
        {
            // Indices into the table model; the empty case returns before any file is opened or
            // parsed.
            int[] selectedRows = tableView1.GetSelectedRows();
            if (selectedRows.Length == 0)
            {
                MessageBox.Show("Please selecct at least one row in the table");
                return;
            }
            string pfamFile = pfamTextBox.Text;
            pfamPositionMap.Clear();
            // HandlePfam is called for the Pfam entries and fills pfamPositionMap before any
            // Uniprot line is written.
            new PfamParser(pfamFile, HandlePfam);
            string outFolder = outputFolderTextBox.Text;
            // The writer must exist before WriteFirstLine so the header is the first line of the
            // file.
            CreateWriters(outFolder);
            WriteFirstLine();
            selectedSpecies = new string[selectedRows.Length];
            ITableModel ft = tableView1.TableModel;
            int speciesColIdx = ft.GetColumnIndex("Species");
            for (int i = 0; i < selectedRows.Length; i++)
            {
                // Row indices from the view are turned into species names through the "Species"
                // column.
                selectedSpecies[i] = (string)ft.GetEntry(selectedRows[i], speciesColIdx);
            }
            // Sorted so TaxonomyMatch can use a binary search, which uses the default string
            // comparer. Both the sort and the search must keep the same ordering.
            Array.Sort(selectedSpecies);
            // HandleUniprot2 writes to annotWriter while this runs, so the writer must stay open
            // until it returns.
            new UniprotParser(spTextBox.Text, trTextBox.Text, true, HandleUniprot2);

            // Closing flushes the StreamWriter; without it the end of the file can be lost.
            CloseWriters();
        }

        private void CreateWriters(string outFolder)
        {
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(outFolder))
            {
                Directory.CreateDirectory(outFolder);
            }
            // An existing maxquantAnnot.txt in that folder is overwritten.
            annotWriter = new StreamWriter(Path.Combine(outFolder, "maxquantAnnot.txt"));
        }

        /// <summary>
        /// The column order in this header must match the write order in HandleUniprot2, including
        /// the loop over FeatureType.allFeatureTypes.
        /// </summary>
        private void WriteFirstLine()
        {
            annotWriter.Write("Uniprot\tGene name\tProtein name\tPfam\tPDB\tModifications");
            // One header column per feature type, each prefixed "UniprotFeature:".
            foreach (FeatureType f in FeatureType.allFeatureTypes)
            {
                annotWriter.Write("\tUniprotFeature:" + f.UniprotName);
            }
            annotWriter.WriteLine();
        }

        private void CloseWriters()
        {
            annotWriter.Close();
        }

        /// <summary>
        /// Writes one tab-separated line per entry whose organism is selected.
        /// </summary>
        public void HandleUniprot2(UniprotEntry entry)
        {
            // Entries from unselected species produce no line at all.
            if (!TaxonomyMatch(entry.OrganismNames))
            {
                return;
            }
            string[] accs = entry.Accessions;
            string[] names = entry.ProteinNames;
            string[] pdbs = entry.Get(DbReferenceType.pdb);
            string geneName = entry.GeneName; //the first gene name is the primary gene name: http://www.uniprot.org/help/gene_names
            // Stays empty when none of the accessions has a Pfam entry, so the column is still
            // present.
            string pfam = "";
            // Uses the Pfam value of the first accession that has one. Other accessions of the
            // same entry are not merged in.
            foreach (string acc in accs)
            {
                if (pfamPositionMap.ContainsKey(acc))
                {
                    pfam = pfamPositionMap[acc];
                    break;
                }
            }
            // Always written empty, which keeps the Modifications column in place.
            string ptms = "";
            // Example: accessions ["P1", "Q2"] become "P1;Q2" in the Uniprot column.
            string accStr = StringUtils.Concat(";", accs);
            // Empty protein name or PDB lists become empty strings instead of being passed to
            // Concat.
            string namesStr = names.Length > 0 ? StringUtils.Concat(";", names) : "";
            string pdbStr = pdbs.Length > 0 ? StringUtils.Concat(";", pdbs) : "";
            annotWriter.Write(accStr + "\t" + geneName + "\t" + namesStr + "\t" + pfam + "\t" + pdbStr + "\t" + ptms);
            // Same loop over allFeatureTypes as the header, so each feature string lands under its
            // own column.
            foreach (FeatureType ft in FeatureType.allFeatureTypes)
            {
                var list = entry.GetFeatures(ft);
                var str = GetFeatureString(list);
                annotWriter.Write("\t" + str);
            }
            annotWriter.WriteLine();
        }

        /// <summary>
        /// Turns each feature into text with its ToString and joins the results with ';'.
        /// </summary>
        private static string GetFeatureString(IList<UniprotFeature> ut)
        {
            var arr = new string[ut.Count];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = ut[i].ToString();
            }
            return StringUtils.Concat(";", arr);
        }

        /// <summary>
        /// True if any organism name of the entry is one of the selected species.
        /// </summary>
        private bool TaxonomyMatch(IEnumerable<string> organismNames)
        {
            foreach (string spec in organismNames)
            {
                // A non-negative result means an exact whole-name match, unlike the substring
                // match in PleaseSelect; a negative result means the name is not selected.
                if (Array.BinarySearch(selectedSpecies, spec) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private void PfamButtonClick(object sender, EventArgs e)
        {
            // The dialog lists only files with the .full extension.
            var dialog = new OpenFileDialog { Filter = @"Pfam file (*.full)|*.full" };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                pfamTextBox.Text = dialog.FileName;
            }
        }

        private void PhosphoSiteButtonClick(object sender, EventArgs e)
        {
            var dialog = new FolderBrowserDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string file = dialog.SelectedPath;
            }
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is released here before the base class disposes the
            // form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label4 = new System.Windows.Forms.Label();
            this.outputFolderTextBox = new System.Windows.Forms.TextBox();
            this.selectOutputFolderButton = new System.Windows.Forms.Button();
            this.startButton = new System.Windows.Forms.Button();
            this.updateSpeciesButton = new System.Windows.Forms.Button();
            this.selectFolderButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.trButton = new System.Windows.Forms.Button();
            this.trTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.spButton = new System.Windows.Forms.Button();
            this.spTextBox = new System.Windows.Forms.TextBox();
            this.tableView1 = new BasicLib.Forms.Table.TableView();
            this.label3 = new System.Windows.Forms.Label();
            this.pfamTextBox = new System.Windows.Forms.TextBox();
            this.pfamButton = new System.Windows.Forms.Button();
            this.phosphoSiteButton = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 135);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(68, 13);
            this.label4.TabIndex = 27;
            this.label4.Text = "Output folder";
            // 
            // outputFolderTextBox
            // 
            this.outputFolderTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.outputFolderTextBox.Location = new System.Drawing.Point(136, 132);
            this.outputFolderTextBox.Name = "outputFolderTextBox";
            this.outputFolderTextBox.Size = new System.Drawing.Size(428, 20);
            this.outputFolderTextBox.TabIndex = 26;
            // 
            // selectOutputFolderButton
            // 
            this.selectOutputFolderButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.selectOutputFolderButton.Location = new System.Drawing.Point(570, 130);
            this.selectOutputFolderButton.Name = "selectOutputFolderButton";
            this.selectOutputFolderButton.Size = new System.Drawing.Size(75, 23);
            this.selectOutputFolderButton.TabIndex = 25;
            this.selectOutputFolderButton.Text = "Select";
            this.selectOutputFolderButton.UseVisualStyleBackColor = true;
            this.selectOutputFolderButton.Click += new System.EventHandler(this.SelectOutputFolderButtonClick);
            // 
            // startButton
            // 
            this.startButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.startButton.Location = new System.Drawing.Point(273, 161);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(163, 23);
            this.startButton.TabIndex = 24;
            this.startButton.Text = "Create protein description file";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler(this.CreateAnnotations);
            // 
            // updateSpeciesButton
            // 
            this.updateSpeciesButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.updateSpeciesButton.Location = new System.Drawing.Point(442, 161);
            this.updateSpeciesButton.Name = "updateSpeciesButton";
            this.updateSpeciesButton.Size = new System.Drawing.Size(99, 23);
            this.updateSpeciesButton.TabIndex = 23;
            this.updateSpeciesButton.Text = "Update table";
            this.updateSpeciesButton.UseVisualStyleBackColor = true;
            this.updateSpeciesButton.Click += new System.EventHandler(this.UpdateSpeciesButtonClick);
            // 
            // selectFolderButton
            // 
            this.selectFolderButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.selectFolderButton.Location = new System.Drawing.Point(547, 161);
            this.selectFolderButton.Name = "selectFolderButton";
            this.selectFolderButton.Size = new System.Drawing.Size(98, 23);
            this.selectFolderButton.TabIndex = 22;
            this.selectFolderButton.Text = "Select folder";
            this.selectFolderButton.UseVisualStyleBackColor = true;
            this.selectFolderButton.Click += new System.EventHandler(this.SelectFolderButtonClick);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(80, 13);
            this.label2.TabIndex = 21;
            this.label2.Text = "TrEMBL xml file";
            // 
            // trButton
            // 
            this.trButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.trButton.Location = new System.Drawing.Point(570, 36);
            this.trButton.Name = "trButton";
            this.trButton.Size = new System.Drawing.Size(75, 23);
            this.trButton.TabIndex = 20;
            this.trButton.Text = "Select";
            this.trButton.UseVisualStyleBackColor = true;
            this.trButton.Click += new System.EventHandler(this.TrButtonClick);
            // 
            // trTextBox
            // 
            this.trTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trTextBox.Location = new System.Drawing.Point(136, 38);
            this.trTextBox.Name = "trTextBox";
            this.trTextBox.Size = new System.Drawing.Size(428, 20);
            this.trTextBox.TabIndex = 19;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(90, 13);
            this.label1.TabIndex = 18;
            this.label1.Text = "Swiss-Prot xml file";
            // 
            // spButton
            // 
            this.spButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.spButton.Location = new System.Drawing.Point(570, 10);
            this.spButton.Name = "spButton";
            this.spButton.Size = new System.Drawing.Size(75, 23);
            this.spButton.TabIndex = 17;
            this.spButton.Text = "Select";
            this.spButton.UseVisualStyleBackColor = true;
            this.spButton.Click += new System.EventHandler(this.SpButtonClick);
            // 
            // spTextBox
            // 
            this.spTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.spTextBox.Location = new System.Drawing.Point(136, 12);
            this.spTextBox.Name = "spTextBox";
            this.spTextBox.Size = new System.Drawing.Size(428, 20);
            this.spTextBox.TabIndex = 16;
            // 
            // tableView1
            // 
            this.tableView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tableView1.ColumnHeaderHeight = 40;
            this.tableView1.HasFilter = false;
            this.tableView1.HasHelp = true;
            this.tableView1.HasRemoveRowsMenuItems = false;
            this.tableView1.HasStatisticsMenuItem = false;
            this.tableView1.Location = new System.Drawing.Point(0, 192);
            this.tableView1.MultiSelect = true;
            this.tableView1.Name = "tableView1";
            this.tableView1.RowHeaderWidth = 70;
            this.tableView1.Size = new System.Drawing.Size(657, 491);
            this.tableView1.Sortable = true;
            this.tableView1.TabIndex = 28;
            this.tableView1.TableModel = null;
            this.tableView1.VisibleX = 0;
            this.tableView1.VisibleY = 0;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(13, 69);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(47, 13);
            this.label3.TabIndex = 29;
            this.label3.Text = "Pfam file";
            // 
            // pfamTextBox
            // 
            this.pfamTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pfamTextBox.Location = new System.Drawing.Point(136, 64);
            this.pfamTextBox.Name = "pfamTextBox";
            this.pfamTextBox.Size = new System.Drawing.Size(428, 20);
            this.pfamTextBox.TabIndex = 30;
            // 
            // pfamButton
            // 
            this.pfamButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pfamButton.Location = new System.Drawing.Point(570, 62);
            this.pfamButton.Name = "pfamButton";
            this.pfamButton.Size = new System.Drawing.Size(75, 23);
            this.pfamButton.TabIndex = 31;
            this.pfamButton.Text = "Select";
            this.pfamButton.UseVisualStyleBackColor = true;
            this.pfamButton.Click += new System.EventHandler(this.PfamButtonClick);
            // 
            // phosphoSiteButton
            // 
            this.phosphoSiteButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.phosphoSiteButton.Location = new System.Drawing.Point(570, 88);
            this.phosphoSiteButton.Name = "phosphoSiteButton";
            this.phosphoSiteButton.Size = new System.Drawing.Size(75, 23);
            this.phosphoSiteButton.TabIndex = 34;
            this.phosphoSiteButton.Text = "Select";
            this.phosphoSiteButton.UseVisualStyleBackColor = true;
            this.phosphoSiteButton.Click += new System.EventHandler(this.PhosphoSiteButtonClick);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(13, 95);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(116, 13);
            this.label5.TabIndex = 32;
            this.label5.Text = "PhosphoSitePlus folder";
            // 
            // UniprotMaxQuantAnnotationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(657, 682);
            this.Controls.Add(this.phosphoSiteButton);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.pfamButton);
            this.Controls.Add(this.pfamTextBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tableView1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.outputFolderTextBox);
            this.Controls.Add(this.selectOutputFolderButton);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.updateSpeciesButton);
            this.Controls.Add(this.selectFolderButton);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.trButton);
            this.Controls.Add(this.trTextBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.spButton);
            this.Controls.Add(this.spTextBox);
            this.Name = "UniprotMaxQuantAnnotationForm";
            this.Text = "Uniprot annotation";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
