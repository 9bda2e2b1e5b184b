// Stand-in for BasicLib.Forms.Table.VirtualDataTable of the maker's library, which can't be had: a
// table of a fixed number of rows whose cells are fetched per row from GetRowData when read.
using System.Collections.Generic;

namespace BasicLib.Forms.Table
{
	public abstract class VirtualDataTable : TableModelBase
	{
		private readonly int rowCount;
		private readonly Dictionary<int, object[]> editedRows = new Dictionary<int, object[]>();
		private int lastRow = -1;
		private object[] lastRowData;

		protected VirtualDataTable(string name, string description, int rowCount) : base(name, description)
		{
			this.rowCount = rowCount;
		}

		public override int RowCount => rowCount;

		public abstract object[] GetRowData(int row);

		private object[] GetRow(int row)
		{
			if (editedRows.TryGetValue(row, out object[] data)) return data;
			// Neighbouring cells of one row are read together, so the last row fetched is kept.
			if (row != lastRow)
			{
				lastRowData = GetRowData(row);
				lastRow = row;
			}
			return lastRowData;
		}

		public override object GetEntry(int row, int column)
		{
			object[] data = GetRow(row);
			return column < data.Length ? data[column] : System.DBNull.Value;
		}

		public override void SetEntry(int row, int column, object value)
		{
			object[] data = (object[])GetRow(row).Clone();
			data[column] = value;
			editedRows[row] = data;
		}
	}
}
