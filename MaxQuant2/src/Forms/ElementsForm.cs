/*
 * Fills a sortable table view with one row per entry of ChemElement.Elements, showing symbol,
 * name, rounded masses and each element's isotope masses and abundances as semicolon-joined text.
 * The constructor runs InitializeComponent first because tableView1 exists only afterwards, then
 * assigns the model built by CreateElementTable. Closing the window hides it rather than
 * destroying it, so the same instance and its table can be shown again.
 */
using System.Windows.Forms;
using System.Drawing;
using Utils.Num;
using MsLib.Mol;
using System.ComponentModel;
using System.Linq;
using BasicLib.Forms.Table;
using BasicLib.Util;

namespace MaxQuant2.Forms {
	/// <summary>
	/// Reference table of the chemical elements the program knows, with their isotopes.
	/// </summary>
	public class ElementsForm : Form {
		private TableView tableView1;
		private System.ComponentModel.IContainer components = null;

		public ElementsForm() {
			InitializeComponent();
			tableView1.TableModel = CreateElementTable();
		}

		/// <summary>
		/// Column names are the keys AddRow writes to.
		/// </summary>
		private static ITableModel CreateElementTable() {
			DataTable2 table = new DataTable2("Element table");
			table.AddColumn("Symbol", 55, ColumnType.Text);
			table.AddColumn("Name", 90, ColumnType.Text);
			table.AddColumn("Monoisotopic mass", 90, ColumnType.Number);
			table.AddColumn("Average mass", 90, ColumnType.Number);
			table.AddColumn("Isotope masses", 260, ColumnType.Text);
			table.AddColumn("Isotope abundances [%]", 200, ColumnType.Text);
			foreach (ChemElement element in ChemElement.Elements) {
				AddRow(table, element);
			}
			return table;
		}

		private static void AddRow(IDataTable table, ChemElement element) {
			DataRow2 row = table.NewRow();
			row["Symbol"] = element.Symbol;
			row["Name"] = element.Name;
			// Rounded for display only: masses to six decimals, abundances to three.
			row["Monoisotopic mass"] = NumUtil.RoundDecimals(element.MonoIsotopicMass, 6);
			row["Average mass"] = NumUtil.RoundDecimals(element.AverageMass, 6);
			row["Isotope masses"] = StringUtils.Concat("; ", element.IsotopeMasses.Select(m => NumUtil.RoundDecimals(m, 6)));
			// Abundances are multiplied by 100 to match the percent column, so a stored 0.0107 is
			// shown as 1.07.
			row["Isotope abundances [%]"] = StringUtils.Concat("; ", element.IsotopeAbundances.Select(a => NumUtil.RoundDecimals(100 * a, 3)));
			table.AddRow(row);
		}

		protected override void OnClosing(CancelEventArgs e) {
			// Cancelling the close and hiding keeps the form and its filled table alive for reuse;
			// the form is released only through Dispose.
			e.Cancel = true;
			Visible = false;
		}
		protected override void Dispose(bool disposing) {
			// InitializeComponent here never assigns components, so it stays null and the check is
			// what skips the call.
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.tableView1 = new TableView();
			this.SuspendLayout();
			// 
			// tableView1
			// 
			this.tableView1.ColumnHeaderHeight = 40;
			this.tableView1.Dock = DockStyle.Fill;
			this.tableView1.HasRemoveRowsMenuItems = false;
			this.tableView1.Name = "tableView1";
			this.tableView1.RowHeaderWidth = 50;
			this.tableView1.Sortable = true;
			this.tableView1.TabIndex = 0;
			// 
			// ElementsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(860, 480);
			this.Controls.Add(this.tableView1);
			this.Name = "ElementsForm";
			this.Text = "Elements";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
