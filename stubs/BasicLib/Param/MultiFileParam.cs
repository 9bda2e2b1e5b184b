// Stand-in for BasicLib.Param.MultiFileParam of the maker's library, which can't be had: a list
// of file paths, one a line.
namespace BasicLib.Param
{
	public class MultiFileParam : MultiStringParam
	{
		public MultiFileParam(string name) : base(name)
		{
		}

		/// <summary>The file dialog filter, e.g. "Fasta file (*.fasta)|*.fasta".</summary>
		public string Filter { get; set; }
	}
}
