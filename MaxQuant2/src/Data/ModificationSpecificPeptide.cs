/*
 * Groups a list of evidence objects under one mass and one set of modification counts, and gives
 * binary round-tripping through the reader constructor and Write. Evidence is added over time by
 * AddMatches, AddSearchEngineHit, AddSecondPeptideHit and AddAifPeptideHit. Some of these merge
 * hits into an existing record for the same multiplet or isotope cluster in the same raw file;
 * others always append a new record. Most queries filter the shared Evidence list by runtime type
 * and, optionally, by raw file index. They then aggregate the result themselves (averages, minimum
 * PEP, distinct sorted ids) or hand it to ProteinRatiosAndSignificance for intensities, ratios and
 * reporter values. Dispose releases the counts and every evidence record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MaxQuant2.Basic;
using MaxQuant2.Evidence;
using MaxQuant2.Features;
using MaxQuant2.ProteinTasks;
using MaxQuant2.Search;
using BasicLib.Util;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Mol;
using MsLib.Search;

namespace MaxQuant2.Data
{
	public class ModificationSpecificPeptide
	{
		/// <summary>
		/// Written and read as the fourth field of the binary layout, after the counts.
		/// </summary>
		private int id;

		private int peptideId;

		/// <summary>
		/// Total mass: the base mass plus counts.DeltaMass when built from counts, or the stored
		/// value when read back.
		/// </summary>
		private double mass;

		private PeptideModificationCounts counts;

		/// <summary>
		/// The single list every typed getter and aggregate below filters. The Add* methods append
		/// to it in place.
		/// </summary>
		private List<AbstractEvidence> evidence;

		private bool reverse;

		internal int Id
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}

		public int PeptideId
		{
			get
			{
				return peptideId;
			}
			set
			{
				peptideId = value;
			}
		}

		public double Mass
		{
			get
			{
				return mass;
			}
			private set
			{
				mass = value;
			}
		}

		internal PeptideModificationCounts Counts
		{
			get
			{
				return counts;
			}
			private set
			{
				counts = value;
			}
		}

		internal List<AbstractEvidence> Evidence
		{
			get
			{
				return evidence;
			}
			private set
			{
				evidence = value;
			}
		}

		internal bool Reverse
		{
			get
			{
				return reverse;
			}
			set
			{
				reverse = value;
			}
		}

		/// <summary>
		/// Reads fields in exactly the order Write emits them: mass, evidence count, each evidence,
		/// counts, Id, PeptideId, Reverse. Changing one side without the other corrupts every later
		/// field of the stream.
		/// </summary>
		internal ModificationSpecificPeptide(BinaryReader reader)
		{
			Mass = reader.ReadDouble();
			int num = reader.ReadInt32();
			Evidence = new List<AbstractEvidence>();
			// A count of zero yields an empty, non-null list, so later getters never see a null
			// Evidence here.
			for (int i = 0; i < num; i++)
			{
				Evidence.Add(AbstractEvidence.Read(reader));
			}
			Counts = new PeptideModificationCounts(reader);
			Id = reader.ReadInt32();
			PeptideId = reader.ReadInt32();
			Reverse = reader.ReadBoolean();
		}

		internal void Write(BinaryWriter writer)
		{
			writer.Write(Mass);
			writer.Write(Evidence.Count);
			foreach (AbstractEvidence item in Evidence)
			{
				item.Write(writer);
			}
			Counts.Write(writer);
			writer.Write(Id);
			writer.Write(PeptideId);
			writer.Write(Reverse);
		}

		/// <summary>
		/// Id and PeptideId stay 0 and Reverse stays false until set. Example: base 1000.0 with
		/// DeltaMass 15.995 gives Mass 1015.995.
		/// </summary>
		internal ModificationSpecificPeptide(double baseMass, PeptideModificationCounts counts)
		{
			Evidence = new List<AbstractEvidence>();
			Mass = baseMass + counts.DeltaMass;
			Counts = counts;
		}

		/// <summary>
		/// The `is` test also matches subclasses, so derived evidence types are included. Each call
		/// builds a fresh array.
		/// </summary>
		internal MultipletEvidence[] MultipletEvidence
		{
			get
			{
				List<MultipletEvidence> list = new List<MultipletEvidence>();
				foreach (AbstractEvidence item in Evidence)
				{
					if (item is MultipletEvidence)
					{
						list.Add((MultipletEvidence)item);
					}
				}
				return list.ToArray();
			}
		}

		internal MultipletMsmsEvidence[] MultipletMsmsEvidence
		{
			get
			{
				List<MultipletMsmsEvidence> list = new List<MultipletMsmsEvidence>();
				foreach (AbstractEvidence item in Evidence)
				{
					if (item is MultipletMsmsEvidence)
					{
						list.Add((MultipletMsmsEvidence)item);
					}
				}
				return list.ToArray();
			}
		}

		internal MultipletSecpepEvidence[] MultipletSecpepEvidence
		{
			get
			{
				List<MultipletSecpepEvidence> list = new List<MultipletSecpepEvidence>();
				foreach (AbstractEvidence item in Evidence)
				{
					if (item is MultipletSecpepEvidence)
					{
						list.Add((MultipletSecpepEvidence)item);
					}
				}
				return list.ToArray();
			}
		}

		/// <summary>
		/// Collects every record implementing IMsmsEvidence, whatever its concrete class.
		/// </summary>
		internal IMsmsEvidence[] MsmsEvidence
		{
			get
			{
				List<IMsmsEvidence> list = new List<IMsmsEvidence>();
				foreach (AbstractEvidence item in Evidence)
				{
					if (item is IMsmsEvidence)
					{
						list.Add((IMsmsEvidence)item);
					}
				}
				return list.ToArray();
			}
		}

		internal IsotopeMsmsEvidence[] IsotopeMsmsEvidence
		{
			get
			{
				List<IsotopeMsmsEvidence> list = new List<IsotopeMsmsEvidence>();
				foreach (AbstractEvidence item in Evidence)
				{
					if (item is IsotopeMsmsEvidence)
					{
						list.Add((IsotopeMsmsEvidence)item);
					}
				}
				return list.ToArray();
			}
		}

		internal PeakMsmsEvidence[] PeakMsmsEvidence
		{
			get
			{
				List<PeakMsmsEvidence> list = new List<PeakMsmsEvidence>();
				foreach (AbstractEvidence item in Evidence)
				{
					if (item is PeakMsmsEvidence)
					{
						list.Add((PeakMsmsEvidence)item);
					}
				}
				return list.ToArray();
			}
		}

		/// <summary>
		/// Ids appear in Evidence list order and are not sorted.
		/// </summary>
		internal int[] EvidenceIds
		{
			get
			{
				List<AbstractEvidence> evidence = Evidence;
				int[] array = new int[evidence.Count];
				for (int i = 0; i < array.Length; i++)
				{
					array[i] = evidence[i].Id;
				}
				return array;
			}
		}

		/// <summary>
		/// Flattens the hits of all evidence records, keeping list order and any duplicates.
		/// </summary>
		internal MsmsHit[] MsmsHits
		{
			get
			{
				List<MsmsHit> list = new List<MsmsHit>();
				foreach (AbstractEvidence item in Evidence)
				{
					foreach (MsmsHit msmsHit in item.MsmsHits)
					{
						list.Add(msmsHit);
					}
				}
				return list.ToArray();
			}
		}

		/// <summary>
		/// Averages only non-PeakMsmsEvidence records and uses PeakMsmsEvidence only when no other
		/// kind exists. Example: non-peak times 10 and 12 plus a peak record at 30 give 11. With no
		/// evidence at all, 0f/0 is float NaN.
		/// </summary>
		internal float RetentionTime
		{
			get
			{
				float num = 0f;
				int num2 = 0;
				foreach (AbstractEvidence item in this.Evidence.Where((AbstractEvidence ev) => !(ev is PeakMsmsEvidence)))
				{
					num += item.RetentionTime;
					num2++;
				}
				if (num2 == 0)
				{
					PeakMsmsEvidence[] peakMsmsEvidence = PeakMsmsEvidence;
					for (int i = 0; i < peakMsmsEvidence.Length; i++)
					{
						PeakMsmsEvidence peakMsmsEvidence2 = peakMsmsEvidence[i];
						num += peakMsmsEvidence2.RetentionTime;
						num2++;
					}
				}
				return num / (float)num2;
			}
		}

		/// <summary>
		/// Same preference as RetentionTime, but NaN values are skipped. If nothing remains in
		/// either pass, the result is explicitly NaN.
		/// </summary>
		internal float MixtureB
		{
			get
			{
				float num = 0f;
				int num2 = 0;
				foreach (AbstractEvidence item in from ev in this.Evidence.Where((AbstractEvidence ev) => !(ev is PeakMsmsEvidence))
					where !float.IsNaN(ev.MixtureB)
					select ev)
				{
					num += item.MixtureB;
					num2++;
				}
				if (num2 == 0)
				{
					foreach (PeakMsmsEvidence item2 in PeakMsmsEvidence.Where((PeakMsmsEvidence ev) => !float.IsNaN(ev.MixtureB)))
					{
						num += item2.MixtureB;
						num2++;
					}
				}
				if (num2 == 0)
				{
					return float.NaN;
				}
				return num / (float)num2;
			}
		}

		/// <summary>
		/// Same selection as RetentionTime, applied to calibrated times; an empty list again yields
		/// NaN from 0f/0.
		/// </summary>
		internal float CalibratedRetentionTime
		{
			get
			{
				float num = 0f;
				int num2 = 0;
				foreach (AbstractEvidence item in this.Evidence.Where((AbstractEvidence ev) => !(ev is PeakMsmsEvidence)))
				{
					num += item.CalibratedRetentionTime;
					num2++;
				}
				if (num2 == 0)
				{
					PeakMsmsEvidence[] peakMsmsEvidence = PeakMsmsEvidence;
					for (int i = 0; i < peakMsmsEvidence.Length; i++)
					{
						PeakMsmsEvidence peakMsmsEvidence2 = peakMsmsEvidence[i];
						num += peakMsmsEvidence2.CalibratedRetentionTime;
						num2++;
					}
				}
				return num / (float)num2;
			}
		}

		/// <summary>
		/// A HashSet removes repeats, then the array is sorted. Example: charges 3, 2, 3 give [2,
		/// 3].
		/// </summary>
		internal int[] Charges
		{
			get
			{
				HashSet<int> hashSet = new HashSet<int>();
				foreach (AbstractEvidence item in Evidence)
				{
					hashSet.Add(item.Charge);
				}
				int[] array = hashSet.ToArray();
				Array.Sort(array);
				return array;
			}
		}

		/// <summary>
		/// Sorted ascending; unlike Charges, repeated ids are kept.
		/// </summary>
		internal int[] MsmsIds
		{
			get
			{
				MsmsHit[] msmsHits = MsmsHits;
				int[] array = new int[msmsHits.Length];
				for (int i = 0; i < msmsHits.Length; i++)
				{
					array[i] = msmsHits[i].Id;
				}
				Array.Sort(array);
				return array;
			}
		}

		internal MultipletEvidence[] GetMultipletEvidence(CombinedData combinedData)
		{
			List<MultipletEvidence> list = new List<MultipletEvidence>();
			foreach (AbstractEvidence item in Evidence)
			{
				if (item is MultipletEvidence)
				{
					list.Add((MultipletEvidence)item);
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Keeps only records whose RawFileIndex is in fileIndices, by collecting positions and
		/// cutting them out with SubArray, so the original order is kept.
		/// </summary>
		internal MultipletEvidence[] GetMultipletEvidence(CombinedData combinedData, HashSet<int> fileIndices)
		{
			List<int> list = new List<int>();
			MultipletEvidence[] multipletEvidence = GetMultipletEvidence(combinedData);
			for (int i = 0; i < multipletEvidence.Length; i++)
			{
				MultipletEvidence multipletEvidence2 = multipletEvidence[i];
				if (fileIndices.Contains(multipletEvidence2.RawFileIndex))
				{
					list.Add(i);
				}
			}
			int[] indices = list.ToArray();
			return multipletEvidence.SubArray(indices);
		}

		private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidence(CombinedData combinedData, ICollection<int> fileIndices)
		{
			List<int> list = new List<int>();
			IsotopeMsmsEvidence[] isotopeMsmsEvidence = GetIsotopeMsmsEvidence(combinedData);
			for (int i = 0; i < isotopeMsmsEvidence.Length; i++)
			{
				IsotopeMsmsEvidence isotopeMsmsEvidence2 = isotopeMsmsEvidence[i];
				if (fileIndices.Contains(isotopeMsmsEvidence2.RawFileIndex))
				{
					list.Add(i);
				}
			}
			int[] indices = list.ToArray();
			return isotopeMsmsEvidence.SubArray(indices);
		}

		/// <summary>
		/// Narrows the file-filtered isotope evidence further to records with IsRequantified set.
		/// </summary>
		private IsotopeMsmsEvidence[] GetQuantifiedIsotopeMsmsEvidence(CombinedData combinedData, ICollection<int> fileIndices)
		{
			List<int> list = new List<int>();
			IsotopeMsmsEvidence[] isotopeMsmsEvidence = GetIsotopeMsmsEvidence(combinedData, fileIndices);
			for (int i = 0; i < isotopeMsmsEvidence.Length; i++)
			{
				IsotopeMsmsEvidence isotopeMsmsEvidence2 = isotopeMsmsEvidence[i];
				if (isotopeMsmsEvidence2.IsRequantified)
				{
					list.Add(i);
				}
			}
			int[] indices = list.ToArray();
			return isotopeMsmsEvidence.SubArray(indices);
		}

		internal IsotopeMsmsEvidence[] GetIsotopeMsmsEvidence(CombinedData combinedData)
		{
			List<IsotopeMsmsEvidence> list = new List<IsotopeMsmsEvidence>();
			foreach (AbstractEvidence item in Evidence)
			{
				if (item is IsotopeMsmsEvidence)
				{
					list.Add((IsotopeMsmsEvidence)item);
				}
			}
			return list.ToArray();
		}

		internal IsotopeMsmsEvidence[] GetQuantifiedIsotopeMsmsEvidence(CombinedData combinedData)
		{
			List<int> list = new List<int>();
			IsotopeMsmsEvidence[] isotopeMsmsEvidence = GetIsotopeMsmsEvidence(combinedData);
			for (int i = 0; i < isotopeMsmsEvidence.Length; i++)
			{
				IsotopeMsmsEvidence isotopeMsmsEvidence2 = isotopeMsmsEvidence[i];
				if (isotopeMsmsEvidence2.IsRequantified)
				{
					list.Add(i);
				}
			}
			int[] indices = list.ToArray();
			return isotopeMsmsEvidence.SubArray(indices);
		}

		/// <summary>
		/// Linear search matching both MultipletId and RawFileIndex; returns -1 if there is no
		/// match. AddSearchEngineHit passes a MultipletMsmsEvidence array here, which array
		/// covariance allows.
		/// </summary>
		private static int IndexOf(IList<MultipletEvidence> list, int id, int rawFileIndex)
		{
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].MultipletId == id && list[i].RawFileIndex == rawFileIndex)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Same search keyed on IsotopeId and RawFileIndex.
		/// </summary>
		private static int IndexOf(IList<IsotopeMsmsEvidence> list, int id, int rawFileIndex)
		{
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].IsotopeId == id && list[i].RawFileIndex == rawFileIndex)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Takes the smallest PEP over all evidence. With no evidence the start value
		/// double.MaxValue survives and 1.0 is returned instead. Example: PEPs 0.02 and 0.005 give
		/// 0.005.
		/// </summary>
		internal double GetPep()
		{
			double num = double.MaxValue;
			foreach (AbstractEvidence item in Evidence)
			{
				double pep = item.GetPep();
				if (pep < num)
				{
					num = pep;
				}
			}
			return (num == double.MaxValue) ? 1.0 : num;
		}

		/// <summary>
		/// Returns double.MinValue when Evidence is empty.
		/// </summary>
		internal double GetBestScore()
		{
			double num = double.MinValue;
			foreach (AbstractEvidence item in Evidence)
			{
				double score = item.GetScore();
				if (score > num)
				{
					num = score;
				}
			}
			return num;
		}

		/// <summary>
		/// Picks the hit with the strictly lowest Pep across records, so on ties the earliest
		/// record wins. Records returning null are skipped, and null is returned if none has a hit.
		/// </summary>
		internal MsmsHit GetBestPeptideHit()
		{
			double num = double.MaxValue;
			MsmsHit result = null;
			foreach (AbstractEvidence item in Evidence)
			{
				MsmsHit bestPepMsmsHit = item.GetBestPepMsmsHit();
				if (bestPepMsmsHit != null && bestPepMsmsHit.Pep < num)
				{
					num = bestPepMsmsHit.Pep;
					result = bestPepMsmsHit;
				}
			}
			return result;
		}

		/// <summary>
		/// The three GetIntensity variants differ only in the index 0, 1 or 2 passed to
		/// ProteinRatiosAndSignificance.GetIntensity. They use all multiplet and isotope MS/MS
		/// evidence.
		/// </summary>
		internal double GetIntensity0(CombinedData combinedData)
		{
			return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData), GetIsotopeMsmsEvidence(combinedData), 0);
		}

		internal double GetIntensity1(CombinedData combinedData)
		{
			return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData), GetIsotopeMsmsEvidence(combinedData), 1);
		}

		internal double GetIntensity2(CombinedData combinedData)
		{
			return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData), GetIsotopeMsmsEvidence(combinedData), 2);
		}

		/// <summary>
		/// As above, restricted to evidence from the given raw files.
		/// </summary>
		internal double GetIntensity0(CombinedData combinedData, HashSet<int> rawFileIndices)
		{
			return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData, rawFileIndices), GetIsotopeMsmsEvidence(combinedData, rawFileIndices), 0);
		}

		internal double GetIntensity1(CombinedData combinedData, HashSet<int> rawFileIndices)
		{
			return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData, rawFileIndices), GetIsotopeMsmsEvidence(combinedData, rawFileIndices), 1);
		}

		internal double GetIntensity2(CombinedData combinedData, HashSet<int> rawFileIndices)
		{
			return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidence(combinedData, rawFileIndices), GetIsotopeMsmsEvidence(combinedData, rawFileIndices), 2);
		}

		/// <summary>
		/// Unlike the intensity methods, passes only requantified isotope evidence together with
		/// all multiplet evidence. The fixed argument 1 is forwarded unchanged.
		/// </summary>
		internal void GetRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out double dev, int ind1, int ind2, MaxQuantParams mqpar, out RatioEstimation ratioEstimation)
		{
			MultipletEvidence[] multipletEvidence = GetMultipletEvidence(combinedData);
			IsotopeMsmsEvidence[] quantifiedIsotopeMsmsEvidence = GetQuantifiedIsotopeMsmsEvidence(combinedData);
			ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multipletEvidence, quantifiedIsotopeMsmsEvidence, 1, out ratio, out normalizedRatio, out count, out dev, mqpar.advancedRatios, out ratioEstimation);
		}

		/// <summary>
		/// File-restricted form; the isotope evidence is filtered by file first and then by
		/// IsRequantified.
		/// </summary>
		internal void GetRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out double dev, HashSet<int> rawFileIndices, int ind1, int ind2, MaxQuantParams mqpar, out RatioEstimation ratioEstimation)
		{
			MultipletEvidence[] multipletEvidence = GetMultipletEvidence(combinedData, rawFileIndices);
			IsotopeMsmsEvidence[] quantifiedIsotopeMsmsEvidence = GetQuantifiedIsotopeMsmsEvidence(combinedData, rawFileIndices);
			ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multipletEvidence, quantifiedIsotopeMsmsEvidence, 1, out ratio, out normalizedRatio, out count, out dev, mqpar.advancedRatios, out ratioEstimation);
		}

		public override string ToString()
		{
			return Counts.ToString();
		}

		/// <summary>
		/// These four accessors read from GetBestPeptideHit. When there is no hit they return NaN,
		/// or 0 for combinatorics.
		/// </summary>
		internal double GetAndromedaScore()
		{
			MsmsHit bestPeptideHit = GetBestPeptideHit();
			if (bestPeptideHit == null)
			{
				return double.NaN;
			}
			return bestPeptideHit.Score;
		}

		internal double GetAndromedaDelta()
		{
			MsmsHit bestPeptideHit = GetBestPeptideHit();
			if (bestPeptideHit == null)
			{
				return double.NaN;
			}
			return bestPeptideHit.DeltaScore;
		}

		internal long GetPtmCombinatorics()
		{
			MsmsHit bestPeptideHit = GetBestPeptideHit();
			if (bestPeptideHit == null)
			{
				return 0L;
			}
			return bestPeptideHit.Combinatorics;
		}

		internal double GetMassErrorPpm()
		{
			MsmsHit bestPeptideHit = GetBestPeptideHit();
			if (bestPeptideHit == null)
			{
				return double.NaN;
			}
			// Uses only the first element of the hit's mass error array.
			return bestPeptideHit.MassErrorPpmArray[0];
		}

		internal bool HasModification(ushort type)
		{
			return Counts.GetModificationCount(type) > 0;
		}

		/// <summary>
		/// Returns an empty array without touching data when the counts hold no modification of
		/// this type. Otherwise it delegates to the identified peptide stored under PeptideId.
		/// </summary>
		internal int[] GetSiteIds(int imod, ushort type, CombinedData data)
		{
			if (!HasModification(type))
			{
				return new int[0];
			}
			IdentifiedPeptide peptideAt = data.GetPeptideAt(PeptideId);
			return peptideAt.GetSiteIds(imod, data);
		}

		/// <summary>
		/// Adds match evidence only when the multiplet's calibrated time is within timeTol of
		/// matchTime. Example: calibrated 30.2, matchTime 30.0, tol 0.5 gives a difference of 0.2,
		/// so it is added. Otherwise the call has no effect.
		/// </summary>
		internal void AddMatches(int fileIndex, int multipletId, Multiplet multiplet, PeakListLayer peakList, ushort[] fixedMods, byte multiplicity, Dictionary<ushort, float[]> modProbabilities, double matchTime, PeptideModificationState varMods, double timeTol, float matchedScore)
		{
			float calibratedRtFromRt = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
			if (Math.Abs(calibratedRtFromRt - matchTime) <= timeTol)
			{
				MultipletMatchEvidence item = new MultipletMatchEvidence(multipletId, fileIndex, multiplet, peakList.GetMultipletCharge(multipletId), calibratedRtFromRt, modProbabilities, matchTime, varMods, matchedScore);
				Evidence.Add(item);
			}
		}

		/// <summary>
		/// Dispatches on the query type. Ms and Msms hits merge into an existing record for the
		/// same multiplet or isotope and raw file. Ms3 hits always create a new PeakMsmsEvidence.
		/// Any other type throws.
		/// </summary>
		internal void AddSearchEngineHit(MsmsHit msmsHit, MaxQuantParams mqpar, GroupParams param, SearchEnginePeptide[] p, int fileIndex, QueryType type, int multipletId, int isotopeId, Multiplet multiplet, IsotopeCluster isotopeCluster, float retentionTime, float mixtureB, IPeakListLayer peakList, double mz, ReQuantResult reQuantResult, float[] repQuant, float[] repQuantNc, float repPif, float repFrac)
		{
			switch (type)
			{
			case QueryType.Ms:
			{
				MultipletMsmsEvidence[] multipletMsmsEvidence = MultipletMsmsEvidence;
				// A second hit on the same multiplet in the same file reuses that record instead
				// of creating a duplicate.
				int num2 = IndexOf(multipletMsmsEvidence, multipletId, fileIndex);
				MultipletMsmsEvidence multipletMsmsEvidence2;
				if (num2 == -1)
				{
					float calibratedRtFromRt = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
					multipletMsmsEvidence2 = new MultipletMsmsEvidence(multipletId, fileIndex, multiplet, peakList.GetMultipletCharge(multipletId), calibratedRtFromRt);
					Evidence.Add(multipletMsmsEvidence2);
				}
				else
				{
					multipletMsmsEvidence2 = multipletMsmsEvidence[num2];
				}
				multipletMsmsEvidence2.AddMsmsHit(msmsHit);
				// Reporter values are taken only when present and both repFrac and the hit's base
				// peak fraction reach their thresholds. The first accepted hit fills them; a later
				// one replaces them only with a strictly higher repPif.
				if (repQuant != null && repFrac >= mqpar.reporterFraction && msmsHit.BasePeakFraction >= mqpar.reporterBasePeakRatio)
				{
					if (multipletMsmsEvidence2.ReporterIntensities == null)
					{
						// Mult with false returns repQuant itself, so the record shares that array
						// rather than holding a copy.
						multipletMsmsEvidence2.ReporterIntensities = Mult(repQuant, msmsHit.BasePeakFraction, false);
						multipletMsmsEvidence2.ReporterIntensitiesNoCorrection = repQuantNc;
						multipletMsmsEvidence2.ReporterPif = repPif;
						multipletMsmsEvidence2.ReporterFraction = repFrac;
					}
					else if (repPif > multipletMsmsEvidence2.ReporterPif)
					{
						multipletMsmsEvidence2.ReporterIntensities = Mult(repQuant, msmsHit.BasePeakFraction, false);
						multipletMsmsEvidence2.ReporterIntensitiesNoCorrection = repQuantNc;
						multipletMsmsEvidence2.ReporterPif = repPif;
						multipletMsmsEvidence2.ReporterFraction = repFrac;
					}
				}
				break;
			}
			case QueryType.Msms:
			{
				IsotopeMsmsEvidence[] isotopeMsmsEvidence = IsotopeMsmsEvidence;
				int num2 = IndexOf(isotopeMsmsEvidence, isotopeId, fileIndex);
				IsotopeMsmsEvidence isotopeMsmsEvidence2;
				if (num2 == -1)
				{
					float num3 = isotopeCluster.Intensity;
					float calibratedRtFromRt = peakList.GetCalibratedRtFromRt(isotopeCluster.RetentionTime);
					int charge = isotopeCluster.Charge;
					// The correction is 1 / exp(mz correction) / exp(rt correction) / charge.
					// Example: both corrections 0 and charge 2 give 0.5.
					float ionCorrFactor = (float)(1.0 / Math.Exp(peakList.IntensityCorrectionMz.Get(mz)) / Math.Exp(peakList.IntensityCorrectionRt.Get(isotopeCluster.RetentionTime)) / (double)charge);
					// The multiplet index comes from the first entry of the hit's
					// MultipletIndexArray.
					isotopeMsmsEvidence2 = new IsotopeMsmsEvidence(isotopeId, fileIndex, isotopeCluster, num3, ionCorrFactor, calibratedRtFromRt, reQuantResult, param.multiplicity, mqpar.reQuantify, msmsHit.MultipletIndexArray[0]);
					Evidence.Add(isotopeMsmsEvidence2);
				}
				else
				{
					isotopeMsmsEvidence2 = isotopeMsmsEvidence[num2];
				}
				isotopeMsmsEvidence2.AddMsmsHit(msmsHit);
				if (repQuant != null && repFrac >= mqpar.reporterFraction && msmsHit.BasePeakFraction >= mqpar.reporterBasePeakRatio)
				{
					if (isotopeMsmsEvidence2.ReporterIntensities == null)
					{
						isotopeMsmsEvidence2.ReporterIntensities = Mult(repQuant, msmsHit.BasePeakFraction, false);
						isotopeMsmsEvidence2.ReporterIntensitiesNoCorrection = repQuantNc;
						isotopeMsmsEvidence2.ReporterPif = repPif;
						isotopeMsmsEvidence2.ReporterFraction = repFrac;
					}
					else if (repPif > isotopeMsmsEvidence2.ReporterPif)
					{
						isotopeMsmsEvidence2.ReporterIntensities = Mult(repQuant, msmsHit.BasePeakFraction, false);
						isotopeMsmsEvidence2.ReporterIntensitiesNoCorrection = repQuantNc;
						isotopeMsmsEvidence2.ReporterPif = repPif;
						isotopeMsmsEvidence2.ReporterFraction = repFrac;
					}
				}
				// Runs after every hit, including ones merged into an existing record.
				isotopeMsmsEvidence2.UpdateIntensities(param.multiplicity);
				break;
			}
			case QueryType.Ms3:
			{
				// Charge is the peptide mass over (m/z minus a proton mass), rounded. Example:
				// mass 1000 and m/z one proton above 500 give 1000/500 = 2.
				int charge = (int)Math.Round(p[0].Mass / (mz - MolUtil.MassProton));
				float num6 = peakList.GetCalibratedRtFromRt(retentionTime);
				// Keeps both the raw retentionTime and its calibrated value. Reporter values need
				// no repPif comparison because the record is new.
				PeakMsmsEvidence peakMsmsEvidence = new PeakMsmsEvidence(fileIndex, charge, retentionTime, mixtureB, num6);
				if (repQuant != null && repFrac >= mqpar.reporterFraction && msmsHit.BasePeakFraction >= mqpar.reporterBasePeakRatio)
				{
					peakMsmsEvidence.ReporterIntensities = Mult(repQuant, msmsHit.BasePeakFraction, false);
					peakMsmsEvidence.ReporterIntensitiesNoCorrection = repQuantNc;
					peakMsmsEvidence.ReporterPif = repPif;
					peakMsmsEvidence.ReporterFraction = repFrac;
				}
				Evidence.Add(peakMsmsEvidence);
				peakMsmsEvidence.AddMsmsHit(msmsHit);
				break;
			}
			default:
				throw new Exception("never get here");
			}
		}

		/// <summary>
		/// With the flag false the input array is returned as is, and a is ignored. With true a new
		/// scaled array is built. Example: [2, 4] and a = 0.5 give [1, 2].
		/// </summary>
		private static float[] Mult(float[] x, float a, bool weightByBasePeakFraction)
		{
			if (!weightByBasePeakFraction)
			{
				return x;
			}
			float[] array = new float[x.Length];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = x[i] * a;
			}
			return array;
		}

		/// <summary>
		/// Always appends a new record, with no lookup for an existing one.
		/// </summary>
		internal void AddSecondPeptideHit(MsmsHit msmsHit, int fileIndex, int multipletId, Multiplet multiplet, PeakListLayer peakList)
		{
			float calibratedRtFromRt = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
			MultipletSecpepEvidence multipletSecpepEvidence = new MultipletSecpepEvidence(multipletId, fileIndex, multiplet, peakList.GetMultipletCharge(multipletId), calibratedRtFromRt);
			Evidence.Add(multipletSecpepEvidence);
			multipletSecpepEvidence.AddMsmsHit(msmsHit);
		}

		/// <summary>
		/// Ms and Msms each append a new AIF record. Any other query type falls out of the switch
		/// and adds nothing, without an error.
		/// </summary>
		internal void AddAifPeptideHit(MsmsHitAif msmsHit, int fileIndex, QueryType type, int multipletId, int isotopeId, Multiplet multiplet, IsotopeCluster isotopeCluster, PeakListLayer peakList, byte multiplicity, double pep, float score)
		{
			switch (type)
			{
			case QueryType.Ms:
			{
				float calibratedRtFromRt2 = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
				MultipletAifEvidence item2 = new MultipletAifEvidence(multipletId, fileIndex, multiplet, peakList.GetMultipletCharge(multipletId), calibratedRtFromRt2, pep, score, msmsHit);
				Evidence.Add(item2);
				break;
			}
			case QueryType.Msms:
			{
				float num = isotopeCluster.Intensity;
				float calibratedRtFromRt = peakList.GetCalibratedRtFromRt(isotopeCluster.RetentionTime);
				// The isotope record gets a fixed correction factor of 1, no requantification
				// result, false and -1 in place of the values the Msms branch of
				// AddSearchEngineHit computes.
				IsotopeAifEvidence item = new IsotopeAifEvidence(isotopeId, fileIndex, isotopeCluster, num, 1f, calibratedRtFromRt, null, multiplicity, false, pep, msmsHit, -1);
				Evidence.Add(item);
				break;
			}
			}
		}

		internal int GetModCount(string mod)
		{
			// Resolves the modification name through Tables.Modifications to its ushort index,
			// then counts as in the overload below.
			ushort index = Tables.Modifications[mod].Index;
			return Counts.GetModificationCount(index);
		}

		internal int GetModCount(ushort us)
		{
			return Counts.GetModificationCount(us);
		}

		/// <summary>
		/// Unions the multiplet indices of all evidence, so repeats collapse, and returns them
		/// sorted ascending.
		/// </summary>
		internal int[] GetMultipletIndices()
		{
			HashSet<int> hashSet = new HashSet<int>();
			foreach (int[] array2 in Evidence.Select((AbstractEvidence e) => e.GetMultipletIndices()))
			{
				hashSet.UnionWith(array2);
			}
			int[] array3 = hashSet.ToArray();
			Array.Sort(array3);
			return array3;
		}

		/// <summary>
		/// Null checks allow calling this on a partly built object. The list itself is not cleared
		/// after its records are disposed.
		/// </summary>
		internal void Dispose()
		{
			if (Counts != null)
			{
				Counts.Dispose();
			}
			if (Evidence != null)
			{
				foreach (AbstractEvidence item in Evidence)
				{
					item.Dispose();
				}
			}
		}

		/// <summary>
		/// A null fileIndices means no filtering, and every MS/MS evidence record is returned.
		/// </summary>
		internal IMsmsEvidence[] GetMsmsEvidenceRestricted(CombinedData combinedData, ICollection<int> fileIndices, MaxQuantParams mqpar)
		{
			List<IMsmsEvidence> list = new List<IMsmsEvidence>();
			IMsmsEvidence[] msmsEvidence = MsmsEvidence;
			foreach (IMsmsEvidence item in msmsEvidence)
			{
				if (fileIndices == null || fileIndices.Contains(item.RawFileIndex))
				{
					list.Add(item);
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Restricts MS/MS evidence to the given raw files before the reporter intensities are
		/// summed.
		/// </summary>
		internal void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, MaxQuantParams mqpar)
		{
			IMsmsEvidence[] msmsEvidenceRestricted = GetMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar);
			ProteinRatiosAndSignificance.GetReporterIntensities(mqpar, mult, msmsEvidenceRestricted, out intens, out intensNotCorrected, out counts);
		}

		/// <summary>
		/// Passes null for the files, so evidence from every raw file contributes.
		/// </summary>
		internal void GetReporterIntensities(int mult, CombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, MaxQuantParams mqpar)
		{
			IMsmsEvidence[] msmsEvidenceRestricted = GetMsmsEvidenceRestricted(combinedData, null, mqpar);
			ProteinRatiosAndSignificance.GetReporterIntensities(mqpar, mult, msmsEvidenceRestricted, out intens, out intensNotCorrected, out counts);
		}
	}
}
