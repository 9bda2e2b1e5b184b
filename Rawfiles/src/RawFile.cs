using System;
using System.Collections.Generic;

namespace Rawfiles {
	/// <summary>
	/// A raw file as a reader plug-in gives it. RawFileUtil.CreateRawFile creates the subclass that
	/// is registered for the file's suffix and calls Init, which has the reader open the file and
	/// collects the header of every scan, from FirstScanNumber to LastScanNumber, into one layer
	/// per polarity. Spectra are read from the reader when asked for.
	/// </summary>
	public abstract class RawFile : IDisposable {
		private RawFileLayer posLayer;
		private RawFileLayer negLayer;

		/// <summary>
		/// The name of the file type, as a file dialog shows it.
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// The file ending, in lower case with its dot, e.g. ".raw".
		/// </summary>
		public abstract string Suffix { get; }

		public abstract int FirstScanNumber { get; }

		public abstract int LastScanNumber { get; }

		/// <summary>
		/// Opens the file; Init calls it before any scan is asked for.
		/// </summary>
		protected abstract void Open(string path);

		/// <summary>
		/// The header of the scan, or null where the file holds no scan of that number.
		/// </summary>
		protected abstract ScanInfo GetScanInfo(int scanNumber, out bool positive);

		public abstract void GetSpectrum(int scanNumber, bool readCentroids, out double[] masses, out float[] intensities);

		public abstract ScanHeaderInfo GetScanHeaderInfoForScanNum(int scanNumber);

		/// <summary>
		/// The labelled extra values of the scan (see the TRAILER_LBL_ names of RawfileConstants).
		/// </summary>
		public abstract Dictionary<string, string> GetTrailerExtraForScanNum(int scanNumber);

		/// <summary>
		/// The scan filter line, e.g. "FTMS + c Full ms [300.00-2000.00]"; MS/MS scans hold " ms2 ".
		/// </summary>
		public abstract string GetFilterForScanNum(int scanNumber);

		/// <summary>
		/// The labelled instrument readings logged at the scan.
		/// </summary>
		public abstract Dictionary<string, string> GetStatusLogForScanNum(int scanNumber);

		public abstract int GetNumTuneData();

		/// <summary>
		/// The labelled settings of the tune data block (see the TUNE_LBL_ names of RawfileConstants).
		/// </summary>
		public abstract Dictionary<string, string> GetTuneData(int index);

		/// <summary>
		/// The texts of the mass spectrometry and chromatography methods, or null where the file
		/// holds none.
		/// </summary>
		public abstract InstrumentMethod GetInstrumentMethod();

		/// <summary>
		/// The path of the instrument method named in the file's sequence row, or null.
		/// </summary>
		public abstract string GetSeqRowInstrumentMethod();

		public abstract double GetSeqRowInjectionVolume();

		public abstract string GetInstModel();

		public abstract string GetInstSerialNumber();

		public string Instrument {
			get {
				InstrumentMethod method = GetInstrumentMethod();
				return method == null || method.massSpectrometry == null ? null : method.massSpectrometry.instrument;
			}
		}

		public string TuneMethod {
			get {
				InstrumentMethod method = GetInstrumentMethod();
				return method == null || method.massSpectrometry == null ? null : method.massSpectrometry.tuneMethod;
			}
		}

		public abstract bool HasAccuratePrecursorMzs();

		public abstract bool HasSimTrackingData();

		public void Init(string path, RawFileParams rfParams) {
			Open(path);
			InfoLists posLists = new InfoLists(FirstScanNumber);
			InfoLists negLists = new InfoLists(FirstScanNumber);
			float posMax = 0, negMax = 0;
			for (int i = FirstScanNumber; i <= LastScanNumber; i++) {
				bool positive;
				ScanInfo scanInfo = GetScanInfo(i, out positive);
				if (scanInfo == null || (rfParams.IgnoreMs2 && scanInfo.msLevel == MsLevel.ms2)) {
					continue;
				}
				if (rfParams.TreatSimAsFull) {
					scanInfo.isSim = false;
				}
				(positive ? posLists : negLists).Add(scanInfo, i, HasSimTrackingData());
				if (positive) {
					posMax = Math.Max(posMax, scanInfo.basepeakIntensity);
				} else {
					negMax = Math.Max(negMax, scanInfo.basepeakIntensity);
				}
			}
			posLayer = new RawFileLayer(this);
			posLayer.SetData(posLists, posMax, null);
			negLayer = new RawFileLayer(this);
			negLayer.SetData(negLists, negMax, null);
		}

		public RawFileLayer GetLayer(bool positive) {
			return positive ? posLayer : negLayer;
		}

		/// <summary>
		/// The m/z range, time range and highest intensity over the layers (polarities) that hold
		/// MS1 scans; NaN where none does.
		/// </summary>
		public double Ms1MassMin => Over(l => l.Ms1MassMin, false);
		public double Ms1MassMax => Over(l => l.Ms1MassMax, true);
		public float StartTime => (float) Over(l => l.StartTime, false);
		public float EndTime => (float) Over(l => l.EndTime, true);
		public float MaxIntensity => (float) Over(l => l.MaxIntensity, true);

		private double Over(Func<RawFileLayer, double> value, bool max) {
			double result = double.NaN;
			foreach (RawFileLayer l in new[] {posLayer, negLayer}) {
				if (l == null || l.Ms1Count == 0) {
					continue;
				}
				double v = value(l);
				result = double.IsNaN(result) ? v : max ? Math.Max(result, v) : Math.Min(result, v);
			}
			return result;
		}

		public RawFileLayer GetPosLayer() {
			return posLayer;
		}

		public virtual void Dispose() {
			if (posLayer != null) posLayer.Dispose();
			if (negLayer != null) negLayer.Dispose();
			posLayer = null;
			negLayer = null;
		}
	}
}
