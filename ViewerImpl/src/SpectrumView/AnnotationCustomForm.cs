/*
 * Builds one ColorMode row for each ion type of the shared stylesheet and each peptide index, and
 * binds the rows to a grid of colour and visibility cells. A click either toggles visibility or
 * opens that cell's colour dialog, and then raises OnUpdate. The gradient box switches the
 * stylesheet's brush style and passes it to every row. The static ColorMode column lists set here
 * are what the column loop and the click handler index into.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MaxQuant2.Forms.Ms2;
using MsLib.Enums;

namespace ViewerImpl.SpectrumView
{
    /// <summary>
    /// The dialog of the annotation colours of spectra: one row (a ColorMode) per ion type and
    /// peptide hit with the colour and the visibility of its regular and of its expert annotations.
    /// A click on a cell edits it, and OnUpdate asks the spectrum to be drawn again.
    /// </summary>
    public class AnnotationCustomForm : Form
    {
        public event EventHandler OnUpdate;

        public AnnotationCustomForm()
        {
            Text = "Customize annotations";
            ClientSize = new Size(340, 400);
            // Each header is also a DataPropertyName, so the grid fills each cell from the row
            // property of that name; the order here is the column order.
            ColorMode.columnHeaders = new[] { "Name", "Regular", "VisibleRegular", "Expert", "VisibleExpert" };
            ColorMode.columnWidth = new[] { 120, 70, 30, 70, 30 };
            ViewerStyleSheet sheet = StyleConstant.stylesheet;
            // With two peptides, type "b" gives rows "b (1)" and "b (2)"; with one peptide the row
            // name is just "b".
            ColorMode[] rows = (from type in sheet.solidColorOfDefault.Keys
                from source in Enumerable.Range(0, sheet.peptides)
                select new ColorMode(source, type, sheet.peptides > 1 ? type + " (" + (source + 1) + ")" : type)
                {
                    BrushStyle = sheet.brushStyle
                }).ToArray();
            // ReadOnly keeps clicks from starting an edit. Without AllowUserToAddRows set to
            // false, the grid's new-row placeholder would give a RowIndex past the end of rows.
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = true, AllowUserToAddRows = false,
                RowHeadersVisible = false
            };
            for (int i = 0; i < ColorMode.columnHeaders.Length; i++)
            {
                DataGridViewColumn column = i == 0 ? (DataGridViewColumn)new DataGridViewTextBoxColumn() : new DataGridViewImageColumn();
                column.DataPropertyName = ColorMode.columnHeaders[i];
                // This shows "VisibleRegular" as "Regular" as well and leaves the name column
                // without a header.
                column.HeaderText = i == 0 ? "" : ColorMode.columnHeaders[i].Replace("Visible", "");
                column.Width = ColorMode.columnWidth[i];
                grid.Columns.Add(column);
            }
            grid.DataSource = rows;
            grid.CellClick += (s, e) =>
            {
                // The header row has RowIndex -1, and the name column is not editable.
                if (e.RowIndex < 0 || e.ColumnIndex < 1) return;
                string col = ColorMode.columnHeaders[e.ColumnIndex];
                ColorMode row = rows[e.RowIndex];
                if (col.StartsWith("Visible"))
                {
                    // This turns "VisibleExpert" into "Expert", the same key its colour column
                    // uses.
                    col = col.Substring("Visible".Length);
                    row.SetVisible(col, !row.GetVisible(col));
                }
                else
                {
                    row.ShowDialog(col);
                }
                grid.InvalidateRow(e.RowIndex);
                OnUpdate?.Invoke(this, EventArgs.Empty);
            };
            CheckBox gradient = new CheckBox
            {
                Dock = DockStyle.Bottom, Text = "Colour by mass deviation", Checked = sheet.brushStyle == BrushStyle.Gradient
            };
            gradient.CheckedChanged += (s, e) =>
            {
                // The change goes to the shared stylesheet, so it applies beyond this dialog.
                sheet.brushStyle = gradient.Checked ? BrushStyle.Gradient : BrushStyle.Solid;
                foreach (ColorMode row in rows) row.BrushStyle = sheet.brushStyle;
                grid.Invalidate();
                OnUpdate?.Invoke(this, EventArgs.Empty);
            };
            Controls.Add(grid);
            // WinForms docks controls in reverse order of index, so the box takes the bottom first
            // and the grid fills the space left.
            Controls.Add(gradient);
        }
    }
}
