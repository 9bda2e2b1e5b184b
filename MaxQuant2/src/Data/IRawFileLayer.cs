/*
 * Describes read access to one raw file's scans, addressed by index within separate MS1, MS2 and
 * SIM index spaces whose sizes the count properties give. For an index, callers get spectra,
 * signal types, scan times, mass ranges, parent m/z values, isolation widths and scan numbers.
 * Other members move between index spaces, such as from an MS2 index to the preceding MS1 index,
 * from a SIM index to neighbouring MS2 indices, or from a retention time to an MS1 index. The
 * interface holds no state of its own.
 */
using BasicLib.Util;
using MaxQuant2.Evidence;
using MsLib.Data;
using MsLib.Enums;

namespace MaxQuant2.Data
{
    public interface IRawFileLayer
    {
        int Count { get; }
        int MassRangeCount { get; }
        int Ms1Count { get; }

        int Ms2Count { get; }
        int SimCount { get; }

        int MinPeaks { get; }

        int MissingScans { get; }

        int GetPreviousMs1IndForMs2Ind(int ms2Ind);
        int GetPreviousMs2IndForSimInd(int simInd);
        int GetNextMs2IndForSimInd(int simInd);

        double[] GetMassRange(int i);
        Spectrum GetSpectrum(int j);
        SignalType GetSignalType(int j);
        byte GetMassRangeIndex(int i);

        float[] GetTimeSpan(int i);
        float GetTime(int ind);
        double[] GetMs2ParentMz(int i);
        float GetMs1Time(int i);
        float GetMs2Time(int i);

        int GetScanNumberFromMs1Index(int i);
        int GetScanNumberFromMs2Index(int i);
        double GetMs2IsolationWidth(int index);
        double GetMaxMs2IsolationWidth();

        float[] Ms1IonInjectionTimes { get; }

        int[] GetScanNumbers();

        int GetRegionIndex(int i);
        bool HasAccuratePrecursorMzs { get; }

        float[] Ms1Tic { get; }

        int GetMs1IndexFromRt(float time);

        float GetMixtureBFromRt(float retentionTime);
    }
}
