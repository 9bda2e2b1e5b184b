namespace MaxQuant2.Forms
{
    partial class UniprotSequenceExtractionForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UniprotSequenceExtractionForm));
            this.spTextBox = new System.Windows.Forms.TextBox();
            this.spButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.trTextBox = new System.Windows.Forms.TextBox();
            this.spliceTextBox = new System.Windows.Forms.TextBox();
            this.trButton = new System.Windows.Forms.Button();
            this.spliceButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.selectFolderButton = new System.Windows.Forms.Button();
            this.updateSpeciesButton = new System.Windows.Forms.Button();
            this.startButton = new System.Windows.Forms.Button();
            this.selectOutputFolderButton = new System.Windows.Forms.Button();
            this.outputFolderTextBox = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tableView1 = new BasicLib.Forms.Table.TableView();
            this.singleFileCheckBox = new BasicLib.Forms.Help.HelpCheckBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // spTextBox
            // 
            this.spTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.spTextBox.Location = new System.Drawing.Point(136, 12);
            this.spTextBox.Name = "spTextBox";
            this.spTextBox.Size = new System.Drawing.Size(352, 20);
            this.spTextBox.TabIndex = 0;
            // 
            // spButton
            // 
            this.spButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.spButton.Location = new System.Drawing.Point(494, 10);
            this.spButton.Name = "spButton";
            this.spButton.Size = new System.Drawing.Size(75, 23);
            this.spButton.TabIndex = 1;
            this.spButton.Text = "Select";
            this.spButton.UseVisualStyleBackColor = true;
            this.spButton.Click += new System.EventHandler(this.SpButtonClick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(98, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Swiss-Prot fasta file";
            // 
            // trTextBox
            // 
            this.trTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.trTextBox.Location = new System.Drawing.Point(136, 38);
            this.trTextBox.Name = "trTextBox";
            this.trTextBox.Size = new System.Drawing.Size(352, 20);
            this.trTextBox.TabIndex = 3;
            // 
            // spliceTextBox
            // 
            this.spliceTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.spliceTextBox.Location = new System.Drawing.Point(136, 64);
            this.spliceTextBox.Name = "spliceTextBox";
            this.spliceTextBox.Size = new System.Drawing.Size(352, 20);
            this.spliceTextBox.TabIndex = 4;
            // 
            // trButton
            // 
            this.trButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.trButton.Location = new System.Drawing.Point(494, 36);
            this.trButton.Name = "trButton";
            this.trButton.Size = new System.Drawing.Size(75, 23);
            this.trButton.TabIndex = 5;
            this.trButton.Text = "Select";
            this.trButton.UseVisualStyleBackColor = true;
            this.trButton.Click += new System.EventHandler(this.TrButtonClick);
            // 
            // spliceButton
            // 
            this.spliceButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.spliceButton.Location = new System.Drawing.Point(494, 62);
            this.spliceButton.Name = "spliceButton";
            this.spliceButton.Size = new System.Drawing.Size(75, 23);
            this.spliceButton.TabIndex = 6;
            this.spliceButton.Text = "Select";
            this.spliceButton.UseVisualStyleBackColor = true;
            this.spliceButton.Click += new System.EventHandler(this.SpliceButtonClick);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(88, 13);
            this.label2.TabIndex = 7;
            this.label2.Text = "TrEMBL fasta file";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 68);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(118, 13);
            this.label3.TabIndex = 8;
            this.label3.Text = "Splice variants fasta file";
            // 
            // selectFolderButton
            // 
            this.selectFolderButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.selectFolderButton.Location = new System.Drawing.Point(471, 121);
            this.selectFolderButton.Name = "selectFolderButton";
            this.selectFolderButton.Size = new System.Drawing.Size(98, 23);
            this.selectFolderButton.TabIndex = 9;
            this.selectFolderButton.Text = "Select folder";
            this.selectFolderButton.UseVisualStyleBackColor = true;
            this.selectFolderButton.Click += new System.EventHandler(this.SelectFolderButtonClick);
            // 
            // updateSpeciesButton
            // 
            this.updateSpeciesButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.updateSpeciesButton.Location = new System.Drawing.Point(366, 121);
            this.updateSpeciesButton.Name = "updateSpeciesButton";
            this.updateSpeciesButton.Size = new System.Drawing.Size(99, 23);
            this.updateSpeciesButton.TabIndex = 10;
            this.updateSpeciesButton.Text = "Update table";
            this.updateSpeciesButton.UseVisualStyleBackColor = true;
            this.updateSpeciesButton.Click += new System.EventHandler(this.UpdateSpeciesButtonClick);
            // 
            // startButton
            // 
            this.startButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.startButton.Location = new System.Drawing.Point(256, 121);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(104, 23);
            this.startButton.TabIndex = 11;
            this.startButton.Text = "Create fasta files";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler(this.StartButtonClick);
            // 
            // selectOutputFolderButton
            // 
            this.selectOutputFolderButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.selectOutputFolderButton.Location = new System.Drawing.Point(494, 90);
            this.selectOutputFolderButton.Name = "selectOutputFolderButton";
            this.selectOutputFolderButton.Size = new System.Drawing.Size(75, 23);
            this.selectOutputFolderButton.TabIndex = 13;
            this.selectOutputFolderButton.Text = "Select";
            this.selectOutputFolderButton.UseVisualStyleBackColor = true;
            this.selectOutputFolderButton.Click += new System.EventHandler(this.SelectOutputFolderButtonClick);
            // 
            // outputFolderTextBox
            // 
            this.outputFolderTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.outputFolderTextBox.Location = new System.Drawing.Point(136, 92);
            this.outputFolderTextBox.Name = "outputFolderTextBox";
            this.outputFolderTextBox.Size = new System.Drawing.Size(352, 20);
            this.outputFolderTextBox.TabIndex = 14;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 95);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(68, 13);
            this.label4.TabIndex = 15;
            this.label4.Text = "Output folder";
            // 
            // tableView1
            // 
            this.tableView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tableView1.ColumnHeaderHeight = 26;
            this.tableView1.HasHelp = true;
            this.tableView1.HasRemoveRowsMenuItems = false;
            this.tableView1.HasStatisticsMenuItem = false;
            this.tableView1.Location = new System.Drawing.Point(0, 160);
            this.tableView1.MultiSelect = true;
            this.tableView1.Name = "tableView1";
            this.tableView1.RowHeaderWidth = 70;
            this.tableView1.Size = new System.Drawing.Size(581, 455);
            this.tableView1.Sortable = true;
            this.tableView1.TabIndex = 12;
            this.tableView1.TableModel = null;
            this.tableView1.VisibleX = 0;
            this.tableView1.VisibleY = 0;
            // 
            // singleFileCheckBox
            // 
            this.singleFileCheckBox.Checked = false;
            this.singleFileCheckBox.HelpText = "When checked, the protein sequences from all selected species will be combined in" +
    "to one single fasta file.";
            this.singleFileCheckBox.Location = new System.Drawing.Point(12, 122);
            this.singleFileCheckBox.Name = "singleFileCheckBox";
            this.singleFileCheckBox.Size = new System.Drawing.Size(126, 21);
            this.singleFileCheckBox.TabIndex = 16;
            this.singleFileCheckBox.Text = "Single output file";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.Location = new System.Drawing.Point(146, 121);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(104, 23);
            this.cancelButton.TabIndex = 17;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.CancelButtonClick);
            // 
            // UniprotSequenceExtractionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(581, 614);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.singleFileCheckBox);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.outputFolderTextBox);
            this.Controls.Add(this.selectOutputFolderButton);
            this.Controls.Add(this.tableView1);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.updateSpeciesButton);
            this.Controls.Add(this.selectFolderButton);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.spliceButton);
            this.Controls.Add(this.trButton);
            this.Controls.Add(this.spliceTextBox);
            this.Controls.Add(this.trTextBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.spButton);
            this.Controls.Add(this.spTextBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UniprotSequenceExtractionForm";
            this.Text = "Uniprot sequence extractor";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox spTextBox;
        private System.Windows.Forms.Button spButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox trTextBox;
        private System.Windows.Forms.TextBox spliceTextBox;
        private System.Windows.Forms.Button trButton;
        private System.Windows.Forms.Button spliceButton;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button selectFolderButton;
        private System.Windows.Forms.Button updateSpeciesButton;
        private System.Windows.Forms.Button startButton;
        private BasicLib.Forms.Table.TableView tableView1;
        private System.Windows.Forms.Button selectOutputFolderButton;
        private System.Windows.Forms.TextBox outputFolderTextBox;
        private System.Windows.Forms.Label label4;
        private BasicLib.Forms.Help.HelpCheckBox singleFileCheckBox;
        private System.Windows.Forms.Button cancelButton;
    }
}
