/*
 * Parallel lists for one scan kind beyond MS1 and MS2 (3D MS/MS and the two pseudo-MS3 kinds),
 * filled by InfoLists.UpdateLists. Most lists gain one entry per mass window of a scan.
 * FragmentTypeList, EnergiesList, ParentMzList and MonoisotopicMzList gain one entry per scan.
 */
using System.Collections.Generic;

namespace Rawfiles {
	class LcmsRunTypeLists {
		/// <summary>
		/// Start at the opposite extremes so the first window's bounds replace them; they keep
		/// these values if no scan is added.
		/// </summary>
		internal double MassMin = double.MaxValue;
		internal double MassMax = double.MinValue;

		/// <summary>
		/// Track id per window, 0 when the scan has none.
		/// </summary>
		internal List<int> RegionList = new List<int>();
		/// <summary>
		/// For most scan kinds, an index into the MS1 scan list of the latest preceding MS1 scan.
		/// For pseudo-MS3 fragmentation scans it indexes the parent's ScansList instead. It is -1
		/// when no such scan existed yet.
		/// </summary>
		internal List<int> PrevMs1IndexList = new List<int>();
		internal List<int> ScansList = new List<int>();
		internal List<float> RtList = new List<float>();
		internal List<MsLib.Fragment.FragmentationTypeEnum[]> FragmentTypeList = new List<MsLib.Fragment.FragmentationTypeEnum[]>();
		internal List<float> IonInjectionTimesList = new List<float>();
		internal List<float> BasepeakIntensityList = new List<float>();
		internal List<float> ElapsedTimesList = new List<float>();
		internal List<float[]> EnergiesList = new List<float[]>();
		internal List<float> SidList = new List<float>();
		internal List<double[]> ParentMzList = new List<double[]>();
		internal List<double[]> MonoisotopicMzList = new List<double[]>();
		internal List<float> TicList = new List<float>();
		internal List<MsLib.Enums.SignalType> SigTypeList = new List<MsLib.Enums.SignalType>();
		internal List<MsLib.Enums.MassAnalyzerEnum> AnalyzerList = new List<MsLib.Enums.MassAnalyzerEnum>();
		internal List<double> MinMassList = new List<double>();
		internal List<double> MaxMassList = new List<double>();
		internal List<double> IsolationWidthList = new List<double>();
		internal List<int> ResolutionList = new List<int>();
		internal List<double> IntenseCompFactor = new List<double>();
		internal List<double> EmIntenseComp = new List<double>();
		internal List<double> RawOvFtT = new List<double>();
		internal List<float> AgcList = new List<float>();
		internal List<float> AgcFillList = new List<float>();
		internal List<double> Mzs = new List<double>();
		internal List<int> Charges = new List<int>();
	}
}
