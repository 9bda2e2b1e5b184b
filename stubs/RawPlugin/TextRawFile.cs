// Stand-in for the instrument vendor's raw-file reader plug-in (a PLUGINRAW*.DLL), which can't be
// had: a raw file in a plain text format of its own, one scan per block (see README):
//   S <scan number> <MS level 1 or 2> <retention time, min> [<precursor m/z> <charge>]
//   <m/z> <intensity>    (one line per peak)
// An MS/MS scan without precursor m/z and charge is an all-ion fragmentation scan.
// Blank lines and lines starting with '#' are skipped. All scans count as positive and FTMS;
// MS1 spectra as FTMS signal, MS/MS spectra as centroids of HCD fragmentation. The file holds no
// instrument method, tune data, status log, ion injection time or isolation width: each scan counts
// as filled for 1 ms, and each precursor as isolated in a window 2 m/z wide.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MsLib.Enums;
using MsLib.Fragment;
using Rawfiles;

namespace PluginRawText {
	public class TextRawFile : RawFile {
		private class Scan {
			public int level;
			public float rt;
			public double mz;
			public int charge;
			public double[] masses;
			public float[] intensities;
			public float tic;
			public int basePeak = -1;
		}

		private readonly SortedDictionary<int, Scan> scans = new SortedDictionary<int, Scan>();
		// The lowest and highest m/z of all spectra of MS level 1 and 2; they stand for the scan range.
		private readonly double[] minMz = { double.MaxValue, double.MaxValue };
		private readonly double[] maxMz = { double.MinValue, double.MinValue };

		public override string Name {
			get { return "Text raw file"; }
		}

		public override string Suffix {
			get { return ".raw"; }
		}

		public override int FirstScanNumber {
			get { return scans.Count == 0 ? 1 : scans.Keys.First(); }
		}

		public override int LastScanNumber {
			get { return scans.Count == 0 ? 0 : scans.Keys.Last(); }
		}

		protected override void Open(string path) {
			string[] lines = File.ReadAllLines(path);
			Scan scan = null;
			List<double> masses = new List<double>();
			List<float> intensities = new List<float>();
			for (int i = 0; i < lines.Length; i++) {
				string[] w = lines[i].Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);
				if (w.Length == 0 || w[0].StartsWith("#")) {
					continue;
				}
				try {
					if (w[0] == "S") {
						if (scan != null) {
							AddScan(scan, masses, intensities);
						}
						int level = int.Parse(w[2], CultureInfo.InvariantCulture);
						if (level < 1 || level > 2 || (w.Length != 4 && (level == 1 || w.Length != 6))) {
							throw new FormatException();
						}
						scan = new Scan { level = level, rt = ToFloat(w[3]), mz = double.NaN };
						if (w.Length == 6) {
							scan.mz = double.Parse(w[4], CultureInfo.InvariantCulture);
							scan.charge = int.Parse(w[5], CultureInfo.InvariantCulture);
						}
						scans.Add(int.Parse(w[1], CultureInfo.InvariantCulture), scan);
					} else if (scan != null && w.Length == 2) {
						masses.Add(double.Parse(w[0], CultureInfo.InvariantCulture));
						intensities.Add(ToFloat(w[1]));
					} else {
						throw new FormatException();
					}
				} catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException || e is ArgumentException) {
					throw new Exception("Not a text raw file: " + path + ", line " + (i + 1) + ": " + lines[i]);
				}
			}
			if (scan != null) {
				AddScan(scan, masses, intensities);
			}
		}

		private void AddScan(Scan scan, List<double> masses, List<float> intensities) {
			scan.masses = masses.ToArray();
			scan.intensities = intensities.ToArray();
			Array.Sort(scan.masses, scan.intensities);
			for (int j = 0; j < scan.masses.Length; j++) {
				scan.tic += scan.intensities[j];
				if (scan.basePeak == -1 || scan.intensities[j] > scan.intensities[scan.basePeak]) {
					scan.basePeak = j;
				}
			}
			if (scan.masses.Length > 0) {
				minMz[scan.level - 1] = Math.Min(minMz[scan.level - 1], scan.masses[0]);
				maxMz[scan.level - 1] = Math.Max(maxMz[scan.level - 1], scan.masses[scan.masses.Length - 1]);
			}
			masses.Clear();
			intensities.Clear();
		}

		protected override ScanInfo GetScanInfo(int scanNumber, out bool positive) {
			positive = true;
			Scan scan;
			if (!scans.TryGetValue(scanNumber, out scan)) {
				return null;
			}
			ScanInfo info = new ScanInfo {
				msLevel = scan.level == 1 ? MsLevel.ms1 : MsLevel.ms2,
				rt = scan.rt,
				tic = scan.tic,
				basepeakIntensity = scan.basePeak == -1 ? 0 : scan.intensities[scan.basePeak],
				signalType = scan.level == 1 ? SignalType.FTMS : SignalType.Centroid,
				analyzer = MassAnalyzerEnum.FTMS
			};
			info.ionInjectionTime.Add(1);
			info.min.Add(LowMass(scan));
			info.max.Add(HighMass(scan));
			if (scan.level == 2) {
				if (!double.IsNaN(scan.mz)) {
					info.ms2IsolationWidth = 2;
					info.ms2ParentMz.Add(scan.mz);
					info.ms2MonoMz.Add(scan.mz);
				}
				info.ms2FragType.Add(FragmentationTypeEnum.HCD);
				info.energy.Add(float.NaN);
			}
			return info;
		}

		public override void GetSpectrum(int scanNumber, bool readCentroids, out double[] masses, out float[] intensities) {
			Scan scan = scans[scanNumber];
			masses = (double[]) scan.masses.Clone();
			intensities = (float[]) scan.intensities.Clone();
		}

		public override ScanHeaderInfo GetScanHeaderInfoForScanNum(int scanNumber) {
			Scan scan = scans[scanNumber];
			bool empty = scan.basePeak == -1;
			return new ScanHeaderInfo(scanNumber, scan.masses.Length, scan.rt, LowMass(scan), HighMass(scan), scan.tic,
				empty ? 0 : scan.masses[scan.basePeak], empty ? 0 : scan.intensities[scan.basePeak], 0, false, 0);
		}

		public override Dictionary<string, string> GetTrailerExtraForScanNum(int scanNumber) {
			Scan scan = scans[scanNumber];
			Dictionary<string, string> trailer = new Dictionary<string, string>();
			if (scan.level == 2 && !double.IsNaN(scan.mz)) {
				trailer.Add(RawfileConstants.TRAILER_LBL_CHARGE, scan.charge.ToString());
				trailer.Add(RawfileConstants.TRAILER_LBL_MONOMZ, scan.mz.ToString(CultureInfo.InvariantCulture));
			}
			return trailer;
		}

		public override string GetFilterForScanNum(int scanNumber) {
			Scan scan = scans[scanNumber];
			return string.Format(CultureInfo.InvariantCulture, scan.level == 1 ? "FTMS + c Full ms [{1:F2}-{2:F2}]" : double.IsNaN(scan.mz) ?
				"FTMS + c Full ms2 hcd [{1:F2}-{2:F2}]" : "FTMS + c Full ms2 {0:F2}@hcd [{1:F2}-{2:F2}]", scan.mz, LowMass(scan), HighMass(scan));
		}

		// The format holds no status log, tune data, instrument method or sequence row.

		public override Dictionary<string, string> GetStatusLogForScanNum(int scanNumber) {
			return new Dictionary<string, string>();
		}

		public override int GetNumTuneData() {
			return 0;
		}

		public override Dictionary<string, string> GetTuneData(int index) {
			throw new ArgumentOutOfRangeException("index", "A text raw file holds no tune data.");
		}

		public override InstrumentMethod GetInstrumentMethod() {
			return null;
		}

		public override string GetSeqRowInstrumentMethod() {
			return null;
		}

		public override double GetSeqRowInjectionVolume() {
			return double.NaN;
		}

		public override string GetInstModel() {
			return null;
		}

		public override string GetInstSerialNumber() {
			return null;
		}

		public override bool HasAccuratePrecursorMzs() {
			return true;
		}

		public override bool HasSimTrackingData() {
			return false;
		}

		private double LowMass(Scan scan) {
			return minMz[scan.level - 1] == double.MaxValue ? 0 : minMz[scan.level - 1];
		}

		private double HighMass(Scan scan) {
			return maxMz[scan.level - 1] == double.MinValue ? 0 : maxMz[scan.level - 1];
		}

		private static float ToFloat(string s) {
			return float.Parse(s, CultureInfo.InvariantCulture);
		}
	}
}
