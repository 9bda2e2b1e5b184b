/*
 * Exposes the pseudo-MS3 fragment scans of a raw file through the DependentLayer interface,
 * answering most per-scan queries by reading rawFile.PseudoMs3Fragment at the same index. An index
 * here is a position in that fragment layer, not a scan number. The master-scan lookups first turn
 * the index into a scan number with GetScanNumber, then floor-search it in the pseudo-MS3
 * full-scan or MS1 scan-number arrays. Precursor intensity statistics are not derived for this
 * layer; those methods return NaN and -1 sentinels.
 */
using System;
using Rawfiles;
using MsLib.Data;
using BasicLib.Util;
using MsLib.Fragment;
using MsLib.Enums;

namespace MaxQuant2.Data
{
    class DependentLayerPseudoMs3 : DependentLayer
    {
        private readonly RawFileLayer rawFile;
        private readonly IPeakListLayer peakListLayer;

        public DependentLayerPseudoMs3(PeakListLayer peakList, RawFileLayer rawFile)
        {
            this.rawFile = rawFile;

            // The peak list wrapper is built once here and handed out unchanged by every later
            // GetPeakListLayer call.
            peakListLayer = new PeakListPseudoMs3Full(peakList, rawFile);
        }

        public override int[] GetScanNumbers()
        {
            return rawFile.PseudoMs3Fragment.ScanNumbers;
        }

        public override IPeakListLayer GetPeakListLayer()
        {
            return peakListLayer;
        }

        public override int GetScanCount()
        {
            return rawFile.PseudoMs3Fragment.Count;
        }

        public override int GetScanNumber(int index)
        {
            return rawFile.PseudoMs3Fragment.ScanNumbers[index];
        }

        public override float GetRetentionTime(int index)
        {
            return rawFile.PseudoMs3Fragment.Rt[index];
        }

        public override int GetPrecursorCount(int index)
        {
            // The precursor count is the length of the parent m/z array for this scan, so it
            // always agrees with GetParentMz(index).Length.
            return rawFile.PseudoMs3Fragment.ParentMz[index].Length;
        }

        public override double[] GetParentMz(int index)
        {
            return rawFile.PseudoMs3Fragment.ParentMz[index];
        }

        public override SignalType GetSignalType(int index)
        {
            return rawFile.PseudoMs3Fragment.GetSignalType(index);
        }

        public override MassAnalyzerEnum GetMassAnalyzer(int index)
        {
            return rawFile.PseudoMs3Fragment.GetMassAnalyzer(index);
        }

        public override MassAnalyzerEnum GetMasterMassAnalyzer(int index)
        {
            // The floor search gives the position of the last full scan whose number is not above
            // this fragment's scan number; for full scans {10, 20, 30} and fragment scan 25 that
            // is position 1 (scan 20). Math.Max clamps any negative result to 0, so the index
            // passed on is never below the first full scan.
            var ms1Index = Math.Max(0,
                ArrayUtils.FloorIndex(rawFile.PseudoMs3Full.ScanNumbers, GetScanNumber(index)));
            return rawFile.PseudoMs3Full.GetMassAnalyzer(ms1Index);
        }

        public override FragmentationTypeEnum[] GetFragmentationType(int index)
        {
            return rawFile.PseudoMs3Fragment.GetFragmentationType(index);
        }

        public override double GetIsolationWidth(int index)
        {
            return rawFile.PseudoMs3Fragment.GetIsolationWidth(index);
        }

        public override Spectrum GetSpectrum(int index, bool readCentroids)
        {
            return rawFile.PseudoMs3Fragment.GetSpectrum(index, readCentroids);
        }

        public override int GetMasterMs1Index(int index)
        {
            // Same floor search as GetMasterMassAnalyzer, but against all MS1 scan numbers of the
            // raw file, so the result is an MS1 index and not a pseudo-MS3 full-scan index.
            return Math.Max(0, ArrayUtils.FloorIndex(rawFile.Ms1ScanNumbers, GetScanNumber(index)));
        }

        public override int GetScanEventNumberForInd(int index)
        {
            return rawFile.PseudoMs3Fragment.GetScanEventNumberForInd(index);
        }

        public override double[] GetMonoIsotopicMz(int index)
        {
            return rawFile.PseudoMs3Fragment.MonoisotopicMz[index];
        }

        /// <summary>
        /// The three parent-fraction methods return NaN for every index and precursor, so callers
        /// must be ready for NaN values.
        /// </summary>
        public override float GetParentIntensityFractionWindow(int index, int precursor)
        {
            return float.NaN;
        }

        public override float GetParentIntensityFractionTotal(int index, int precursor)
        {
            return float.NaN;
        }

        public override float GetParentBasePeakFraction(int index, int precursor)
        {
            return float.NaN;
        }

        /// <summary>
        /// Every output is set to a sentinel: -1 for the scan number and offset, NaN for the
        /// intensity, fraction and time.
        /// </summary>
        public override void GetPrecursorData(int index, int precursor, out int precursorFullScanNumber, out float precursorIntensity, out float precursorApexFraction, out int precursorApexOffset, out float precursorApexOffsetTime)
        {
            precursorFullScanNumber = -1;
            precursorIntensity = float.NaN;
            precursorApexFraction = float.NaN;
            precursorApexOffset = -1;
            precursorApexOffsetTime = float.NaN;
        }
    }
}
