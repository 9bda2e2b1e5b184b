using System.Windows.Forms;
using BasicLib.Forms.Scroll;
using BasicLib.Forms.Table;

namespace ViewerImpl.Forms
{
    public partial class TableControlMetadata
    {
        /// <summary> 
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Komponenten-Designer generierter Code

        /// <summary> 
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tabControl3 = new System.Windows.Forms.TabControl();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.summaryGridView = new BasicLib.Forms.Table.TableView();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.parametersGridView = new BasicLib.Forms.Table.TableView();
            this.tabPage6 = new System.Windows.Forms.TabPage();
            this.mzRangeGridView = new BasicLib.Forms.Table.TableView();
            this.tabControl3.SuspendLayout();
            this.tabPage5.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.tabPage6.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl3
            // 
            this.tabControl3.Controls.Add(this.tabPage5);
            this.tabControl3.Controls.Add(this.tabPage3);
            this.tabControl3.Controls.Add(this.tabPage6);
            this.tabControl3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl3.Location = new System.Drawing.Point(0, 0);
            this.tabControl3.Name = "tabControl3";
            this.tabControl3.SelectedIndex = 0;
            this.tabControl3.Size = new System.Drawing.Size(734, 736);
            this.tabControl3.TabIndex = 1;
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.summaryGridView);
            this.tabPage5.Location = new System.Drawing.Point(4, 22);
            this.tabPage5.Name = "tabPage5";
            this.tabPage5.Size = new System.Drawing.Size(726, 710);
            this.tabPage5.TabIndex = 1;
            this.tabPage5.Text = "Summary";
            this.tabPage5.UseVisualStyleBackColor = true;
            // 
            // summaryGridView
            // 
            this.summaryGridView.ColumnHeaderHeight = 47;
            this.summaryGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.summaryGridView.HasHelp = true;
            this.summaryGridView.HasRemoveRowsMenuItems = false;
            this.summaryGridView.HasStatisticsMenuItem = false;
            this.summaryGridView.Location = new System.Drawing.Point(0, 0);
            this.summaryGridView.Margin = new System.Windows.Forms.Padding(0);
            this.summaryGridView.MultiSelect = true;
            this.summaryGridView.Name = "summaryGridView";
            this.summaryGridView.RowHeaderWidth = 70;
            this.summaryGridView.Size = new System.Drawing.Size(726, 710);
            this.summaryGridView.Sortable = true;
            this.summaryGridView.TabIndex = 1;
            this.summaryGridView.TableModel = null;
            this.summaryGridView.VisibleX = 0;
            this.summaryGridView.VisibleY = 0;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.parametersGridView);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(726, 710);
            this.tabPage3.TabIndex = 0;
            this.tabPage3.Text = "Parameters";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // parametersGridView
            // 
            this.parametersGridView.ColumnHeaderHeight = 47;
            this.parametersGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.parametersGridView.HasHelp = true;
            this.parametersGridView.HasRemoveRowsMenuItems = false;
            this.parametersGridView.HasStatisticsMenuItem = false;
            this.parametersGridView.Location = new System.Drawing.Point(0, 0);
            this.parametersGridView.Margin = new System.Windows.Forms.Padding(0);
            this.parametersGridView.MultiSelect = true;
            this.parametersGridView.Name = "parametersGridView";
            this.parametersGridView.RowHeaderWidth = 70;
            this.parametersGridView.Size = new System.Drawing.Size(726, 710);
            this.parametersGridView.Sortable = true;
            this.parametersGridView.TabIndex = 2;
            this.parametersGridView.TableModel = null;
            this.parametersGridView.VisibleX = 0;
            this.parametersGridView.VisibleY = 0;
            // 
            // tabPage6
            // 
            this.tabPage6.Controls.Add(this.mzRangeGridView);
            this.tabPage6.Location = new System.Drawing.Point(4, 22);
            this.tabPage6.Name = "tabPage6";
            this.tabPage6.Size = new System.Drawing.Size(726, 710);
            this.tabPage6.TabIndex = 2;
            this.tabPage6.Text = "m/z range";
            this.tabPage6.UseVisualStyleBackColor = true;
            // 
            // mzRangeGridView
            // 
            this.mzRangeGridView.ColumnHeaderHeight = 47;
            this.mzRangeGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mzRangeGridView.HasHelp = true;
            this.mzRangeGridView.HasRemoveRowsMenuItems = true;
            this.mzRangeGridView.HasStatisticsMenuItem = true;
            this.mzRangeGridView.Location = new System.Drawing.Point(0, 0);
            this.mzRangeGridView.Margin = new System.Windows.Forms.Padding(0);
            this.mzRangeGridView.MultiSelect = true;
            this.mzRangeGridView.Name = "mzRangeGridView";
            this.mzRangeGridView.RowHeaderWidth = 70;
            this.mzRangeGridView.Size = new System.Drawing.Size(726, 710);
            this.mzRangeGridView.Sortable = true;
            this.mzRangeGridView.TabIndex = 1;
            this.mzRangeGridView.TableModel = null;
            this.mzRangeGridView.VisibleX = 0;
            this.mzRangeGridView.VisibleY = 0;
            // 
            // TableControlMetadata
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tabControl3);
            this.Name = "TableControlMetadata";
            this.Size = new System.Drawing.Size(734, 736);
            this.tabControl3.ResumeLayout(false);
            this.tabPage5.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.tabPage6.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
