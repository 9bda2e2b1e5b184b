/*
 * Keeps a table of display tracks with a Visible checkbox column, which SequenceWindow2 reads to
 * decide how many tracks each protein gets and which ones to draw. Init adds four fixed rows and
 * then one row per UniProt feature type, and GetTracks relies on that order: rows 0 to 3 map to
 * the built-in tracks and later rows become UniProt feature tracks named by their row text. The
 * add and remove buttons set Visible for the selected rows and then call
 * SequenceWindow.TracksChanged so the layout is rebuilt. Closing the form only hides it, so the
 * table keeps its state between uses.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using BasicLib.Forms.Scroll;
using BasicLib.Forms.Table;
using Utils.Parser;

namespace ViewerImpl.Sequence
{
    public class TracksSelectionForm : Form
    {
        /// <summary>
        /// Number of built-in rows Init adds first; GetTracks starts its feature-row loop at this
        /// row.
        /// </summary>
        public static int numFixedItems = 4;

        private readonly DataTable2 table;
        private ToolStrip toolStrip1;
        private ToolStripButton addButton;
        private ToolStripButton removeButton;
        private TableView tracksTableView;

        public SequenceWindow2 SequenceWindow { get; set; }

        private IContainer components = null;

        public TracksSelectionForm()
        {
            InitializeComponent();
            tracksTableView.ColumnHeaderHeight = 22;
            // Overrides the designer's Sortable = true.
            tracksTableView.Sortable = false;

            table = CreateTableModel();
            tracksTableView.TableModel = table;
        }

        private static DataTable2 CreateTableModel()
        {
            var tableModel = new DataTable2("TracksTable");
            tableModel.AddColumn("Name", 215, ColumnType.Text);
            tableModel.AddColumn("Visible", 50, ColumnType.Boolean);
            return tableModel;
        }

        /// <summary>
        /// Cancelling the close and hiding instead keeps this instance and its checkbox state for
        /// the next click on the tracks button.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Visible = false;
        }

        public TableView TracksTableView => tracksTableView;

        /// <summary>
        /// Counts rows whose column 1, Visible, is true; GetTracks adds one track for each such
        /// row, so both give the same number.
        /// </summary>
        public int TrackCount
        {
            get
            {
                var cnt = 0;
                for (var row = 0; row < table.RowCount; row++)
                {
                    if ((bool)table.GetEntry(row, 1))
                    {
                        cnt++;
                    }
                }
                return cnt;
            }
        }

        public void Init(FeatureType[] allFeatureTypes1)
        {
            AddRow("Sequence", true);
            AddRow("Known mods", true);
            AddRow("Measured mods", true);
            AddRow("Domains", true);
            foreach (var featureType in allFeatureTypes1)
            {
                // The "UniProt:" prefix is stripped again in SequenceWindow2.GetUniprotFeatureInfo
                // to find the feature type.
                AddRow("UniProt:" + featureType.UniprotName, false);
            }
        }

        public void AddRow(string name, bool visible)
        {
            var row = table.NewRow();
            row["Name"] = name;
            row["Visible"] = visible;
            table.AddRow(row);
        }

        /// <summary>
        /// Marks every selected row visible; an empty selection shows a message and changes
        /// nothing.
        /// </summary>
        private void AddButtonClick(object sender, System.EventArgs e)
        {
            var selection = tracksTableView.GetSelectedRows();
            if (selection.Length == 0)
            {
                MessageBox.Show("Please select some rows.");
                return;
            }

            foreach (var row in selection)
            {
                table.SetEntry(row, 1, true);
            }

            SequenceWindow.TracksChanged();
        }

        /// <summary>
        /// Hides every selected row's track; an empty selection shows a message and changes
        /// nothing.
        /// </summary>
        private void RemoveButtonClick(object sender, System.EventArgs e)
        {
            var selection = tracksTableView.GetSelectedRows();
            if (selection.Length == 0)
            {
                MessageBox.Show("Please select some rows.");
                return;
            }

            foreach (var row in selection)
            {
                table.SetEntry(row, 1, false);
            }

            SequenceWindow.TracksChanged();
        }

        /// <summary>
        /// Tracks come out in table row order, built-in ones first.
        /// </summary>
        internal DisplayTrack[] GetTracks()
        {
            var tracks = new List<DisplayTrack>();

            if ((bool)table.GetEntry(0, 1))
                tracks.Add(new DisplayTrackSequence());
            if ((bool)table.GetEntry(1, 1))
                tracks.Add(new DisplayTrackKnownMods());
            if ((bool)table.GetEntry(2, 1))
                tracks.Add(new DisplayTrackMeasuredMods());
            if ((bool)table.GetEntry(3, 1))
                tracks.Add(new DisplayTrackPfamDomains());
            for (var row = numFixedItems; row < table.RowCount; row++)
            {
                if ((bool)table.GetEntry(row, 1))
                {
                    // The row's Name text becomes the track title used to look up the feature
                    // type.
                    tracks.Add(new DisplayTrackUniprotFeature((string) table.GetEntry(row, 0)));
                }
            }
            return tracks.ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TracksSelectionForm));
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.addButton = new System.Windows.Forms.ToolStripButton();
            this.removeButton = new System.Windows.Forms.ToolStripButton();
            this.tracksTableView = new BasicLib.Forms.Table.TableView();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addButton,
            this.removeButton});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(368, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // addButton
            // 
            this.addButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.addButton.Image = ((System.Drawing.Image)(resources.GetObject("addButton.Image")));
            this.addButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.addButton.Name = "addButton";
            this.addButton.Size = new System.Drawing.Size(23, 22);
            this.addButton.Text = "Add selection";
            this.addButton.Click += new System.EventHandler(this.AddButtonClick);
            // 
            // removeButton
            // 
            this.removeButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.removeButton.Image = ((System.Drawing.Image)(resources.GetObject("removeButton.Image")));
            this.removeButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(23, 22);
            this.removeButton.Text = "Remove selection";
            this.removeButton.Click += new System.EventHandler(this.RemoveButtonClick);
            // 
            // tracksTableView
            // 
            this.tracksTableView.ColumnHeaderHeight = 26;
            this.tracksTableView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tracksTableView.HasFilter = false;
            this.tracksTableView.HasHelp = true;
            this.tracksTableView.HasRemoveRowsMenuItems = false;
            this.tracksTableView.HasStatisticsMenuItem = false;
            this.tracksTableView.Location = new System.Drawing.Point(0, 25);
            this.tracksTableView.MultiSelect = true;
            this.tracksTableView.Name = "tracksTableView";
            this.tracksTableView.RowHeaderWidth = 70;
            this.tracksTableView.Size = new System.Drawing.Size(368, 568);
            this.tracksTableView.Sortable = true;
            this.tracksTableView.TabIndex = 1;
            this.tracksTableView.TableModel = null;
            this.tracksTableView.VisibleX = 0;
            this.tracksTableView.VisibleY = 0;
            // 
            // TracksSelectionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(368, 593);
            this.Controls.Add(this.tracksTableView);
            this.Controls.Add(this.toolStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TracksSelectionForm";
            this.Text = "Select tracks";
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
