/*
 * Holds one scan's header values, such as its scan number, start time, mass range, total ion
 * current and base peak. Every field is readonly and set once by the constructor.
 */
namespace Rawfiles {
    public class ScanHeaderInfo {
        public readonly int ScanNumber;
        public readonly int NumberPackets;
        public readonly double StartTime;
        public readonly double LowMass;
        public readonly double HighMass;
        public readonly double TIC;
        public readonly double BasePeakMass;
        public readonly double BasePeakIntensity;
        public readonly int NumberChannels;
        public readonly bool UniformTime;
        public readonly double Frequency;
        /// <summary>
        /// Stores each argument unchanged in its matching field without checking any value, so
        /// callers must pass them in the declared order.
        /// </summary>
        public ScanHeaderInfo(int scanNumber, int numberPackets, double startTime, double lowMass, double highMass,
                double tic, double basePeakMass, double basePeakIntensity, int numberChannels,
                bool uniformTime, double frequency) {
            ScanNumber = scanNumber;
            NumberPackets = numberPackets;
            StartTime = startTime;
            LowMass = lowMass;
            HighMass = highMass;
            TIC = tic;
            BasePeakMass = basePeakMass;
            BasePeakIntensity = basePeakIntensity;
            NumberChannels = numberChannels;
            UniformTime = uniformTime;
            Frequency = frequency;
        }
    }
}
