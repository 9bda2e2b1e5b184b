// Stand-in for MsLib.Mol.AminoAcid of the maker's library, which can't be had: the twenty standard
// amino acids with their residue formulas and monoisotopic residue masses.
using System.Collections.Generic;

namespace MsLib.Mol
{
	public class AminoAcid
	{
		private static readonly Dictionary<char, AminoAcid> byLetter = new Dictionary<char, AminoAcid>();

		/// <summary>
		/// The monoisotopic residue masses, indexed by the one-letter code; 0 for other characters.
		/// </summary>
		public static readonly double[] AaMonoMasses = new double[128];

		static AminoAcid()
		{
			string[] table =
			{
				"G C2H3NO", "A C3H5NO", "S C3H5NO2", "P C5H7NO", "V C5H9NO", "T C4H7NO2", "C C3H5NOS",
				"L C6H11NO", "I C6H11NO", "N C4H6N2O2", "D C4H5NO3", "Q C5H8N2O2", "K C6H12N2O",
				"E C5H7NO3", "M C5H9NOS", "H C6H7N3O", "F C9H9NO", "R C6H12N4O", "Y C9H9NO2",
				"W C11H10N2O", "U C3H5NOSe"
			};
			foreach (string row in table)
			{
				AminoAcid aa = new AminoAcid(row[0], row.Substring(2));
				byLetter.Add(aa.Letter, aa);
				AaMonoMasses[aa.Letter] = aa.MonoIsotopicMass;
			}
		}

		private AminoAcid(char letter, string formula)
		{
			Letter = letter;
			Formula = formula;
			MonoIsotopicMass = MolUtil.CalcMonoMass(formula);
		}

		public char Letter { get; }

		/// <summary>
		/// The formula of the residue, that is of the amino acid less one water.
		/// </summary>
		public string Formula { get; }

		public double MonoIsotopicMass { get; }

		/// <summary>
		/// The name, the frequency among the residues of known proteins (a fraction, as in
		/// UniProtKB/Swiss-Prot) and the kind of side chain.
		/// </summary>
		private static readonly Dictionary<char, string[]> descriptions = new Dictionary<char, string[]>
		{
			{'A', new[] {"Alanine", "0.0825", "aliphatic"}}, {'R', new[] {"Arginine", "0.0553", "basic"}},
			{'N', new[] {"Asparagine", "0.0406", "amide"}}, {'D', new[] {"Aspartic acid", "0.0545", "acidic"}},
			{'C', new[] {"Cysteine", "0.0137", "sulfur-containing"}}, {'Q', new[] {"Glutamine", "0.0393", "amide"}},
			{'E', new[] {"Glutamic acid", "0.0675", "acidic"}}, {'G', new[] {"Glycine", "0.0707", "aliphatic"}},
			{'H', new[] {"Histidine", "0.0227", "basic"}}, {'I', new[] {"Isoleucine", "0.0596", "aliphatic"}},
			{'L', new[] {"Leucine", "0.0966", "aliphatic"}}, {'K', new[] {"Lysine", "0.0584", "basic"}},
			{'M', new[] {"Methionine", "0.0242", "sulfur-containing"}}, {'F', new[] {"Phenylalanine", "0.0386", "aromatic"}},
			{'P', new[] {"Proline", "0.0470", "cyclic"}}, {'S', new[] {"Serine", "0.0656", "hydroxylic"}},
			{'T', new[] {"Threonine", "0.0534", "hydroxylic"}}, {'W', new[] {"Tryptophan", "0.0108", "aromatic"}},
			{'Y', new[] {"Tyrosine", "0.0292", "aromatic"}}, {'V', new[] {"Valine", "0.0687", "aliphatic"}},
			{'U', new[] {"Selenocysteine", "0", "selenium-containing"}}
		};

		public string Name
		{
			get { return descriptions[Letter][0]; }
		}

		public double Occurence
		{
			get { return double.Parse(descriptions[Letter][1], System.Globalization.CultureInfo.InvariantCulture); }
		}

		public string Type
		{
			get { return descriptions[Letter][2]; }
		}

		/// <summary>
		/// The DNA codons that the standard genetic code translates into this amino acid.
		/// </summary>
		public string[] Codons
		{
			get
			{
				const string b = "TCAG";
				List<string> codons = new List<string>();
				foreach (char c1 in b)
					foreach (char c2 in b)
						foreach (char c3 in b)
						{
							string codon = new string(new[] {c1, c2, c3});
							if (MsLib.Genome.GeneticCode.Codes[0].GetAa(codon) == Letter) codons.Add(codon);
						}
				return codons.ToArray();
			}
		}

		/// <summary>
		/// The three-letter code, such as "Arg".
		/// </summary>
		public string Abbreviation
		{
			get
			{
				const string letters = "ACDEFGHIKLMNPQRSTVWYU";
				string[] codes = {"Ala", "Cys", "Asp", "Glu", "Phe", "Gly", "His", "Ile", "Lys", "Leu", "Met", "Asn", "Pro", "Gln", "Arg", "Ser", "Thr", "Val", "Trp", "Tyr", "Sec"};
				return codes[letters.IndexOf(Letter)];
			}
		}

		/// <summary>
		/// All amino acids, in the order of the table.
		/// </summary>
		public static AminoAcid[] AminoAcids
		{
			get { return new List<AminoAcid>(byLetter.Values).ToArray(); }
		}

		/// <summary>
		/// The amino acid of the one-letter code, or null for an unknown letter.
		/// </summary>
		/// <summary>
		/// The one-letter codes of the twenty standard amino acids, in alphabetical order.
		/// </summary>
		public const string StandardSingleLetterAas = "ACDEFGHIKLMNPQRSTVWY";

		/// <summary>
		/// The one-letter codes of all known amino acids.
		/// </summary>
		public const string SingleLetterAas = StandardSingleLetterAas + "U";

		public static char[] GetSingleLetters(IList<AminoAcid> aas)
		{
			char[] result = new char[aas.Count];
			for (int i = 0; i < result.Length; i++) result[i] = aas[i].Letter;
			return result;
		}

		/// <summary>
		/// The amino acids of the letters; unknown letters are left out.
		/// </summary>
		public static AminoAcid[] FromLetters(char[] letters)
		{
			return FromLetters(new string(letters));
		}

		public static AminoAcid[] FromLetters(string letters)
		{
			List<AminoAcid> result = new List<AminoAcid>();
			foreach (char c in letters)
			{
				AminoAcid aa = FromLetter(c);
				if (aa != null) result.Add(aa);
			}
			return result.ToArray();
		}

		public static AminoAcid FromLetter(char letter)
		{
			AminoAcid aa;
			return byLetter.TryGetValue(letter, out aa) ? aa : null;
		}

		/// <summary>
		/// Whether the sequence is not empty and holds standard amino acids only.
		/// </summary>
		public static bool ValidSequence(string sequence)
		{
			if (string.IsNullOrEmpty(sequence)) return false;
			foreach (char c in sequence)
			{
				if (c >= 128 || AaMonoMasses[c] == 0) return false;
			}
			return true;
		}

		public override string ToString()
		{
			return Letter.ToString();
		}
	}
}
