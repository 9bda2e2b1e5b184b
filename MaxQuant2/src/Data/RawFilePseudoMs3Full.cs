/*
 * Adapts the pseudo-MS3 full-scan layer of a raw file to IRawFileLayer, in the same shape as
 * RawFileMsms3D. Scan-level members read rawFile.PseudoMs3Full, while the MS2-style lookups are
 * answered from rawFile.PseudoMs3Fragment. An "MS2 index" here is therefore a position in the
 * fragment layer, and GetPreviousMs1IndForMs2Ind maps it through that layer's PrevMs1Index array.
 */
using MsLib.Data;
using Rawfiles;
using MsLib.Enums;

namespace MaxQuant2.Data
{
    public partial class RawFilePseudoMs3Full : IRawFileLayer
    {
        private readonly RawFileLayer rawFile;
        private readonly RawFileLayerLcmsRunType rawFileLayer;

        public RawFilePseudoMs3Full(RawFileLayer rawFile)
        {
            this.rawFile = rawFile;

            rawFileLayer = rawFile.PseudoMs3Full;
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
        /// Fixed values: at least 3 peaks and 1 allowed missing scan, the same as in RawFileMsms3D.
        /// </summary>
        public int MinPeaks
        {
            get { return 3; }
        }

        public int MissingScans
        {
            get { return 1; }
        }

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
            return rawFileLayer.Rt[ind];
        }

        public int MassRangeCount => 1;

        /// <summary>
        /// Fresh {100, 2000} array on every call; with MassRangeCount 1 the only valid range index
        /// is 0.
        /// </summary>
        public double[] GetMassRange(int i)
        {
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

        public int GetPreviousMs1IndForMs2Ind(int ms2Ind)
        {
            // The result comes from the fragment layer's own PrevMs1Index table, indexed by
            // fragment position.
            return rawFile.PseudoMs3Fragment.PrevMs1Index[ms2Ind];
        }

        public double[] GetMs2ParentMz(int i)
        {
            return rawFile.PseudoMs3Fragment.ParentMz[i];
        }

        public double GetMs2IsolationWidth(int index)
        {
            return rawFile.PseudoMs3Fragment.GetIsolationWidth(index);
        }

        public int GetScanNumberFromMs2Index(int i)
        {
            // Converts a fragment-layer position to its scan number; e.g. position 0 gives the
            // first pseudo-MS3 fragment scan number.
            return rawFile.PseudoMs3Fragment.ScanNumbers[i];
        }

        /// <summary>
        /// Total ion current of the raw file's MS1 scans, not of the pseudo-MS3 full scans.
        /// </summary>
        public float[] Ms1Tic => rawFile.Ms1Tic;
    }
}
