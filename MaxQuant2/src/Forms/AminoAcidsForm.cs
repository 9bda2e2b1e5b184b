/*
 * Shows a window that lists every amino acid from AminoAcid.AminoAcids in a sortable table, one
 * row each, with symbols, monoisotopic mass, occurrence, codons and type. The constructor builds
 * the table once, after InitializeComponent has created the view, and closing the window only
 * hides it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using BasicLib.Forms.Table;
using BasicLib.Util;
using MsLib.Mol;
using Utils.Num;

namespace MaxQuant2.Forms
{
    public class AminoAcidsForm : Form
    {
        private TableView tableView1;
        private IContainer components = null;

        public AminoAcidsForm()
        {
            this.InitializeComponent();
            tableView1.TableModel = AminoAcidsForm.CreateMassTable();
        }

        /// <summary>
        /// The column names defined here are the keys AddRow writes to, so renaming a column
        /// requires the same change there.
        /// </summary>
        private static ITableModel CreateMassTable()
        {
            var table = new DataTable2("Mass table");
            table.AddColumn("Name", 94, ColumnType.Text);
            table.AddColumn("3-letter symbol", 55, ColumnType.Text);
            table.AddColumn("1-letter symbol", 55, ColumnType.Text);
            table.AddColumn("Monoisotopic mass", 90, ColumnType.Number);
            table.AddColumn("Occurence [%]", 75, ColumnType.Number);
            table.AddColumn("Codons", 120, ColumnType.Text);
            table.AddColumn("Type", 120, ColumnType.Text);
            foreach (AminoAcid aa in AminoAcid.AminoAcids)
                AminoAcidsForm.AddRow(table, aa);
            return (ITableModel)table;
        }

        private static void AddRow(IDataTable table, AminoAcid aa)
        {
            DataRow2 row1 = table.NewRow();
            row1["Name"] = aa.Name;
            row1["3-letter symbol"] = aa.Abbreviation;
            row1["1-letter symbol"] = aa.Letter;
            row1["Monoisotopic mass"] = NumUtil.RoundDecimals(aa.MonoIsotopicMass, 6);
            // Occurence is multiplied by 100 and rounded to one decimal; for example, 0.0712
            // becomes 7.12 and then 7.1.
            row1["Occurence [%]"] = NumUtil.RoundDecimals(100 * aa.Occurence, 1);
            row1["Codons"] = StringUtils.Concat<string>(",", aa.Codons);
            row1["Type"] = aa.Type;
            table.AddRow(row1);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close and hiding the window keeps this instance and its table alive,
            // so it can be shown again without being rebuilt.
            e.Cancel = true;
            this.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AminoAcidsForm));
            this.tableView1 = new TableView();
            this.SuspendLayout();
            this.tableView1.ColumnHeaderHeight = 40;
            this.tableView1.Dock = DockStyle.Fill;
            this.tableView1.HasFilter = false;
            this.tableView1.HasHelp = true;
            this.tableView1.HasRemoveRowsMenuItems = false;
            this.tableView1.HasStatisticsMenuItem = false;
            this.tableView1.Location = new System.Drawing.Point(0, 0);
            this.tableView1.MultiSelect = true;
            this.tableView1.Name = "tableView1";
            this.tableView1.RowHeaderWidth = 70;
            this.tableView1.Size = new System.Drawing.Size(671, 529);
            this.tableView1.Sortable = true;
            this.tableView1.TabIndex = 0;
            this.tableView1.TableModel = null;
            this.tableView1.VisibleX = 0;
            this.tableView1.VisibleY = 0;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(671, 529);
            this.Controls.Add(this.tableView1);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Name = "AminoAcidsForm";
            this.Text = "Amino acids";
            this.ResumeLayout(false);
        }
    }
}
