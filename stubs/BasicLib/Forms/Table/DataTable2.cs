// Stand-in for BasicLib.Forms.Table.DataTable2 of the maker's library, which can't be had: a table
// that holds its rows in memory.
using System.Collections.Generic;

namespace BasicLib.Forms.Table
{
	public class DataTable2 : TableModelBase, IDataTable
	{
		private readonly List<DataRow2> rows = new List<DataRow2>();

		public DataTable2(string name) : this(name, "") { }

		public DataTable2(string name, string description) : base(name, description) { }

		public override int RowCount => rows.Count;

		public DataRow2 NewRow() => new DataRow2(ColumnCount, nameMapping);

		public void AddRow(DataRow2 row) => rows.Add(row);

		public DataRow2 GetRow(int index) => rows[index];

		public void RemoveRow(DataRow2 row) => rows.Remove(row);

		public void Clear() => rows.Clear();

		public override object GetEntry(int row, int column)
		{
			object[] items = rows[row].ItemArray;
			// Rows made before a column was added have no cell for it.
			return column < items.Length ? items[column] : System.DBNull.Value;
		}

		public override void SetEntry(int row, int column, object value) => rows[row][column] = value;

		/// <summary>
		/// The texts of the column's cells, row by row.
		/// </summary>
		public string[] GetStringValuesInColumn(int column)
		{
			string[] result = new string[rows.Count];
			for (int i = 0; i < result.Length; i++) result[i] = GetEntry(i, column).ToString();
			return result;
		}
	}
}
