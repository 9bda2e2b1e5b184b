// Stand-in for BasicLib.Forms.Table.ITable of the maker's library, which can't be had: a table to
// which columns can be added.
namespace BasicLib.Forms.Table
{
	public interface ITable
	{
		string Description { get; set; }
		void AddColumn(string colName, int width, ColumnType columnType, string description, Visibility visibility);
		void AddColumn(string colName, int width, ColumnType columnType, ColumnDescription description, Visibility visibility);
	}
}
