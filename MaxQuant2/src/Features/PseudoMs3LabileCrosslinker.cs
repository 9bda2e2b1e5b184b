/*
 * Finds, for each full-scan isotope cluster, co-eluting pseudo-MS3 isotope clusters whose masses
 * explain it, either as one peptide plus an unlinked modification or as two peptides joined by a
 * cleavable link, and stores the matches as PseudoMs3Hit records. LinkProfiles builds a LinkerData
 * snapshot of both layers sorted by monoisotopic m/z and pairs each cluster with its analog in the
 * other layer. It then gathers candidates by retention time overlap, lower mass and elution
 * profile correlation, and writes the hits to the file named by GetPseudoMs3HitsFile. UpdateHits
 * numbers the hits, fills each fragment from peptide identifications of its MS/MS scans and marks
 * link sets valid or not. GetCrossLinkEvidences reads that file back for every run and merges sets
 * with the same peptide pair into CrosslinkEvidence objects, so LinkProfiles must have written the
 * file for each run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Data;
using MsLib.Mol;
using Rawfiles;

namespace MaxQuant2.Features
{
	public class PseudoMs3LabileCrosslinker
	{
		/// <summary>
		/// The hits file shares the pseudo-MS3 layer's base path with an added extension;
		/// LinkProfiles writes it and GetCrossLinkEvidences reads it.
		/// </summary>
		public static string GetPseudoMs3HitsFile(PeakListLayer peakList)
		{
			return peakList.pseudoMs3Full.basePath + ".pseudoms3hits";
		}

		/// <summary>
		/// One pseudo-MS3 cluster that co-elutes with a full-scan precursor and is lighter than it.
		/// AifIsotopeId indexes the m/z-sorted pseudo-MS3 arrays of LinkerData. FullIsotopeId
		/// indexes the m/z-sorted full-scan arrays, or is -1 when the cluster has no full-scan
		/// analog; ConvertCandidate turns both back into original cluster indices.
		/// </summary>
		private class Candidate
		{
			public int AifIsotopeId;
			public int FullIsotopeId;
			public double Mass;
			public int Charge;
			public float Intensity;
			public double Correlation;
		}

		/// <summary>
		/// Two candidates whose masses, with the link's mass deficit, add up to the precursor;
		/// LinkType holds the link's name. CandidateA is never heavier than CandidateB, because
		/// LocateLinks only takes partners from the same or later positions in the mass-sorted
		/// list.
		/// </summary>
		private class LinkedCandidates
		{
			public string LinkType;
			public Candidate CandidateA;
			public Candidate CandidateB;
		}

		/// <summary>
		/// Shared working state of LinkProfiles. The Aif and Full groups are parallel arrays over
		/// the pseudo-MS3 and full-scan clusters, all sorted by monoisotopic m/z, so index i names
		/// the same cluster in MonoMz, MonoMass, Isotopes, Profiles and MinIndex. IsotopeAifIndices
		/// and IsotopeFullIndices map a sorted position back to the original cluster index, and the
		/// AnalogIds arrays hold the sorted position of the matching cluster in the other layer, or
		/// -1.
		/// </summary>
		private class LinkerData
		{
			public PeakListLayer PeakList;
			public Tolerance Tolerance;
			public int CountAif;
			public int[] IsotopeAifIndices;
			public IsotopeCluster[] IsotopesAif;
			public IRawFileLayer RawFileAif;
			public IPeakListLayer PeakListAif;
			public double[] MonoMzAif;
			public double[] MonoMassAif;
			public List<int> AifMinIndex = new List<int>();
			public List<float[]> AifProfiles = new List<float[]>();
			public int[] AifAnalogFullIds;
			public int CountFull;
			public int[] IsotopeFullIndices;
			public IsotopeCluster[] IsotopesFull;
			public IRawFileLayer RawFileFull;
			public IPeakListLayer PeakListFull;
			public double[] MonoMzFull;
			public double[] MonoMassFull;
			public List<int> FullMinIndex = new List<int>();
			public List<float[]> FullProfiles = new List<float[]>();
			public int[] FullAnalogAifIds;
			public LabileCrossLinker Crosslinker;
			public Modification MonoLink;
			public Modification[] UnlinkedModifications;
		}

		/// <summary>
		/// Kind of a CrosslinkEvidence; its constructor assigns Unassigned, IntraProtein or
		/// InterProtein from the gene names of the two peptides.
		/// </summary>
		public enum LinkerType { Mono, IntraProtein, InterProtein, Unassigned };

		/// <summary>
		/// Runs the whole search for one raw file and writes its hits file. The steps must keep
		/// their order: analog lookup needs the sorted m/z arrays and both profile lists, and the
		/// candidate search needs the analogs.
		/// </summary>
		public static void LinkProfiles(MaxQuantParams param, PeakListLayer peakList, RawFileLayer rawFile)
		{
			// Cluster arrays and their indices are read only when not yet loaded, for the main
			// layer and for the pseudo-MS3 layer alike.
			if (peakList.IsotopeClusters == null)
			{
				peakList.ReadIsotopeClusters();
				peakList.ReadIsotopeClusterIndices();
			}
			if (peakList.pseudoMs3Full.IsotopeClusters == null)
			{
				peakList.pseudoMs3Full.ReadIsotopeClusters();
				peakList.pseudoMs3Full.ReadIsotopeClusterIndices();
			}

			//Declaration of variables
			var data = new LinkerData();

			//Filling LinkerData
			data.PeakList = peakList;
			// One 6 ppm tolerance serves both analog matching between layers and mass matching of
			// candidates; at mass 3000 it is about 0.018 Da.
			data.Tolerance = new Tolerance(6.0, MsLib.Enums.Unit.Ppm);

			//Data Full Scan
			data.RawFileFull = new RawFileFullScan(rawFile);
			data.PeakListFull = new PeakListFullScan(peakList, rawFile);

			data.CountFull = data.PeakListFull.IsotopeClusters.Length;
			data.MonoMzFull = new double[data.CountFull];
			data.MonoMassFull = new double[data.CountFull];
			data.IsotopesFull = new IsotopeCluster[data.CountFull];
			data.IsotopeFullIndices = new int[data.CountFull];
			// Each full-scan cluster's monoisotopic m/z is estimated from its most intense peak
			// and then turned into a neutral mass with its charge; index i starts out as the
			// original cluster index.
			for (int i = 0; i < data.CountFull; i++)
			{
				IsotopeCluster isotope = data.PeakListFull.IsotopeClusters[i];
				data.MonoMzFull[i] = MonoIsotopicMz(data.PeakListFull, isotope);
				data.MonoMassFull[i] = MolUtil.ConvertToMass(data.MonoMzFull[i], isotope.Charge);
				data.IsotopesFull[i] = isotope;
				data.IsotopeFullIndices[i] = i;
			}

			// sort full scan isotopes according to m/z
			int[] order = ArrayUtils.Order(data.MonoMzFull);
			// All four arrays are permuted with the same order so they stay parallel, and
			// IsotopeFullIndices then records where each sorted cluster sat originally.
			data.MonoMzFull = ArrayUtils.SubArray(data.MonoMzFull, order);
			data.MonoMassFull = ArrayUtils.SubArray(data.MonoMassFull, order);
			data.IsotopesFull = ArrayUtils.SubArray(data.IsotopesFull, order);
			data.IsotopeFullIndices = ArrayUtils.SubArray(data.IsotopeFullIndices, order);

			//Data Aif
			data.RawFileAif = new RawFilePseudoMs3Full(rawFile);
			data.PeakListAif = new PeakListPseudoMs3Full(peakList, rawFile);

			data.CountAif = data.PeakListAif.IsotopeClusters.Length;
			data.MonoMzAif = new double[data.CountAif];
			data.MonoMassAif = new double[data.CountAif];
			data.IsotopesAif = new IsotopeCluster[data.CountAif];
			data.IsotopeAifIndices = new int[data.CountAif];
			for (int i = 0; i < data.CountAif; i++)
			{
				IsotopeCluster isotope = data.PeakListAif.IsotopeClusters[i];
				data.MonoMzAif[i] = MonoIsotopicMz(data.PeakListAif, isotope);
				data.MonoMassAif[i] = MolUtil.ConvertToMass(data.MonoMzAif[i], isotope.Charge);
				data.IsotopesAif[i] = isotope;
				data.IsotopeAifIndices[i] = i;
			}

			// sort pseudo ms3 isotopes according to m/z
			order = ArrayUtils.Order(data.MonoMzAif);
			// Same permutation for the pseudo-MS3 arrays; GetAifAnalog and GetFullAnalog bound
			// their searches on MonoMzAif and MonoMzFull, so they rely on this sort.
			data.MonoMzAif = ArrayUtils.SubArray(data.MonoMzAif, order);
			data.MonoMassAif = ArrayUtils.SubArray(data.MonoMassAif, order);
			data.IsotopesAif = ArrayUtils.SubArray(data.IsotopesAif, order);
			data.IsotopeAifIndices = ArrayUtils.SubArray(data.IsotopeAifIndices, order);

			// Analog arrays are sized here but filled only after both profile lists exist, since
			// GetAifAnalog and GetFullAnalog correlate the stored profiles.
			data.FullAnalogAifIds = new int[data.CountFull];
			//Additional information
			for (int i = 0; i < data.CountFull; i++)
			{
				int dummy;
				// Profiles are computed in sorted order, so FullProfiles[i] and FullMinIndex[i]
				// belong to IsotopesFull[i]; the out value is the profile's start scan index.
				float[] profile = LabelAssembly.CalcIsotopeClusterProfile(data.IsotopesFull[i] , out dummy, data.PeakListFull, false);
				data.FullMinIndex.Add(dummy);
				data.FullProfiles.Add(profile);
			}
			data.AifAnalogFullIds = new int[data.CountAif];
			for (int i = 0; i < data.CountAif; i++)
			{
				int dummy;
				float[] profile = LabelAssembly.CalcIsotopeClusterProfile(data.IsotopesAif[i], out dummy, data.PeakListAif, false);
				data.AifMinIndex.Add(dummy);
				data.AifProfiles.Add(profile);
			}
			// A cluster's analog is the nearest same-charge, co-eluting, well-correlated cluster
			// of the other layer within tolerance, or -1.
			for (int i = 0; i < data.CountFull; i++)
			{
				data.FullAnalogAifIds[i] = GetAifAnalog(data, i);
			}
			for (int i = 0; i < data.CountAif; i++)
			{
				data.AifAnalogFullIds[i] = GetFullAnalog(data, i);
			}

			//Crosslinker information
			data.Crosslinker = Tables.LabileCrossLinkers[param.labileCrossLinker];
			data.MonoLink = data.Crosslinker.GetMonoLinkModification();
			data.UnlinkedModifications = data.Crosslinker.GetUnlinkedModifications();

			// Each extra monolink mass difference is later subtracted from the precursor mass as
			// one more offset to try when looking for linked pairs.
			double[] massDifferenceMonoLink = data.Crosslinker.GetMonoLinkExtraMassDifferences();

			//Result of the cross link search
			List<PseudoMs3Hit> pseudoMs3Hits = new List<PseudoMs3Hit>();

			//Finding cross links
			for (int fullIsotopeId = 0; fullIsotopeId < data.CountFull; fullIsotopeId++)
			{
				// Every full-scan cluster is treated as a possible precursor, and all pseudo-MS3
				// clusters are checked against it, so this loop makes at most full count times
				// pseudo-MS3 count correlation checks.
				IsotopeCluster fullIsotope = data.IsotopesFull[fullIsotopeId];
				int aifIsotopeId = data.FullAnalogAifIds[fullIsotopeId];
				IsotopeCluster aifIsotope = aifIsotopeId == -1 ? null : data.IsotopesAif[aifIsotopeId];

				int minScanIndex;
				float[] profile = LabelAssembly.CalcIsotopeClusterProfile(fullIsotope, out minScanIndex, data.PeakListFull, false);
				// The profile's start index is in full-scan scans and points at the padding slot
				// before the cluster's first scan; that first scan is remapped to the first
				// pseudo-MS3 scan after it, the padding slot kept before it, so both profiles share
				// an index space.
				// BinarySearch returns a negative complement when no scan number matches exactly.
				minScanIndex = Array.BinarySearch(data.RawFileAif.GetScanNumbers(), data.RawFileFull.GetScanNumbers()[minScanIndex + 1] + 1) - 1;

				double fullMass = data.MonoMassFull[fullIsotopeId];

				// find putative candidates
				List<Candidate> candidates = new List<Candidate>();
				// The checks run from cheapest to costliest, so a correlation is computed only for
				// clusters that overlap in time and are lighter.
				for (int candidateId = 0; candidateId < data.CountAif; candidateId++)
				{
					IsotopeCluster candidateIsotope = data.IsotopesAif[candidateId];
					double candidateMass = data.MonoMassAif[candidateId];

					// reject based on retention time overlap
					if (candidateIsotope.RetentionTimeMin > fullIsotope.RetentionTimeMax) continue;
					// Windows that merely touch count as overlapping, because only strict
					// inequalities reject.
					if (candidateIsotope.RetentionTimeMax < fullIsotope.RetentionTimeMin) continue;
					if (candidateMass >= fullMass) continue; //the MS2 mass is always smaller than the MS1 mass

					// reject based on correlation
					int analogFullIsotopeId = data.AifAnalogFullIds[candidateId];
					IsotopeCluster analogFullIsotope =
						analogFullIsotopeId == -1 ? null : data.IsotopesFull[analogFullIsotopeId];

					// The correlation compares the precursor's remapped profile with the
					// candidate's stored pseudo-MS3 profile at the candidate's own start index.
					int analogMinScanIndex = data.AifMinIndex[candidateId];
					float[] analogProfile = data.AifProfiles[candidateId];

					// compute profile correlation
					double correlation = LabelAssembly.Correlate(profile, minScanIndex, analogProfile, analogMinScanIndex);
					// The same MaxQuantConstants threshold also gates analog matching in
					// GetAifAnalog and GetFullAnalog.
					if (correlation < MaxQuantConstants.labileLinkerTimeCorrelation) continue;

					Candidate candidate = new Candidate();
					candidate.AifIsotopeId = candidateId;
					// FullIsotopeId records the candidate's own full-scan analog, -1 when it has
					// none.
					candidate.FullIsotopeId = analogFullIsotopeId;
					candidate.Mass = candidateMass;
					candidate.Charge = candidateIsotope.Charge;
					candidate.Intensity = candidateIsotope.Intensity;
					candidate.Correlation = correlation;
					candidates.Add(candidate);
				}
				// Without candidates no hit is recorded for this precursor.
				if (candidates.Count == 0) continue;

				// locate cross links within the cloud of candidates
				List<Candidate> pairlessCandidates = new List<Candidate>();
				List<LinkedCandidates> pairedCandidates = new List<LinkedCandidates>();

				// pre-computation for binarySearch
				candidates.Sort((Candidate a, Candidate b) => a.Mass.CompareTo(b.Mass));

				// The candidates were just sorted by mass so LocateLinks can bound its search
				// window with CeilIndex and FloorIndex on candidateMasses, which must stay
				// parallel to candidates.
				double[] candidateMasses = new double[candidates.Count];
				for (int i = 0; i < candidates.Count; i++) candidateMasses[i] = candidates[i].Mass;

				for (int candidateId = 0; candidateId < candidates.Count; candidateId++)
				{
					Candidate candidate = candidates[candidateId];
					
					// check unlinked precursor
					bool found = false;
					// A candidate is unlinked when one unlinked modification shift brings it
					// within tolerance of the precursor; it is appended once per matching
					// modification and then not tried as a link partner. For candidate 2000.000,
					// shift 150.000 and precursor 2150.010, the window at 2150.000 is about
					// 0.0129, and the gap of 0.010 matches.
					foreach (Modification modification in data.UnlinkedModifications)
					{
						double mass = modification.DeltaMass + candidate.Mass;
						double delta = data.Tolerance.Delta(mass);
						if (Math.Abs(mass - fullMass) < delta)
						{
							found = true;
							pairlessCandidates.Add(candidate);
						}
					}

					// check monolink precursor
					if (!found && (fullMass - candidate.Mass > candidate.Mass))
					{
						// Reached only when no unlinked modification matched and the candidate
						// weighs less than half the precursor, so each pair is searched from its
						// lighter member: with precursor 3000, a candidate of 1200 is tried (1800
						// > 1200) but one of 1600 is not. Each link type is tried with each
						// monolink offset subtracted from the precursor mass.
						foreach (LabileCrossLinkerLink link in data.Crosslinker.Links)
							foreach (double massDifferenceMonoLink_current in massDifferenceMonoLink)
							{
								double massDifferenceMonoLink_final = (double)massDifferenceMonoLink_current;
								LocateLinks(data, link, fullMass - massDifferenceMonoLink_final,
									candidateId, candidates, candidateMasses, pairedCandidates);
							}


					}
				}

				// A hit is kept when at least one unlinked fragment or one linked pair was found.
				if (pairedCandidates.Count > 0 || pairlessCandidates.Count > 0)
				{
					PseudoMs3Hit pseudoMs3Hit = new PseudoMs3Hit();
					// Original full-scan cluster index, not the sorted position.
					pseudoMs3Hit.FullIsotopeIndex = data.IsotopeFullIndices[fullIsotopeId];
					// The precursor's own pseudo-MS3 analog, translated back to its original
					// index; -1 when none was found.
					pseudoMs3Hit.AifIsotopeIndex = aifIsotopeId != -1 ? data.IsotopeAifIndices[aifIsotopeId] : -1;
					pseudoMs3Hit.fragments = new PseudoMs3Fragment[pairlessCandidates.Count];
					pseudoMs3Hit.fragmentSets = new PseudoMs3FragmentSet[pairedCandidates.Count];

					pseudoMs3Hits.Add(pseudoMs3Hit);

					for (int i = 0; i < pairlessCandidates.Count; i++)//non crosslinked peptides
					{
						//feed the information from the Candidate into a PseudoMs3Fragment
						pseudoMs3Hit.fragments[i] = ConvertCandidate(data, pairlessCandidates[i]);
					}

					// pair crosslinked candidates
					for (int i = 0; i < pairedCandidates.Count; i++)//crosslinked peptides
					{
						// Each linked pair becomes a set of exactly two fragments, which
						// UpdateHits, CrosslinkEvidence and GetCrossLinkEvidences index as
						// fragments[0] and fragments[1].
						LinkedCandidates lc = pairedCandidates[i];

						//feed the information from the Candidate into a PseudoMs3FragmentSet
						pseudoMs3Hit.fragmentSets[i] = new PseudoMs3FragmentSet
						{
							relationType = lc.LinkType,
							fragments = new PseudoMs3Fragment[]
							{
								ConvertCandidate(data, lc.CandidateA),
								ConvertCandidate(data, lc.CandidateB)
							}
						};
					}
				}
			}

			// All hits for this raw file are written together once every precursor has been
			// searched.
			BinaryWriter writer = FileUtils.GetBinaryWriter(GetPseudoMs3HitsFile(peakList));
			PseudoMs3Hit.Write(pseudoMs3Hits.ToArray(), writer);
			writer.Close();
		}

		/// <summary>
		/// Numbers hits consecutively from startIndex and returns the next free index, so calls for
		/// several runs can continue one sequence: startIndex 10 with three hits gives 10, 11, 12
		/// and returns 13. Every fragment, loose or in a set, is filled from identifications, and a
		/// set stays valid unless both peptides are known and the crosslinker rejects their
		/// modification pair.
		/// </summary>
		public static int UpdateHits(int startIndex, PseudoMs3Hit[] hits,
			RunLayer run, CombinedData combinedData, MaxQuantParams mqParams, ProteinSet proteinSet)
		{
			RawFileLayer rawFileLayer = run.RawFileLayer;
			PeakListLayer peakListLayer = run.PeakListLayer;

			// Same on-demand loading as in LinkProfiles; UpdateFragment reads the scan maps of
			// both layers.
			if (peakListLayer.IsotopeClusters == null)
			{
				peakListLayer.ReadIsotopeClusters();
				peakListLayer.ReadIsotopeClusterIndices();
			}
			if (peakListLayer.pseudoMs3Full.IsotopeClusters == null)
			{
				peakListLayer.pseudoMs3Full.ReadIsotopeClusters();
				peakListLayer.pseudoMs3Full.ReadIsotopeClusterIndices();
			}

			LabileCrossLinker labileCrossLinker = Tables.LabileCrossLinkers[mqParams.labileCrossLinker];

			int linkIndex = startIndex;

			foreach (PseudoMs3Hit hit in hits)
			{
				hit.LinkIndex = linkIndex++;

				foreach (PseudoMs3Fragment fragment in hit.fragments)
					UpdateFragment(fragment, run, combinedData, mqParams, proteinSet, labileCrossLinker);

				foreach (PseudoMs3FragmentSet set in hit.fragmentSets)
				{
					foreach (PseudoMs3Fragment fragment in set.fragments)
						UpdateFragment(fragment, run, combinedData, mqParams, proteinSet, labileCrossLinker);

					// A set with a missing sequence stays valid here; GetCrossLinkEvidences drops
					// such sets separately through their empty sequence.
					set.valid = true;
					if (!string.IsNullOrEmpty(set.fragments[0].Sequence) && !string.IsNullOrEmpty(set.fragments[1].Sequence))
						set.valid = labileCrossLinker.IsValidLink(set.fragments[0].ModificationIds, set.fragments[1].ModificationIds);
				}
			}

			return linkIndex;
		}

		/// <summary>
		/// Picks the best-scoring identified MS/MS spectrum among those linked to the fragment's
		/// pseudo-MS3 cluster and to its full-scan cluster, and copies that spectrum's peptide,
		/// protein and link position data into the fragment. Every linked scan number ends up in
		/// MsmsScanNumbers, identified or not.
		/// </summary>
		static void UpdateFragment(PseudoMs3Fragment fragment,
			RunLayer run, CombinedData combinedData, MaxQuantParams mqpar, ProteinSet proteinSet,
			LabileCrossLinker labileCrossLinker)
		{
			PeakListLayer peakListLayer = run.PeakListLayer;

			// Without a scan entry for the pseudo-MS3 cluster the fragment is left untouched,
			// Score and scan numbers included.
			if (!peakListLayer.pseudoMs3Full.IsotopeClusterIndexToMsmsScanNumbers.ContainsKey(fragment.AifIsotopeIndex)) return;

			var scanSet = new HashSet<int>();

			// NaN marks "no identification yet": the first identified scan always replaces it, and
			// later ones only with a strictly higher score. If no scan is identified, Score stays
			// NaN and the other fields keep their values.
			fragment.Score = double.NaN;
			var msmsLink = peakListLayer.pseudoMs3Full.IsotopeClusterIndexToMsmsScanNumbers[fragment.AifIsotopeIndex];
			
			// Scans of the full-scan analog are searched as well.
			if (peakListLayer.IsotopeClusterIndexToMsmsScanNumbers.ContainsKey(fragment.FullIsotopeIndex))
			{
				List<Tuple<int, byte>> msmsFull = peakListLayer.IsotopeClusterIndexToMsmsScanNumbers[fragment.FullIsotopeIndex];
				msmsLink.AddRange(msmsFull);
			}


			// Each tuple holds a scan number and a byte that is passed on as the peak index within
			// that scan.
			foreach (Tuple<int, byte> tuple in msmsLink)
			{
				if (!scanSet.Contains(tuple.Item1))
					scanSet.Add(tuple.Item1);

				bool isIdentified = false;
				string fragmentSequence = "";
				string fragmentModifiedSequence = "";
				string fragmentModifications = "";
				double fragmentScore = 0.0;

				string[] proteinIndices = new string[0]; //a string[] with each element a protein individually
				// Any exception here is swallowed; when IsIdentified itself throws, isIdentified
				// stays false and the scan is skipped. Null or empty protein entries are filtered
				// out of the returned indices.
				try
				{
					isIdentified = run.IsIdentified(tuple.Item1, tuple.Item2, out fragmentSequence, out fragmentModifiedSequence, out fragmentModifications, out fragmentScore, proteinSet, out proteinIndices);
					List<string> filteredProteinIndices = new List<string>();
					foreach (string current_protindex in proteinIndices)//Using an intermediate list here to get rid of any null entries
					{
						if (!string.IsNullOrEmpty(current_protindex))
							filteredProteinIndices.Add(current_protindex);
					}
					proteinIndices = filteredProteinIndices.ToArray();
				}
				catch (Exception)
				{
				}

				if (!isIdentified) continue;

				Byte charge;
				double mz;
				Byte missCleavages;
				run.GetPrecursorInfo(out missCleavages, out mz, out charge, tuple.Item1, tuple.Item2);
				int researchScan = tuple.Item1;
				int researchPeak = tuple.Item2;

				// The stored MS/MS hit for this raw file, scan and peak, when present, supplies
				// the score, mass error and posterior error probability, overriding the score that
				// IsIdentified returned.
				MsmsHit thishit = combinedData.GetMsmsHit(mqpar, run.RawFileName, researchScan, (byte)researchPeak);

				if (thishit != null) fragmentScore = thishit.Score;

				if (double.IsNaN(fragment.Score) || fragment.Score < fragmentScore)
				{
					//Preparing the additional parameters:
					//1) identifiers to access the protein properties
					//2) identifiers for the link positions
					bool fragementIsContaminant = false;
					bool fragmentIsReverse = false;
					string[] protIdentifiers = new string[0];
					string[] geneNames = new string[0];
					string[] proteinNames = new string[0];
					int[] fragmentModificationIds = new int[0];
					int protPositionBegin = -1;
					// Protein data come from the first protein group of the identified peptide;
					// the arrays are cloned so the fragment does not share them with the group.
					if (thishit != null)
					{
						IdentifiedPeptide identifiedPeptide = combinedData.GetPeptide(thishit);
						ProteinGroup proteinGroup = combinedData.GetProteinGroupAt(identifiedPeptide.GetProteinGroupIds(combinedData)[0]);
						fragmentIsReverse = proteinGroup.IsReverse;
						fragementIsContaminant = proteinGroup.IsContaminant;
						protIdentifiers = (string[])proteinGroup.ProteinIds.Clone();
						geneNames = (string[])proteinGroup.GeneNames.Clone();
						proteinNames = (string[])proteinGroup.ProteinNames.Clone();
						fragmentModificationIds = new int[thishit.TrueModifications.Modifications.Length];
						for (int i=0; i < thishit.TrueModifications.Modifications.Length; i++)
						{
							fragmentModificationIds[i] = thishit.TrueModifications.Modifications[i];
						}
						string proteinsequence = proteinGroup.GetFirstForwardProteinSequence(proteinSet);
						if (proteinsequence != null && !string.IsNullOrEmpty(proteinsequence))
						{
							// Start of the peptide in the first forward protein sequence, taken at
							// its first occurrence; it stays -1 when the peptide is absent or
							// there is no sequence, and the protein link positions are then -1 as
							// well.
							protPositionBegin = proteinsequence.IndexOf(fragmentSequence);
						}
					}


					//Here the link positions are determined as the positions of the link modifications
					List<int> linkPositionsPeptide = new List<int>();
					List<int> linkPositionsProtein = new List<int>();
					if(thishit != null)
					{
						PeptideModificationState loaded_PTMs = thishit.TrueModifications;
						// Every position in the hit's modification array that carries one of the
						// crosslinker's link modifications is a link site. Its protein position is
						// the peptide start plus that array position, so start 120 and position 3
						// give 123.
						foreach (LabileCrossLinkerModification current_PTM in labileCrossLinker.Modifications) 
						{
							if (labileCrossLinker.IsLinkModification(current_PTM.Modification))
							{
								MsLib.Mol.Modification crosslink_modification = Tables.Modifications[current_PTM.Modification];
								int[] crosslink_positions = ArrayUtils.IndicesOf(loaded_PTMs.Modifications, crosslink_modification.Index);
								foreach (int current_LinkPosition_peptide in crosslink_positions)
								{
									linkPositionsPeptide.Add(current_LinkPosition_peptide);
									linkPositionsProtein.Add(protPositionBegin != -1 ? protPositionBegin + current_LinkPosition_peptide : -1);
								}
							}

						}
					}

					//Finally setting the fragment
					fragment.MassErrorPpm = thishit != null ? thishit.MassErrorPpmArray[0] : double.NaN;
					fragment.Score = fragmentScore;
					// Without a stored MS/MS hit the posterior error probability, like the mass
					// error above, is NaN, and the protein and link fields stay empty.
					fragment.PosteriorErrorProbability = thishit != null ? thishit.Pep : double.NaN;
					fragment.Sequence = fragmentSequence;
					fragment.ModifiedSequence = fragmentModifiedSequence;
					fragment.Modifications = fragmentModifications;
					fragment.ModificationIds = fragmentModificationIds;
					fragment.LinkPositionsPeptide = linkPositionsPeptide.ToArray();
					fragment.LinkPositionsProtein = linkPositionsProtein.ToArray();
					fragment.UniprotIds = protIdentifiers;
					fragment.GeneNames = geneNames;
					fragment.ProteinNames = proteinNames;
					fragment.Reverse = fragmentIsReverse;
					fragment.Contaminant = fragementIsContaminant;
				}
			}

			// HashSet enumeration order is not defined, so the scan numbers come out in no
			// particular order.
			fragment.MsmsScanNumbers = new int[scanSet.Count];
			scanSet.CopyTo(fragment.MsmsScanNumbers);
		}

		/// <summary>
		/// Merges valid linked sets from all runs that share one pair of modified peptide
		/// sequences. The constructor takes sequences, protein data and link positions from the
		/// first set. Add must then be called for every set, that first one included, to accumulate
		/// scores, correlations, scan numbers, clusters, multiplets and intensity.
		/// </summary>
		public class CrosslinkEvidence
		{
			private LinkerType _linkType;
			public LinkerType LinkType
			{
				get { return _linkType; }
				private set { _linkType = value; }
			}

			private bool _conflicted;
			public bool Conflicted
			{
				get { return _conflicted; }
				private set { _conflicted = value; }
			}

			private List<int> _linkIndices;
			public List<int> LinkIndices
			{
				get { return _linkIndices; }
				private set { _linkIndices = value; }
			}

			private List<IsotopeCluster> _isotopes;
			public List<IsotopeCluster> Isotopes
			{
				get { return _isotopes; }
				private set { _isotopes = value; }
			}

			private List<Multiplet> _multiplets;
			public List<Multiplet> Multiplets
			{
				get { return _multiplets; }
				private set { _multiplets = value; }
			}

			private float _intensity;
			public float Intensity
			{
				get { return _intensity; }
				private set { _intensity = value; }
			}

			private string[] _ProteinIndicesA;
			public string[] ProteinIndicesA
			{
				get { return _ProteinIndicesA; }
				private set { _ProteinIndicesA = value; }
			}

			private string[] _ProteinNamesA;
			public string[] ProteinNamesA //Now necessary to have this as a	string array due to the introduction of the protein groups
			{
				get { return _ProteinNamesA; }
				private set { _ProteinNamesA = value; }
			}

			private string[] _GeneNamesA;
			public string[] GeneNamesA //Now necessary to have this as a	string array due to the introduction of the protein groups
			{
				get { return _GeneNamesA; }
				private set { _GeneNamesA = value; }
			}

			private int[] _ProteinPositionsA;
			public int[] ProteinPositionsA
			{
				get { return _ProteinPositionsA; }
				private set { _ProteinPositionsA = value; }
			}

			private int[] _PeptidePositionsA;
			public int[] PeptidePositionsA
			{
				get { return _PeptidePositionsA; }
				private set { _PeptidePositionsA = value; }
			}

			private string _sequenceA;
			public string SequenceA
			{
				get { return _sequenceA; }
				private set { _sequenceA = value; }
			}

			private string _modifiedSequenceA;
			public string ModifiedSequenceA
			{
				get { return _modifiedSequenceA; }
				private set { _modifiedSequenceA = value; }
			}

			private int _misCleavagesA;
			public int MisCleavagesA
			{
				get { return _misCleavagesA; }
				private set { _misCleavagesA = value; }
			}

			private double _bestScoreA;
			public double BestScoreA
			{
				get { return _bestScoreA; }
				private set { _bestScoreA = value; }
			}

			private double _bestCorrelationA;
			public double BestCorrelationA
			{
				get { return _bestCorrelationA; }
				private set { _bestCorrelationA = value; }
			}

			private List<int> _msmsScanNumbersA;
			public List<int> MsmsScanNumbersA
			{
				get { return _msmsScanNumbersA; }
				private set { _msmsScanNumbersA = value; }
			}

			private string[] _ProteinIndicesB;
			public string[] ProteinIndicesB
			{
				get { return _ProteinIndicesB; }
				private set { _ProteinIndicesB = value; }
			}

			private string[] _ProteinNamesB;
			public string[] ProteinNamesB //Now necessary to have this as a	string array due to the introduction of the protein groups
			{
				get { return _ProteinNamesB; }
				private set { _ProteinNamesB = value; }
			}

			private string[] _GeneNamesB;
			public string[] GeneNamesB //Now necessary to have this as a	string array due to the introduction of the protein groups
			{
				get { return _GeneNamesB; }
				private set { _GeneNamesB = value; }
			}


			private int[] _ProteinPositionsB;
			public int[] ProteinPositionsB
			{
				get { return _ProteinPositionsB; }
				private set { _ProteinPositionsB = value; }
			}

			private int[] _PeptidePositionsB;
			public int[] PeptidePositionsB
			{
				get { return _PeptidePositionsB; }
				private set { _PeptidePositionsB = value; }
			}

			private string _sequenceB;
			public string SequenceB
			{
				get { return _sequenceB; }
				private set { _sequenceB = value; }
			}

			private string _modifiedSequenceB;
			public string ModifiedSequenceB
			{
				get { return _modifiedSequenceB; }
				private set { _modifiedSequenceB = value; }
			}

			private int _misCleavagesB;
			public int MisCleavagesB
			{
				get { return _misCleavagesB; }
				private set { _misCleavagesB = value; }
			}

			private double _bestScoreB;
			public double BestScoreB
			{
				get { return _bestScoreB; }
				private set { _bestScoreB = value; }
			}

			private double _bestCorrelationB;
			public double BestCorrelationB
			{
				get { return _bestCorrelationB; }
				private set { _bestCorrelationB = value; }
			}

			private List<int> _msmsScanNumbersB;
			public List<int> MsmsScanNumbersB
			{
				get { return _msmsScanNumbersB; }
				private set { _msmsScanNumbersB = value; }
			}

			private bool _reverse;
			public bool Reverse
			{
				get { return _reverse; }
				private set { _reverse = value; }
			}

			private bool _contaminant;
			public bool Contaminant
			{
				get { return _contaminant; }
				private set { _contaminant = value; }
			}

			/// <summary>
			/// The longer peptide comes first, and on equal length B comes first; A "PEPTIDEK" and
			/// B "ABCK" give "PEPTIDEK-ABCK".
			/// </summary>
			public string CompleteSequence
			{
				get
				{
					return SequenceA.Length > SequenceB.Length ?
						SequenceA + "-" + SequenceB : SequenceB + "-" + SequenceA;
				}
			}

			/// <summary>
			/// Ordered by plain sequence length, like CompleteSequence, so both strings list the
			/// peptides in the same order.
			/// </summary>
			public string CompleteModifiedSequence
			{
				get
				{
					return SequenceA.Length > SequenceB.Length ?
						ModifiedSequenceA + "-" + ModifiedSequenceB : ModifiedSequenceB + "-" + ModifiedSequenceA;
				}
			}

			public string CompleteGeneNames
			{
				get
				{
					// Only the first gene name of each side is used, or an empty string when there
					// is none.
					string geneNameA = GeneNamesA.Length > 0 ? GeneNamesA[0] : "";
					string geneNameB = GeneNamesB.Length > 0 ? GeneNamesB[0] : "";
					return SequenceA.Length > SequenceB.Length ?
						geneNameA + "-" + geneNameB : geneNameB + "-" + geneNameA;
				}
			}

			public string CompleteSequenceAndPos
			{
				get
				{
					// Uses the first link position of each peptide, so both position arrays must
					// be non-empty; the "a" and "b" suffixes follow the printed order, not the A
					// and B sides.
					return SequenceA.Length > SequenceB.Length ?
						SequenceA + "-" + SequenceB + "-a" + PeptidePositionsA[0] + "-b" + PeptidePositionsB[0] :
						SequenceB + "-" + SequenceA + "-a" + PeptidePositionsB[0] + "-b" + PeptidePositionsA[0];
				}
			}

			/// <summary>
			/// Intensity starts at the precursor cluster's intensity and can only grow through Add.
			/// Scores start at 0 and correlations at -1, so any later value at least as high
			/// replaces them.
			/// </summary>
			public CrosslinkEvidence(PseudoMs3Hit hit, PseudoMs3FragmentSet set,
				PeakListLayer peakList, string[] enzymes)
			{
				Conflicted = false;
				LinkIndices = new List<int>();
				LinkIndices.Add(hit.LinkIndex);
				Intensity = peakList.IsotopeClusters[hit.FullIsotopeIndex].Intensity;
				Isotopes = new List<IsotopeCluster>();
				Multiplets = new List<Multiplet>();

				// fill fragment A
				SequenceA = set.fragments[0].Sequence;
				ModifiedSequenceA = set.fragments[0].ModifiedSequence;
				ProteinIndicesA = (string[])set.fragments[0].UniprotIds.Clone();
				ProteinNamesA = (string[])set.fragments[0].ProteinNames.Clone();
				GeneNamesA = (string[])set.fragments[0].GeneNames.Clone();
				ProteinPositionsA = (int[])set.fragments[0].LinkPositionsProtein.Clone();
				PeptidePositionsA = (int[])set.fragments[0].LinkPositionsPeptide.Clone();

				BestScoreA = 0;
				BestCorrelationB = -1;
				MsmsScanNumbersA = new List<int>();

				// fill fragment B
				SequenceB = set.fragments[1].Sequence;
				ModifiedSequenceB = set.fragments[1].ModifiedSequence;
				ProteinIndicesB = (string[])set.fragments[1].UniprotIds.Clone();
				ProteinNamesB = (string[])set.fragments[1].ProteinNames.Clone();
				GeneNamesB = (string[])set.fragments[1].GeneNames.Clone();
				ProteinPositionsB = (int[])set.fragments[1].LinkPositionsProtein.Clone();
				PeptidePositionsB = (int[])set.fragments[1].LinkPositionsPeptide.Clone();

				BestScoreB = 0;
				BestCorrelationA = -1;
				MsmsScanNumbersB = new List<int>();

				// Missed cleavages are one less than the number of pieces the digest returns for
				// the peptide, or -1 without enzymes; a peptide split into three pieces has two.
				MisCleavagesA = MisCleavagesB = -1;
				if (enzymes != null)
				{
					MisCleavagesA = DigestionUtil.Digest(set.fragments[0].Sequence, 0,
						Tables.ToEnzymes(enzymes), 0, false).Length - 1;
					MisCleavagesB = DigestionUtil.Digest(set.fragments[1].Sequence, 0,
						Tables.ToEnzymes(enzymes), 0, false).Length - 1;
				}

				// Intra- versus inter-protein is decided only by equality of the first gene names;
				// without a gene name on either side the type stays unassigned.
				LinkType = GeneNamesA.Length == 0 || GeneNamesB.Length == 0 ? LinkerType.Unassigned :
					GeneNamesA[0].CompareTo(GeneNamesB[0]) == 0 ? LinkerType.IntraProtein : LinkerType.InterProtein;
				// Reverse and Contaminant start false and become true in Add once any fragment is
				// flagged; they are never reset.
				Reverse = false;
				Contaminant = false;
			}

			/// <summary>
			/// Isotopes and Multiplets are checked with List.Contains, so a cluster or multiplet
			/// reached again through another hit is kept once.
			/// </summary>
			public void Add(PseudoMs3Hit hit, PseudoMs3FragmentSet set, PeakListLayer peakList)
			{
				// full isotope
				IsotopeCluster isotope = peakList.GetIsotopeCluster(hit.FullIsotopeIndex);
				if (!Isotopes.Contains(isotope)) Isotopes.Add(isotope);
				if (isotope.MultipletIndex != -1)
				{
					Multiplet multiplet = peakList.GetMultiplet(isotope.MultipletIndex);
					if (!Multiplets.Contains(multiplet)) Multiplets.Add(multiplet);
				}

				// The orientation follows the plain sequence stored as A; when both peptides have
				// the same sequence, fragment 0 is taken as A.
				PseudoMs3Fragment fragmentA, fragmentB;
				// pick the corresponding fragments
				if (set.fragments[0].Sequence == SequenceA)
				{
					fragmentA = set.fragments[0];
					fragmentB = set.fragments[1];
				}
				else
				{
					fragmentA = set.fragments[1];
					fragmentB = set.fragments[0];
				}

				// Scores and correlations keep their maximum over all added sets, and scan numbers
				// form a union in insertion order.
				if (!LinkIndices.Contains(hit.LinkIndex)) LinkIndices.Add(hit.LinkIndex);
				BestScoreA = Math.Max(BestScoreA, fragmentA.Score);
				BestCorrelationA = Math.Max(BestCorrelationA, fragmentA.CorrelationToParent);
				foreach (int scanNumber in fragmentA.MsmsScanNumbers )
				{
					if (!MsmsScanNumbersA.Contains(scanNumber)) MsmsScanNumbersA.Add(scanNumber);
				}

				BestScoreB = Math.Max(BestScoreB, fragmentB.Score);
				BestCorrelationB = Math.Max(BestCorrelationB, fragmentB.CorrelationToParent);
				foreach (int scanNumber in fragmentB.MsmsScanNumbers)
				{
					if (!MsmsScanNumbersB.Contains(scanNumber)) MsmsScanNumbersB.Add(scanNumber);
				}

				if (fragmentA.Reverse || fragmentB.Reverse) Reverse = true;
				if (fragmentA.Contaminant || fragmentB.Contaminant) Contaminant = true;

				// The evidence intensity is the highest precursor cluster intensity seen.
				float theIntensity = peakList.IsotopeClusters[hit.FullIsotopeIndex].Intensity;
				if (theIntensity > Intensity)
					Intensity = theIntensity;
			}

			/// <summary>
			/// Combines the multiplets of all added precursor clusters: the ratio is the median of
			/// each multiplet's first ratio, and the light and heavy intensities are sums of its
			/// first and second intensities. With no multiplets all three outputs stay NaN.
			/// </summary>
			public void GetRatioHl(out double ratioHl, out float intensityH, out float intensityL)
			{
				ratioHl = double.NaN;
				intensityH = float.NaN;
				intensityL = float.NaN;

				if (Multiplets.Count == 0) return;

				float[] multipletsIntensityL = new float[Multiplets.Count];
				float[] multipletsIntensityH = new float[Multiplets.Count];
				double[] multipletsRatio = new double[Multiplets.Count];
				for (int i = 0; i < Multiplets.Count; i++)
				{
					multipletsIntensityL[i] = Multiplets[i].Intensities[0];
					multipletsIntensityH[i] = Multiplets[i].Intensities[1];
					multipletsRatio[i] = Multiplets[i].Ratios[0];
				}

				ratioHl = ArrayUtils.Median(multipletsRatio);
				intensityL = (float)ArrayUtils.Sum(multipletsIntensityL);
				intensityH = (float)ArrayUtils.Sum(multipletsIntensityH);
			}
		}

		/// <summary>
		/// Reads each run's hits file and groups every valid two-fragment set with both sequences
		/// into one CrosslinkEvidence per peptide pair, shared across runs, so the result holds one
		/// entry per distinct key.
		/// </summary>
		public static List<CrosslinkEvidence> GetCrossLinkEvidences(
			CombinedData combinedData, MaxQuantParams mqpar)
		{
			Dictionary<Tuple<string, string>, CrosslinkEvidence> evidences =
				new Dictionary<Tuple<string, string>, CrosslinkEvidence>();

			for (int i = 0; i < mqpar.FilePaths.Length; i++)
			{
				RunLayer run = new Run(mqpar.FilePaths[i]).GetPosLayer();
				RawFileLayer rawFileLayer = run.RawFileLayer;
				PeakListLayer peakList = run.PeakListLayer;
				if (peakList.IsotopeClusters == null)
				{
					peakList.ReadIsotopeClusters();
					peakList.ReadIsotopeClusterIndices();
				}
				if (peakList.pseudoMs3Full.IsotopeClusters == null)
				{
					peakList.pseudoMs3Full.ReadIsotopeClusters();
					peakList.pseudoMs3Full.ReadIsotopeClusterIndices();
				}

				string[] enzymes = null;
				// Only the first enzyme entry is used, and only when it is non-empty; otherwise
				// missed cleavages stay -1.
				if (combinedData.AllEnzymes != null && combinedData.AllEnzymes.Length > 0 && combinedData.AllEnzymes[0].Array.Length > 0)
					enzymes = combinedData.AllEnzymes[0].Array;

				BinaryReader reader = FileUtils.GetBinaryReader(GetPseudoMs3HitsFile(peakList));
				PseudoMs3Hit[] hits = PseudoMs3Hit.ReadArray(reader);
				reader.Close();

				foreach (PseudoMs3Hit hit in hits)
				{
					// Any set without exactly two fragments aborts the whole collection with an
					// exception.
					foreach (PseudoMs3FragmentSet set in hit.fragmentSets)
					{
						// two fragments are required to make a set
						if (set.fragments.Length != 2) throw new Exception("For cleavable crosslinkers 2 fragments are required to make a set");

						if (!set.valid) continue;
						if ((string.IsNullOrEmpty(set.fragments[0].Sequence)) || (string.IsNullOrEmpty(set.fragments[1].Sequence))) continue; //filter out fragments with no sequence

						// Ordering by the hash of the plain sequences makes the key the same
						// whichever fragment came first, so A-B and B-A sets merge; equal hashes
						// put fragment 1 first.
						string first;
						string second;
						if (set.fragments[0].Sequence.GetHashCode() < set.fragments[1].Sequence.GetHashCode())
						{
							first = set.fragments[0].ModifiedSequence;
							second = set.fragments[1].ModifiedSequence;
						}
						else
						{
							first = set.fragments[1].ModifiedSequence;
							second = set.fragments[0].ModifiedSequence;
						}
						Tuple<string, string> key = new Tuple<string, string>(first, second);

						CrosslinkEvidence evidence;
						if (!evidences.ContainsKey(key))
						{
							// A new evidence is built from this set and then passed to Add like
							// every later one, since the constructor itself accumulates nothing.
							evidence = new CrosslinkEvidence(hit, set, peakList, enzymes);
							evidences.Add(key, evidence);
						}
						else
							evidence = evidences[key];
						evidence.Add(hit, set, peakList);

					}
				}
			}
			return new List<CrosslinkEvidence>(evidences.Values);
		}

		/// <summary>
		/// Appends pairs for candidate A under one link type. The partner must weigh fullMass minus
		/// A's mass minus the link's mass deficit, and the window is the tolerance at the precursor
		/// mass: with precursor 3000, A at 1200 and a deficit of 100, the partner lies within about
		/// 0.018 of 1700. Only positions from candidateId on are accepted, so the partner is at
		/// least as heavy as A and may be A itself.
		/// </summary>
		private static void LocateLinks(LinkerData data, LabileCrossLinkerLink linkerLink,
		double fullMass, int candidateId, List<Candidate> candidates, double[] candidateMasses,
		List<LinkedCandidates> candidatesPaired)
		{
			Candidate candidateA = candidates[candidateId];

			double deficit = data.Crosslinker.GetMassDeficitForLink(linkerLink);
			double linkedMass = fullMass - (candidateA.Mass + deficit);
			double errorMass = data.Tolerance.Delta(fullMass);
			int firstIndex = ArrayUtils.CeilIndex(candidateMasses, linkedMass - errorMass);
			int lastIndex = ArrayUtils.FloorIndex(candidateMasses, linkedMass + errorMass);

			// find best candidate for each charge state
			Dictionary<int, Candidate> bestCandidates = new Dictionary<int, Candidate>();
			// A -1 from either bound means the window holds no candidate. For each charge state
			// the best-correlated partner is kept, and earlier ones win ties.
			if (firstIndex != -1 && lastIndex != -1)
			{
				for (int i = firstIndex; i <= lastIndex; i++)
				{
					if (i < candidateId) continue;
					if (!bestCandidates.ContainsKey(candidates[i].Charge))
						bestCandidates.Add(candidates[i].Charge, candidates[i]);
					else
					{
						if (bestCandidates[candidates[i].Charge].Correlation < candidates[i].Correlation)
							bestCandidates[candidates[i].Charge] = candidates[i];
					}
				}
			}

			foreach (Candidate best in bestCandidates.Values)
			{
				candidatesPaired.Add(new LinkedCandidates
				{
					CandidateA = candidateA,
					CandidateB = best,
					LinkType = linkerLink.Name
				});
			}
		}

		/// <summary>
		/// Returns candidate A with the best-correlated candidate, at A's position or later, whose
		/// mass lies within the precursor tolerance of mass, or null when none is found; unlike
		/// LocateLinks it ignores charge.
		/// </summary>
		private static Tuple<Candidate, Candidate> FindMassMatch(LinkerData data,
		List<Candidate> candidates, double[] candidateMasses, int candidateId,
		IsotopeCluster fullIsotope, double fullMass, double mass)
		{
			Candidate candidateA = candidates[candidateId];

			double deltaDa = data.Tolerance.Delta(fullMass);
			int firstIndex = ArrayUtils.CeilIndex(candidateMasses, mass - deltaDa);
			int lastIndex = ArrayUtils.FloorIndex(candidateMasses, mass + deltaDa);
			int bestIndex = -1;
			double bestCorrelation = -1;
			if (firstIndex != -1 && lastIndex != -1)
			{
				for (int i = firstIndex; i <= lastIndex; i++)
				{
					if (i < candidateId) continue;
					if (candidates[i].Correlation > bestCorrelation)
					{
						bestIndex = i;
						bestCorrelation = candidates[i].Correlation;
					}
				}
			}
			if (bestIndex == -1) return null;

			return new Tuple<Candidate, Candidate>(candidateA, candidates[bestIndex]);
		}

		/// <summary>
		/// Tests whether a peak at mz, charge and retention time rt fits a full-scan cluster: same
		/// charge, rt inside the cluster's time window, and mz within 15 ppm of the cluster's most
		/// intense peak rather than its monoisotopic peak; at mz 800 that window is 0.012.
		/// </summary>
		private static bool BreakPointFull(LinkerData data, int fullIsotopeId,
		double mz, int charge, float rt)
		{
			IsotopeCluster fullIsotope = data.IsotopesFull[fullIsotopeId];

			// charge match
			if (fullIsotope.Charge != charge) return false;

			// retention time match
			if (rt < fullIsotope.RetentionTimeMin || rt > fullIsotope.RetentionTimeMax) return false;

			// m/z match
			Tolerance tol = new Tolerance(15, MsLib.Enums.Unit.Ppm);
			double delta = tol.Delta(mz);

			int member = MostIntenseMember(data.PeakListFull, fullIsotope);
			double totalMz = data.PeakListFull.GetPeak(fullIsotope.Members[member]).CenterMass;
			if (Math.Abs(mz - totalMz) > delta) return false;

			return true;
		}

		/// <summary>
		/// Same test against a pseudo-MS3 cluster, using the pseudo-MS3 peak list.
		/// </summary>
		private static bool BreakPointAif(LinkerData data, int aifIsotopeId,
		double mz, int charge, float rt)
		{
			IsotopeCluster aifIsotope = data.IsotopesAif[aifIsotopeId];

			// charge match
			if (aifIsotope.Charge != charge) return false;

			// retention time match
			if (rt < aifIsotope.RetentionTimeMin || rt > aifIsotope.RetentionTimeMax) return false;

			// m/z match
			Tolerance tol = new Tolerance(15, MsLib.Enums.Unit.Ppm);
			double delta = tol.Delta(mz);

			int member = MostIntenseMember(data.PeakListAif, aifIsotope);
			double totalMz = data.PeakListAif.GetPeak(aifIsotope.Members[member]).CenterMass;
			if (Math.Abs(mz - totalMz) > delta) return false;

			return true;
		}

		/// <summary>
		/// Translates sorted positions into the original cluster indices that hits store; a missing
		/// full-scan analog stays -1.
		/// </summary>
		private static PseudoMs3Fragment ConvertCandidate(LinkerData data, Candidate candidate)
		{
			return new PseudoMs3Fragment
			{
				AifIsotopeIndex = data.IsotopeAifIndices[candidate.AifIsotopeId],
				FullIsotopeIndex = candidate.FullIsotopeId != -1 ?
					data.IsotopeFullIndices[candidate.FullIsotopeId] : -1,
				CorrelationToParent = candidate.Correlation
			};
		}

		/// <summary>
		/// Searches the m/z-sorted pseudo-MS3 list within the 6 ppm window around the full-scan
		/// cluster's monoisotopic m/z. Among same-charge clusters whose time windows overlap, it
		/// keeps the closest m/z whose profile correlation passes the threshold. A correlation is
		/// computed only for a cluster closer than the current best, and a failing one leaves the
		/// best unchanged; the result is a sorted position or -1.
		/// </summary>
		private static int GetAifAnalog(LinkerData data, int fullIsotopeId)
		{
			IsotopeCluster fullIsotope = data.IsotopesFull[fullIsotopeId];
			double fullMz = data.MonoMzFull[fullIsotopeId];

			int bestId = -1;
			double bestDelta = double.MaxValue;

			double errorMz = data.Tolerance.Delta(fullMz);
			int firstIndex = ArrayUtils.CeilIndex(data.MonoMzAif, fullMz - errorMz);
			int lastIndex = ArrayUtils.FloorIndex(data.MonoMzAif, fullMz + errorMz);
			if (firstIndex != -1 && lastIndex != -1)
			{
				for (int id = firstIndex; id <= lastIndex; id++)
				{
					IsotopeCluster aifIsotope = data.IsotopesAif[id];

					// reject based on charge
					if (fullIsotope.Charge != aifIsotope.Charge) continue;

					// reject based on retention time overlap
					if (fullIsotope.RetentionTimeMin > aifIsotope.RetentionTimeMax) continue;
					if (fullIsotope.RetentionTimeMax < aifIsotope.RetentionTimeMin) continue;

					double delta = Math.Abs(fullMz - data.MonoMzAif[id]);
					if (delta < bestDelta)
					{
						// reject based on correlation
						double correlation = LabelAssembly.Correlate(
							data.FullProfiles[fullIsotopeId], data.FullMinIndex[fullIsotopeId],
							data.AifProfiles[id], data.AifMinIndex[id]);
						if (correlation < MaxQuantConstants.labileLinkerTimeCorrelation) continue;

						bestId = id;
						bestDelta = delta;
					}
				}
			}

			return bestId;
		}

		/// <summary>
		/// Mirror of GetAifAnalog that looks up a pseudo-MS3 cluster's closest full-scan partner in
		/// MonoMzFull.
		/// </summary>
		private static int GetFullAnalog(LinkerData data, int aifIsotopeId)
		{
			IsotopeCluster aifIsotope = data.IsotopesAif[aifIsotopeId];
			double aifMz = data.MonoMzAif[aifIsotopeId];

			int bestId = -1;
			double bestDelta = double.MaxValue;

			double errorMz = data.Tolerance.Delta(aifMz);
			int firstIndex = ArrayUtils.CeilIndex(data.MonoMzFull, aifMz - errorMz);
			int lastIndex = ArrayUtils.FloorIndex(data.MonoMzFull, aifMz + errorMz);
			if (firstIndex != -1 && lastIndex != -1)
			{
				for (int id = firstIndex; id <= lastIndex; id++)
				{
					IsotopeCluster fullIsotope = data.IsotopesFull[id];

					// reject based on charge
					if (aifIsotope.Charge != fullIsotope.Charge) continue;

					// reject based on retention time overlap
					if (fullIsotope.RetentionTimeMin > aifIsotope.RetentionTimeMax) continue;
					if (fullIsotope.RetentionTimeMax < aifIsotope.RetentionTimeMin) continue;

					double delta = Math.Abs(aifMz - data.MonoMzFull[id]);
					if (delta < bestDelta)
					{
						// reject based on correlation
						double correlation = LabelAssembly.Correlate(
							data.FullProfiles[id], data.FullMinIndex[id], 
							data.AifProfiles[aifIsotopeId], data.AifMinIndex[aifIsotopeId]);
						if (correlation < MaxQuantConstants.labileLinkerTimeCorrelation) continue;

						bestId = id;
						bestDelta = delta;
					}
				}
			}

			return bestId;
		}

		/// <summary>
		/// Returns the position within Members of the most intense peak, not the peak id; ties keep
		/// the first, and the result is -1 when the cluster has no members.
		/// </summary>
		private static int MostIntenseMember(IPeakListLayer peakList, IsotopeCluster isotope)
		{
			int member = -1;
			float intensity = -1;
			for (int m = 0; m < isotope.Members.Length; m++)
			{
				int peakId = isotope.Members[m];
				Peak peak = peakList.GetPeak(peakId);
				if (peak.Intensity > intensity)
				{
					member = m;
					intensity = peak.Intensity;
				}
			}
			return member;
		}

		/// <summary>
		/// Turns the most intense peak's m/z into an approximate neutral mass and asks for the
		/// average mass gap between the isotope at IsotopePatternStart plus that member position
		/// and the monoisotope. It then lowers the m/z by that gap divided by the charge, so a gap
		/// of 2.0 at charge 2 lowers the m/z by 1.0.
		/// </summary>
		public static double MonoIsotopicMz(IPeakListLayer peakList, IsotopeCluster isotope)
		{
			int mostIntenseMember = MostIntenseMember(peakList, isotope);
			double monoisotopicMz = peakList.GetPeak(isotope.Members[mostIntenseMember]).CenterMass;
			double difference = MolUtil.GetAverageDifferenceToMonoisotope(
				(monoisotopicMz - MolUtil.MassProton) * isotope.Charge, isotope.IsotopePatternStart + mostIntenseMember);
			monoisotopicMz -= difference / isotope.Charge;
			return monoisotopicMz;
		}
	}
}
