/*
 * Exposes the SIM scans of a raw file through IRawFileLayer, so consumers that walk full scans can
 * walk SIM windows the same way. Count, spectra, signal types, times, time spans, scan numbers,
 * TIC, injection times and retention-time lookups read SIM data from the wrapped RawFileLayer
 * under the MS1-named members. Ms1Count, Ms2Count and the MS1 and MS2 time, scan-number and
 * isolation-width methods stay on their own levels. Each SIM scan carries its own m/z window,
 * precursor m/z, charge and region index, read from per-scan arrays. The SIM-to-MS2 neighbour
 * lookups tie each SIM scan to the MS2 scans around it.
 */
using MsLib.Data;
using MsLib.Enums;

namespace MaxQuant2.Data
{
    public class RawFileSim : IRawFileLayer
    {
        private readonly Rawfiles.RawFileLayer rawFile;

        public RawFileSim(Rawfiles.RawFileLayer rawFile)
        {
            this.rawFile = rawFile;
        }

        public float[] Ms1Tic
        {
            get { return rawFile.SimTic; }
        }

        /// <summary>
        /// Count is the SIM scan count and bounds the index passed to GetSpectrum, GetMassRange,
        /// GetRegionIndex and the per-scan precursor getters.
        /// </summary>
        public int Count
        {
            get { return rawFile.SimCount; }
        }

        /// <summary>
        /// One mass range is reported, but the real m/z bounds vary per scan and come from
        /// GetMassRange.
        /// </summary>
        public int MassRangeCount
        {
            get { return 1; }
        }

        public int Ms1Count
        {
            get { return rawFile.Ms1Count; }
        }

        public int Ms2Count
        {
            get { return rawFile.Ms2Count; }
        }

        public int SimCount
        {
            get { return rawFile.SimCount; }
        }

        /// <summary>
        /// One here, the lowest of the three layers (full scan 3, AIF 2).
        /// </summary>
        public int MinPeaks
        {
            get { return 1; }
        }

        public int MissingScans
        {
            get { return 2; }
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
        /// Computed as the previous MS2 index plus one. Example: a previous index of 7 gives 8; a
        /// previous lookup of -1 gives 0.
        /// </summary>
        public int GetNextMs2IndForSimInd(int simInd)
        {
            return rawFile.GetPreviousMs2IndForSimInd(simInd) + 1;
        }

        /// <summary>
        /// Built from the per-scan SimMzMin and SimMzMax arrays, so the index must be a valid SIM
        /// index; GetMinMz and GetMaxMz read the same arrays one value at a time.
        /// </summary>
        public double[] GetMassRange(int i)
        {
            return new[] { rawFile.SimMzMin[i], rawFile.SimMzMax[i] };
        }

        public Spectrum GetSpectrum(int j)
        {
            return rawFile.GetSimSpectrum(j);
        }

        public SignalType GetSignalType(int j)
        {
            return rawFile.GetSimSignalType(j);
        }

        /// <summary>
        /// Always 0 since MassRangeCount is 1; the per-scan window comes from GetMassRange instead.
        /// </summary>
        public byte GetMassRangeIndex(int i)
        {
            return 0;
        }

        public float[] GetTimeSpan(int i)
        {
            return rawFile.GetSimTimeSpan(i);
        }

        public float GetTime(int ind)
        {
            return rawFile.GetSimTime(ind);
        }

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

        public float[] Ms1IonInjectionTimes
        {
            get { return rawFile.SimIonInjectionTimes; }
        }

        public int GetScanNumberFromMs1Index(int i)
        {
            return rawFile.GetScanNumberFromMs1Index(i);
        }

        public int GetScanNumberFromMs2Index(int i)
        {
            return rawFile.GetScanNumberFromMs2Index(i);
        }

        public int[] GetScanNumbers()
        {
            return rawFile.SimScanNumbers;
        }

        public bool HasAccuratePrecursorMzs
        {
            get { return rawFile.HasAccuratePrecursorMzs(); }
        }

        /// <summary>
        /// Unlike the full-scan and AIF layers, the region index is read per SIM scan from the raw
        /// file.
        /// </summary>
        public int GetRegionIndex(int i)
        {
            return rawFile.GetSimRegionIndex(i);
        }

        /// <summary>
        /// Precursor charge and m/z are read by SIM index from SimCharge and SimMz; these per-scan
        /// getters go beyond what the AIF and full-scan layers expose.
        /// </summary>
        public int GetPrecursorCharge(int i)
        {
            return rawFile.SimCharge[i];
        }

        public double GetPrecursorMz(int i)
        {
            return rawFile.SimMz[i];
        }

        public double GetMinMz(int i)
        {
            return rawFile.SimMzMin[i];
        }

        public double GetMaxMz(int i)
        {
            return rawFile.SimMzMax[i];
        }

        public int GetMs1IndexFromRt(float time)
        {
            return rawFile.GetSimIndexFromRt(time);
        }

        public float GetMixtureBFromRt(float retentionTime)
        {
            return rawFile.GetSimMixtureBFromRt(retentionTime);
        }

        /// <summary>
        /// Null, as in the AIF layer, so callers must cope with no intensity sum.
        /// </summary>
        public float[] Ms1IntensitySum
        {
            get { return null; }
        }
    }
}
