namespace ViewerImpl.SpectrumView
{
    partial class RecalibrationForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RecalibrationForm));
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.displayOptionButton = new System.Windows.Forms.ToolStripButton();
            this.showTextButton = new System.Windows.Forms.ToolStripButton();
            this.recalibrationPlot = new Utils.Forms.Basic.BasePlot();
            this.recalibrationPanel = new ViewerImpl.SpectrumView.RecalibrationPanel();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.displayOptionButton,
            this.showTextButton});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(629, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // displayOptionButton
            // 
            this.displayOptionButton.Checked = true;
            this.displayOptionButton.CheckOnClick = true;
            this.displayOptionButton.CheckState = System.Windows.Forms.CheckState.Checked;
            this.displayOptionButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.displayOptionButton.Image = ((System.Drawing.Image)(resources.GetObject("displayOptionButton.Image")));
            this.displayOptionButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.displayOptionButton.Name = "displayOptionButton";
            this.displayOptionButton.Size = new System.Drawing.Size(23, 22);
            this.displayOptionButton.Text = "switch points / bar";
            this.displayOptionButton.Click += new System.EventHandler(this.displayOptionButton_Click);
            // 
            // showTextButton
            // 
            this.showTextButton.CheckOnClick = true;
            this.showTextButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.showTextButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.showTextButton.Name = "showTextButton";
            this.showTextButton.Size = new System.Drawing.Size(23, 22);
            this.showTextButton.Text = "Show Text";
            this.showTextButton.Click += new System.EventHandler(this.showTextButton_Click);
            // 
            // recalibrationPlot
            // 
            this.recalibrationPlot.BackColor = System.Drawing.Color.White;
            this.recalibrationPlot.Dock = System.Windows.Forms.DockStyle.Fill;
            this.recalibrationPlot.LineColor = System.Drawing.Color.Black;
            this.recalibrationPlot.Location = new System.Drawing.Point(0, 25);
            this.recalibrationPlot.Margin = new System.Windows.Forms.Padding(0);
            this.recalibrationPlot.Name = "recalibrationPlot";
            this.recalibrationPlot.Size = new System.Drawing.Size(629, 546);
            this.recalibrationPlot.TabIndex = 1;
            // 
            // recalibrationPanel
            // 
            this.recalibrationPanel.BackColor = System.Drawing.Color.White;
            this.recalibrationPanel.Colors = null;
            this.recalibrationPanel.Deviation = null;
            this.recalibrationPanel.Distribution = null;
            this.recalibrationPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.recalibrationPanel.DrawOption = true;
            this.recalibrationPanel.Location = new System.Drawing.Point(0, 0);
            this.recalibrationPanel.Log = false;
            this.recalibrationPanel.Name = "recalibrationPanel";
            this.recalibrationPanel.Size = new System.Drawing.Size(529, 446);
            this.recalibrationPanel.TabIndex = 0;
            this.recalibrationPanel.XMax = double.NaN;
            this.recalibrationPanel.XMin = double.NaN;
            this.recalibrationPanel.YMax = double.NaN;
            this.recalibrationPanel.YMin = double.NaN;
            // 
            // RecalibrationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(629, 571);
            this.Controls.Add(this.recalibrationPlot);
            this.Controls.Add(this.toolStrip1);
            this.Name = "RecalibrationForm";
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton displayOptionButton;
        private Utils.Forms.Basic.BasePlot recalibrationPlot;
        private ViewerImpl.SpectrumView.RecalibrationPanel recalibrationPanel;
        private System.Windows.Forms.ToolStripButton showTextButton;
    }
}
