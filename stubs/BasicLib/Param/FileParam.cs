// Stand-in for BasicLib.Param.FileParam of the maker's library, which can't be had: the path of
// one file, typed in or picked in a file dialog.
namespace BasicLib.Param
{
	public class FileParam : StringParam
	{
		public FileParam(string name, string value) : base(name, value)
		{
		}
	}
}
