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
