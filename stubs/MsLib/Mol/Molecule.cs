// Stand-in for MsLib.Mol.Molecule of the maker's library, which can't be had: a molecule given by
// its sum formula, such as "C2H3N1O1"; a symbol with "x" (Hx, Cx, Nx, Ox) is the heavy isotope
// (2H, 13C, 15N, 18O).
using System;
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

		/// <summary>A molecule of the given atom counts; counts of 0 are left out.</summary>
		public Molecule(IDictionary<string, int> atomCounts)
		{
			foreach (var kv in atomCounts)
			{
				if (kv.Value != 0) counts[kv.Key] = kv.Value;
			}
		}

		/// <summary>The atoms of both molecules together.</summary>
		public static Molecule Sum(Molecule a, Molecule b)
		{
			var c = new Dictionary<string, int>(a.counts);
			foreach (var kv in b.counts)
			{
				c.TryGetValue(kv.Key, out int n);
				c[kv.Key] = n + kv.Value;
			}
			return new Molecule(c);
		}

		/// <summary>For each element, the larger of the two numbers of atoms.</summary>
		public static Molecule Max(Molecule a, Molecule b)
		{
			var c = new Dictionary<string, int>();
			foreach (string symbol in a.counts.Keys.Union(b.counts.Keys))
			{
				c[symbol] = Math.Max(a.GetCount(symbol), b.GetCount(symbol));
			}
			return new Molecule(c);
		}

		/// <summary>The atoms a has more than b, and the atoms b has more than a.</summary>
		public static Tuple<Molecule, Molecule> GetDifferences(Molecule a, Molecule b)
		{
			var ab = new Dictionary<string, int>();
			var ba = new Dictionary<string, int>();
			foreach (string symbol in a.counts.Keys.Union(b.counts.Keys))
			{
				int d = a.GetCount(symbol) - b.GetCount(symbol);
				if (d > 0) ab[symbol] = d;
				if (d < 0) ba[symbol] = -d;
			}
			return Tuple.Create(new Molecule(ab), new Molecule(ba));
		}

		/// <summary>
		/// The isotope pattern: masses, ascending, and their abundances, which sum to 1. Masses
		/// closer than the resolution are merged into their abundance-weighted mean; the heavy
		/// isotope symbols count as pure.
		/// </summary>
		public double[][] GetIsotopeDistribution(double resolution)
		{
			double[][] result = {new[] {0.0}, new[] {1.0}};
			foreach (var kv in counts)
			{
				ChemElement e = ChemElement.Elements.FirstOrDefault(x => x.Symbol == kv.Key);
				double[][] element = e != null
					? new[] {e.IsotopeMasses, e.IsotopeAbundances}
					: new[] {new[] {new Molecule(kv.Key + "1").MonoIsotopicMass}, new[] {1.0}};
				double[][] power = element;
				for (int n = kv.Value; n > 0; n >>= 1)
				{
					if ((n & 1) == 1) result = Convolute(result, power, resolution, 1e-12);
					if (n > 1) power = Convolute(power, power, resolution, 1e-12);
				}
			}
			return result;
		}

		/// <summary>
		/// The pattern of the sum of two molecules (or of a measured pattern and the atoms added to
		/// it): every pair of peaks gives the sum of the masses with the product of the
		/// abundances. Masses closer than the bin width are merged into their weighted mean, and
		/// abundances below the threshold are dropped.
		/// </summary>
		public static double[][] Convolute(double[][] a, double[][] b, double binWidth, double threshold)
		{
			double[] masses = null;
			double[] weights = null;
			ConvoluteWithoutErrors(a[0], a[1], b[0], b[1], binWidth, threshold, ref masses, ref weights);
			return new[] {masses, weights};
		}

		/// <summary>Convolute on the masses and abundances given separately; the result goes to masses and weights.</summary>
		public static void ConvoluteWithoutErrors(double[] masses1, double[] weights1, double[] masses2, double[] weights2,
			double binWidth, double threshold, ref double[] masses, ref double[] weights)
		{
			var sums = new List<Tuple<double, double>>();
			for (int i = 0; i < masses1.Length; i++)
			{
				for (int j = 0; j < masses2.Length; j++)
				{
					sums.Add(Tuple.Create(masses1[i] + masses2[j], weights1[i] * weights2[j]));
				}
			}
			sums.Sort((x, y) => x.Item1.CompareTo(y.Item1));
			var m = new List<double>();
			var w = new List<double>();
			int k = 0;
			while (k < sums.Count)
			{
				double start = sums[k].Item1;
				double sw = 0, smw = 0;
				for (; k < sums.Count && sums[k].Item1 - start < binWidth; k++)
				{
					sw += sums[k].Item2;
					smw += sums[k].Item1 * sums[k].Item2;
				}
				if (sw >= threshold && sw > 0)
				{
					m.Add(smw / sw);
					w.Add(sw);
				}
			}
			masses = m.ToArray();
			weights = w.ToArray();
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
