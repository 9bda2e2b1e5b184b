// Stand-in for BasicLib.Param.FolderParam of the maker's library, which can't be had: the path of
// one folder.
namespace BasicLib.Param
{
	public class FolderParam : StringParam
	{
		public FolderParam(string name) : this(name, "")
		{
		}

		public FolderParam(string name, string value) : base(name, value)
		{
		}
	}
}
