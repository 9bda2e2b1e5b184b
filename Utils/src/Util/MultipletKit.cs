/*
 * Defines two records linking a scan number and precursor to peaks, one to several peak indices
 * and one to a single index. Each is saved with BinaryWriter and restored with BinaryReader as
 * plain 32-bit ints. Each reading constructor reads fields in the order Write writes them, so the
 * two must change together.
 */
using System.IO;

namespace Utils.Util {
    public class MultipletScanMapping {
        public MultipletScanMapping(int scannumber, int precursor, int[] peakindex) {
            Scannumber = scannumber;
            Precursor = precursor;
            PeakIndex = peakindex;
        }

        /// <summary>
        /// The reader must be positioned at the start of a record written by Write.
        /// </summary>
        public MultipletScanMapping(BinaryReader reader) {
            Scannumber = reader.ReadInt32();
            Precursor = reader.ReadInt32();
            // Length prefix first, then that many ints.
            PeakIndex = new int[reader.ReadInt32()];
            for (int i = 0; i < PeakIndex.Length; i++) {
                PeakIndex[i] = reader.ReadInt32();
            }
        }

        public int Scannumber { get; private set; }

        public int Precursor { get; private set; }

        public int[] PeakIndex { get; private set; }

        public void Write(BinaryWriter writer) {
            writer.Write(Scannumber);
            writer.Write(Precursor);
            writer.Write(PeakIndex.Length);
            foreach (int peak in PeakIndex) {
                writer.Write(peak);
            }
        }

        /// <summary>
        /// Drops the peak array; calling Write afterwards throws on the null array.
        /// </summary>
        public void Dispose() {
            PeakIndex = null;
        }
    }

    public class PeakScanMapping {
        public PeakScanMapping(int scannumber, int precursor, int peakindex) {
            Scannumber = scannumber;
            Precursor = precursor;
            PeakIndex = peakindex;
        }

        /// <summary>
        /// Reads exactly three ints, in the order Write emits them.
        /// </summary>
        public PeakScanMapping(BinaryReader reader) {
            Scannumber = reader.ReadInt32();
            Precursor = reader.ReadInt32();
            PeakIndex = reader.ReadInt32();
        }

        public int Scannumber { get; private set; }

        public int Precursor { get; private set; }

        public int PeakIndex { get; private set; }

        public void Write(BinaryWriter writer) {
            writer.Write(Scannumber);
            writer.Write(Precursor);
            writer.Write(PeakIndex);
        }
    }
}
