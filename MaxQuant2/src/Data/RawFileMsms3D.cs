/*
 * Adapts the Msms3D layer of a raw file to IRawFileLayer. Scan-level members such as count, scan
 * numbers, spectra, signal types, regions and retention times come from rawFile.Msms3D. The
 * MS1/MS2 counts, times, parent m/z values and index conversions are forwarded to the whole raw
 * file, so their indices refer to its MS1, MS2 and SIM scans and not to Msms3D positions. The peak
 * threshold, missing-scan allowance and mass range are fixed constants.
 */
using MsLib.Data;
using Rawfiles;
using MsLib.Enums;

namespace MaxQuant2.Data
{
    public class RawFileMsms3D : IRawFileLayer
    {
        private readonly RawFileLayer rawFile;
        private readonly RawFileLayerLcmsRunType rawFileLayer;

        public RawFileMsms3D(RawFileLayer rawFile)
        {
            this.rawFile = rawFile;

            // The Msms3D layer is captured once here; all scan-level members read from this cached
            // reference.
            rawFileLayer = rawFile.Msms3D;
        }

        public int[] GetScanNumbers()
        {
            return rawFileLayer.ScanNumbers;
        }

        public int Count
        {
            get
            {
                return rawFileLayer.Count;
            }
        }

        /// <summary>
        /// Fixed at 3 for every instance; nothing in this class changes it.
        /// </summary>
        public int MinPeaks
        {
            get { return 3; }
        }

        public int MissingScans
        {
            get { return 1; }
        }

        /// <summary>
        /// Spectra are requested with the second argument false for every index; callers cannot
        /// choose otherwise through this method.
        /// </summary>
        public Spectrum GetSpectrum(int j)
        {
            return rawFileLayer.GetSpectrum(j, false);
        }

        public int GetRegionIndex(int i)
        {
            return rawFileLayer.GetRegionIndex(i);
        }

        public SignalType GetSignalType(int j)
        {
            return rawFileLayer.GetSignalType(j);
        }

        public float GetMixtureBFromRt(float retentionTime)
        {
            return rawFileLayer.GetMixtureBFromRt(retentionTime);
        }

        public float[] GetTimeSpan(int i)
        {
            return rawFileLayer.GetTimeSpan(i);
        }

        public float GetTime(int ind)
        {
            // Reads the retention-time array directly, so ind must be within 0..Count-1.
            return rawFileLayer.Rt[ind];
        }

        /// <summary>
        /// One mass range only: GetMassRange returns the same bounds and GetMassRangeIndex returns
        /// 0 for every index.
        /// </summary>
        public int MassRangeCount => 1;

        public double[] GetMassRange(int i)
        {
            // A new two-element array {100, 2000} is allocated on each call, so a caller that
            // modifies it does not affect later results.
            return new double[] { 100, 2000 };
        }

        public byte GetMassRangeIndex(int i)
        {
            return 0;
        }

        public bool HasAccuratePrecursorMzs
        { 
            get { return rawFile.HasAccuratePrecursorMzs(); }
        }

        public float[] Ms1Tic => rawFile.Ms1Tic;

        public int Ms1Count => rawFile.Ms1Count;

        public int Ms2Count => rawFile.Ms2Count;

        public int SimCount => rawFile.SimCount;

        public double[] GetMs2ParentMz(int i)
        {
            return rawFile.GetMs2ParentMz(i);
        }

        public float GetMs1Time(int i)
        {
            return rawFile.GetMs1Time(i);
        }

        public float GetMs2Time(int i)
        {
            return rawFile.GetMs2Time(i);
        }

        public double GetMs2IsolationWidth(int index)
        {
            return rawFile.GetMs2IsolationWidth(index);
        }

        public double GetMaxMs2IsolationWidth()
        {
            return rawFile.GetMaxMs2IsolationWidth();
        }

        /// <summary>
        /// This returns the MS1 injection times, so its length follows Ms1Count.
        /// </summary>
        public float[] Ms1IonInjectionTimes => rawFile.Ms1IonInjectionTimes;

        public int GetScanNumberFromMs1Index(int i)
        {
            return rawFile.GetScanNumberFromMs1Index(i);
        }

        public int GetScanNumberFromMs2Index(int i)
        {
            return rawFile.GetScanNumberFromMs2Index(i);
        }

        public int GetPreviousMs1IndForMs2Ind(int ms2Ind)
        {
            return rawFile.GetPreviousMs1IndForMs2Ind(ms2Ind);
        }

        public int GetPreviousMs2IndForSimInd(int simInd)
        {
            return rawFile.GetPreviousMs2IndForSimInd(simInd);
        }

        /// <summary>
        /// The next MS2 index is taken as the previous MS2 index plus one; for a previous index of
        /// 7 this returns 8.
        /// </summary>
        public int GetNextMs2IndForSimInd(int simInd)
        {
            return rawFile.GetPreviousMs2IndForSimInd(simInd) + 1;
        }

        public int GetMs1IndexFromRt(float time)
        {
            return rawFile.GetMs1IndexFromRt(time);
        }
    }
}
