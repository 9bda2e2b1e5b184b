/*
 * Exposes the MS1 full scans of a raw file through IRawFileLayer by forwarding most members to the
 * matching MS1 method of the wrapped RawFileLayer. Count, spectra, signal types, times, TIC,
 * injection times, mass ranges and retention-time lookups come from the MS1 side. The Ms2-named
 * members return the layer's MS2 values, such as parent m/z, times, scan numbers and isolation
 * widths. The SIM neighbour lookups are fixed at -1 and the region index at 0.
 */
using MsLib.Data;
using MsLib.Enums;

namespace MaxQuant2.Data
{
    public class RawFileFullScan : IRawFileLayer
    {
        /// <summary>
        /// Protected so RawFileFullScanBuffered can read MS1 spectra and Ms1Count directly.
        /// </summary>
        protected readonly Rawfiles.RawFileLayer layer;

        public RawFileFullScan(Rawfiles.RawFileLayer layer)
        {
            this.layer = layer;
        }

        public float[] Ms1Tic
        {
            get { return layer.Ms1Tic; }
        }

        /// <summary>
        /// Count equals Ms1Count and bounds the index passed to GetSpectrum, GetTime and
        /// GetMassRangeIndex.
        /// </summary>
        public int Count
        {
            get { return layer.Ms1Count; }
        }

        /// <summary>
        /// Unlike the AIF and SIM layers, the count comes from the raw file and can exceed one;
        /// GetMassRangeIndex gives the range index of a scan and GetMassRange its bounds.
        /// </summary>
        public int MassRangeCount
        {
            get { return layer.Ms1MassRangeCount; }
        }

        public int Ms1Count
        {
            get { return layer.Ms1Count; }
        }

        public int Ms2Count
        {
            get { return layer.Ms2Count; }
        }

        public int SimCount
        {
            get { return layer.SimCount; }
        }

        /// <summary>
        /// Three here, against 2 for the AIF layer and 1 for the SIM layer.
        /// </summary>
        public int MinPeaks
        {
            get { return 3; }
        }

        /// <summary>
        /// One here, against 2 for the AIF and SIM layers.
        /// </summary>
        public int MissingScans
        {
            get { return 1; }
        }

        public float[] Ms1IonInjectionTimes
        {
            get { return layer.Ms1IonInjectionTimes; }
        }

        public int GetPreviousMs1IndForMs2Ind(int ms2Ind)
        {
            return layer.GetPreviousMs1IndForMs2Ind(ms2Ind);
        }

        /// <summary>
        /// Full scans have no SIM linkage, so both SIM neighbour lookups return -1.
        /// </summary>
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
            // The raw file fills the two slots through out parameters, lower bound into element 0
            // and upper into element 1; a new array is made on each call.
            var index = new double[2];
            layer.GetMs1MassRange(i, out index[0], out index[1]);
            return index;
        }

        /// <summary>
        /// Virtual so the buffered subclass can serve repeated reads from its cache.
        /// </summary>
        public virtual Spectrum GetSpectrum(int j)
        {
            return layer.GetMs1Spectrum(j);
        }

        public SignalType GetSignalType(int j)
        {
            return layer.GetMs1SignalType(j);
        }

        public byte GetMassRangeIndex(int i)
        {
            return layer.GetMs1MassRangeIndex(i);
        }

        public float[] GetTimeSpan(int i)
        {
            return layer.GetMs1TimeSpan(i);
        }

        public float GetTime(int ind)
        {
            return layer.GetMs1Time(ind);
        }

        public double[] GetMs2ParentMz(int i)
        {
            return layer.GetMs2ParentMz(i);
        }

        public float GetMs1Time(int i)
        {
            return layer.GetMs1Time(i);
        }

        public float GetMs2Time(int i)
        {
            return layer.GetMs2Time(i);
        }

        public int GetScanNumberFromMs1Index(int i)
        {
            return layer.GetScanNumberFromMs1Index(i);
        }

        public int GetScanNumberFromMs2Index(int i)
        {
            return layer.GetScanNumberFromMs2Index(i);
        }

        public double GetMs2IsolationWidth(int index)
        {
            return layer.GetMs2IsolationWidth(index);
        }

        public double GetMaxMs2IsolationWidth()
        {
            return layer.GetMaxMs2IsolationWidth();
        }

        public int[] GetScanNumbers()
        {
            return layer.Ms1ScanNumbers;
        }

        /// <summary>
        /// Every scan reports region 0 here, while the SIM layer reads a region per scan.
        /// </summary>
        public int GetRegionIndex(int i)
        {
            return 0;
        }

        public bool HasAccuratePrecursorMzs
        {
            get { return layer.HasAccuratePrecursorMzs(); }
        }

        public int GetMs1IndexFromRt(float time)
        {
            return layer.GetMs1IndexFromRt(time);
        }

        public float GetMixtureBFromRt(float retentionTime)
        {
            return layer.GetMs1MixtureBFromRt(retentionTime);
        }
    }
}
