/*
 * Presents the MS2 scans of a raw file through IRawFileLayer as if they were the main full-scan
 * series, so code written for MS1 layers can walk them unchanged. Count, spectra, signal types,
 * times, time spans, scan numbers, TIC, injection times and retention-time lookups all read the
 * MS2 side of the wrapped RawFileLayer, even where the member is named for MS1. Members about
 * precursor linkage or a second MS2 level return fixed values such as 0, -1, 100, an empty array
 * or null. GetMs1Time, GetScanNumberFromMs1Index, Ms1Count and SimCount still report true MS1 and
 * SIM values.
 */
using MsLib.Data;
using MsLib.Enums;

namespace MaxQuant2.Data
{
    public class RawFileAif : IRawFileLayer
    {
        /// <summary>
        /// Protected so the buffered subclass can read MS2 spectra and Ms2Count directly.
        /// </summary>
        protected readonly Rawfiles.RawFileLayer rawFile;

        public RawFileAif(Rawfiles.RawFileLayer rawFile)
        {
            this.rawFile = rawFile;
        }

        /// <summary>
        /// Count is the MS2 scan count, the bound for the index passed to GetSpectrum, GetTime and
        /// GetSignalType.
        /// </summary>
        public int Count
        {
            get { return rawFile.Ms2Count; }
        }

        /// <summary>
        /// One mass range covers every scan, so GetMassRangeIndex gives 0 and GetMassRange ignores
        /// its argument.
        /// </summary>
        public int MassRangeCount
        {
            get { return 1; }
        }

        public int Ms1Count
        {
            get { return rawFile.Ms1Count; }
        }

        /// <summary>
        /// Reported as 0 because the MS2 scans are exposed as this layer's main series, not as a
        /// second level.
        /// </summary>
        public int Ms2Count
        {
            get { return 0; }
        }

        public int SimCount
        {
            get { return rawFile.SimCount; }
        }

        /// <summary>
        /// Fixed at 2 here, against 3 for the full-scan layer and 1 for the SIM layer.
        /// </summary>
        public int MinPeaks
        {
            get { return 2; }
        }

        public int MissingScans
        {
            get { return 2; }
        }

        /// <summary>
        /// Returns the MS2 injection times under the MS1 name, matching Count and GetSpectrum.
        /// </summary>
        public float[] Ms1IonInjectionTimes
        {
            get { return rawFile.Ms2IonInjectionTimes; }
        }

        public int GetPreviousMs1IndForMs2Ind(int ms2Ind)
        {
            return -1;
        }

        public int GetPreviousMs2IndForSimInd(int ms2Ind)
        {
            return -1;
        }

        public int GetNextMs2IndForSimInd(int ms2Ind)
        {
            return -1;
        }

        public double[] GetMassRange(int i)
        {
            return new[] {rawFile.Ms2MassMin, rawFile.Ms2MassMax};
        }

        /// <summary>
        /// Virtual so RawFileAifBuffered can serve repeated reads from its cache.
        /// </summary>
        public virtual Spectrum GetSpectrum(int j)
        {
            return rawFile.GetMs2Spectrum(j, false);
        }

        public SignalType GetSignalType(int j)
        {
            return rawFile.GetMs2SignalType(j);
        }

        public byte GetMassRangeIndex(int i)
        {
            return 0;
        }

        public float[] GetTimeSpan(int i)
        {
            return rawFile.GetMs2TimeSpan(i);
        }

        public float GetTime(int ind)
        {
            return rawFile.GetMs2Time(ind);
        }

        public double[] GetMs2ParentMz(int i)
        {
            return new double[0];
        }

        /// <summary>
        /// Unlike GetTime, this reads the true MS1 retention time, so the two can differ for the
        /// same index.
        /// </summary>
        public float GetMs1Time(int i)
        {
            return rawFile.GetMs1Time(i);
        }

        public float GetMs2Time(int i)
        {
            return 0;
        }

        public int GetPrecursorIndexFromMs2Index(int i)
        {
            return 0;
        }

        /// <summary>
        /// A width of 100 is reported for any index, the same value GetMaxMs2IsolationWidth
        /// returns.
        /// </summary>
        public double GetMs2IsolationWidth(int index)
        {
            return 100;
        }

        public double GetMaxMs2IsolationWidth()
        {
            return 100;
        }

        public int GetScanNumberFromMs1Index(int i)
        {
            return rawFile.GetScanNumberFromMs1Index(i);
        }

        public int GetScanNumberFromMs2Index(int i)
        {
            return 0;
        }

        public int[] GetScanNumbers()
        {
            return rawFile.Ms2ScanNumbers;
        }

        public int GetRegionIndex(int i)
        {
            return 0;
        }

        public bool HasAccuratePrecursorMzs
        {
            get { return rawFile.HasAccuratePrecursorMzs(); }
        }

        public float[] Ms1Tic
        {
            get { return rawFile.Ms2Tic; }
        }

        /// <summary>
        /// Null, so callers must cope with no intensity sum.
        /// </summary>
        public float[] Ms1IntensitySum
        {
            get { return null; }
        }

        public int GetMs1IndexFromRt(float time)
        {
            return rawFile.GetMs2IndexFromRt(time);
        }

        public float GetMixtureBFromRt(float retentionTime)
        {
            return rawFile.GetMs2MixtureBFromRt(retentionTime);
        }
    }
}
