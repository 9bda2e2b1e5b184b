// Stand-in for MsLib.Genome.GeneticCode of the maker's library, which can't be had: the genetic
// codes (NCBI translation tables) that translate a codon into an amino acid, '*' for a stop.
namespace MsLib.Genome
{
	public class GeneticCode
	{
		private const string order = "TCAG";
		private readonly string aas;

		/// <param name="aas">The amino acids of the 64 codons, with the bases of each position in the
		/// order T, C, A, G (the NCBI table layout).</param>
		private GeneticCode(string name, string aas)
		{
			Name = name;
			this.aas = aas;
		}

		public string Name { get; }

		public char GetAa(string codon)
		{
			return aas[16 * order.IndexOf(codon[0]) + 4 * order.IndexOf(codon[1]) + order.IndexOf(codon[2])];
		}

		public static readonly GeneticCode[] Codes =
		{
			new GeneticCode("Standard", "FFLLSSSSYY**CC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
			new GeneticCode("Vertebrate mitochondrial", "FFLLSSSSYY**CC*WLLLLPPPPHHQQRRRRIIMMTTTTNNKKSS**VVVVAAAADDEEGGGG"),
			new GeneticCode("Yeast mitochondrial", "FFLLSSSSYY**CCWWTTTTPPPPHHQQRRRRIIMMTTTTNNKKSSRRVVVVAAAADDEEGGGG")
		};

		public static string[] CodeNames
		{
			get
			{
				string[] names = new string[Codes.Length];
				for (int i = 0; i < names.Length; i++) names[i] = Codes[i].Name;
				return names;
			}
		}
	}
}
