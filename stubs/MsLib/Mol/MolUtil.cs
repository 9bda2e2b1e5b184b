// Stand-in for MsLib.Mol.MolUtil of the maker's library, which can't be had: monoisotopic masses
// of atoms and formulas, and conversion between neutral mass and m/z.
using System;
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
		public const double MassC = 12.0;
		public const double MassN = 14.0030740048;
		public const double MassS = 31.97207100;
		public const double MassP = 30.97376163;
		public const double MassElectron = 0.00054857990946;

		/// <summary>
		/// The mass difference of 13C and 12C, the spacing of isotope peaks of organic molecules.
		/// </summary>
		public const double C13C12Diff = 1.0033548378;

		/// <summary>
		/// Whether two masses lie within the tolerance, in ppm of the first where inPpm, else in Dalton.
		/// </summary>
		public static bool MassMatch(double m1, double m2, double tolerance, bool inPpm)
		{
			double bound = inPpm ? tolerance * 1e-6 * m1 : tolerance;
			return System.Math.Abs(m1 - m2) <= bound;
		}

		/// <summary>
		/// The isotope pattern of an average peptide (averagine, C4.9384 H7.7583 N1.3577 O1.4773
		/// S0.0417 per 111.1254 Da) of the monoisotopic mass: masses from the given one up and their
		/// abundances, relative to the most abundant (maxOne) or summing to 1.
		/// </summary>
		public static double[][] GetAverageIsotopePattern(double mass, bool maxOne)
		{
			double n = Math.Max(mass, 0) / 111.1254;
			var formula = string.Format("C{0}H{1}N{2}O{3}S{4}", (int) Math.Round(4.9384 * n), (int) Math.Round(7.7583 * n),
				(int) Math.Round(1.3577 * n), (int) Math.Round(1.4773 * n), (int) Math.Round(0.0417 * n));
			double[][] pattern = new Molecule(formula).GetIsotopeDistribution(0.2);
			double shift = mass - pattern[0][0];
			double max = 0;
			foreach (double w in pattern[1]) max = Math.Max(max, w);
			for (int i = 0; i < pattern[0].Length; i++)
			{
				pattern[0][i] += shift;
				if (maxOne) pattern[1][i] /= max;
			}
			return pattern;
		}

		/// <summary>The amino acids that the labels (names such as "Arg10") put heavy atoms in.</summary>
		public static AminoAcid[] CalcAllAas(IList<string[]> labels)
		{
			var result = new List<AminoAcid>();
			foreach (string[] state in labels)
			{
				foreach (string label in state)
				{
					MsLib.Data.LabelModification l = MsLib.Data.LabelModification.GetLabelByName(label);
					AminoAcid aa = l != null ? AminoAcid.FromLetter(l.Aa) : null;
					if (aa != null && !result.Contains(aa)) result.Add(aa);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// How far the isotope peak of the given index lies above the monoisotopic one for a peptide of
		/// the mass: the index times the averagine-weighted isotope spacing (13C, 15N, 34S and 18O shifts
		/// in their natural proportions).
		/// </summary>
		public static double GetAverageDifferenceToMonoisotope(double mass, int isotopeIndex)
		{
			return isotopeIndex * 1.00235;
		}

		/// <summary>
		/// Removes the isotope peaks of a centroided spectrum: a peak that lies one isotope spacing
		/// (over charge 1 to parentCharge) above a more intense peak, within the tolerance, is dropped.
		/// </summary>
		public static MsLib.Data.Spectrum Deisotope(MsLib.Data.Spectrum spectrum, double tolerance, bool inPpm, int parentCharge)
		{
			int n = spectrum.Count;
			bool[] drop = new bool[n];
			int maxCharge = System.Math.Max(1, parentCharge);
			for (int i = 0; i < n; i++)
			{
				for (int j = i + 1; j < n; j++)
				{
					double diff = spectrum.masses[j] - spectrum.masses[i];
					if (diff > C13C12Diff + 0.1) break;
					if (spectrum.intensities[j] >= spectrum.intensities[i]) continue;
					for (int z = 1; z <= maxCharge; z++)
					{
						if (MassMatch(spectrum.masses[i] + C13C12Diff / z, spectrum.masses[j], tolerance, inPpm)) drop[j] = true;
					}
				}
			}
			List<double> masses = new List<double>();
			List<float> intensities = new List<float>();
			for (int i = 0; i < n; i++)
			{
				if (drop[i]) continue;
				masses.Add(spectrum.masses[i]);
				intensities.Add(spectrum.intensities[i]);
			}
			return new MsLib.Data.Spectrum(masses.ToArray(), intensities.ToArray());
		}

		/// <summary>
		/// What a b ion weighs beyond its residues and the hydrogen at its N-terminus: that hydrogen
		/// goes, so a singly charged b ion stands at the residues plus one proton.
		/// </summary>
		public const double BIonMassOffset = -MassH;

		private static readonly Dictionary<string, double> elementMasses = new Dictionary<string, double>
		{
			{"H", MassH}, {"C", MassC}, {"N", MassN}, {"O", MassO}, {"S", MassS},
			{"P", MassP}, {"Se", 79.9165213},
			{"Hx", 2.0141017778}, {"Cx", 13.0033548378}, {"Nx", 15.0001088982}, {"Ox", 17.9991610}
		};

		/// <summary>
		/// How often the amino acid stands in the sequence.
		/// </summary>
		public static int CountAas(string sequence, char aa)
		{
			int n = 0;
			foreach (char c in sequence)
				if (c == aa) n++;
			return n;
		}

		/// <summary>
		/// How far the mass lies from the mass that a peptide of the same nominal mass has on
		/// average, 1.000495 Da per nominal Dalton.
		/// </summary>
		public static double GetMassDeficit(double mass)
		{
			const double averagePeptideMassPerDalton = 1.000495;
			return mass - Math.Round(mass / averagePeptideMassPerDalton) * averagePeptideMassPerDalton;
		}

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
