/*
 * A single row for editing one modification: the left combo box holds positions, the middle one
 * lists the modifications from Tables.ModificationList that fit the chosen position, and the
 * button is handed to the owner so it can remove the row. Callers fill positions through the
 * Positions setter. Choosing a position raises SelectedIndexChanged, whose handler rebuilds the
 * modification list, so the modification choices follow the current position.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using MsLib.Enums;
using MsLib.Mol;

namespace ViewerImpl.Forms
{
    public class ModificationListItem : UserControl
    {
        private TableLayoutPanel tableLayoutPanel1;
        private ComboBox positionComboBox;
        private ComboBox modificationComboBox;
        private Button button1;
        private IContainer components = null;

        public ModificationListItem()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Replaces all position items. The list must hold at least one item, because the final
        /// SelectedIndex = 0 is out of range on an empty combo box. Setting that index raises
        /// SelectedIndexChanged, so the modification box is filled for the first position without
        /// any further call.
        /// </summary>
        public List<object> Positions
        {
            set
            {
                positionComboBox.Items.Clear();
                foreach (var position in value)
                {
                    positionComboBox.Items.Add(position);
                }
                positionComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The button has no click handler here; the owning control attaches the one that removes
        /// this row.
        /// </summary>
        public Button RemoveButton
        {
            get { return button1; }
        }
        public ComboBox Position
        {
            get { return positionComboBox; }
        }
        public ComboBox Modification
        {
            get { return modificationComboBox; }
        }


        /// <summary>
        /// The three tests below are independent. The strings "n-term" and "c-term" select terminal
        /// modifications by their Position, and a char item is treated as a site, so choosing 'K'
        /// lists every modification whose site array contains 'K'. Any other item leaves the box
        /// empty.
        /// </summary>
        private void positionComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A cleared position list reports index -1, and returning here leaves the modification
            // items as they were.
            if (positionComboBox.SelectedIndex < 0)
            {
                return;
            }
            modificationComboBox.Items.Clear();

            if (positionComboBox.SelectedItem.Equals("n-term"))
            {
                #region n-term
                // Both the any-N-terminus and protein-N-terminus kinds are accepted, and each
                // matching modification is added once, in table order.
                IEnumerable<Modification> list = Tables.ModificationList.Where(x => x.Position == ModificationPosition.AnyNterm ||
                                                                                    x.Position ==
                                                                                    ModificationPosition.ProteinNterm);

                foreach (Modification mod in list)
                {
                    var modification = mod;
                    modificationComboBox.Items.Add(modification);
                }

                #endregion n-term
            }
            if (positionComboBox.SelectedItem.Equals("c-term"))
            {
                #region c-term
                IEnumerable<Modification> list = Tables.ModificationList.Where(x => x.Position == ModificationPosition.AnyCterm ||
                                                                                 x.Position == ModificationPosition.ProteinCterm);
                foreach (Modification mod in list)
                {
                    var modification = mod;
                    modificationComboBox.Items.Add(modification);
                }

                #endregion c-term
            }
            if (positionComboBox.SelectedItem is char)
            {
                #region site
                var site = (char)positionComboBox.SelectedItem;

                foreach (Modification mod in Tables.ModificationList)
                {
                    if (mod.GetSiteArray().Contains(site))
                    {
                        modificationComboBox.Items.Add((mod));
                    }
                }


                #endregion site
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.positionComboBox = new ComboBox();
            this.modificationComboBox = new ComboBox();
            this.button1 = new Button();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Controls.Add(this.positionComboBox, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.modificationComboBox, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.button1, 2, 0);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new Size(335, 29);
            this.tableLayoutPanel1.TabIndex = 1;
            // 
            // positionComboBox
            // 
            this.positionComboBox.Anchor = AnchorStyles.Left;
            this.positionComboBox.FormattingEnabled = true;
            this.positionComboBox.Location = new Point(3, 4);
            this.positionComboBox.Name = "positionComboBox";
            this.positionComboBox.Size = new Size(121, 21);
            this.positionComboBox.TabIndex = 1;
            this.positionComboBox.SelectedIndexChanged += new EventHandler(this.positionComboBox_SelectedIndexChanged);
            // 
            // modificationComboBox
            // 
            this.modificationComboBox.Anchor = AnchorStyles.Left;
            this.modificationComboBox.FormattingEnabled = true;
            this.modificationComboBox.Location = new Point(130, 4);
            this.modificationComboBox.Name = "modificationComboBox";
            this.modificationComboBox.Size = new Size(121, 21);
            this.modificationComboBox.TabIndex = 2;
            // 
            // button1
            // 
            this.button1.Anchor = AnchorStyles.Left;
            this.button1.Location = new Point(257, 3);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 3;
            this.button1.Text = "remove";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // ModificationListItem
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "ModificationListItem";
            this.Size = new Size(335, 29);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
