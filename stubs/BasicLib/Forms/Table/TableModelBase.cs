// Stand-in for the column bookkeeping shared by the table models of the maker's library, which can't
// be had: names, types, widths and descriptions of the columns, and the name-to-index map of rows.
using System.Collections.Generic;

namespace BasicLib.Forms.Table
{
	public abstract class TableModelBase : ITableModel
	{
		protected readonly List<string> columnNames = new List<string>();
		protected readonly List<ColumnType> columnTypes = new List<ColumnType>();
		protected readonly List<int> columnWidths = new List<int>();
		protected readonly List<string> columnDescriptions = new List<string>();
		protected readonly Dictionary<string, int> nameMapping = new Dictionary<string, int>();

		protected TableModelBase(string name, string description)
		{
			Name = name;
			Description = description;
		}

		public string Name { get; set; }
		public string Description { get; set; }
		public abstract int RowCount { get; }
		public int ColumnCount => columnNames.Count;

		public void AddColumn(string colName, int width, ColumnType columnType, string description, Visibility visibility)
		{
			nameMapping.Add(colName, columnNames.Count);
			columnNames.Add(colName);
			columnTypes.Add(columnType);
			columnWidths.Add(width);
			columnDescriptions.Add(description ?? "");
			ColumnAdded();
		}

		public void AddColumn(string colName, int width, ColumnType columnType, ColumnDescription description, Visibility visibility)
		{
			AddColumn(colName, width, columnType, description?.ToString(), visibility);
		}

		protected virtual void ColumnAdded() { }

		public string GetColumnName(int column) => columnNames[column];
		public string GetColumnDescription(int column) => columnDescriptions[column];
		public ColumnType GetColumnType(int column) => columnTypes[column];
		public int GetColumnWidth(int column) => columnWidths[column];

		/// <summary>
		/// -1 where there is no such column.
		/// </summary>
		public int GetColumnIndex(string name) => nameMapping.TryGetValue(name, out int i) ? i : -1;

		public abstract object GetEntry(int row, int column);

		public object GetEntry(int row, string column) => GetEntry(row, nameMapping[column]);

		public abstract void SetEntry(int row, int column, object value);
	}
}
