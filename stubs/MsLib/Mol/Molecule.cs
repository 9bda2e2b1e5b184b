// Stand-in for MsLib.Mol.Molecule of the maker's library, which can't be had: a molecule given by
// its sum formula, such as "C2H3N1O1"; a symbol with "x" (Hx, Cx, Nx, Ox) is the heavy isotope
// (2H, 13C, 15N, 18O).
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MsLib.Mol
{
	public class Molecule
	{
		private static readonly Dictionary<string, double> isotopeMasses = new Dictionary<string, double>
		{
			{"Hx", 2.0141017778}, {"Cx", 13.0033548378}, {"Nx", 15.0001088982}, {"Ox", 17.9991610},
			{"Hg", 201.970643}, {"Mo", 97.9054082}
		};

		private readonly Dictionary<string, int> counts = new Dictionary<string, int>();

		public Molecule(string formula)
		{
			foreach (Match m in Regex.Matches(formula ?? "", "([A-Z][a-z]?)(\\d*)"))
			{
				int n = m.Groups[2].Value.Length == 0 ? 1 : int.Parse(m.Groups[2].Value);
				counts.TryGetValue(m.Groups[1].Value, out int old);
				counts[m.Groups[1].Value] = old + n;
			}
		}

		/// <summary>
		/// The number of atoms of the symbol, 0 where it has none.
		/// </summary>
		public int GetCount(string symbol) => counts.TryGetValue(symbol, out int n) ? n : 0;

		/// <summary>
		/// The mass of the molecule of the most abundant isotopes (the heavy ones where named).
		/// </summary>
		public double MonoIsotopicMass
		{
			get
			{
				double mass = 0;
				foreach (var kv in counts)
				{
					ChemElement e = ChemElement.Elements.FirstOrDefault(x => x.Symbol == kv.Key);
					mass += kv.Value * (e != null ? e.MonoIsotopicMass : isotopeMasses[kv.Key]);
				}
				return mass;
			}
		}

		/// <summary>
		/// The formula in the order the symbols were first given, each with its count.
		/// </summary>
		public override string ToString() => string.Concat(counts.Where(kv => kv.Value != 0).Select(kv => kv.Key + kv.Value));
	}
}
