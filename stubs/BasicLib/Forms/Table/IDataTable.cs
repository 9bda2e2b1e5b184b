// Stand-in for BasicLib.Forms.Table.IDataTable of the maker's library, which can't be had: a table
// that is filled row by row.
namespace BasicLib.Forms.Table
{
	public interface IDataTable : ITable
	{
		DataRow2 NewRow();
		void AddRow(DataRow2 row);
		void Clear();
	}
}
