/*
 * Parallel per-scan lists for MS2 scans, filled by InfoLists.Add. Entry k of every list belongs to
 * the scan at index ms2ScansList[k]. The array-valued lists hold arrays copied from the scan's own
 * lists.
 */
using System.Collections.Generic;

namespace Rawfiles {
	class Ms2Lists {
		/// <summary>
		/// Span all windows of all MS2 scans, and stay at the extremes if no scan is added.
		/// </summary>
		internal double ms2MassMin = double.MaxValue;
		internal double ms2MassMax = double.MinValue;

		/// <summary>
		/// Index into Ms1Lists.ms1ScansList of the latest MS1 scan before this one, or -1 if there
		/// was none.
		/// </summary>
		internal List<int> ms2PrevMs1IndexList = new List<int>();
		internal List<int> ms2ScansList = new List<int>();
		internal List<float> ms2RtList = new List<float>();
		internal List<double[]> ms2MzList = new List<double[]>();
		internal List<MsLib.Fragment.FragmentationTypeEnum[]> ms2FragmentTypeList = new List<MsLib.Fragment.FragmentationTypeEnum[]>();
		internal List<float> ms2IonInjectionTimesList = new List<float>();
		internal List<float> ms2BasepeakIntensityList = new List<float>();
		internal List<float> ms2ElapsedTimesList = new List<float>();
		internal List<float[]> ms2EnergiesList = new List<float[]>();
		internal List<double[]> ms2MonoisotopicMzList = new List<double[]>();
		internal List<float> ms2TicList = new List<float>();
		internal List<MsLib.Enums.SignalType> ms2SigTypeList = new List<MsLib.Enums.SignalType>();
		internal List<MsLib.Enums.MassAnalyzerEnum> ms2AnalyzerList = new List<MsLib.Enums.MassAnalyzerEnum>();
		/// <summary>
		/// Bounds of the scan's first window only.
		/// </summary>
		internal List<double> ms2MinMassList = new List<double>();
		internal List<double> ms2MaxMassList = new List<double>();
		internal List<double> ms2IsolationWidthList = new List<double>();
		internal List<int> ms2ResolutionList = new List<int>();
		internal List<double> ms2IntenseCompFactor = new List<double>();
		internal List<double> ms2EmIntenseComp = new List<double>();
		internal List<double> ms2RawOvFtT = new List<double>();
		internal List<float> ms2AgcList = new List<float>();
		internal List<float> ms2AgcFillList = new List<float>();
	}
}
