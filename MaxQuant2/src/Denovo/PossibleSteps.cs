/*
 * Precomputes, from a spectrum's fragment masses, every residue step that links one peak to
 * another, plus the steps that open and close the peptide at its two ends. The constructor runs
 * three independent passes: internal forward one- and two-steps and backward one-steps for each
 * peak, then first steps, then last steps. In each pass one-steps are built before two-steps,
 * because a two-step is dropped when one of its residues is already a valid one-step. Every step
 * set is a group of parallel arrays: the residue or residue-pair index, a link score, the matched
 * target peak and, for end steps, a bool flag.
 */
using System;
using System.Collections.Generic;
using MsLib.Mol;
using BasicLib.Util;

namespace MaxQuant2.Denovo
{
	public class PossibleSteps
	{
		/// <summary>
		/// Indexed by fragment peak: oneSteps[i][k] is an index into ds.aamass, oneStepScores[i][k]
		/// its link score and oneStepTargets[i][k] the peak it reaches; the two-step arrays use the
		/// same layout with indices into ds.dimass.
		/// </summary>
		internal int[][] oneSteps;
		internal double[][] oneStepScores;
		internal int[][] oneStepTargets;
		internal int[][] twoSteps;
		internal double[][] twoStepScores;
		internal int[][] twoStepTargets;

		/// <summary>
		/// Same layout as the forward one-steps, but each step subtracts a residue mass from peak i
		/// and lands on a lighter peak.
		/// </summary>
		internal int[][] backOneSteps;
		internal double[][] backOneStepScores;
		internal int[][] backOneStepTargets;

		/// <summary>
		/// Flat arrays, since there is one start. When the flag is false the index refers to
		/// ds.aamassNterm, measured from a bare proton; when true it refers to ds.aamassCterm,
		/// measured from O + 2H + proton.
		/// </summary>
		internal int[] firstOneSteps;
		internal double[] firstOneStepScores;
		internal int[] firstOneStepTargets;
		internal bool[] firstOneStepIsy;

		internal int[] firstTwoSteps;
		internal double[] firstTwoStepScores;
		internal int[] firstTwoStepTargets;
		internal bool[] firstTwoStepIsy;

		/// <summary>
		/// When the flag is false the index refers to ds.aamassCterm, ending at peptideMass - O -
		/// 2H + proton; when true it refers to ds.aamassNterm, ending at peptideMass + proton.
		/// </summary>
		internal int[] lastOneSteps;
		internal double[] lastOneStepScores;
		internal int[] lastOneStepTargets;
		internal bool[] lastOneStepIsy;

		internal int[] lastTwoSteps;
		internal double[] lastTwoStepScores;
		internal int[] lastTwoStepTargets;
		internal bool[] lastTwoStepIsy;

		public PossibleSteps(
			SpecInfo si, 
			DenovoScore ds)
		{
			// The three passes write disjoint fields and read only si and ds, so their relative
			// order does not change the result.
			CalcPossibleInternalSteps(si, ds);
			CalcPossibleFirstSteps(si, ds);
			CalcPossibleLastSteps(si, ds);
		}

		// internal one and two steps: a one step should be between
		// the first peak and peptideMass - 50; a two step should be
		// between the first peak and peptideMass - 100
		private void CalcPossibleInternalSteps(SpecInfo si, DenovoScore ds)
		{
			// find all the possible moves from each node
			int len = si.fragmentMasses.Length;
			oneSteps = new int[len][];
			oneStepScores = new double[len][];
			oneStepTargets = new int[len][];
			twoSteps = new int[len][];
			twoStepScores = new double[len][];
			twoStepTargets = new int[len][];

			backOneSteps = new int[len][];
			backOneStepScores = new double[len][];
			backOneStepTargets = new int[len][];

			// Example with peptideMass 1200: a peak at 500 gets one-, two- and back-steps; a peak
			// at 1120 gets one- and back-steps but no two-steps; a peak at 40 gets no back-steps.
			for (int i = 0; i < len; ++i)
			{
				// stay within these boundaries
				if (si.fragmentMasses[i] >= si.peptideMass - 50)
				{
					oneSteps[i] = new int[0];
					oneStepScores[i] = new double[0];
					oneStepTargets[i] = new int[0];
				}
				else
				{
					// Steps are appended in ascending residue index, so oneSteps[i] is already
					// sorted for the binary search in GetPossibleTwoSteps.
					oneSteps[i] = GetPossibleInternalOneSteps(si, ds, i, out oneStepScores[i], out oneStepTargets[i]);
				}

				if (si.fragmentMasses[i] >= si.peptideMass - 100)
				{
					twoSteps[i] = new int[0];
					twoStepScores[i] = new double[0];
					twoStepTargets[i] = new int[0];
				}
				else
				{
					// Needs oneSteps[i] from this same iteration. Any peak that reaches this
					// branch is below peptideMass - 100 and so also had its one-steps computed.
					twoSteps[i] = GetPossibleTwoSteps(si, ds, oneSteps[i], i, out twoStepScores[i], out twoStepTargets[i]);
				}

				// Back-steps need room below the peak, so peaks at 50 or lower get empty arrays.
				if (si.fragmentMasses[i] <= 50)
				{
					backOneSteps[i] = new int[0];
					backOneStepScores[i] = new double[0];
					backOneStepTargets[i] = new int[0];
				}
				else
				{
					backOneSteps[i] = GetPossibleBackOneSteps(si, ds, i, out backOneStepScores[i], out backOneStepTargets[i]);
				}
			}
		}

		// discriminate the nterminal from the cterminal case
		private void CalcPossibleFirstSteps(SpecInfo si, DenovoScore ds)
		{
			firstOneSteps = GetPossibleFirstOneSteps(si, ds, out firstOneStepScores, out firstOneStepTargets, out firstOneStepIsy);
			// firstOneSteps must be computed first; a sorted copy is passed for the binary
			// search.
			int[] sortedFirstOneSteps = (int[])firstOneSteps.Clone();
			Array.Sort(sortedFirstOneSteps);
			firstTwoSteps = GetPossibleFirstTwoSteps(si, ds, sortedFirstOneSteps, out firstTwoStepScores, out firstTwoStepTargets, out firstTwoStepIsy);
		}

		// discriminate the nterminal from the cterminal case
		private void CalcPossibleLastSteps(SpecInfo si, DenovoScore ds)
		{
			lastOneSteps = GetPossibleLastOneSteps(si, ds, out lastOneStepScores, out lastOneStepTargets, out lastOneStepIsy);
			// Concatenating the Cterm and Nterm loops leaves lastOneSteps unsorted; sorting a copy
			// keeps it aligned with its score, target and flag arrays.
			int[] sortedLastOneSteps = (int[])lastOneSteps.Clone();
			Array.Sort(sortedLastOneSteps);
			lastTwoSteps = GetPossibleLastTwoSteps(si, ds, sortedLastOneSteps, out lastTwoStepScores, out lastTwoStepTargets, out lastTwoStepIsy);
		}

		/// <summary>
		/// For each residue pair i, adds peak index's pair mean to get a target mass, takes the
		/// nearest fragment peak and keeps the step only if MassMatch accepts it. possibleOneSteps
		/// must be sorted.
		/// </summary>
		private static int[] GetPossibleTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps, int index,
			out double[] linkScores, out int[] targets)
		{
			List<int> steps = new List<int>();
			List<int> targs = new List<int>();
			List<double> linkScs = new List<double>();
			for (int i = 0; i < ds.dimass.Length; ++i)
			{
				int[][] ind = ds.diind[i];
				bool allPossible = true;
				// A pair is rejected as soon as either member of any listed combination is already
				// a one-step from this node; only pairs with no member reachable in a single step
				// survive.
				foreach (int[] pair in ind)
				{
					if (Array.BinarySearch(possibleOneSteps, pair[0]) >= 0)
					{
						allPossible = false;
						break;
					}
					if (Array.BinarySearch(possibleOneSteps, pair[1]) >= 0)
					{
						allPossible = false;
						break;
					}
				}
				if (!allPossible)
					continue;
				// Example: peak 500 plus a pair mean of 250 gives 750, kept only if it is no more
				// than peptideMass - 50.
				double targetVal = si.fragmentMasses[index] + ArrayUtils.Mean(ds.dimass[i]);
				if (targetVal > si.peptideMass - 50)
					continue;
				int closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, targetVal);
				if (!si.MassMatch(si.fragmentMasses[closestInd], targetVal, index, closestInd))
					continue;
				// Link score is the average intensity score of the two peaks plus a flat two-step
				// bonus, e.g. (2 + 4) / 2 + 1 = 4.
				double closestScore = 0.5 * (si.intensityScores[index] + si.intensityScores[closestInd]) + ds.twoStepScore;
				steps.Add(i);
				targs.Add(closestInd);
				linkScs.Add(closestScore);
			}
			linkScores = linkScs.ToArray();
			targets = targs.ToArray();
			return steps.ToArray();
		}

		private static int[] GetPossibleLastTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps,
			out double[] linkScores, out int[] targets, out bool[] isY)
		{
			// Two candidate end masses: peptideMass less O + 2H plus a proton, and peptideMass
			// plus a proton; each pair is tested against both and can yield two entries.
			double target = si.peptideMass - MolUtil.MassO - 2 * MolUtil.MassH + MolUtil.MassProton;
			double target2 = si.peptideMass + MolUtil.MassProton;
			List<int> steps = new List<int>();
			List<int> targs = new List<int>();
			List<double> linkScs = new List<double>();
			List<bool> isYs = new List<bool>();
			// Without a precursor mass the end masses are unknown, so all outputs stay empty.
			if (si.hasPrecursorMass)
			{
				for (int i = 0; i < ds.dimass.Length; ++i)
				{
					int[][] ind = ds.diind[i];
					bool allPossible = true;
					foreach (int[] pair in ind)
					{
						if (Array.BinarySearch(possibleOneSteps, pair[0]) >= 0)
						{
							allPossible = false;
							break;
						}
						if (Array.BinarySearch(possibleOneSteps, pair[1]) >= 0)
						{
							allPossible = false;
							break;
						}
					}
					if (!allPossible)
						continue;
					// Steps back from the end mass by the pair mean; only the matched peak's
					// intensity counts, plus termScore.
					double targetVal = target - ArrayUtils.Mean(ds.dimass[i]);
					int closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, targetVal);
					if (si.MassMatch(si.fragmentMasses[closestInd], targetVal, closestInd, closestInd))
					{
						steps.Add(i);
						targs.Add(closestInd);
						linkScs.Add(ds.termScore + 0.5 * si.intensityScores[closestInd] + ds.twoStepScore);
						isYs.Add(false);				
					}
					// Same pair tested against the second end mass; a match there is flagged true.
					targetVal = target2 - ArrayUtils.Mean(ds.dimass[i]);
					closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, targetVal);
					if (si.MassMatch(si.fragmentMasses[closestInd], targetVal, closestInd, closestInd))
					{
						steps.Add(i);
						targs.Add(closestInd);
						linkScs.Add(ds.termScore + 0.5 * si.intensityScores[closestInd] + ds.twoStepScore);
						isYs.Add(true);
					}
				}
			}
			linkScores = linkScs.ToArray();
			targets = targs.ToArray();
			isY = isYs.ToArray();
			return steps.ToArray();
		}

		/// <summary>
		/// Mirror of GetPossibleLastTwoSteps for the start: the pair mean is added to a start mass
		/// instead of subtracted from an end mass.
		/// </summary>
		private static int[] GetPossibleFirstTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps,
			out double[] linkScores, out int[] targets, out bool[] isY)
		{
			// Two start masses: a bare proton (flag false) and O + 2H + proton (flag true).
			double targetn = MolUtil.MassProton;
			double targetc = MolUtil.MassO + 2 * MolUtil.MassH + MolUtil.MassProton;
			List<int> steps = new List<int>();
			List<int> targs = new List<int>();
			List<double> linkScs = new List<double>();
			List<bool> isYs = new List<bool>();
			if (si.hasPrecursorMass)
			{
				for (int i = 0; i < ds.dimass.Length; ++i)
				{
					int[][] ind = ds.diind[i];
					bool allPossible = true;
					foreach (int[] pair in ind)
					{
						if (Array.BinarySearch(possibleOneSteps, pair[0]) >= 0)
						{
							allPossible = false;
							break;
						}
						if (Array.BinarySearch(possibleOneSteps, pair[1]) >= 0)
						{
							allPossible = false;
							break;
						}
					}
					if (!allPossible)
						continue;
					double targetVal = targetn + ArrayUtils.Mean(ds.dimass[i]);
					int closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, targetVal);
					if (si.MassMatch(si.fragmentMasses[closestInd], targetVal, closestInd, closestInd))
					{
						steps.Add(i);
						targs.Add(closestInd);
						linkScs.Add(ds.termScore + 0.5 * si.intensityScores[closestInd] + ds.twoStepScore);
						isYs.Add(false);
					}
					targetVal = targetc + ArrayUtils.Mean(ds.dimass[i]);
					closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, targetVal);
					if (si.MassMatch(si.fragmentMasses[closestInd], targetVal, closestInd, closestInd))
					{
						steps.Add(i);
						targs.Add(closestInd);
						linkScs.Add(ds.termScore + 0.5 * si.intensityScores[closestInd] + ds.twoStepScore);
						isYs.Add(true);
					}
				}
			}
			linkScores = linkScs.ToArray();
			targets = targs.ToArray();
			isY = isYs.ToArray();
			return steps.ToArray();
		}

		/// <summary>
		/// Finds residues whose mass, subtracted from peak index, lands on another peak; the score
		/// is the same two-peak average plus ds.oneStepScore as for forward steps.
		/// </summary>
		private static int[] GetPossibleBackOneSteps(SpecInfo si, DenovoScore ds, int index,
			out double[] linkScores, out int[] targets)
		{
			List<int> steps = new List<int>();
			List<int> targs = new List<int>();
			List<double> linkScs = new List<double>();
			for (int j = 0; j < ds.aamass.Length; ++j)
			{
				// Example: peak 300 minus a residue mean of 128 gives 172; targets below 50 are
				// skipped.
				double targetVal = si.fragmentMasses[index] - ArrayUtils.Mean(ds.aamass[j]);
				if (targetVal < 50)
					continue;
				int closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, targetVal);
				if (si.MassMatch(si.fragmentMasses[closestInd], targetVal, index, closestInd))
				{
					steps.Add(j);
					targs.Add(closestInd);
					linkScs.Add(0.5 * (si.intensityScores[index] + si.intensityScores[closestInd]) + ds.oneStepScore);
				}
			}
			linkScores = linkScs.ToArray();
			targets = targs.ToArray();
			return steps.ToArray();
		}

		/// <summary>
		/// For each residue j, adds its mean mass to peak index, takes the closest fragment peak
		/// and keeps j when MassMatch accepts the pair of peaks.
		/// </summary>
		private static int[] GetPossibleInternalOneSteps(SpecInfo si, DenovoScore ds, int index,
			out double[] linkScores, out int[] targets)
		{
			List<int> steps = new List<int>();
			List<int> targs = new List<int>();
			List<double> linkScs = new List<double>();
            for (int j = 0; j < ds.aamass.Length; ++j)
            {
                double targetVal = si.fragmentMasses[index] + ArrayUtils.Mean(ds.aamass[j]);
				// Targets closer than 50 to peptideMass are left for the last-step search.
				if (targetVal > si.peptideMass - 50)
					continue;
				int closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, targetVal);
				if (si.MassMatch(si.fragmentMasses[closestInd], targetVal, index, closestInd))
				{
					steps.Add(j);
					targs.Add(closestInd);
					// Example: intensity scores 3 and 5 with oneStepScore 0.5 give 0.5 * 8 + 0.5 =
					// 4.5.
					linkScs.Add(0.5 * (si.intensityScores[index] + si.intensityScores[closestInd]) + ds.oneStepScore);
				}
			}
			linkScores = linkScs.ToArray();
			targets = targs.ToArray();
			return steps.ToArray();
		}

		/// <summary>
		/// Finds single residues that end the peptide, testing Cterm residues against one end mass
		/// and Nterm residues against the other, so step indices refer to different arrays
		/// depending on the flag.
		/// </summary>
		private static int[] GetPossibleLastOneSteps(SpecInfo si, DenovoScore ds, 
			out double[] linkScores, out int[] targets, out bool[] isY)
		{
			List<int> steps = new List<int>();

			double target = si.peptideMass - MolUtil.MassO - 2 * MolUtil.MassH + MolUtil.MassProton;
			double targetb = si.peptideMass + MolUtil.MassProton;

			List<int> targs = new List<int>();
			List<double> linkScs = new List<double>();
			List<bool> isYs = new List<bool>();
			if (si.hasPrecursorMass)
			{
				for (int i = 0; i < ds.aamassCterm.Length; ++i)
				{
					double options = target - ArrayUtils.Mean(ds.aamassCterm[i]);
					int closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, options);
					if (si.MassMatch(si.fragmentMasses[closestInd], options, closestInd, closestInd))
					{
						isYs.Add(false);
						steps.Add(i);
						targs.Add(closestInd);
						// Terminal link scores use only the matched peak's intensity, plus
						// termScore and the terminal one-step bonus.
						linkScs.Add(ds.termScore + 0.5 * si.intensityScores[closestInd] + ds.oneStepScoreCterm);
					}
				}
				for (int i = 0; i < ds.aamassNterm.Length; ++i)
				{
					double options = targetb - ArrayUtils.Mean(ds.aamassNterm[i]);
					int closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, options);
					if (si.MassMatch(si.fragmentMasses[closestInd], options, closestInd, closestInd))
					{
						isYs.Add(true);
						steps.Add(i);
						targs.Add(closestInd);
						linkScs.Add(ds.termScore + 0.5 * si.intensityScores[closestInd] + ds.oneStepScoreNterm);
					}
				}
			}
			linkScores = linkScs.ToArray();
			targets = targs.ToArray();
			isY = isYs.ToArray();
			return steps.ToArray();
		}

		/// <summary>
		/// Finds single residues that start the peptide: Nterm residue masses are added to a
		/// proton, Cterm residue masses to O + 2H + proton.
		/// </summary>
		private static int[] GetPossibleFirstOneSteps(SpecInfo si, DenovoScore ds,
			out double[] linkScores, out int[] targets, out bool[] isY)
		{
			List<int> steps = new List<int>();

			double targetn = MolUtil.MassProton;
			double targetc = MolUtil.MassO + 2 * MolUtil.MassH + MolUtil.MassProton;

			List<int> targs = new List<int>();
			List<double> linkScs = new List<double>();
			List<bool> isYs = new List<bool>();
			if (si.hasPrecursorMass)
			{
				for (int i = 0; i < ds.aamassNterm.Length; ++i)
				{
					double options = targetn + ArrayUtils.Mean(ds.aamassNterm[i]);
					int closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, options);
					if (si.MassMatch(si.fragmentMasses[closestInd], options, closestInd, closestInd))
					{
						isYs.Add(false);
						steps.Add(i);
						targs.Add(closestInd);
						linkScs.Add(ds.termScore + 0.5 * si.intensityScores[closestInd] + ds.oneStepScoreNterm);
					}
				}
				for (int i = 0; i < ds.aamassCterm.Length; ++i)
				{
					// Same test as the Nterm loop but from the heavier start mass; matches are
					// flagged true and scored with oneStepScoreCterm.
					double options = targetc + ArrayUtils.Mean(ds.aamassCterm[i]);
					int closestInd = ArrayUtils.ClosestIndex(si.fragmentMasses, options);
					if (si.MassMatch(si.fragmentMasses[closestInd], options, closestInd, closestInd))
					{
						isYs.Add(true);
						steps.Add(i);
						targs.Add(closestInd);
						linkScs.Add(ds.termScore + 0.5 * si.intensityScores[closestInd] + ds.oneStepScoreCterm);
					}
				}
			}
			linkScores = linkScs.ToArray();
			targets = targs.ToArray();
			isY = isYs.ToArray();
			return steps.ToArray();
		}
	}
}
