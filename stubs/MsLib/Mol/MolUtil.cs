// Stand-in for MsLib.Mol.MolUtil of the maker's library, which can't be had: monoisotopic masses
// of atoms and formulas, and conversion between neutral mass and m/z.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MsLib.Mol
{
	public static class MolUtil
	{
		public const double MassH = 1.00782503207;
		public const double MassProton = 1.007276466812;
		public const double MassO = 15.99491461956;
		public const double MassWater = 2 * MassH + MassO;

		/// <summary>
		/// What a b ion weighs beyond its residues and the hydrogen at its N-terminus: that hydrogen
		/// goes, so a singly charged b ion stands at the residues plus one proton.
		/// </summary>
		public const double BIonMassOffset = -MassH;

		private static readonly Dictionary<string, double> elementMasses = new Dictionary<string, double>
		{
			{"H", MassH}, {"C", 12.0}, {"N", 14.0030740048}, {"O", MassO}, {"S", 31.97207100},
			{"P", 30.97376163}, {"Se", 79.9165213}
		};

		public static double ConvertToMz(double mass, int charge)
		{
			return mass / charge + MassProton;
		}

		public static double ConvertToMass(double mz, int charge)
		{
			return (mz - MassProton) * charge;
		}

		/// <summary>
		/// The monoisotopic mass of a formula such as "C2H3NO"; an element without a number counts once.
		/// </summary>
		public static double CalcMonoMass(string formula)
		{
			double mass = 0;
			foreach (KeyValuePair<string, int> element in ParseFormula(formula))
			{
				mass += elementMasses[element.Key] * element.Value;
			}
			return mass;
		}

		/// <summary>
		/// The count of each element of a formula.
		/// </summary>
		internal static Dictionary<string, int> ParseFormula(string formula)
		{
			Dictionary<string, int> counts = new Dictionary<string, int>();
			foreach (Match m in Regex.Matches(formula, "([A-Z][a-z]?)(-?\\d*)"))
			{
				int n = m.Groups[2].Value.Length == 0 ? 1 : int.Parse(m.Groups[2].Value);
				counts.TryGetValue(m.Groups[1].Value, out int old);
				counts[m.Groups[1].Value] = old + n;
			}
			return counts;
		}
	}
}
