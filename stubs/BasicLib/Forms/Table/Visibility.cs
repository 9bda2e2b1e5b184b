// Stand-in for BasicLib.Forms.Table.Visibility of the maker's library, which can't be had: whether a
// column is shown in a table view.
namespace BasicLib.Forms.Table
{
	public enum Visibility
	{
		Default, Standard, Shown, Visible, Always
	}
}
