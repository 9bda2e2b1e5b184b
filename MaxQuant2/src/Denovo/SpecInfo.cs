/*
 * Gathers, for one MS/MS spectrum picked by its index, the precursor charge and mass, the fragment
 * peaks and the fragment tolerance settings for the spectrum's mass analyzer. The constructor
 * resolves the scan number, reads the precursor and loads the peaks. MassMatch reads
 * interferingPeak, so CalcInterferingPeaks must run before it. RemoveNodes replaces the fragment
 * arrays, so intensityScores and interferingPeak computed earlier no longer line up with the peaks
 * after it runs.
 */
using System;
using System.Collections.Generic;
using BasicLib.Util;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MaxQuant2.Search;
using MsLib.Fragment;
using Rawfiles;

namespace MaxQuant2.Denovo
{
	public class SpecInfo
	{
		internal int charge;
		internal bool hasPrecursorMass;
		internal double peptideMass;
		internal double peptideMassError;
		internal int labelIndex;
		internal double[] fragmentMasses;
		internal float[] fragmentIntensities;
		internal float[] intensityScores;
		internal bool[] interferingPeak;
		internal FragmentSpectrumSettings ftd1;
		internal int scanNumber;
		internal int resolution;

		public SpecInfo(RawFileLayer rawFile, PeakListLayer peakList, MsmsData msmsData, IDictionary<string, FragmentSpectrumSettings> msmsParams, int i)
		{
			scanNumber = rawFile.GetScanNumberFromMs2Index(i);
			resolution = rawFile.Ms2Resolution[i];
			GetPrecursorInfo(out charge, out hasPrecursorMass, out peptideMass, out peptideMassError, out labelIndex, scanNumber, 0, peakList, rawFile, i);
			string massAnalyzer, activationType;
			msmsData.GetSpectrumFromScanNumber(scanNumber, out fragmentMasses, out fragmentIntensities, out massAnalyzer, out activationType);
			// Without a spectrum, ftd1 and the fragment arrays stay null, so the other methods
			// cannot be used on this instance.
			if (fragmentMasses == null)
				return;
			ftd1 = msmsParams[massAnalyzer];
		}

		internal bool MassMatch(double m1, double m2, int ind1, int ind2)
		{
			// A stricter match is asked for only when the resolution is known and either peak has
			// a close neighbour.
			var higherResolution = resolution > 0 && (interferingPeak[ind1] || interferingPeak[ind2]);
			return ftd1.MassMatch(m1, m2, higherResolution);
		}

		internal void RemoveNodes(SequencePath path)
		{
			var nodeSet = new HashSet<int>(path.Nodes);
			// Each path peak's complement is also dropped, so a later search does not reuse that
			// fragment's partner ion from the other terminus.
			var comp = GetComplement(fragmentMasses, path.Nodes);
			foreach (var c in comp)
				nodeSet.Add(c);
			var newMasses = new List<double>();
			var newIntensities = new List<float>();
			for (int i = 0; i < fragmentMasses.Length; i++)
				if (!nodeSet.Contains(i))
				{
					newMasses.Add(fragmentMasses[i]);
					newIntensities.Add(fragmentIntensities[i]);
				}
			fragmentMasses = newMasses.ToArray();
			fragmentIntensities = newIntensities.ToArray();
		}

		internal void CalcIntensityScores(double probNorm, double winLen)
		{
			// Each peak's score is -log10 of its intensity rank inside a mass window, divided by
			// probNorm. equalCount also counts peak i itself, hence the -1. For example, 2
			// stronger peaks and no ties with probNorm 10 give prob 0.3 and a score of about 0.52.
			intensityScores = new float[fragmentMasses.Length];
			double winLen2 = winLen / 2;
			for (int i = 0; i < fragmentMasses.Length; i++)
			{
				var ind1 = ArrayUtils.CeilIndex(fragmentMasses, fragmentMasses[i] - winLen2);
				var ind2 = ArrayUtils.FloorIndex(fragmentMasses, fragmentMasses[i] + winLen2);
				var leftCount = 0;
				var equalCount = 0;
				for (int j = ind1; j <= ind2; j++)
				{
					if (fragmentIntensities[j] > fragmentIntensities[i])
						leftCount++;
					else if (fragmentIntensities[j] == fragmentIntensities[i])
						equalCount++;
				}
				var prob = (leftCount + 1 + (equalCount - 1) / 2.0) / probNorm;
				intensityScores[i] = -(float)Math.Log10(prob);
			}
		}

		internal void CalcInterferingPeaks()
		{
			interferingPeak = new bool[fragmentMasses.Length];
			if (resolution == 0 || fragmentMasses.Length < 2)
				return;
			// The tolerance scales with mass: m 1000 at resolution 30000 gives 0.05. The edge
			// peaks get 0 or double.MaxValue as their missing neighbour, so they are judged only
			// against their one real neighbour.
			interferingPeak[0] = HasNearbyPeak(0, fragmentMasses[0], fragmentMasses[1], 1.5 * fragmentMasses[0] / resolution);
			for (int i = 1; i < fragmentMasses.Length - 1; i++)
				interferingPeak[i] = HasNearbyPeak(fragmentMasses[i - 1], fragmentMasses[i], fragmentMasses[i + 1], 1.5 * fragmentMasses[i] / resolution);
			interferingPeak[fragmentMasses.Length - 1] = HasNearbyPeak(fragmentMasses[fragmentMasses.Length - 2], fragmentMasses[fragmentMasses.Length - 1], double.MaxValue, 1.5 * fragmentMasses[fragmentMasses.Length - 1] / resolution);
		}

		static bool HasNearbyPeak(double mm1, double mass, double mp1, double dm)
		{
			if (Math.Abs(mm1 - mass) < dm)
				return true;
			return Math.Abs(mp1 - mass) < dm;
		}

		IEnumerable<int> GetComplement(double[] masses, List<int> nodes)
		{
			var comp = new List<int>();
			foreach (int i in nodes)
			{
				// This is the complementary ion mass. For peptideMass 1000 and a peak at 300,
				// nmass is 700 + 2 × 1.00728 = 702.01456.
				var nmass = peptideMass - masses[i] + 2 * MsLib.Mol.MolUtil.MassProton;
				var j = ArrayUtils.ClosestIndex(masses, nmass);
				// BinarySearch assumes nodes is sorted in ascending order. Peaks that are already
				// in the path are skipped.
				if (nodes.BinarySearch(j) >= 0)
					continue;
				if (ftd1.MassMatch(masses[j], nmass))
					comp.Add(j);
			}
			return comp.ToArray();
		}

		/// <summary>
		/// The sources are tried in order: labelled multiplet, then isotope cluster, then single
		/// peak or raw-file m/z. Only the first two yield a measured mass error.
		/// </summary>
		private static void GetPrecursorInfo(out int charge, out bool hasPrecursorMass, out double mass, out double massErr, out int labelIndex, int scanNumber, int precursor, PeakListLayer peakList, RawFileLayer rawFile, int i)
		{
			charge = 2;
			labelIndex = -1;
			int[] mpInfo = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber, precursor);
			hasPrecursorMass = true;
			if (mpInfo != null)
			{
				var multipletIndex = mpInfo[0];
				labelIndex = mpInfo[1];
				charge = peakList.GetMultipletCharge(multipletIndex);
				mass = peakList.GetMultipletMass(multipletIndex, labelIndex);
				massErr = peakList.GetMultipletMassError(multipletIndex);
				return;
			}
			var index = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber, precursor);
			if (index != -1)
			{
				var ic = peakList.GetIsotopeCluster(index);
				charge = ic.Charge;
				mass = peakList.GetMassEstimate(new[] { index }, new[] { ic.IsotopePatternStart }, new double[1]);
				massErr = ic.GetMassError(peakList.MassErrorNormalization, mass);
				return;
			}
			// With no feature found, charge stays at the default 2. So m/z 500.5 gives (500.5 −
			// 1.00728) × 2 = 998.98544.
			hasPrecursorMass = false;
			var peakIndex = peakList.GetPeakIndexForMsmsScanNumber(scanNumber, precursor);
			double mz;
			if (peakIndex >= 0)
				mz = peakList.GetMz(peakIndex);
			else
			{
				mz = rawFile.GetMs2MonoisotopicMz(i);
				// A NaN or sub-1 monoisotopic m/z counts as missing, and the parent m/z for this
				// precursor is used instead.
				if (double.IsNaN(mz) || mz < 1)
					mz = rawFile.GetMs2ParentMz(i)[precursor];
			}
			mass = (mz - MsLib.Mol.MolUtil.MassProton) * charge;
			massErr = double.NaN;
		}
	}
}
