/*
 * Collects per-scan metadata of a run into parallel lists, grouped by scan kind. Add is called
 * once per scan with its index i and routes the ScanInfo by MS level and SIM flag to the MS1, SIM
 * or MS2 lists, or to one of three LcmsRunTypeLists. Entries in one group share their list index,
 * and each group also tracks its overall mass range. Links to earlier scans are stored as another
 * group's current count minus one, so Add must see scans in order for a link to name the latest
 * preceding scan.
 */
using System.Collections.Generic;
using System.Linq;

using BasicLib.Util;
using MsLib.Enums;
using MsLib.Fragment;

namespace Rawfiles {
	public class InfoLists {
		internal readonly Ms1Lists ms1Lists;
		internal readonly SimLists simLists;
		internal readonly Ms2Lists ms2Lists;
		internal readonly LcmsRunTypeLists msms3DLists;
		internal readonly LcmsRunTypeLists pseudoMs3FullLists;
		internal readonly LcmsRunTypeLists pseudoMs3FragmentationLists;

		/// <summary>
		/// Used as a set of keys: FTMS MS1 scans add their lower mass limit and NORMAL MS1 scans
		/// add the key 0; the values are always null.
		/// </summary>
		internal readonly Dictionary<double, object> allMassRanges;

		public InfoLists(int firstScanNumber) {
			ms1Lists = new Ms1Lists();
			simLists = new SimLists(firstScanNumber);
			ms2Lists = new Ms2Lists();
			msms3DLists = new LcmsRunTypeLists();
			pseudoMs3FullLists = new LcmsRunTypeLists();
			pseudoMs3FragmentationLists = new LcmsRunTypeLists();
			allMassRanges = new Dictionary<double, object>();
		}

		/// <summary>
		/// i is the scan's index. hasSimTrackingData decides whether SIM regions come from the
		/// scan's track ids or are inferred from changes in scan gap and window. An unknown MS
		/// level throws.
		/// </summary>
		public void Add(ScanInfo scanInfo, int i, bool hasSimTrackingData){
			switch(scanInfo.msLevel) {
				case MsLevel.ms1:
					if(scanInfo.isSim) {
						// A SIM scan adds one entry per window, so the SIM lists grow by
						// scanInfo.min.Count per call.
						for(int ii = 0; ii < scanInfo.min.Count; ii++) {
							if(hasSimTrackingData) {
								simLists.simRegionIndex = scanInfo.trackId[ii];
							} else {
								// Without track ids, a new region starts when this scan does not
								// directly follow the previous SIM scan, or when the window bounds
								// differ. For example, scans 10 and 11 with the same window share
								// a region, while scan 13 with that window starts a new one. Later
								// windows of the same scan have a gap of 0, so only a change of
								// bounds splits them.
								if(i - simLists.previousSimScanNumber > 1 || scanInfo.min[ii] != simLists.previousSimMin || scanInfo.max[ii] != simLists.previousSimMax) {
									simLists.previousSimMin = scanInfo.min[ii];
									simLists.previousSimMax = scanInfo.max[ii];
									simLists.simRegionIndex++;
								}
							}
							if(scanInfo.min[ii] < simLists.simMassMin) simLists.simMassMin = scanInfo.min[ii];
							if(scanInfo.max[ii] > simLists.simMassMax) simLists.simMassMax = scanInfo.max[ii];

							simLists.simMzMin.Add(scanInfo.min[ii]);
							simLists.simMzMax.Add(scanInfo.max[ii]);
							simLists.simScansList.Add(i);
							// Index of the latest MS2 scan added so far, or -1 if there is none
							// yet.
							simLists.simPrevMs2IndexList.Add(ms2Lists.ms2ScansList.Count-1);
							simLists.simRegionList.Add(simLists.simRegionIndex);
							// NaN and int.MaxValue mark a missing track m/z and a missing charge.
							simLists.simMzs.Add(scanInfo.trackMz.Count > 0 ? scanInfo.trackMz[ii] : double.NaN);
							simLists.simCharges.Add(scanInfo.trackCharge.Count > 0 ? scanInfo.trackCharge[ii] : int.MaxValue);
							// Needs one ion injection time per window.
							simLists.simIonInjectionTimesList.Add(scanInfo.ionInjectionTime[ii]);
							simLists.simElapsedTimesList.Add(scanInfo.elapsedTime);
							simLists.simticList.Add(scanInfo.tic);
							simLists.simsigTypeList.Add(scanInfo.signalType);
							simLists.simAnalyzerList.Add(scanInfo.analyzer);
							simLists.simRtList.Add(scanInfo.rt);
							simLists.previousSimScanNumber = i;
							simLists.simAgcFillList.Add(scanInfo.agcFill);
						}
					} else {
						// A non-SIM MS1 scan uses only its first window for the mass range and
						// bounds, but its injection times are summed over all entries.
						if(scanInfo.min[0] < ms1Lists.ms1MassMin) ms1Lists.ms1MassMin = scanInfo.min[0];
						if(scanInfo.max[0] > ms1Lists.ms1MassMax) ms1Lists.ms1MassMax = scanInfo.max[0];

						ms1Lists.ms1ScansList.Add(i);
						ms1Lists.ms1RtList.Add(scanInfo.rt);
						ms1Lists.ms1IonInjectionTimesList.Add((float)ArrayUtils.Sum(scanInfo.ionInjectionTime));
						ms1Lists.ms1BasepeakIntensityList.Add(scanInfo.basepeakIntensity);
						ms1Lists.ms1ConversionParametersIList.Add(scanInfo.conversionParameterI);
						ms1Lists.ms1ConversionParametersAList.Add(scanInfo.conversionParameterA);
						ms1Lists.ms1ConversionParametersBList.Add(scanInfo.conversionParameterB);
						ms1Lists.ms1ConversionParametersCList.Add(scanInfo.conversionParameterC);
						ms1Lists.ms1ConversionParametersDList.Add(scanInfo.conversionParameterD);
						ms1Lists.ms1ConversionParametersEList.Add(scanInfo.conversionParameterE);
						ms1Lists.ms1ElapsedTimesList.Add(scanInfo.elapsedTime);
						if(scanInfo.signalType == MsLib.Enums.SignalType.FTMS && !allMassRanges.ContainsKey(scanInfo.min[0]))
							allMassRanges.Add(scanInfo.min[0], null);
						else if(scanInfo.signalType == MsLib.Enums.SignalType.NORMAL && !allMassRanges.ContainsKey(0))
							allMassRanges.Add(0, null);
						ms1Lists.ms1TicList.Add(scanInfo.tic);
						ms1Lists.ms1SigTypeList.Add(scanInfo.signalType);
						ms1Lists.ms1AnalyzerList.Add(scanInfo.analyzer);
						ms1Lists.ms1MinMassList.Add(scanInfo.min[0]);
						ms1Lists.ms1MaxMassList.Add(scanInfo.max[0]);
						ms1Lists.ms1ResolutionList.Add(scanInfo.resolution);
						ms1Lists.ms1IntenseCompFactor.Add(scanInfo.intenseCompFactor);
						ms1Lists.ms1EmIntenseComp.Add(scanInfo.emIntenseComp);
						ms1Lists.ms1RawOvFtT.Add(scanInfo.rawOvFtT);
						ms1Lists.ms1AgcFillList.Add(scanInfo.agcFill);
					}
					break;
				case MsLevel.ms2:
					// The MS2 mass range spans all windows, while the per-scan min and max lists
					// record only the first window.
					if(ArrayUtils.Min(scanInfo.min) < ms2Lists.ms2MassMin) ms2Lists.ms2MassMin = ArrayUtils.Min(scanInfo.min);
					if(ArrayUtils.Max(scanInfo.max) > ms2Lists.ms2MassMax) ms2Lists.ms2MassMax = ArrayUtils.Max(scanInfo.max);
					ms2Lists.ms2ScansList.Add(i);
					// Index of the latest MS1 scan added so far, or -1 if none has been seen.
					ms2Lists.ms2PrevMs1IndexList.Add(ms1Lists.ms1ScansList.Count-1);
					ms2Lists.ms2MzList.Add(scanInfo.ms2ParentMz.ToArray());
					ms2Lists.ms2FragmentTypeList.Add(scanInfo.ms2FragType.ToArray());
					ms2Lists.ms2RtList.Add(scanInfo.rt);
					ms2Lists.ms2IonInjectionTimesList.Add((float)ArrayUtils.Sum(scanInfo.ionInjectionTime));
					ms2Lists.ms2BasepeakIntensityList.Add(scanInfo.basepeakIntensity);
					ms2Lists.ms2ElapsedTimesList.Add(scanInfo.elapsedTime);
					ms2Lists.ms2EnergiesList.Add(scanInfo.energy.ToArray());
					ms2Lists.ms2MonoisotopicMzList.Add(scanInfo.ms2MonoMz.ToArray());
					ms2Lists.ms2TicList.Add(scanInfo.tic);
					ms2Lists.ms2SigTypeList.Add(scanInfo.signalType);
					ms2Lists.ms2AnalyzerList.Add(scanInfo.analyzer);
					ms2Lists.ms2MinMassList.Add(scanInfo.min[0]);
					ms2Lists.ms2MaxMassList.Add(scanInfo.max[0]);
					ms2Lists.ms2IsolationWidthList.Add(scanInfo.ms2IsolationWidth);
					ms2Lists.ms2ResolutionList.Add(scanInfo.resolution);
					ms2Lists.ms2IntenseCompFactor.Add(scanInfo.intenseCompFactor);
					ms2Lists.ms2EmIntenseComp.Add(scanInfo.emIntenseComp);
					ms2Lists.ms2RawOvFtT.Add(scanInfo.rawOvFtT);
					ms2Lists.ms2AgcFillList.Add(scanInfo.agcFill);
					break;
				case MsLevel.Msms3D:
					UpdateLists(msms3DLists, scanInfo, i, null);
					break;
				case MsLevel.PseudoMs3Full:
					UpdateLists(pseudoMs3FullLists, scanInfo, i, null);
					break;
				case MsLevel.PseudoMs3Fragmentation:
					// Pseudo-MS3 fragmentation scans link to the latest pseudo-MS3 full scan
					// instead of to an MS1 scan.
					UpdateLists(pseudoMs3FragmentationLists, scanInfo, i, pseudoMs3FullLists);
					break;
				default:
					throw new System.Exception("Invalid MS level.");
				}
		}

		/// <summary>
		/// Appends one scan to lists. The four array lists get one entry per scan, while the loop
		/// adds one entry per mass window to all the others, so their indices agree only for
		/// single-window scans. When parent is given, it replaces the MS1 list as the source of
		/// PrevMs1IndexList.
		/// </summary>
		private void UpdateLists(LcmsRunTypeLists lists, ScanInfo scanInfo, int i, LcmsRunTypeLists parent) {
			lists.FragmentTypeList.Add(scanInfo.ms2FragType.ToArray());
			lists.EnergiesList.Add(scanInfo.energy.ToArray());
			lists.MonoisotopicMzList.Add(scanInfo.ms2MonoMz.ToArray());
			lists.ParentMzList.Add(scanInfo.ms2ParentMz.ToArray());
			for (int j = 0; j < scanInfo.min.Count; j++) {
				if (scanInfo.min[j] < lists.MassMin) lists.MassMin = scanInfo.min[j];
				if (scanInfo.max[j] > lists.MassMax) lists.MassMax = scanInfo.max[j];
				lists.ScansList.Add(i);
				if (parent == null) {
					lists.PrevMs1IndexList.Add(ms1Lists.ms1ScansList.Count-1);
				} else {
					lists.PrevMs1IndexList.Add(parent.ScansList.Count-1);
				}
				lists.RtList.Add(scanInfo.rt);
				lists.BasepeakIntensityList.Add(scanInfo.basepeakIntensity);
				lists.ElapsedTimesList.Add(scanInfo.elapsedTime);
				lists.TicList.Add(scanInfo.tic);
				lists.SigTypeList.Add(scanInfo.signalType);
				lists.AnalyzerList.Add(scanInfo.analyzer);
				lists.MinMassList.Add(scanInfo.min[j]);
				lists.MaxMassList.Add(scanInfo.max[j]);
				lists.IsolationWidthList.Add(scanInfo.ms2IsolationWidth);
				lists.ResolutionList.Add(scanInfo.resolution);
				lists.IntenseCompFactor.Add(scanInfo.intenseCompFactor);
				lists.EmIntenseComp.Add(scanInfo.emIntenseComp);
				lists.RawOvFtT.Add(scanInfo.rawOvFtT);
				lists.AgcFillList.Add(scanInfo.agcFill);
				// A missing track id, m/z, charge or injection time for a window is stored as 0.
				lists.RegionList.Add(j < scanInfo.trackId.Count ? scanInfo.trackId[j] : 0);
				lists.Mzs.Add(j < scanInfo.trackMz.Count ? scanInfo.trackMz[j] : 0);
				lists.Charges.Add(j < scanInfo.trackCharge.Count ? scanInfo.trackCharge[j] : 0);
				lists.IonInjectionTimesList.Add(j < scanInfo.ionInjectionTime.Count ? scanInfo.ionInjectionTime[j] : 0);
				lists.SidList.Add(scanInfo.sid);
			}
		}

	}
}
