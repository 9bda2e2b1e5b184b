// Stand-in for BasicLib.Forms.Table.TableView of the maker's library, which can't be had: shows an
// ITableModel on a DataGridView, with sorting by column header, a set of visible rows and a
// selection that is reported as row indices of the model.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BasicLib.Forms.Table
{
	public class TableView : UserControl
	{
		private readonly DataGridView grid;
		private ITableModel tableModel;
		// Model row shown at each line of the grid.
		private int[] order = new int[0];
		private int[] visibleRows;
		private int sortColumn = -1;
		private bool sortDescending;
		// A selection set before the grid is shown; the grid selects its first row instead when its
		// window is made, so the selection is set again then.
		private bool[] selectedBeforeShown;

		public event EventHandler SelectionChanged;

		public TableView()
		{
			grid = new DataGridView
			{
				Dock = DockStyle.Fill, VirtualMode = true, ReadOnly = true, AllowUserToAddRows = false,
				AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
				SelectionMode = DataGridViewSelectionMode.FullRowSelect,
				ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
			};
			grid.CellValueNeeded += (s, e) =>
			{
				if (tableModel != null && e.RowIndex < order.Length)
					e.Value = Format(tableModel.GetEntry(order[e.RowIndex], e.ColumnIndex));
			};
			grid.RowPostPaint += (s, e) =>
				TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), grid.RowHeadersDefaultCellStyle.Font,
					new Rectangle(e.RowBounds.Left, e.RowBounds.Top, grid.RowHeadersWidth - 4, e.RowBounds.Height),
					grid.RowHeadersDefaultCellStyle.ForeColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
			grid.ColumnHeaderMouseClick += (s, e) =>
			{
				if (!Sortable || e.Button != MouseButtons.Left) return;
				sortDescending = sortColumn == e.ColumnIndex && !sortDescending;
				sortColumn = e.ColumnIndex;
				UpdateRows();
			};
			grid.SelectionChanged += (s, e) => SelectionChanged?.Invoke(this, e);
			grid.HandleCreated += (s, e) =>
			{
				if (selectedBeforeShown != null) grid.BeginInvoke((Action)(() => SetSetection(selectedBeforeShown)));
			};
			grid.MouseUp += (s, e) =>
			{
				if (e.Button == MouseButtons.Right && HasRemoveRowsMenuItems && tableModel is DataTable2)
				{
					var menu = new ContextMenuStrip();
					menu.Items.Add("Remove selected rows", null, (o, a) => RemoveSelectedRows());
					menu.Show(grid, e.Location);
				}
			};
			Controls.Add(grid);
		}

		/// <summary>
		/// Removes the selected rows from a table that holds its rows.
		/// </summary>
		private void RemoveSelectedRows()
		{
			DataTable2 table = (DataTable2)tableModel;
			var rows = new List<DataRow2>();
			foreach (int i in GetSelectedRows()) rows.Add(table.GetRow(i));
			foreach (DataRow2 row in rows) table.RemoveRow(row);
			visibleRows = null;
			UpdateRows();
		}

		public ITableModel TableModel
		{
			get => tableModel;
			set
			{
				tableModel = value;
				visibleRows = null;
				sortColumn = -1;
				grid.Columns.Clear();
				if (value != null)
				{
					for (int j = 0; j < value.ColumnCount; j++)
					{
						var column = new DataGridViewTextBoxColumn
						{
							HeaderText = value.GetColumnName(j), ToolTipText = value.GetColumnDescription(j),
							Width = Math.Max(value.GetColumnWidth(j), 20), SortMode = DataGridViewColumnSortMode.Programmatic
						};
						if (IsNumeric(value.GetColumnType(j)))
							column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
						grid.Columns.Add(column);
					}
				}
				UpdateRows();
			}
		}

		public bool Sortable { get; set; } = true;
		public bool MultiSelect { get => grid.MultiSelect; set => grid.MultiSelect = value; }
		public int ColumnHeaderHeight { get => grid.ColumnHeadersHeight; set => grid.ColumnHeadersHeight = Math.Max(value, 4); }
		public int RowHeaderWidth { get => grid.RowHeadersWidth; set => grid.RowHeadersWidth = Math.Max(value, 4); }
		public bool HasRemoveRowsMenuItems { get; set; }
		public bool HasStatisticsMenuItem { get; set; }
		public bool HasHelp { get; set; }
		public bool HasFilter { get; set; }

		/// <summary>
		/// First column shown at the left.
		/// </summary>
		public int VisibleX
		{
			get => Math.Max(grid.FirstDisplayedScrollingColumnIndex, 0);
			set { if (value >= 0 && value < grid.ColumnCount) grid.FirstDisplayedScrollingColumnIndex = value; }
		}

		/// <summary>
		/// First row shown at the top.
		/// </summary>
		public int VisibleY
		{
			get => Math.Max(grid.FirstDisplayedScrollingRowIndex, 0);
			set { if (value >= 0 && value < grid.RowCount) grid.FirstDisplayedScrollingRowIndex = value; }
		}

		/// <summary>
		/// The number of rows of the model.
		/// </summary>
		public int RowCount => tableModel?.RowCount ?? 0;

		/// <summary>
		/// Model indices of the selected rows, in model order.
		/// </summary>
		public int[] GetSelectedRows()
		{
			var result = new List<int>();
			foreach (DataGridViewRow row in grid.SelectedRows)
				if (row.Index < order.Length) result.Add(order[row.Index]);
			result.Sort();
			return result.ToArray();
		}

		/// <summary>
		/// Shows only the given model rows; null shows all.
		/// </summary>
		public void SetVisibleRows(int[] rows)
		{
			visibleRows = rows;
			UpdateRows();
		}

		/// <summary>
		/// Selects the model rows whose flag is set.
		/// </summary>
		public void SetSetection(bool[] selected)
		{
			TakeUpRows();
			grid.ClearSelection();
			for (int i = 0; i < order.Length; i++)
				if (order[i] < selected.Length && selected[order[i]]) grid.Rows[i].Selected = true;
			selectedBeforeShown = grid.IsHandleCreated ? null : selected;
		}

		/// <summary>
		/// Selects the given model rows and scrolls the first of them into view.
		/// </summary>
		public void SetSelectedRowsAndMove(int[] rows)
		{
			TakeUpRows();
			var wanted = new HashSet<int>(rows);
			grid.ClearSelection();
			int first = -1;
			for (int i = 0; i < order.Length; i++)
			{
				if (!wanted.Contains(order[i])) continue;
				grid.Rows[i].Selected = true;
				if (first < 0) first = i;
			}
			if (first >= 0) grid.FirstDisplayedScrollingRowIndex = first;
		}

		/// <summary>
		/// Tells the listeners that the selection has changed, as if the user had changed it.
		/// </summary>
		public void FireSelectionChange()
		{
			SelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Selects only the row shown at the given position and scrolls it into view.
		/// </summary>
		public void SetSetectedViewIndex(int index)
		{
			if (index < 0 || index >= grid.Rows.Count) return;
			grid.ClearSelection();
			grid.Rows[index].Selected = true;
			grid.FirstDisplayedScrollingRowIndex = index;
		}

		public void DisableContent() => grid.Enabled = false;

		public void EnableContent() => grid.Enabled = true;

		/// <summary>
		/// A repaint also takes up rows added to or removed from the model, and changed values.
		/// </summary>
		protected override void OnInvalidated(InvalidateEventArgs e)
		{
			if (!TakeUpRows()) grid.Invalidate();
			base.OnInvalidated(e);
		}

		/// <summary>
		/// Takes up rows added to or removed from the model since the table was set; false where
		/// there were none.
		/// </summary>
		private bool TakeUpRows()
		{
			if (tableModel == null || order.Length == (visibleRows?.Length ?? tableModel.RowCount)) return false;
			UpdateRows();
			return true;
		}

		private void UpdateRows()
		{
			int n = tableModel?.RowCount ?? 0;
			var rows = new List<int>();
			foreach (int r in visibleRows ?? ConsecutiveInts(n))
				if (r >= 0 && r < n) rows.Add(r);
			if (sortColumn >= 0 && sortColumn < (tableModel?.ColumnCount ?? 0))
			{
				bool numeric = IsNumeric(tableModel.GetColumnType(sortColumn));
				object[] keys = new object[n];
				foreach (int r in rows) keys[r] = tableModel.GetEntry(r, sortColumn);
				rows.Sort((a, b) =>
				{
					int c = Compare(keys[a], keys[b], numeric);
					if (c == 0) c = a.CompareTo(b);
					return sortDescending ? -c : c;
				});
				grid.Columns[sortColumn].HeaderCell.SortGlyphDirection = sortDescending ? SortOrder.Descending : SortOrder.Ascending;
			}
			order = rows.ToArray();
			grid.RowCount = 0;
			grid.RowCount = order.Length;
			grid.ClearSelection();
			grid.Invalidate();
		}

		private static IEnumerable<int> ConsecutiveInts(int n)
		{
			for (int i = 0; i < n; i++) yield return i;
		}

		private static int Compare(object a, object b, bool numeric)
		{
			if (numeric)
			{
				double x = ToDouble(a), y = ToDouble(b);
				return double.IsNaN(x) ? (double.IsNaN(y) ? 0 : 1) : double.IsNaN(y) ? -1 : x.CompareTo(y);
			}
			return string.CompareOrdinal(Format(a), Format(b));
		}

		private static double ToDouble(object o)
		{
			try { return o == null || o is DBNull || o is string ? double.NaN : Convert.ToDouble(o); }
			catch (Exception) { return double.NaN; }
		}

		private static bool IsNumeric(ColumnType type)
		{
			switch (type)
			{
				case ColumnType.Int: case ColumnType.Int16: case ColumnType.Integer: case ColumnType.LNumber: case ColumnType.Number: case ColumnType.Number2: case ColumnType.Double1:
				case ColumnType.Numeric: case ColumnType.Double: case ColumnType.DoubleTwoDigits: case ColumnType.Float:
				case ColumnType.FloatLog: case ColumnType.FloatWithInfinity: case ColumnType.Percentage:
					return true;
				default:
					return false;
			}
		}

		private static string Format(object value)
		{
			if (value == null || value is DBNull) return "";
			if (value is System.Collections.IEnumerable list && !(value is string))
			{
				var items = new List<string>();
				foreach (object o in list) items.Add(Format(o));
				return string.Join(";", items);
			}
			return value.ToString();
		}
	}
}
