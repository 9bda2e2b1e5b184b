using System.IO;
using System.Text;

namespace Utils.Parser
{
	/// <summary>
	/// Reads a FASTA file and hands each record to the handler: the header line without its '>'
	/// and the sequence lines joined, without white space.
	/// </summary>
	public class FastaParser
	{
		private readonly string filename;
		private readonly HandleFastaEntry handler;

		public FastaParser(string filename, HandleFastaEntry handler)
		{
			this.filename = filename;
			this.handler = handler;
		}

		public void Parse()
		{
			string header = null;
			StringBuilder sequence = new StringBuilder();
			foreach (string line in File.ReadLines(filename))
			{
				if (line.StartsWith(">"))
				{
					if (header != null) handler(header, sequence.ToString());
					header = line.Substring(1).Trim();
					sequence.Clear();
				}
				else if (header != null)
				{
					sequence.Append(line.Trim());
				}
			}
			if (header != null) handler(header, sequence.ToString());
		}
	}
}
