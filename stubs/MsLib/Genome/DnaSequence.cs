// Stand-in for MsLib.Genome.DnaSequence of the maker's library, which can't be had: a DNA
// sequence built up piece by piece, read base by base or codon by codon.
using System.Text;

namespace MsLib.Genome
{
	public class DnaSequence
	{
		private StringBuilder bases = new StringBuilder();

		public int Length
		{
			get { return bases.Length; }
		}

		public char this[int index]
		{
			get { return bases[index]; }
		}

		public void Append(string part)
		{
			bases.Append(part);
		}

		/// <summary>
		/// The codon of bases i, i + 1 and i + 2, upper case; a base other than A, C, G, T (or U,
		/// read as T) is 'X'.
		/// </summary>
		public string GetCodonAt(int i)
		{
			return new string(new[] { Base(i), Base(i + 1), Base(i + 2) });
		}

		/// <summary>
		/// The codon of the reverse strand whose first base pairs with base i: the complements of
		/// bases i, i - 1 and i - 2.
		/// </summary>
		public string GetComplementCodonAt(int i)
		{
			return new string(new[] { Complement(Base(i)), Complement(Base(i - 1)), Complement(Base(i - 2)) });
		}

		public void Dispose()
		{
			bases = new StringBuilder();
		}

		private char Base(int i)
		{
			char c = char.ToUpper(bases[i]);
			if (c == 'U') return 'T';
			return c == 'A' || c == 'C' || c == 'G' || c == 'T' ? c : 'X';
		}

		private static char Complement(char c)
		{
			switch (c)
			{
				case 'A': return 'T';
				case 'T': return 'A';
				case 'C': return 'G';
				case 'G': return 'C';
				default: return 'X';
			}
		}
	}
}
