/*
 * Shows a fixed list of monoisotopic masses in two columns, Mass and Molecule, inside a sortable
 * table view. CreateMassTable computes every value once when the form is built. The values come
 * from MolUtil constants, formula parsing and AminoAcid residue masses. It passes each value to
 * AddRow, which rounds it to six decimals. Where a label holds a comma, it names several
 * compositions that the single mass stands for, such as "N, GG". Closing hides the window instead
 * of disposing it, so the table is built only once per instance.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using BasicLib.Forms.Table;
using Utils.Num;
using MsLib.Mol;
using BasicLib.Forms.Scroll;

namespace MaxQuant2.Forms {
	public class MoleculeMassesForm : Form {
		private TableView tableView1;
		private System.ComponentModel.IContainer components = null;

		public MoleculeMassesForm() {
			InitializeComponent();
			tableView1.TableModel = CreateMassTable();
		}

		private static ITableModel CreateMassTable() {
			DataTable2 dataTable = new DataTable2("Mass table", "");
			dataTable.AddColumn("Mass", 120, ColumnType.Double, "Monoisotopic mass of the molecule.",Visibility.Standard);
			dataTable.AddColumn("Molecule", 120, ColumnType.String, "", Visibility.Standard);
			// mox holds the mass of H3C2NO, about 57.02, and is used only in the "C+57, CG" row
			// below.
			double mox = MolUtil.CalcMonoMass("H3C2NO");
			// These residue masses are fetched once so the combination rows further down can add
			// them together.
			double a = AminoAcid.FromLetter('A').MonoIsotopicMass;
			double c = AminoAcid.FromLetter('C').MonoIsotopicMass;
			double g = AminoAcid.FromLetter('G').MonoIsotopicMass;
			double m = AminoAcid.FromLetter('M').MonoIsotopicMass;
			double p = AminoAcid.FromLetter('P').MonoIsotopicMass;
			double s = AminoAcid.FromLetter('S').MonoIsotopicMass;
			double v = AminoAcid.FromLetter('V').MonoIsotopicMass;
			AddRow(dataTable, "e-", MolUtil.MassElectron);
			AddRow(dataTable, "p+", MolUtil.MassProton);
			AddRow(dataTable, "H", MolUtil.MassH);
			AddRow(dataTable, "C", MolUtil.MassC);
			AddRow(dataTable, "N", MolUtil.MassN);
			AddRow(dataTable, "O", MolUtil.MassO);
			AddRow(dataTable, "P", MolUtil.MassP);
			AddRow(dataTable, "S", MolUtil.MassS);
			AddRow(dataTable, "CH4", MolUtil.CalcMonoMass("CH4"));
			AddRow(dataTable, "NH3", MolUtil.CalcMonoMass("NH3"));
			AddRow(dataTable, "H2O", MolUtil.CalcMonoMass("H2O"));
			AddRow(dataTable, "HPO3", MolUtil.CalcMonoMass("HPO3"));
			AddRow(dataTable, "H3PO4", MolUtil.CalcMonoMass("H3PO4"));
			// From here on, the labels are amino acid residues, so "S", "P", "C" and "H" appear
			// again with masses different from the element rows above; names are not unique.
			AddRow(dataTable, "G", g);
			AddRow(dataTable, "A", a);
			AddRow(dataTable, "S", s);
			AddRow(dataTable, "P", p);
			AddRow(dataTable, "V", v);
			AddRow(dataTable, "T", AminoAcid.FromLetter('T').MonoIsotopicMass);
			AddRow(dataTable, "C", AminoAcid.FromLetter('C').MonoIsotopicMass);
			AddRow(dataTable, "L", AminoAcid.FromLetter('L').MonoIsotopicMass);
			AddRow(dataTable, "N, GG", AminoAcid.FromLetter('N').MonoIsotopicMass);
			AddRow(dataTable, "D", AminoAcid.FromLetter('D').MonoIsotopicMass);
			AddRow(dataTable, "Q, AG", AminoAcid.FromLetter('Q').MonoIsotopicMass);
			AddRow(dataTable, "K", AminoAcid.FromLetter('K').MonoIsotopicMass);
			AddRow(dataTable, "E", AminoAcid.FromLetter('E').MonoIsotopicMass);
			AddRow(dataTable, "M", AminoAcid.FromLetter('M').MonoIsotopicMass);
			AddRow(dataTable, "H", AminoAcid.FromLetter('H').MonoIsotopicMass);
			// Combination rows are sums of residue masses, e.g. alanine at about 71.04 gives about
			// 142.08 for "AA".
			AddRow(dataTable, "AA", 2 * a);
			AddRow(dataTable, "GS", g + s);
			// Oxidized methionine is the residue plus one oxygen atom, obtained by parsing the
			// formula "O".
			AddRow(dataTable, "M(ox)", m + MolUtil.CalcMonoMass("O"));
			AddRow(dataTable, "F", AminoAcid.FromLetter('F').MonoIsotopicMass);
			AddRow(dataTable, "GP", g + p);
			AddRow(dataTable, "GV", g + v);
			AddRow(dataTable, "R", AminoAcid.FromLetter('R').MonoIsotopicMass);
			AddRow(dataTable, "AS, GT", a + s);
			// Cysteine plus the H3C2NO mass gives the same formula as cysteine plus glycine, which
			// is why both share one row.
			AddRow(dataTable, "C+57, CG", c + mox);
			AddRow(dataTable, "Y", AminoAcid.FromLetter('Y').MonoIsotopicMass);
			return dataTable;
		}

		private static void AddRow(IDataTable table, string name, double mass) {
			DataRow2 dataRow = table.NewRow();
			dataRow["Molecule"] = name;
			// Only the displayed value is rounded, e.g. 18.0105646863 becomes 18.010565.
			dataRow["Mass"] = NumUtil.RoundDecimals(mass, 6);
			table.AddRow(dataRow);
		}

		protected override void OnClosing(CancelEventArgs e) {
			// Hiding instead of closing keeps the built table for the next time the form is shown.
			e.Cancel = true;
			Visible = false;
		}
		protected override void Dispose(bool disposing) {
			// Here InitializeComponent creates a Container, so components is disposed along with
			// the form.
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.tableView1 = new BasicLib.Forms.Table.TableView();
			this.SuspendLayout();
			// 
			// tableView1
			// 
			this.tableView1.ColumnHeaderHeight = 26;
			this.tableView1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableView1.HasHelp = true;
			this.tableView1.HasRemoveRowsMenuItems = false;
			this.tableView1.HasStatisticsMenuItem = false;
			this.tableView1.Location = new System.Drawing.Point(0, 0);
			this.tableView1.MultiSelect = true;
			this.tableView1.Name = "tableView1";
			this.tableView1.RowHeaderWidth = 70;
			this.tableView1.Size = new System.Drawing.Size(564, 574);
			this.tableView1.Sortable = true;
			this.tableView1.TabIndex = 0;
			this.tableView1.TableModel = null;
			this.tableView1.VisibleX = 0;
			this.tableView1.VisibleY = 0;
			// 
			// MoleculeMassesForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(564, 574);
			this.Controls.Add(this.tableView1);
			this.Name = "MoleculeMassesForm";
			this.Text = "Mass table";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
