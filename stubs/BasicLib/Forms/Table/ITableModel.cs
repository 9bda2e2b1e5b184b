// Stand-in for BasicLib.Forms.Table.ITableModel of the maker's library, which can't be had: a table
// as a TableView reads it, cells by row and column.
namespace BasicLib.Forms.Table
{
	public interface ITableModel : ITable
	{
		string Name { get; }
		int RowCount { get; }
		int ColumnCount { get; }
		string GetColumnName(int column);
		string GetColumnDescription(int column);
		ColumnType GetColumnType(int column);
		int GetColumnWidth(int column);
		int GetColumnIndex(string name);
		object GetEntry(int row, int column);
		object GetEntry(int row, string column);
		void SetEntry(int row, int column, object value);
	}
}
