// Stand-in for BasicLib.Param.FileParam of the maker's library, which can't be had: the path of
// one file, typed in or picked in a file dialog.
namespace BasicLib.Param
{
	public class FileParam : StringParam
	{
		public FileParam(string name) : this(name, "")
		{
		}

		public FileParam(string name, string value) : base(name, value)
		{
		}

		/// <summary>The file dialog filter, e.g. "Fasta file (*.fasta)|*.fasta".</summary>
		public string Filter { get; set; }
	}
}
