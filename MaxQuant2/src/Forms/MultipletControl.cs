/*
 * Presents a SILAC-style panel where a combo box chooses singlets, doublets or triplets, one or
 * two checked lists choose the labels for each channel, and a number box caps the labeled
 * residues. SetLabels must be called first. It fills both lists in the same order and builds the
 * index-based deselection map that the shared ItemCheck handler consults whenever an item becomes
 * checked. Changing the multiplet mode clears both lists, shows or hides them, and checks default
 * labels by name. Callers read the result through Multiplicity, Labels1, Labels2 and LabeledAas.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using MsLib.Data;

namespace MaxQuant2.Forms
{
    /// <summary>
    ///   A multiplet selection panel for stable isotopes (SILAC, SILIP, etc.)
    /// </summary>
    public class MultipletControl : UserControl
    {
        /// <summary>
        /// Maps a list item index to the indices of items that must be unchecked when it is
        /// checked. One map serves both lists because SetLabels fills them in identical order; it
        /// is assigned only in SetLabels.
        /// </summary>
        private Dictionary<int, int[]> deselectionMap;
        private GroupBox labelGroupBox;
        /// <summary>
        /// Caption above labels2ListBox; it reads "Heavy labels" only in triplet mode and is blank
        /// otherwise.
        /// </summary>
        private Label heavyLabel;
        /// <summary>
        /// Caption above labels1ListBox: "Heavy labels" in doublet mode, "Medium labels" in triplet
        /// mode.
        /// </summary>
        private Label label5;
        private Label labeledAasLabel;
        private NumericUpDown labeledAasBox;
        private CheckedListBox labels2ListBox;
        private ComboBox multipletComboBox;
        private CheckedListBox labels1ListBox;
        private IContainer components = null;

        /// <summary>
        ///   Constructor.
        /// </summary>
        public MultipletControl()
        {
            InitializeComponent();
            // Setting the index raises SelectedIndexChanged, which InitializeComponent wired up,
            // so the doublet layout is applied now; the lists are still empty, so its default
            // selections find nothing.
            multipletComboBox.SelectedIndex = 1;
            // Both lists share one handler, and it reads deselectionMap, so no item may be checked
            // before SetLabels has run.
            labels1ListBox.ItemCheck += LabelsListBoxItemCheck;
            labels2ListBox.ItemCheck += LabelsListBoxItemCheck;
            labeledAasBox.Value = 3;
        }

        /// <summary>
        ///   Sets the labels to be displayed in the check box lists.
        /// </summary>
        /// <param name="sls"> The modification information. </param>
        public void SetLabels(LabelModification[] sls)
        {
            // The map is built from the same array, in the same order, as the items added below,
            // so its keys line up with list indices.
            deselectionMap = BigMultipletControl.CreateDeselectionMap(sls);
            foreach (var lm in sls)
            {
                labels1ListBox.Items.Add(lm.Name);
                labels2ListBox.Items.Add(lm.Name);
            }
            // These checks pass through LabelsListBoxItemCheck, so any item the map lists for
            // Arg10 is unchecked before Lys8 is checked; names missing from sls are skipped.
            TrySelect(labels1ListBox, "Arg10");
            TrySelect(labels1ListBox, "Lys8");
        }

        /// <summary>
        ///   Makes sure that only compatible labels are selected.
        /// </summary>
        /// <param name="sender"> The check box collection. </param>
        /// <param name="e"> The event arguments. </param>
        private void LabelsListBoxItemCheck(object sender, ItemCheckEventArgs e)
        {
            var box = (CheckedListBox) sender;
            // ItemCheck fires before the state changes, and only transitions to Checked are
            // handled. The unchecks issued below raise ItemCheck again with NewValue Unchecked and
            // return here, so there is no recursion. Example: if the map holds 2 → {4, 5},
            // checking item 2 unchecks items 4 and 5 of the same box and leaves the other box
            // untouched.
            if (e.NewValue != CheckState.Checked) return;
            // An index with no entry in the map has no conflicting labels.
            if (!deselectionMap.ContainsKey(e.Index)) return;
            var toDeselect = deselectionMap[e.Index];
            foreach (var i in toDeselect) box.SetItemChecked(i, false);
        }

        /// <summary>
        ///   Resets the selection of a given list of check boxes.
        /// </summary>
        /// <param name="listBox"> The list box. </param>
        private static void Uncheck(CheckedListBox listBox)
        {
            for (var i = 0; i < listBox.Items.Count; i++) listBox.SetItemChecked(i, false);
        }

        /// <summary>
        ///   Tries to check the given string in a specific check box collection.
        /// </summary>
        /// <param name="box"> The check box collection. </param>
        /// <param name="s"> The string. </param>
        private static void TrySelect(CheckedListBox box, string s)
        {
            var index = -1;
            // Items are compared with Equals, so only an item equal to the string matches. The
            // first match wins, and an absent name leaves the box unchanged.
            for (var i = 0; i < box.Items.Count; i++)
            {
                if (box.Items[i].Equals(s))
                {
                    index = i;
                    break;
                }
            }
            if (index == -1) return;
            box.SetItemChecked(index, true);
        }

        /// <summary>
        ///   Called when the value of the combo box has changed.
        /// </summary>
        /// <param name="sender"> The control sending the event. </param>
        /// <param name="e"> The event arguments. </param>
        private void multipletComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Both lists are cleared before any mode applies its defaults, so labels from a
            // previous mode never carry over; in doublet mode labels2ListBox stays empty and
            // Labels2 returns an empty array.
            Uncheck(labels1ListBox);
            Uncheck(labels2ListBox);
            // Singlets: no labels apply, so both lists, the residue box and both captions are
            // hidden.
            if (multipletComboBox.SelectedIndex == 0)
            {
                labels1ListBox.Enabled = false;
                labels2ListBox.Enabled = false;
                labeledAasBox.Enabled = false;
                labeledAasLabel.Enabled = false;

                heavyLabel.Text = "";
                label5.Text = "";
                labels1ListBox.Visible = false;
                labels2ListBox.Visible = false;
                labeledAasBox.Visible = false;
                labeledAasLabel.Visible = false;
            }
            // Doublets: only labels1ListBox is used, and it holds the heavy labels.
            if (multipletComboBox.SelectedIndex == 1)
            {
                labels1ListBox.Enabled = true;
                labels2ListBox.Enabled = false;
                TrySelect(labels1ListBox, "Arg10");
                TrySelect(labels1ListBox, "Lys8");
                labeledAasBox.Enabled = true;
                labeledAasLabel.Enabled = true;

                heavyLabel.Text = "";
                label5.Text = "Heavy labels";
                labels1ListBox.Visible = true;
                labels2ListBox.Visible = false;
                labeledAasBox.Visible = true;
                labeledAasLabel.Visible = true;
            }
            // Triplets: labels1ListBox holds the medium labels and labels2ListBox the heavy ones.
            if (multipletComboBox.SelectedIndex == 2)
            {
                labels1ListBox.Enabled = true;
                labels2ListBox.Enabled = true;
                TrySelect(labels1ListBox, "Arg6");
                TrySelect(labels1ListBox, "Lys4");
                TrySelect(labels2ListBox, "Arg10");
                TrySelect(labels2ListBox, "Lys8");
                labeledAasBox.Enabled = true;
                labeledAasLabel.Enabled = true;

                heavyLabel.Text = "Heavy labels";
                label5.Text = "Medium labels";
                labels1ListBox.Visible = true;
                labels2ListBox.Visible = true;
                labeledAasBox.Visible = true;
                labeledAasLabel.Visible = true;
            }
        }

        /// <summary>
        ///   Gets the maximal number of labeled amino acid residues in any tryptic
        ///   peptide.
        /// </summary>
        public int LabeledAas { get { return (int) labeledAasBox.Value; } }


        /// <summary>
        ///   The multiplicity as currently specified in the SILAC panel
        /// </summary>
        public byte Multiplicity
        {
            get
            {
                // Combo indices 0, 1 and 2 map to 1, 2 and 3 channels; any other index, such as -1
                // when nothing is selected, throws.
                switch (multipletComboBox.SelectedIndex)
                {
                    case 0:
                        return 1;
                    case 1:
                        return 2;
                    case 2:
                        return 3;
                    default:
                        throw new Exception("Impossible.");
                }
            }
        }

        /// <summary>
        ///   The first set of labels.
        /// </summary>
        public string[] Labels1
        {
            get
            {
                return LabelsFromBox(labels1ListBox);
            }
        }

        /// <summary>
        ///   The second set of labels.
        /// </summary>
        public string[] Labels2
        {
            get
            {
                return LabelsFromBox(labels2ListBox);
            }
        }

        /// <summary>
        ///   Gets an array of label names from a given check box.
        /// </summary>
        /// <param name="box"> The check box. </param>
        /// <returns> An array of label names. </returns>
        private static string[] LabelsFromBox(CheckedListBox box)
        {
            var result = new List<string>();
            // CheckedItems lists items in ascending index order, so the array follows the order
            // given to SetLabels; each item is cast to string.
            foreach (string s in box.CheckedItems)
            {
                // Each name is resolved again through LabelModification. An unknown name throws,
                // and the resolved label's Name is what is returned.
                var label = LabelModification.GetLabelByName(s);
                if (label == null) throw new Exception("Label " + s + " does not exist.");
                result.Add(label.Name);
            }
            return result.ToArray();
        }

        /// <summary>
        ///   Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"> true if managed resources should be disposed; otherwise, false. </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The combo box order Singlets, Doublets, Triplets is what Multiplicity and the mode
        /// handler index into, and labeledAasBox is limited to 1 through 10 with a default of 3.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelGroupBox = new GroupBox();
            this.heavyLabel = new Label();
            this.label5 = new Label();
            this.labeledAasLabel = new Label();
            this.labeledAasBox = new NumericUpDown();
            this.labels2ListBox = new CheckedListBox();
            this.multipletComboBox = new ComboBox();
            this.labels1ListBox = new CheckedListBox();
            this.labelGroupBox.SuspendLayout();
            ((ISupportInitialize) (this.labeledAasBox)).BeginInit();
            this.SuspendLayout();
            // 
            // labelGroupBox
            // 
            this.labelGroupBox.Controls.Add(this.heavyLabel);
            this.labelGroupBox.Controls.Add(this.label5);
            this.labelGroupBox.Controls.Add(this.labeledAasLabel);
            this.labelGroupBox.Controls.Add(this.labeledAasBox);
            this.labelGroupBox.Controls.Add(this.labels2ListBox);
            this.labelGroupBox.Controls.Add(this.multipletComboBox);
            this.labelGroupBox.Controls.Add(this.labels1ListBox);
            this.labelGroupBox.Dock = DockStyle.Fill;
            this.labelGroupBox.Location = new Point(0, 0);
            this.labelGroupBox.Name = "labelGroupBox";
            this.labelGroupBox.Size = new Size(142, 308);
            this.labelGroupBox.TabIndex = 19;
            this.labelGroupBox.TabStop = false;
            this.labelGroupBox.Text = "SILAC";
            // 
            // heavyLabel
            // 
            this.heavyLabel.AutoSize = true;
            this.heavyLabel.Font = new Font("Arial Narrow", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (0)));
            this.heavyLabel.Location = new Point(7, 153);
            this.heavyLabel.Name = "heavyLabel";
            this.heavyLabel.Size = new Size(0, 15);
            this.heavyLabel.TabIndex = 6;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new Font("Arial Narrow", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (0)));
            this.label5.Location = new Point(7, 40);
            this.label5.Name = "label5";
            this.label5.Size = new Size(62, 15);
            this.label5.TabIndex = 5;
            this.label5.Text = "Heavy labels";
            // 
            // labeledAasLabel
            // 
            this.labeledAasLabel.AutoSize = true;
            this.labeledAasLabel.Font = new Font("Arial Narrow", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte) (0)));
            this.labeledAasLabel.Location = new Point(6, 265);
            this.labeledAasLabel.Name = "labeledAasLabel";
            this.labeledAasLabel.Size = new Size(81, 15);
            this.labeledAasLabel.TabIndex = 4;
            this.labeledAasLabel.Text = "Max. labeled AAs";
            // 
            // labeledAasBox
            // 
            this.labeledAasBox.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.labeledAasBox.Location = new Point(6, 280);
            this.labeledAasBox.Maximum = new decimal(new int[] {10, 0, 0, 0});
            this.labeledAasBox.Minimum = new decimal(new int[] {1, 0, 0, 0});
            this.labeledAasBox.Name = "labeledAasBox";
            this.labeledAasBox.Size = new Size(130, 20);
            this.labeledAasBox.TabIndex = 3;
            this.labeledAasBox.Value = new decimal(new int[] {3, 0, 0, 0});
            // 
            // labels2ListBox
            // 
            this.labels2ListBox.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.labels2ListBox.FormattingEnabled = true;
            this.labels2ListBox.Location = new Point(6, 168);
            this.labels2ListBox.Name = "labels2ListBox";
            this.labels2ListBox.Size = new Size(130, 94);
            this.labels2ListBox.TabIndex = 2;
            // 
            // multipletComboBox
            // 
            this.multipletComboBox.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.multipletComboBox.FormattingEnabled = true;
            this.multipletComboBox.Items.AddRange(new object[] {"Singlets", "Doublets", "Triplets"});
            this.multipletComboBox.Location = new Point(6, 15);
            this.multipletComboBox.Name = "multipletComboBox";
            this.multipletComboBox.Size = new Size(130, 21);
            this.multipletComboBox.TabIndex = 0;
            this.multipletComboBox.SelectedIndexChanged += new EventHandler(this.multipletComboBox_SelectedIndexChanged);
            // 
            // labels1ListBox
            // 
            this.labels1ListBox.Anchor = ((AnchorStyles) (((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.labels1ListBox.FormattingEnabled = true;
            this.labels1ListBox.Location = new Point(6, 56);
            this.labels1ListBox.Name = "labels1ListBox";
            this.labels1ListBox.Size = new Size(130, 94);
            this.labels1ListBox.TabIndex = 1;
            // 
            // MultipletControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.labelGroupBox);
            this.Name = "MultipletControl";
            this.Size = new Size(142, 308);
            this.labelGroupBox.ResumeLayout(false);
            this.labelGroupBox.PerformLayout();
            ((ISupportInitialize) (this.labeledAasBox)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
