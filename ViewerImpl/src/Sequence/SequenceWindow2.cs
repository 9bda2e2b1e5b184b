/*
 * Shows the proteins of selected protein groups as stacked rows of tracks, drawn by an embedded
 * MultiProteinGroupPanel, with toolbar buttons for zoom, track choice and PDF export.
 * UpdateSequenceDisplay stores the per-group arrays, resets scrolling and recomputes each group's
 * vertical offset. The panel then calls the Get...Info methods with a displayed group position and
 * a protein index within that group to build each track's data. The shared TracksSelectionForm
 * decides how many tracks each protein has and which ones, so it must be filled by Init before
 * TrackCount or GetTracks is used. It calls TracksChanged after the user edits the selection, and
 * any change to cell height or track count needs CalcProteinGroupStarts to run again.
 */
using BasicLib.Forms.Scroll;
using BasicLib.Util;
using MaxQuant2.Data;
using MsLib.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Utils.Parser;
using ViewerImpl.Sequence;

namespace ViewerImpl.Sequence
{
    public class SequenceWindow2 : UserControl
    {
        /// <summary>
        /// Only ever cleared here, never filled; while non-null, Length would use alignmentLength
        /// instead of the longest protein length.
        /// </summary>
        private int[][] alignment;
        private int alignmentLength;
        private ToolStrip buttonPanel;
        private ToolStripButton exportButton;
        private ToolStripLabel statusLabel;
        private MultiProteinGroupPanel multiProteinGroupPanel;
        private ToolStripButton zoomInHorizButton;
        private ToolStripButton zoomOutHorizButton;
        private ToolStripButton zoomInVertButton;
        private ToolStripButton zoomOutVertButton;
        private ToolStripButton tracksButton;

        /// <summary>
        /// Maps a displayed group position to its index in CombinedData's protein groups; every
        /// Get...Info method goes through this mapping.
        /// </summary>
        public int[] GroupIndices { get; set; }

        /// <summary>
        /// Jagged array with one entry per displayed group; ProteinIds[g][p] is the key looked up
        /// in ProteinSet, and each inner length is that group's number of protein rows.
        /// </summary>
        public string[][] ProteinIds { get; set; }

        public int[][] PeptideIds { get; set; }

        public bool[][] Razor { get; set; }

        /// <summary>
        /// Read only to find the longest protein, which sets the drawing width when no alignment is
        /// present.
        /// </summary>
        public int[][] ProteinLengths { get; set; }

        /// <summary>
        /// Size of one sequence position; TotalWidth is Length * CellWidth, and the horizontal zoom
        /// buttons change it by 1 with a floor of 1.
        /// </summary>
        internal int CellWidth { get; set; }

        internal int CellHeight { get; set; }

        /// <summary>
        /// Vertical offset of each displayed group's first row, filled by CalcProteinGroupStarts;
        /// entry 0 is always 0.
        /// </summary>
        public int[] ProteinGroupStarts { get; set; }

        public ProteinSet ProteinSet { get; set; }

        public CombinedData CombinedData { get; set; }

        public TracksSelectionForm TracksForm { get; set; }

        private IContainer components = null;

        public SequenceWindow2()
        {
            InitializeComponent();
            // The panel reads sizes and track data back through this reference, so it is set
            // before any painting can happen.
            multiProteinGroupPanel.SequenceWindow = this;
            multiProteinGroupPanel.ColumnHeaderHeight = 20;
            multiProteinGroupPanel.RowHeaderWidth = 160;

            CellWidth = 6;
            CellHeight = 10;
            ResizeRedraw = true;

            // Created once per window and only hidden when closed, so its visibility choices
            // persist; TopMost keeps it above this window while open.
            TracksForm = new TracksSelectionForm
            {
                TopMost = true,
                SequenceWindow = this
            };
        }

        public void UpdateSequenceDisplay(int[] groupIndices1, string[][] proteinIds1, int[][] pepIds1, 
            bool[][] razor1, int[][] proteinLengths1, ProteinSet proteinSet1, CombinedData combinedData1)
        {
            GroupIndices = groupIndices1;
            ProteinIds = proteinIds1;
            PeptideIds = pepIds1;
            Razor = razor1;
            ProteinLengths = proteinLengths1;
            // Dropping the alignment makes Length fall back to the longest protein length of the
            // new data.
            this.alignment = null;
            this.alignmentLength = 0;
            ProteinSet = proteinSet1;
            CombinedData = combinedData1;

            // Scrolling returns to the top-left corner, since the old offsets may lie outside the
            // new, possibly smaller, content.
            multiProteinGroupPanel.VisibleX = multiProteinGroupPanel.VisibleY = 0;

            // Must come after GroupIndices and ProteinIds are assigned, because the offsets are
            // computed from them.
            CalcProteinGroupStarts();

            Invalidate(true);
        }

        /// <summary>
        /// protGroupInd is a displayed position mapped through GroupIndices, and protInd indexes
        /// the protein within that group's annotations.
        /// </summary>
        public KnownModsTrackInfo GetKnownModsInfo(int protGroupInd, int protInd)
        {
            var protGroupIdx = GroupIndices[protGroupInd];
            ProteinGroup proteinGroup = CombinedData.GetProteinGroupAt(protGroupIdx);
            var protAnnot = proteinGroup.GetProteinAnnotation(protInd);
            return new KnownModsTrackInfo(protAnnot.ModTypesPsp, protAnnot.ModPosPsp);
        }

        public PfamDomainsTrackInfo GetPfamDomainsInfo(int protGroupInd, int protInd)
        {
            var protGroupIdx = GroupIndices[protGroupInd];
            ProteinGroup proteinGroup = CombinedData.GetProteinGroupAt(protGroupIdx);
            var protAnnot = proteinGroup.GetProteinAnnotation(protInd);
            return new PfamDomainsTrackInfo(protAnnot.PfamIds, protAnnot.PfamNames, protAnnot.PfamDescriptions,
                protAnnot.PfamStart, protAnnot.PfamEnd);
        }

        public UniprotFeatureTrackInfo GetUniprotFeatureInfo(int protGroupInd, int protInd, string title)
        {
            var protGroupIdx = GroupIndices[protGroupInd];
            ProteinGroup proteinGroup = CombinedData.GetProteinGroupAt(protGroupIdx);
            var protAnnot = proteinGroup.GetProteinAnnotation(protInd);

            // Track names are stored as "UniProt:" plus the feature name, so the prefix is cut off
            // before the name is mapped to a FeatureType.
            if (title.StartsWith("UniProt:"))
            {
                title = title.Substring(title.IndexOf(':') + 1);
            }

            var featureType = FeatureType.GetFeatureType(title);
            // A protein without features of this type gets an empty track instead of a missing-key
            // exception.
            List<UniprotFeature> features = protAnnot.Features.ContainsKey(featureType) ? protAnnot.Features[featureType] : new List<UniprotFeature>();
            return new UniprotFeatureTrackInfo(features.ToArray());
        }

        /// <summary>
        /// For each modification type, each site of the group and each peptide that carries the
        /// site, the peptide is located in the protein sequence and the site's protein position is
        /// recorded. For a decoy the sequence is empty, so every non-empty peptide misses and the
        /// track comes back empty.
        /// </summary>
        public MeasuredModsTrackInfo GetMeasuredModsInfo(int protGroupInd, int protInd)
        {
            string proteinId = ProteinIds[protGroupInd][protInd];
            Protein protein = ProteinSet.Get(proteinId);

            var decoy = protein.Decoy;
            var proteinSequence = decoy ? "" : protein.Sequence;

            var protGroupIdx = GroupIndices[protGroupInd];

            ProteinGroup proteinGroup = CombinedData.GetProteinGroupAt(protGroupIdx);

            var modNames = CombinedData.GetInternalModifications();
            var numMods = modNames.Length;

            // (modName, position)
            var modSet = new HashSet<Tuple<string, int>>();

            for (var i = 0; i < numMods; i++)
            {
                var modName = modNames[i];
                var siteIndices = proteinGroup.GetSiteIds(i);

                foreach (var siteIdx in siteIndices)
                {
                    Site s = CombinedData.GetSiteAt(siteIdx, i);

                    for (var k = 0; k < s.PepIds.Count; k++)
                    {
                        var pepIdx = s.PepIds[k];
                        var posWithinPep = s.PosWithinPep[k];

                        IdentifiedPeptide pep = CombinedData.GetPeptideAt(pepIdx);
                        var pepSeq = pep.Sequence;

                        // Only the first occurrence is used, with an exact ordinal-style match, so
                        // a peptide that occurs twice is placed at its first start.
                        var idx = proteinSequence.IndexOf(pepSeq, StringComparison.InvariantCulture);

                        if (idx < 0)
                            continue;

                        // Example: a peptide starting at index 40 of the protein with the site at
                        // position 3 within the peptide gives protein position 43.
                        var modPos = posWithinPep + idx;
                        modSet.Add(new Tuple<string, int>(modName, modPos));
                    }
                }
            }

            // Splits the deduplicated pairs into two parallel arrays of equal length, name and
            // position at the same index.
            var filteredNames = new string[modSet.Count];
            var filteredPos = new int[modSet.Count];

            var modElems = ArrayUtils.ToArray(modSet);
            for (var i = 0; i < filteredNames.Length; i++)
            {
                filteredNames[i] = modElems[i].Item1;
                filteredPos[i] = modElems[i].Item2;
            }

            return new MeasuredModsTrackInfo(filteredNames, filteredPos);
        }

        /// <summary>
        /// Peptides not found in the protein sequence are skipped, so the returned arrays stay
        /// parallel to one another but not to pepIds; razor1 must be parallel to pepIds because it
        /// is read by the same index i.
        /// </summary>
        public SequenceTrackInfo GetSequenceInfo(String protId, int[] pepIds, bool[] razor1)
        {
            Protein protein = ProteinSet.Get(protId);
            var decoy = protein.Decoy;
            var proteinSequence = decoy ? "" : protein.Sequence;

            var starts = new List<int>();
            var lengths = new List<int>();
            var uniqueGroup = new List<bool>();
            var uniqueSeq = new List<bool>();
            var razorPep = new List<bool>();

            for (var i = 0; i < pepIds.Length; i++)
            {
                var pepIdx = pepIds[i];

                IdentifiedPeptide pep = CombinedData.GetPeptideAt(pepIdx);
                var pepSeq = pep.Sequence;

                var idx = proteinSequence.IndexOf(pepSeq, StringComparison.InvariantCulture);

                if (idx < 0)
                    continue;

                starts.Add(idx);
                lengths.Add(pepSeq.Length);
                uniqueGroup.Add(pep.UniqueGroup);
                uniqueSeq.Add(pep.UniqueProtein);
                razorPep.Add(razor1[i]);
            }

            return new SequenceTrackInfo(proteinSequence, starts.ToArray(), lengths.ToArray(),
                uniqueGroup.ToArray(), uniqueSeq.ToArray(), razorPep.ToArray());
        }

        internal bool IsAligned => !(alignment == null);

        internal int TrackCount => TracksForm.TrackCount;

        internal DisplayTrack[] GetTracks()
        {
            return TracksForm.GetTracks();
        }

        /// <summary>
        /// Maximum length over every protein of every group; 0 when no data is loaded, which makes
        /// TotalWidth 0.
        /// </summary>
        internal int LongestProteinLength
        {
            get
            {
                if (ProteinLengths == null)
                {
                    return 0;
                }
                var longest = 0;
                foreach (var proteinLens in ProteinLengths)
                {
                    foreach (var len in proteinLens)
                    {
                        if (len > longest)
                            longest = len;
                    }
                }
                return longest;
            }
        }

        /// <summary>
        /// Total protein rows across all displayed groups.
        /// </summary>
        internal int ProteinCount
        {
            get
            {
                if (ProteinIds == null)
                {
                    return 0;
                }
                var proteinCount = 0;
                foreach (var proteins in ProteinIds)
                {
                    proteinCount += proteins.Length;
                }
                return proteinCount;
            }
        }

        /// <summary>
        /// One pixel row separates consecutive proteins; tracks of one protein touch each other.
        /// </summary>
        internal int BetweenProteinsGap => 1;

        internal int BetweenTracksGap => 0;

        internal int Length => IsAligned ? alignmentLength : LongestProteinLength;

        public int TotalWidth => Length * CellWidth;

        /// <summary>
        /// Example with 3 proteins, 2 tracks and CellHeight 10: 3*2*10 + 2*1 + 1*3*0 = 62. The
        /// early returns keep the (n - 1) gap terms from going negative when nothing is shown.
        /// </summary>
        public int TotalHeight
        {
            get
            {
                var proteins = ProteinCount;
                if (proteins == 0)
                    return 0;
                var tracks = TrackCount;
                if (tracks == 0)
                    return 0;

                return
                    proteins * tracks * CellHeight +
                    (proteins - 1) * BetweenProteinsGap +
                    (tracks - 1) * proteins * BetweenTracksGap;
            }
        }

        /// <summary>
        /// The first group starts at 0 and each later start is the previous start plus the previous
        /// group's height, using the same formula as TotalHeight for that group alone. Example with
        /// a first group of 2 proteins, 4 tracks and CellHeight 10: the second group starts at
        /// 2*4*10 + 1*1 = 81. ProteinIds needs at least as many entries as GroupIndices.
        /// </summary>
        public int[] CalcProteinGroupStarts()
        {
            ProteinGroupStarts = new int[GroupIndices?.Length ?? 0];
            for (int i = 1; i < ProteinGroupStarts.Length; i++)
            {
                var tracks = TrackCount;
                var proteins = ProteinIds[i-1].Length;
                var height =
                    proteins * tracks * CellHeight +
                    (proteins - 1) * BetweenProteinsGap +
                    (tracks - 1) * proteins * BetweenTracksGap;

                ProteinGroupStarts[i] = ProteinGroupStarts[i-1] + height;
            }
            return ProteinGroupStarts;
        }

        public int ColumnHeaderHeight => 12;

        /// <summary>
        /// Visible tracks change every group's height, so offsets are recomputed and scrolling is
        /// reset before repainting.
        /// </summary>
        public void TracksChanged()
        {
            multiProteinGroupPanel.VisibleX = multiProteinGroupPanel.VisibleY = 0;
            CalcProteinGroupStarts();
            Invalidate(true);
        }

        /// <summary>
        /// An existing file at the chosen path is deleted first, so ExportPdf always writes to a
        /// fresh file.
        /// </summary>
        private void ExportButtonClick(object sender, EventArgs e)
        {
            var fd = new SaveFileDialog {Filter = "Pdf file (*.pdf)|*.pdf"};
            if (fd.ShowDialog() == DialogResult.OK)
            {
                if(File.Exists(fd.FileName))
                {
                    File.Delete(fd.FileName);
                }
                multiProteinGroupPanel.ExportPdf(fd.FileName);
            }
        }

        /// <summary>
        /// Width does not affect group offsets, so only a repaint is needed.
        /// </summary>
        private void ZoomInHorizButtonClick(object sender, EventArgs e)
        {
            CellWidth++;
            Invalidate(true);
        }

        private void ZoomOutHorizButtonClick(object sender, EventArgs e)
        {
            if (CellWidth == 1)
                return;
            CellWidth--;
            Invalidate(true);
        }

        /// <summary>
        /// Group heights grow with CellHeight, so offsets are recomputed before the repaint.
        /// </summary>
        private void ZoomInVertButtonClick(object sender, EventArgs e)
        {
            CellHeight++;
            CalcProteinGroupStarts();
            Invalidate(true);
        }

        private void ZoomOutVertButtonClick(object sender, EventArgs e)
        {
            // CellHeight stops at 1, so cell heights never reach 0.
            if (CellHeight == 1)
                return;
            CellHeight--;
            CalcProteinGroupStarts();
            Invalidate(true);
        }

        /// <summary>
        /// Each call appends a full set of rows to the track table, so repeated calls create
        /// duplicate tracks.
        /// </summary>
        public void Init(FeatureType[] allFeatureTypes1)
        {
            TracksForm.Init(allFeatureTypes1);
        }

        private void TracksButtonClick(object sender, EventArgs e)
        {
            TracksForm.Visible = true;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The panel's header sizes set here (40 and 40) are overwritten by the constructor with 20
        /// and 160 right after this runs.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(SequenceWindow2));
            this.buttonPanel = new System.Windows.Forms.ToolStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripLabel();
            this.tracksButton = new System.Windows.Forms.ToolStripButton();
            this.zoomInHorizButton = new System.Windows.Forms.ToolStripButton();
            this.zoomOutHorizButton = new System.Windows.Forms.ToolStripButton();
            this.zoomInVertButton = new System.Windows.Forms.ToolStripButton();
            this.zoomOutVertButton = new System.Windows.Forms.ToolStripButton();
            this.exportButton = new System.Windows.Forms.ToolStripButton();
            this.multiProteinGroupPanel = new ViewerImpl.Sequence.MultiProteinGroupPanel();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonPanel
            // 
            this.buttonPanel.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel,
            this.tracksButton,
            this.zoomInHorizButton,
            this.zoomOutHorizButton,
            this.zoomInVertButton,
            this.zoomOutVertButton,
            this.exportButton});
            this.buttonPanel.Location = new System.Drawing.Point(0, 0);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Size = new System.Drawing.Size(605, 25);
            this.buttonPanel.TabIndex = 1;
            this.buttonPanel.Text = "toolStrip1";
            // 
            // statusLabel
            // 
            this.statusLabel.ForeColor = System.Drawing.Color.Black;
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(0, 22);
            // 
            // tracksButton
            // 
            this.tracksButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tracksButton.Image = ((System.Drawing.Image)(resources.GetObject("tracksButton.Image")));
            this.tracksButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tracksButton.Name = "tracksButton";
            this.tracksButton.Size = new System.Drawing.Size(23, 22);
            this.tracksButton.Text = "Select tracks";
            this.tracksButton.Click += new System.EventHandler(this.TracksButtonClick);
            // 
            // zoomInHorizButton
            // 
            this.zoomInHorizButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.zoomInHorizButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomInHorizButton.Image")));
            this.zoomInHorizButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.zoomInHorizButton.Name = "zoomInHorizButton";
            this.zoomInHorizButton.Size = new System.Drawing.Size(23, 22);
            this.zoomInHorizButton.Text = "Zoom in horiz.";
            this.zoomInHorizButton.Click += new System.EventHandler(this.ZoomInHorizButtonClick);
            // 
            // zoomOutHorizButton
            // 
            this.zoomOutHorizButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.zoomOutHorizButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomOutHorizButton.Image")));
            this.zoomOutHorizButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.zoomOutHorizButton.Name = "zoomOutHorizButton";
            this.zoomOutHorizButton.Size = new System.Drawing.Size(23, 22);
            this.zoomOutHorizButton.Text = "Zoom out horiz.";
            this.zoomOutHorizButton.Click += new System.EventHandler(this.ZoomOutHorizButtonClick);
            // 
            // zoomInVertButton
            // 
            this.zoomInVertButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.zoomInVertButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomInVertButton.Image")));
            this.zoomInVertButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.zoomInVertButton.Name = "zoomInVertButton";
            this.zoomInVertButton.Size = new System.Drawing.Size(23, 22);
            this.zoomInVertButton.Text = "Zoom in vert.";
            this.zoomInVertButton.Click += new System.EventHandler(this.ZoomInVertButtonClick);
            // 
            // zoomOutVertButton
            // 
            this.zoomOutVertButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.zoomOutVertButton.Image = ((System.Drawing.Image)(resources.GetObject("zoomOutVertButton.Image")));
            this.zoomOutVertButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.zoomOutVertButton.Name = "zoomOutVertButton";
            this.zoomOutVertButton.Size = new System.Drawing.Size(23, 22);
            this.zoomOutVertButton.Text = "Zoom out vert.";
            this.zoomOutVertButton.Click += new System.EventHandler(this.ZoomOutVertButtonClick);
            // 
            // exportButton
            // 
            this.exportButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.exportButton.Image = ((System.Drawing.Image)(resources.GetObject("exportButton.Image")));
            this.exportButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.exportButton.Name = "exportButton";
            this.exportButton.Size = new System.Drawing.Size(23, 22);
            this.exportButton.Text = "Save image";
            this.exportButton.Click += new System.EventHandler(this.ExportButtonClick);
            // 
            // multiProteinGroupPanel
            // 
            this.multiProteinGroupPanel.ColumnHeaderHeight = 40;
            this.multiProteinGroupPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.multiProteinGroupPanel.Location = new System.Drawing.Point(0, 25);
            this.multiProteinGroupPanel.Name = "multiProteinGroupPanel";
            this.multiProteinGroupPanel.RowHeaderWidth = 40;
            this.multiProteinGroupPanel.SequenceWindow = null;
            this.multiProteinGroupPanel.Size = new System.Drawing.Size(605, 533);
            this.multiProteinGroupPanel.TabIndex = 2;
            this.multiProteinGroupPanel.VisibleX = 0;
            this.multiProteinGroupPanel.VisibleY = 0;
            // 
            // SequenceWindow2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.multiProteinGroupPanel);
            this.Controls.Add(this.buttonPanel);
            this.ForeColor = System.Drawing.Color.White;
            this.Name = "SequenceWindow2";
            this.Size = new System.Drawing.Size(605, 558);
            this.buttonPanel.ResumeLayout(false);
            this.buttonPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
