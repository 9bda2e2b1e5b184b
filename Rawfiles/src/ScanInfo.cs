using System.Collections.Generic;
using MsLib.Enums;
using MsLib.Fragment;

namespace Rawfiles {
	/// <summary>
	/// The header values of one scan, as a raw-file reader gives them to InfoLists.Add. The lists
	/// hold one entry per isolation window (min, max, ionInjectionTime, track values) or per
	/// precursor (ms2ParentMz, ms2MonoMz, ms2FragType, energy). Values a reader can't give stay NaN.
	/// </summary>
	public class ScanInfo {
		public MsLevel msLevel;
		public bool isSim;
		public float rt;
		public float tic;
		public float basepeakIntensity;
		public float elapsedTime = float.NaN;
		public float agcFill = float.NaN;
		public float sid = float.NaN;
		public SignalType signalType;
		public MassAnalyzerEnum analyzer;
		public int resolution;
		public double ms2IsolationWidth = double.NaN;
		public double intenseCompFactor = double.NaN;
		public double emIntenseComp = double.NaN;
		public double rawOvFtT = double.NaN;
		public double conversionParameterI = double.NaN;
		public double conversionParameterA = double.NaN;
		public double conversionParameterB = double.NaN;
		public double conversionParameterC = double.NaN;
		public double conversionParameterD = double.NaN;
		public double conversionParameterE = double.NaN;
		public readonly List<double> min = new List<double>();
		public readonly List<double> max = new List<double>();
		public readonly List<float> ionInjectionTime = new List<float>();
		public readonly List<int> trackId = new List<int>();
		public readonly List<double> trackMz = new List<double>();
		public readonly List<int> trackCharge = new List<int>();
		public readonly List<double> ms2ParentMz = new List<double>();
		public readonly List<double> ms2MonoMz = new List<double>();
		public readonly List<FragmentationTypeEnum> ms2FragType = new List<FragmentationTypeEnum>();
		public readonly List<float> energy = new List<float>();
	}
}
