/*
 * Holds one candidate de novo sequence as a chain of fragment-peak indices in `Nodes`, joined by
 * residue links. Each link is a single residue or an unresolved two-residue step. Optional start
 * and end links run from the first or last node out to a peptide terminus with no peak beyond it.
 * A path is made by a constructor, grown with `Add`, optionally closed with `AddLast`, and then
 * scored by `CalcAdditionalScores`. That call sets complement, protease, a2 and precursor-mass
 * results and picks the orientation `isY`. `TotalScore`, `GetSequence` and the terminal-mass
 * getters read those results, so `CalcAdditionalScores` must run before them. `Clone` copies the
 * lists so branches can grow independently.
 */
using System;
using System.Collections.Generic;
using BasicLib.Util;
using MsLib.Enums;
using MsLib.Mol;

namespace MaxQuant2.Denovo
{
	public class SequencePath : ICloneable
	{
		/// <summary>
		/// Adding this offset to the summed mass of the first two N-terminal residues gives the
		/// singly protonated a2 ion mass, which is the b2 mass less CO.
		/// </summary>
		private static readonly double a2Offset = MolUtil.MassProton - MolUtil.MassC - MolUtil.MassO;
		private bool isYEnd;
		private bool isTwoStepStart;
		private double linkScoreStart;
		/// <summary>
		/// Set by `CloseStartTwoStep` when a complement peak shows which two residues form the
		/// start two-step; otherwise null.
		/// </summary>
		private ResolvedTwoStep resolvedTwoStepStart;
		private bool isTwoStepEnd;
		private double linkScoreEnd;
		private ResolvedTwoStep resolvedTwoStepEnd;
		private double complementScore;
		private double proteaseScore;
		private double a2Score;

		/// <summary>
		/// True when the path is read as a y series running from C- to N-terminus.
		/// `CalcComplementScore` recomputes it, and it decides which end is the C-terminus and
		/// whether `GetSequence` reverses the residues.
		/// </summary>
		private bool isY = true;
		/// <summary>
		/// -1 means no start link. The same convention applies to `aaIndEnd`, and the checks in
		/// `HasStart`, `StepCount`, `CheckProteinMass` and the sequence builders depend on it.
		/// </summary>
		private int aaIndStart = -1;
		private int aaIndEnd = -1;
		/// <summary>
		/// These four lists run in parallel, one entry per internal step, and step e links
		/// `Nodes[e]` to `Nodes[e + 1]`. Both constructors and `Add` keep `Nodes.Count` equal to
		/// `aaInds.Count + 1`. `resolvedTwoSteps` is filled only by `CloseInternalTwoSteps`.
		/// </summary>
		private List<int> aaInds = new List<int>();
		private List<bool> isTwoStep = new List<bool>();
		private List<double> linkScores = new List<double>();
		private List<ResolvedTwoStep> resolvedTwoSteps = new List<ResolvedTwoStep>();

		/// <summary>
		/// Holds NaN unless both terminal links exist. In that case it is the precursor mass minus
		/// the nearest theoretical peptide mass.
		/// </summary>
		private double massError;
		private bool wrongMass;
		public bool IsYStart { get; private set; }
		/// <summary>
		/// Used by `Clone`, which fills every member through an object initializer.
		/// </summary>
		private SequencePath()
		{
			Nodes = new List<int>();
		}

		public List<int> Nodes { get; private set; }		

		/// <summary>
		/// Starts a path with one internal single-residue step between two peaks and no terminal
		/// links.
		/// </summary>
		public SequencePath(int node, int linkWhich, double linkScore, int targetNode)
		{
			Nodes = new List<int> { node, targetNode };
			isTwoStep.Add(false);
			aaInds.Add(linkWhich);
			linkScores.Add(linkScore);
			SumScore = linkScore;
		}

		/// <summary>
		/// Starts a path at a terminal link that reaches `targetNode` from outside the spectrum.
		/// `isy` fixes how that link's residue is looked up.
		/// </summary>
		public SequencePath(int linkWhich, double linkScore, int targetNode, bool isy, bool twoStep)
		{
			Nodes = new List<int> { targetNode };
			aaIndStart = linkWhich;
			isTwoStepStart = twoStep;
			linkScoreStart = linkScore;
			IsYStart = isy;
			SumScore = linkScore;
		}

		internal double SumScore { get; private set; }

		/// <summary>
		/// Counts residues, so a two-step counts as two. Example: a single-residue start link plus
		/// internal steps [false, true] and no end link gives 1 + 1 + 2 = 4.
		/// </summary>
		internal double StepCount
		{
			get
			{
				int sc = 0;
				if (aaIndStart != -1) 
					sc += isTwoStepStart ? 2 : 1;
				if (aaIndEnd != -1)
					sc += isTwoStepEnd ? 2 : 1;
				foreach (bool s in this.isTwoStep)
					sc += s ? 2 : 1;
				return sc;
			}
		}

		/// <summary>
		/// A precursor-mass mismatch zeroes the score outright. Otherwise, subtracting log10 of the
		/// residue count lowers longer paths. Example: SumScore 5 with no bonuses and 10 residues
		/// gives 5 - 1 = 4.
		/// </summary>
		internal double TotalScore
		{
			get
			{
				if (wrongMass)
					return 0;
				return SumScore + complementScore + proteaseScore + a2Score - Math.Log10(StepCount);
			}
		}

		/// <summary>
		/// Gives the score of the most recently added link, checking the end link first, then the
		/// last internal step, then the start link.
		/// </summary>
		internal double LastScore 
		{ 
			get 
			{
				if (aaIndEnd != -1)
					return linkScoreEnd;
				return linkScores.Count > 0 ? linkScores[linkScores.Count - 1] : linkScoreStart; 
			}
		}

		/// <summary>
		/// Only `Add` increments this, so it counts internal two-steps and never the terminal ones.
		/// </summary>
		public int InternalTwoStepCount { get; private set; }

		public int TotalTwoStepCount
		{
			get
			{
				int tts = InternalTwoStepCount;
				if (aaIndStart != -1 && isTwoStepStart)
					tts++;
				if (aaIndEnd != -1 && isTwoStepEnd)
					tts++;
				return tts;
			}
		}

		internal int LastNode { get { return Nodes[Nodes.Count - 1]; } }

		public bool HasStart
		{
			get { return aaIndStart != -1; }
		}

		/// <summary>
		/// The lists are copied so that adding to the clone leaves the original unchanged. The
		/// `ResolvedTwoStep` objects themselves are shared by reference.
		/// </summary>
		public object Clone()
		{
			SequencePath spClone = new SequencePath()
			{
				Nodes = new List<int>(Nodes),
				isTwoStep = new List<bool>(isTwoStep),
				aaInds = new List<int>(aaInds),
				linkScores = new List<double>(this.linkScores),
				resolvedTwoSteps = new List<ResolvedTwoStep>(resolvedTwoSteps),
				SumScore = SumScore,
				complementScore = complementScore,
				proteaseScore = proteaseScore,
				a2Score = a2Score,
				isY = isY,
				aaIndStart = aaIndStart,
				isTwoStepStart = isTwoStepStart,
				linkScoreStart = linkScoreStart,
				IsYStart = IsYStart,
				aaIndEnd = aaIndEnd,
				isTwoStepEnd = isTwoStepEnd,
				linkScoreEnd = linkScoreEnd,
				isYEnd = isYEnd,
				resolvedTwoStepStart = resolvedTwoStepStart,
				resolvedTwoStepEnd = resolvedTwoStepEnd,
				InternalTwoStepCount = InternalTwoStepCount,
				wrongMass = wrongMass
			};

			return spClone;
		}

		/// <summary>
		/// `Nodes.BinarySearch` is used throughout the scoring, so nodes must be added in ascending
		/// index order.
		/// </summary>
		internal void Add(int linkWhich1, double linkScore, int targetNode, bool twoStep1)
		{
			aaInds.Add(linkWhich1);
			linkScores.Add(linkScore);
			Nodes.Add(targetNode);
			SumScore += linkScore;
			isTwoStep.Add(twoStep1);
			if (twoStep1)
				InternalTwoStepCount++;
		}

		/// <summary>
		/// The order matters. `CalcComplementScore` resolves the two-steps and sets `isY`, which
		/// the protease, a2 and mass checks then read. `indexCache` is keyed only by node and
		/// residue index, so it must be reused only for the same spectrum and precursor mass.
		/// </summary>
		internal void CalcAdditionalScores(SpecInfo si, PossibleSteps ps, DenovoScore ds, 
			Dictionary<Tuple<int, int>, int[][][]> indexCache, Enzyme[] enzymes,
			EnzymeMode enzymeMode, double probNorm)
		{
			CalcComplementScore(si, ds, indexCache);
			CalcProteaseScore(enzymes, enzymeMode, ds, probNorm);
			CalcA2Score(ds, si);
			CheckProteinMass(ds, si); // should be calculated last
		}

		/// <summary>
		/// Builds every theoretical peptide mass the path allows and keeps the one nearest the
		/// precursor. `wrongMass` is set when the error exceeds five times the allowed precursor
		/// error; for example, a 0.015 error against a 0.002 tolerance fails. An incomplete path
		/// returns early and leaves `wrongMass` unchanged.
		/// </summary>
		private void CheckProteinMass(DenovoScore ds, SpecInfo si)
		{
			this.massError = double.NaN;
			if (aaIndStart == -1 || aaIndEnd == -1) // can only check complete or nearly complete sequences
				return;
			// Residue masses summed with one water give the neutral peptide mass.
			double[] peptideMasses = { MolUtil.MassWater };
			// A start link read as y sits at the C-terminus, so it uses the C-terminal residue
			// table. The end link takes the opposite terminus.
			ProcessMasses(ref peptideMasses, ds, isTwoStepStart, resolvedTwoStepStart, aaIndStart, IsYStart ? 'c' : 'n');
			for (int i = 0; i < isTwoStep.Count; i++)
				ProcessMasses(ref peptideMasses, ds, isTwoStep[i], resolvedTwoSteps[i], aaInds[i], '0');
			ProcessMasses(ref peptideMasses, ds, isTwoStepEnd, resolvedTwoStepEnd, aaIndEnd, isYEnd ? 'n': 'c');
			int peptideIndex = ArrayUtils.ClosestIndex(peptideMasses, si.peptideMass);
			massError = si.peptideMass - peptideMasses[peptideIndex];
			if (!double.IsNaN(si.peptideMassError)) // if peptide mass error is NaN, don't apply
				this.wrongMass = Math.Abs(massError) > 5 * si.peptideMassError;
		}

		/// <summary>
		/// Each residue index maps to an array of alternative masses, and every alternative is
		/// combined with every mass so far. A resolved two-step adds both residues' alternatives,
		/// and an unresolved one adds the combined pair masses. Single terminal steps use
		/// terminus-specific tables, and internal ones use `aamass`.
		/// </summary>
		private static void ProcessMasses(ref double[] mass, DenovoScore ds, bool isTwoStep1, ResolvedTwoStep resolvedTwoStep1, int aaInd1, char nc0)
		{
			if (isTwoStep1)
			{
				if (resolvedTwoStep1 != null)
				{
					mass = AddMasses(mass, ds.aamass[resolvedTwoStep1.aaind1]);
					mass = AddMasses(mass, ds.aamass[resolvedTwoStep1.aaind2]);
				}
				else
					mass = AddMasses(mass, ds.dimass[aaInd1]);
			}
			else
			{
				double[] aastart;
				switch (nc0)
				{
					case 'n':
						aastart = ds.aamassNterm[aaInd1];
						break;
					case 'c':
						aastart = ds.aamassCterm[aaInd1];
						break;
					case '0':
						aastart = ds.aamass[aaInd1];
						break;
					default: throw new Exception("Never get here.");
				}
				mass = AddMasses(mass, aastart);
			}
		}

		/// <summary>
		/// Forms every pairwise sum and removes duplicates. Example: {100} with {57, 71} gives
		/// {157, 171}; adding {57, 71} again gives {214, 228, 242}, with 228 kept once.
		/// </summary>
		private static double[] AddMasses(IEnumerable<double> m1, IEnumerable<double> m2)
		{
			List<double> resMasses = new List<double>();
			foreach (double v1 in m1)
				foreach (double v2 in m2)
					resMasses.Add(v1 + v2);
			return ArrayUtils.UniqueValues(resMasses.ToArray());
		}

		/// <summary>
		/// Looks for an a2 ion from the first two N-terminal residues and awards that peak's
		/// intensity score. Nothing is awarded when the orientation leaves those residues unknown,
		/// or when the matching peak is already one of the path's nodes.
		/// </summary>
		private void CalcA2Score(DenovoScore ds, SpecInfo si)
		{
			a2Score = 0;
			double m = GetFirstTwoMasses(ds);
			if (double.IsNaN(m))
				return;
			m += a2Offset;
			int closest = ArrayUtils.ClosestIndex(si.fragmentMasses, m);
			if (Nodes.BinarySearch(closest) >= 0) // complement already has a peak in the spectrum
				return;
			if (closest >= 0 && si.MassMatch(si.fragmentMasses[closest], m, closest, closest))
			{
				double s1 = si.intensityScores[closest];
				a2Score = s1;
			}
		}

		/// <summary>
		/// Estimates the combined mass of the two N-terminal residues, averaging alternative masses
		/// and taking the median for an unresolved pair. For a y path the N-terminus is the end
		/// link, and for a b path it is the start link. The method returns NaN when that link is
		/// missing, or when the neighbouring residue is an unresolved internal two-step.
		/// </summary>
		private double GetFirstTwoMasses(DenovoScore ds)
		{
			if (this.isY)
			{
				if (aaIndEnd == -1)
					return double.NaN;
				if (isTwoStepEnd)
				{
					if (this.resolvedTwoStepEnd != null)
						return ArrayUtils.Mean(ds.aamass[resolvedTwoStepEnd.aaind1]) + ArrayUtils.Mean(ds.aamass[resolvedTwoStepEnd.aaind2]);
					return ArrayUtils.Median(ds.dimass[aaIndEnd]);
				}
				if (isTwoStep.Count == 0) // no internal steps
					return double.NaN;
				if (isTwoStep[isTwoStep.Count - 1]) // last internal step is a two-step
				{
					ResolvedTwoStep res = resolvedTwoSteps[this.isTwoStep.Count - 1];
					if (res == null)
						return double.NaN;
					return ArrayUtils.Mean(ds.aamass[res.aaind2]) + ArrayUtils.Mean(ds.aamassNterm[aaIndEnd]);
				}
				return ArrayUtils.Mean(ds.aamass[aaInds[aaInds.Count - 1]]) + ArrayUtils.Mean(ds.aamassNterm[aaIndEnd]);
			}

			if (aaIndStart == -1)
				return double.NaN;
			if (isTwoStepStart)
			{
				if (resolvedTwoStepStart != null)
					return ArrayUtils.Mean(ds.aamass[resolvedTwoStepStart.aaind1]) + ArrayUtils.Mean(ds.aamass[resolvedTwoStepStart.aaind2]);
				return ArrayUtils.Median(ds.dimass[aaIndStart]);
			}
			if (isTwoStep.Count == 0) // no internal steps
				return double.NaN;
			if (isTwoStep[0]) // first internal step is a two-step
			{
				ResolvedTwoStep res = resolvedTwoSteps[0];
				if (res == null)
					return double.NaN;
				return ArrayUtils.Mean(ds.aamass[res.aaind1]) + ArrayUtils.Mean(ds.aamassNterm[aaIndStart]);
			}
			return ArrayUtils.Mean(ds.aamass[aaInds[0]]) + ArrayUtils.Mean(ds.aamassNterm[aaIndStart]);
		}

		/// <summary>
		/// Resets all two-step resolutions first, so repeated calls do not pile up results. For
		/// each node, it adds the intensity score of a matching complement peak that is not itself
		/// on the path. It then adds the two-step bonuses and fixes the orientation.
		/// </summary>
		private void CalcComplementScore(SpecInfo si, DenovoScore ds, IDictionary<Tuple<int, int>, int[][][]> indexCache)
		{
			this.complementScore = 0;
			this.resolvedTwoStepStart = null;
			this.resolvedTwoStepEnd = null;
			this.resolvedTwoSteps.Clear();
			double sumInten = 0;
			List<int> compls = new List<int>();
			foreach (int nd in Nodes) // find peaks that don't have a complementary peak
			{
				sumInten += si.intensityScores[nd];
				int niCompl = GetComplementIndex(nd, si);
				if (niCompl >= 0)
				{
					complementScore += si.intensityScores[niCompl];
					compls.Add(niCompl);
				}
			}
			compls.Sort();
			complementScore += CloseInternalTwoSteps(ds, si, indexCache);
			complementScore += CloseStartTwoStep(ds, si);
			complementScore += CloseEndTwoStep(ds, si);
			// A terminal link's own orientation decides `isY`. Without one, the path counts as y
			// when its own peaks score at least as high as the complement evidence.
			if (aaIndStart != -1)
				isY = this.IsYStart;
			else if (aaIndEnd != -1)
				isY = this.isYEnd;
			else
				isY = sumInten >= complementScore;
		}

		/// <summary>
		/// Applies only in normal enzyme mode, at most once. Example: probNorm 1 gives log10(1.05),
		/// about 0.021.
		/// </summary>
		private void CalcProteaseScore(IEnumerable<Enzyme> enzymes, EnzymeMode enzymeMode, 
			DenovoScore ds, double probNorm)
		{
			proteaseScore = 0;
			if (enzymeMode != EnzymeMode.Normal)
				return;
			foreach (Enzyme enzyme in enzymes)
			{
				// One matching enzyme is enough, and the bonus is applied once whichever terminal
				// side fits. GetCtermAa or GetNtermAa returns null when that terminal link is
				// absent; an absent link cleaves nothing.
				if (CleavesCterm(enzyme, GetCtermAa(ds)) || CleavesNterm(enzyme, GetNtermAa(ds)))
				{
					proteaseScore = Math.Log10(1.05*probNorm);
					return;
				}
			}
		}

		/// <summary>
		/// Checks only the first character of each alternative letter string, and any qualifying
		/// alternative is enough.
		/// </summary>
		private static bool CleavesCterm(Enzyme enzyme, IEnumerable<string> aas)
		{
			if (aas == null)
				return false;
			foreach (string aa in aas)
			{
				// a stretch of characters
				if (enzyme.CleavesAnyCterm(aa[0]))
					return true;
			}
			return false;
		}

		private static bool CleavesNterm(Enzyme enzyme, IEnumerable<string> aas)
		{
			if (aas == null)
				return false;
			foreach (string aa in aas)
			{
				// a stretch of characters
				if (enzyme.CleavesAnyNterm(aa[0]))
					return true;
			}
			return false;
		}

		/// <summary>
		/// For a start two-step there is no peak on the outer side. The method therefore looks for
		/// a peak at the first node's complement plus one residue of each candidate pair, which
		/// would be the break between the two residues.
		/// </summary>
		private double CloseStartTwoStep(DenovoScore ds, SpecInfo si)
		{
			double addScore = 0;
			if (isTwoStepStart)
			{
				int ni = Nodes[0];
				int aaiTwoStep = aaIndStart;
				int[][] dinds = ds.diind[aaiTwoStep];
				double mz = si.fragmentMasses[ni];

				double compl = GetComplementMass(mz, si.peptideMass);
				double maxScore = 0;
				int bestI = -1, bestJ = -1, bestNi = -1;
				for (int i = 0; i < dinds.Length; i++)
					for (int j = 0; j < 2; j++)
						for (int k = 0; k < ds.aamass[dinds[i][j]].Length; k++)
						{
							double m0 = compl + ds.aamass[dinds[i][j]][k];
							int ni1 = ArrayUtils.ClosestIndex(si.fragmentMasses, m0);
							// When the nearest peak is itself a path node, the next-nearest peak
							// is tried. If that is also a node, this mass is skipped.
							if (Nodes.BinarySearch(ni1) >= 0) // if the complementary entry is in the path
							{
								ni1 = NextToClosestIndex(si.fragmentMasses, m0, ni1);
								if (Nodes.BinarySearch(ni1) >= 0)
									continue;
							}
							if (ni1 >= 0 && si.MassMatch(si.fragmentMasses[ni1], m0, ni1, ni1))
							{
								double s0 = si.intensityScores[ni1];
								if (s0 > maxScore)
								{
									maxScore = s0;
									bestI = i;
									bestJ = j;
									bestNi = ni1;
								}
							}
						}
				// The best peak must beat log10 of the number of hypotheses tried. Example: 3
				// pairs give log10(6), about 0.78, so a 1.2 peak adds about 0.42. The residue
				// whose mass was added is stored second.
				if (maxScore - Math.Log10(2 * dinds.Length) > 0)
				{
					addScore += maxScore - Math.Log10(2 * dinds.Length);
					resolvedTwoStepStart = new ResolvedTwoStep(dinds[bestI][1 - bestJ], dinds[bestI][bestJ], bestNi);
				}
			}
			return addScore;
		}

		/// <summary>
		/// Mirrors `CloseStartTwoStep` for the end link, but subtracts the residue mass. Any match
		/// replaces the two-step link score with two one-step scores plus the peak score, with no
		/// hypothesis-count penalty.
		/// </summary>
		private double CloseEndTwoStep(DenovoScore ds, SpecInfo si)
		{
			double addScore = 0;
			if (isTwoStepEnd)
			{
				int ni = Nodes[Nodes.Count - 1];
				int aaiTwoStep = aaIndEnd;
				int[][] dinds = ds.diind[aaiTwoStep];
				double mz = si.fragmentMasses[ni];

				double compl = GetComplementMass(mz, si.peptideMass);
				double maxScore = 0;
				int bestI = -1, bestJ = -1, bestNi = -1;
				for (int i = 0; i < dinds.Length; i++)
					for (int j = 0; j < 2; j++)
						for (int k = 0; k < ds.aamass[dinds[i][j]].Length; k++)
						{
							double m0 = compl - ds.aamass[dinds[i][j]][k];
							int ni1 = ArrayUtils.ClosestIndex(si.fragmentMasses, m0);
							if (Nodes.BinarySearch(ni1) >= 0) // if the complementary entry is in the path
							{
								ni1 = NextToClosestIndex(si.fragmentMasses, m0, ni1);
								if (Nodes.BinarySearch(ni1) >= 0)
									continue;
							}
							if (ni1 >= 0 && si.MassMatch(si.fragmentMasses[ni1], m0, ni1, ni1))
							{
								double s0 = si.intensityScores[ni1];
								if (s0 > maxScore)
								{
									maxScore = s0;
									bestI = i;
									bestJ = j;
									bestNi = ni1;
								}
							}
						}
				if (maxScore > 0)
				{
					addScore += 2 * ds.oneStepScore - ds.twoStepScore + maxScore;
					// The residue whose mass was subtracted is stored first, the reverse of the
					// start case.
					resolvedTwoStepEnd = new ResolvedTwoStep(dinds[bestI][bestJ], dinds[bestI][1 - bestJ], bestNi);
				}
			}
			return addScore;
		}

		/// <summary>
		/// Adds exactly one entry to `resolvedTwoSteps` per internal step, null when unresolved or
		/// a single step. This keeps it aligned with `aaInds` for `CheckProteinMass`,
		/// `GetFirstTwoMasses` and `GetSequenceChars`.
		/// </summary>
		private double CloseInternalTwoSteps(DenovoScore ds, SpecInfo si, IDictionary<Tuple<int, int>, int[][][]> indexCache)
		{
			double addScore = 0;
			for (int e = 0; e < aaInds.Count; e++)
				if (isTwoStep[e])
				{
					int ni = Nodes[e];
					int aaiTwoStep = aaInds[e];
					var p = new Tuple<int, int>(ni, aaiTwoStep);
					int[][] dinds = ds.diind[aaiTwoStep];
					double mz = si.fragmentMasses[ni];
					
					double compl = GetComplementMass(mz, si.peptideMass);
					double maxScore = 0;
					int bestI = -1, bestJ = -1, bestNi = -1;
					// Peak lookups for one node and pair set are computed once and then reused
					// from the cache.
					int[][][] indices = GetIndices(p, dinds, ds, compl, si.fragmentMasses, indexCache);
					for (int i = 0; i < indices.Length; i++)
						for (int j = 0; j < 2; j++)
							for (int k = 0; k < indices[i][j].Length; k++)
							{
								int ni1 = indices[i][j][k];
								if (Nodes.BinarySearch(ni1) >= 0) // already in the path, no dimass doableb
									continue;
								double m0 = compl - ds.aamass[dinds[i][j]][k];
								// `GetIndices` can return a negative index, so it is checked
								// before `fragmentMasses` is read.
								if (ni1 >= 0 && si.MassMatch(si.fragmentMasses[ni1], m0, ni1, ni1))
								{
									double s0 = si.intensityScores[ni1];
									if (s0 > maxScore)
									{
										maxScore = s0;
										bestI = i;
										bestJ = j;
										bestNi = ni1;
									}
								}
							}
					if (maxScore > 0)
					{
						addScore += 2 * ds.oneStepScore - ds.twoStepScore + maxScore;
						resolvedTwoSteps.Add(new ResolvedTwoStep(dinds[bestI][bestJ], dinds[bestI][1 - bestJ], bestNi));
						// two is an approximation to the two-step score; ignore location of sum peak 
						// with respect to complement peak; - this gets too complicated
					}
					else
						resolvedTwoSteps.Add(null);
				}
				else
					resolvedTwoSteps.Add(null);
			return addScore;
		}

		/// <summary>
		/// Builds a ragged array indexed as [pair][member of pair][alternative mass], holding the
		/// closest peak to the complement minus that mass. On a cache miss it computes and stores
		/// the array; on a hit it returns the stored one.
		/// </summary>
		private static int[][][] GetIndices(Tuple<int, int> p, IList<int[]> aas, DenovoScore ds, double complStart, double[] masses,
			IDictionary<Tuple<int, int>, int[][][]> indexCache)
		{
			if (!indexCache.ContainsKey(p))
			{
				int[][][] ind = new int[aas.Count][][];
				for (int i = 0; i < ind.Length; i++)
				{
					ind[i] = new int[2][];
					for (int j = 0; j < 2; j++)
					{
						ind[i][j] = new int[ds.aamass[aas[i][j]].Length];
						for (int k = 0; k < ind[i][j].Length; k++)
						{
							double m0 = complStart - ds.aamass[aas[i][j]][k];
							ind[i][j][k] = ArrayUtils.ClosestIndex(masses, m0);
						}
					}
				}
				indexCache.Add(p, ind);
				return ind;
			}
			return indexCache[p];
		}

		/// <summary>
		/// Returns -1 when there is no usable complement peak, either because both nearest
		/// candidates are path nodes or because the mass does not match.
		/// </summary>
		private int GetComplementIndex(int node, SpecInfo si)
		{
			double compl = GetComplementMass(si.fragmentMasses[node], si.peptideMass);
			int niCompl = ArrayUtils.ClosestIndex(si.fragmentMasses, compl);

			if (Nodes.BinarySearch(niCompl) >= 0) // if the complementary entry is in the path
			{
				niCompl = NextToClosestIndex(si.fragmentMasses, compl, niCompl);
				if (Nodes.BinarySearch(niCompl) >= 0)
					return -1;
			}
			if (si.MassMatch(si.fragmentMasses[niCompl], compl, niCompl, niCompl))
			{
				return niCompl;
			}
			return -1;
		}

		private static double GetComplementMass(double m, double peptideMass)
		{
			// A singly charged b and y pair sums to the neutral peptide mass plus two protons.
			// Example: peptide mass 1000 and fragment 400.5 give about 601.51.
			return peptideMass - m + 2 * MolUtil.MassProton; // M + H
		}

		/// <summary>
		/// Returns whichever neighbour of `index` lies nearer `m`, or the only neighbour at either
		/// edge. A one-element list returns index 0. Example: masses {100, 200, 300} with m = 190
		/// and index 1 give index 0, since 90 is less than 110.
		/// </summary>
		private static int NextToClosestIndex(IList<double> masses, double m, int index)
		{
			if (index == 0)
				return masses.Count > 1 ? 1 : 0;
			if (index == masses.Count - 1)
				return masses.Count > 1 ? masses.Count - 2 : masses.Count - 1;
			double distBelow = Math.Abs(masses[index - 1] - m);
			double distAbove = Math.Abs(masses[index + 1] - m);
			return distAbove < distBelow ? index + 1 : index - 1;
		}

		/// <summary>
		/// Lists residue tokens in path order: start link, internal steps, then end link. Each
		/// token is one residue or a braced set of alternatives.
		/// </summary>
		private string[] GetSequenceChars(DenovoScore ds)
		{
			List<string> seqChars = new List<string>();
			if (aaIndStart != -1)
			{
				if (isTwoStepStart)
					if (resolvedTwoStepStart != null)
					{
						seqChars.Add(GetAalettString(ds.aalett[resolvedTwoStepStart.aaind1]));
						seqChars.Add(GetAalettString(ds.aalett[resolvedTwoStepStart.aaind2]));
					}
					else
						seqChars.Add(GetAalettString(ds.dilett[aaIndStart]));
				else
					seqChars.Add(IsYStart ? GetAalettString(ds.aalettCterm[aaIndStart]) : GetAalettString(ds.aalettNterm[aaIndStart]));
			}
			for (int i = 0; i < aaInds.Count; i++)
				if (isTwoStep[i])
					if (resolvedTwoSteps[i] != null)
					{
						seqChars.Add(GetAalettString(ds.aalett[resolvedTwoSteps[i].aaind1]));
						seqChars.Add(GetAalettString(ds.aalett[resolvedTwoSteps[i].aaind2]));
					}
					else
						seqChars.Add(GetAalettString(ds.dilett[aaInds[i]]));
				else
					seqChars.Add(GetAalettString(ds.aalett[aaInds[i]]));
			if (aaIndEnd != -1)
			{
				if (isTwoStepEnd)
					if (resolvedTwoStepEnd != null)
					{
						seqChars.Add(GetAalettString(ds.aalett[resolvedTwoStepEnd.aaind1]));
						seqChars.Add(GetAalettString(ds.aalett[resolvedTwoStepEnd.aaind2]));
					}
					else
						seqChars.Add(GetAalettString(ds.dilett[aaIndEnd]));
				else
					seqChars.Add(this.isYEnd ? GetAalettString(ds.aalettNterm[aaIndEnd]) : GetAalettString(ds.aalettCterm[aaIndEnd]));
			}
			return seqChars.ToArray();
		}

		/// <summary>
		/// Both terminal getters depend on `isY`, so they are valid only after
		/// `CalcComplementScore`. They return null when the needed terminal link is absent.
		/// </summary>
		private string[] GetCtermAa(DenovoScore ds)
		{
			return isY ? GetFirstAa(ds) : GetLastAa(ds);
		}

		private string[] GetNtermAa(DenovoScore ds)
		{
			return isY ? GetLastAa(ds) : GetFirstAa(ds);
		}

		private string[] GetLastAa(DenovoScore ds)
		{
			if (aaIndEnd == -1)
				return null;
			if (isTwoStepEnd)
				return resolvedTwoStepEnd != null ? ds.aalett[resolvedTwoStepEnd.aaind2] : ds.dilett[aaIndEnd];
			return isYEnd ? ds.aalettNterm[aaIndEnd] : ds.aalettCterm[aaIndEnd];
		}

		private string[] GetFirstAa(DenovoScore ds)
		{
			if (aaIndStart == -1)
				return null;
			if (isTwoStepStart)
				return resolvedTwoStepStart != null ? ds.aalett[resolvedTwoStepStart.aaind1] : ds.dilett[aaIndStart];
			return IsYStart ? ds.aalettCterm[aaIndStart] : ds.aalettNterm[aaIndStart];
		}

		private static string GetAalettString(string[] x)
		{
			// A single letter is returned as is, with null becoming empty. Several letters become
			// alternatives; for example ["I", "L"] gives "{I|L}".
			return x.Length == 1 ? x[0] ?? "" : "{" + StringUtils.Concat("|", x) + "}";
		}

		/// <summary>
		/// A y path is read C to N, so the tokens are reversed. Reversal applies to whole tokens,
		/// which keeps braced alternatives intact.
		/// </summary>
		internal string GetSequence(DenovoScore ds)
		{
			string[] s = GetSequenceChars(ds);
			if (isY)
				Array.Reverse(s);
			return StringUtils.Concat("", s);
		}
		/// <summary>
		/// Gives the mass left unexplained before the N-terminal residue. It is 0 when a terminal
		/// link already reaches the N-terminus, and otherwise is derived from the outermost node's
		/// peak mass.
		/// </summary>
		internal double GetNTermMass(SpecInfo si)
		{
			if (isY)
			{
				if (aaIndEnd != -1)
					return 0;
				return si.peptideMass - si.fragmentMasses[Nodes[Nodes.Count - 1]] + MolUtil.MassProton;
			}
			else 
			{
				if (aaIndStart != -1)
					return 0;
				return si.fragmentMasses[Nodes[0]] - MolUtil.MassProton;
			}
		}
		/// <summary>
		/// Works like `GetNTermMass` for the C-terminus. For a y path that is the start node, and
		/// for a b path the end node with the complement formula.
		/// </summary>
		internal double GetCTermMass(SpecInfo si)
		{
			if (isY)
			{
				if (aaIndStart != -1)
					return 0;
				return si.fragmentMasses[Nodes[0]] - MolUtil.MassProton - 2 * MolUtil.MassH - MolUtil.MassProton;
			}
			else
			{
				if (aaIndEnd != -1)
					return 0;
				return si.peptideMass - si.fragmentMasses[Nodes[Nodes.Count - 1]] + MolUtil.MassProton - 2 * MolUtil.MassH
					- MolUtil.MassProton;
			}
		}

		/// <summary>
		/// Closes the path with a link from the last node out to a terminus. No node is added, and
		/// `isy` sets how the end residue is looked up.
		/// </summary>
		public void AddLast(int lastOneStep, double linkScore, int oneStepTarget, bool isy, bool twoStep)
		{
			this.aaIndEnd = lastOneStep;
			isTwoStepEnd = twoStep;
			this.linkScoreEnd = linkScore;
			isYEnd = isy;
			SumScore += linkScore;
		}
	}
}
