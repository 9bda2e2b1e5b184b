// Stand-in for the short forms of ITable.AddColumn of the maker's library, which can't be had: a
// column added without visibility is shown by default, one without description has none.
namespace BasicLib.Forms.Table
{
	public static class TableExtensions
	{
		public static void AddColumn(this ITable table, string colName, int width, ColumnType columnType)
		{
			table.AddColumn(colName, width, columnType, "", Visibility.Default);
		}

		public static void AddColumn(this ITable table, string colName, int width, ColumnType columnType, string description)
		{
			table.AddColumn(colName, width, columnType, description, Visibility.Default);
		}

		public static void AddColumn(this ITable table, string colName, int width, ColumnType columnType, ColumnDescription description)
		{
			table.AddColumn(colName, width, columnType, description, Visibility.Default);
		}
	}
}
