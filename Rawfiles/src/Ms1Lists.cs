/*
 * Parallel per-scan lists for non-SIM MS1 scans, filled by InfoLists.Add. Entry k of every list
 * describes the same scan, whose index is ms1ScansList[k]. MS2 scans and other scans link to MS1
 * through an index into these lists.
 */
using System.Collections.Generic;

namespace Rawfiles {
	class Ms1Lists {
		/// <summary>
		/// Start at the opposite extremes so the first window bounds of the first scan replace
		/// them.
		/// </summary>
		internal double ms1MassMin = double.MaxValue;
		internal double ms1MassMax = double.MinValue;

		internal List<int> ms1ScansList = new List<int>();
		internal List<float> ms1RtList = new List<float>();
		/// <summary>
		/// Sum of all ion injection times of the scan.
		/// </summary>
		internal List<float> ms1IonInjectionTimesList = new List<float>();
		internal List<float> ms1BasepeakIntensityList = new List<float>();
		internal List<double> ms1ConversionParametersIList = new List<double>();
		internal List<double> ms1ConversionParametersAList = new List<double>();
		internal List<double> ms1ConversionParametersBList = new List<double>();
		internal List<double> ms1ConversionParametersCList = new List<double>();
		internal List<double> ms1ConversionParametersDList = new List<double>();
		internal List<double> ms1ConversionParametersEList = new List<double>();
		internal List<float> ms1ElapsedTimesList = new List<float>();
		internal List<float> ms1TicList = new List<float>();
		internal List<MsLib.Enums.SignalType> ms1SigTypeList = new List<MsLib.Enums.SignalType>();
		internal List<MsLib.Enums.MassAnalyzerEnum> ms1AnalyzerList = new List<MsLib.Enums.MassAnalyzerEnum>();
		/// <summary>
		/// Bounds of the scan's first window only.
		/// </summary>
		internal List<double> ms1MinMassList = new List<double>();
		internal List<double> ms1MaxMassList = new List<double>();
		internal List<int> ms1ResolutionList = new List<int>();
		internal List<double> ms1IntenseCompFactor = new List<double>();
		internal List<double> ms1EmIntenseComp = new List<double>();
		internal List<double> ms1RawOvFtT = new List<double>();
		internal List<float> ms1AgcFillList = new List<float>();
	}
}
