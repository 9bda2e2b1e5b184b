// Stand-in for MsLib.Mol.LabelCombinations of the maker's library, which can't be had: for two label
// states of a peptide (sets of stable isotope labels, such as Arg10 and Lys8), every partition of
// up to maxLabeledAa labeled residues over the labeled amino acids, and for each the atoms that
// one state has and the other lacks. Adding Diff2 to the first state and Diff1 to the second gives
// the two the same composition, so their isotope patterns can be compared.
using System;
using System.Collections.Generic;
using System.Linq;
using MsLib.Data;

namespace MsLib.Mol
{
	public class LabelCombinations
	{
		/// <summary>The heavy atoms each label puts in and the light atoms they replace.</summary>
		private static readonly Dictionary<string, string[]> labelAtoms = new Dictionary<string, string[]>
		{
			{"Arg6", new[] {"Cx6", "C6"}}, {"Arg10", new[] {"Cx6Nx4", "C6N4"}}, {"Lys4", new[] {"Hx4", "H4"}},
			{"Lys6", new[] {"Cx6", "C6"}}, {"Lys8", new[] {"Cx6Nx2", "C6N2"}}
		};

		private readonly IList<string> labels1;
		private readonly IList<string> labels2;
		private readonly IList<char> aaLetters;
		private readonly List<int[]> partitions = new List<int[]>();
		private readonly List<Molecule[]> diffs = new List<Molecule[]>();

		/// <summary>Combinations of the unlabeled state and the labels given.</summary>
		public LabelCombinations(IList<string> labels, int maxLabeledAa, IList<char> aaLetters)
			: this(new string[0], labels, maxLabeledAa, aaLetters)
		{
		}

		public LabelCombinations(IList<string> labels1, IList<string> labels2, int maxLabeledAa, IList<char> aaLetters)
		{
			this.labels1 = labels1;
			this.labels2 = labels2;
			this.aaLetters = aaLetters;
			int[] labeled = labels1.Concat(labels2).Select(Residue).Distinct().Select(aaLetters.IndexOf).Where(i => i >= 0).ToArray();
			Enumerate(labeled, 0, new int[aaLetters.Count], 0, maxLabeledAa);
			foreach (int[] p in partitions)
			{
				diffs.Add(new[] {CalcDiff1(p), CalcDiff2(p)});
			}
			MaxMassDiff = diffs.Count == 0 ? 0 : diffs.Max(d => Math.Abs(d[1].MonoIsotopicMass - d[0].MonoIsotopicMass));
		}

		private void Enumerate(int[] labeled, int pos, int[] counts, int sum, int max)
		{
			if (pos == labeled.Length)
			{
				if (sum > 0) partitions.Add((int[]) counts.Clone());
				return;
			}
			for (int n = 0; sum + n <= max; n++)
			{
				counts[labeled[pos]] = n;
				Enumerate(labeled, pos + 1, counts, sum + n, max);
			}
			counts[labeled[pos]] = 0;
		}

		private static char Residue(string label)
		{
			LabelModification l = LabelModification.GetLabelByName(label);
			if (l != null) return l.Aa;
			return Tables.Modifications.TryGetValue(label, out Modification m) && m.AaCount > 0 ? m.GetAaAt(0) : '\0';
		}

		public int PartitionCount
		{
			get { return partitions.Count; }
		}

		/// <summary>The largest mass difference between the two states over all partitions.</summary>
		public double MaxMassDiff { get; }

		/// <summary>The count of each amino acid, in the order of the letters given, of partition i.</summary>
		public int[] GetPartition(int i)
		{
			return partitions[i];
		}

		public double[][] GetIsotopeDistribution1(int i)
		{
			return diffs[i][0].GetIsotopeDistribution(0.2);
		}

		public double[][] GetIsotopeDistribution2(int i)
		{
			return diffs[i][1].GetIsotopeDistribution(0.2);
		}

		/// <summary>The atoms the first state has and the second lacks, for the counts of labeled amino acids.</summary>
		public Molecule CalcDiff1(IList<int> counts)
		{
			return Differences(counts).Item1;
		}

		/// <summary>The atoms the second state has and the first lacks.</summary>
		public Molecule CalcDiff2(IList<int> counts)
		{
			return Differences(counts).Item2;
		}

		private Tuple<Molecule, Molecule> Differences(IList<int> counts)
		{
			Molecule heavy1 = Atoms(labels1, counts, 0), light1 = Atoms(labels1, counts, 1);
			Molecule heavy2 = Atoms(labels2, counts, 0), light2 = Atoms(labels2, counts, 1);
			return Molecule.GetDifferences(Molecule.Sum(heavy1, light2), Molecule.Sum(heavy2, light1));
		}

		/// <summary>The heavy (which 0) or replaced light (which 1) atoms of the labels for the counts.</summary>
		private Molecule Atoms(IList<string> labels, IList<int> counts, int which)
		{
			var result = new Molecule("");
			foreach (string label in labels)
			{
				int i = aaLetters.IndexOf(Residue(label));
				if (i < 0 || i >= counts.Count || !labelAtoms.ContainsKey(label)) continue;
				for (int n = 0; n < counts[i]; n++)
				{
					result = Molecule.Sum(result, new Molecule(labelAtoms[label][which]));
				}
			}
			return result;
		}
	}
}
