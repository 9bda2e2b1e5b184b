namespace MaxQuant2.Forms
{
    partial class PerformancePanel
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PerformancePanel));
            this.processTableView = new BasicLib.Forms.Table.TableView();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.showFinishedButton = new System.Windows.Forms.ToolStripButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.toolStrip1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // processTableView
            // 
            this.processTableView.ColumnHeaderHeight = 26;
            this.processTableView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.processTableView.HasHelp = true;
            this.processTableView.HasRemoveRowsMenuItems = false;
            this.processTableView.HasStatisticsMenuItem = false;
            this.processTableView.Location = new System.Drawing.Point(0, 0);
            this.processTableView.MultiSelect = true;
            this.processTableView.Name = "processTableView";
            this.processTableView.RowHeaderWidth = 70;
            this.processTableView.Size = new System.Drawing.Size(714, 523);
            this.processTableView.Sortable = true;
            this.processTableView.TabIndex = 0;
            this.processTableView.TableModel = null;
            this.processTableView.VisibleX = 0;
            this.processTableView.VisibleY = 0;
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showFinishedButton});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(714, 25);
            this.toolStrip1.TabIndex = 1;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // showFinishedButton
            // 
            this.showFinishedButton.CheckOnClick = true;
            this.showFinishedButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.showFinishedButton.Image = ((System.Drawing.Image)(resources.GetObject("showFinishedButton.Image")));
            this.showFinishedButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.showFinishedButton.Name = "showFinishedButton";
            this.showFinishedButton.Size = new System.Drawing.Size(23, 22);
            this.showFinishedButton.Text = "Show all";
            this.showFinishedButton.Click += new System.EventHandler(this.ShowFinishedButtonClick);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.processTableView);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 25);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(714, 523);
            this.panel1.TabIndex = 2;
            // 
            // PerformancePanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.toolStrip1);
            this.Name = "PerformancePanel";
            this.Size = new System.Drawing.Size(714, 548);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ToolStripButton showFinishedButton;
    }
}
