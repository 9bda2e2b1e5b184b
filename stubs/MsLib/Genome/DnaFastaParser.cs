// Stand-in for MsLib.Genome.DnaFastaParser of the maker's library, which can't be had: reads a
// FASTA file of DNA and hands each record's header (without '>') and sequence to a handler.
using System;
using System.IO;

namespace MsLib.Genome
{
	public class DnaFastaParser
	{
		private readonly string filename;
		private readonly Action<string, DnaSequence> handler;

		public DnaFastaParser(string filename, Action<string, DnaSequence> handler)
		{
			this.filename = filename;
			this.handler = handler;
		}

		public void Parse()
		{
			string header = null;
			DnaSequence sequence = null;
			foreach (string line in File.ReadLines(filename))
			{
				if (line.StartsWith(">"))
				{
					if (header != null) handler(header, sequence);
					header = line.Substring(1).Trim();
					sequence = new DnaSequence();
				}
				else if (header != null)
				{
					sequence.Append(line.Trim());
				}
			}
			if (header != null) handler(header, sequence);
		}
	}
}
