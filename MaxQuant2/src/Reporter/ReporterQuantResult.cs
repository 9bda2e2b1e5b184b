/*
 * Collects, for each scan, reporter intensities, uncorrected intensities and a reporter fraction
 * in four parallel lists that share one index, and stores them in a binary file. Lookups by scan
 * number binary-search the scan list, so entries must be added, or read back, in ascending scan
 * order.
 */
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Reporter {
    public class ReporterQuantResult {
        private readonly string filename;
        private readonly List<int> scanNumbers = new List<int>();
        private readonly List<float[]> intensities = new List<float[]>();
        private readonly List<float[]> intensitiesNotCorrected = new List<float[]>();
        private readonly List<float> reporterFractions = new List<float>();

        public ReporterQuantResult(string filename)
        {
            this.filename = filename;
        }

        public void Add(int scanNumber, float[] intens, float[] intensNotCorrected, float reporterFraction) {
            scanNumbers.Add(scanNumber);
            intensities.Add(intens);
            intensitiesNotCorrected.Add(intensNotCorrected);
            reporterFractions.Add(reporterFraction);
        }

        /// <summary>
        /// Records are appended to whatever the lists already hold rather than replacing it, so
        /// Read belongs on a fresh instance.
        /// </summary>
        public void     Read() {
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            int length = reader.ReadInt32();
            for (int i = 0; i < length; i++) {
                scanNumbers.Add(reader.ReadInt32());
                intensities.Add(FileUtils.ReadFloatArray(reader));
                intensitiesNotCorrected.Add(FileUtils.ReadFloatArray(reader));
                reporterFractions.Add(reader.ReadSingle());
            }
            reader.Close();
        }

        /// <summary>
        /// Each record is written as scan number, corrected array, uncorrected array and then the
        /// fraction, the same order Read consumes them.
        /// </summary>
        public void     Write() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(filename);
            writer.Write(scanNumbers.Count);
            for (int i = 0; i < scanNumbers.Count; i++) {
                writer.Write(scanNumbers[i]);
                FileUtils.Write(intensities[i], writer);
                FileUtils.Write(intensitiesNotCorrected[i], writer);
                writer.Write(reporterFractions[i]);
            }
            writer.Close();
        }

        public float    GetReporterFractionFromScanNumber(int snum) {
            int id = scanNumbers.BinarySearch(snum);
            // BinarySearch returns a negative value when the scan is absent, which maps to NaN
            // here and to null in the two array lookups below.
            return id < 0 ? float.NaN : reporterFractions[id];
        }

        public float[]  GetIntensitiesFromScanNumber(int snum) {
            int id = scanNumbers.BinarySearch(snum);
            return id < 0 ? null : intensities[id];
        }
        public float[]  GetIntensitiesNotCorrectedFromScanNumber(int snum) {
            int id = scanNumbers.BinarySearch(snum);
            return id < 0 ? null : intensitiesNotCorrected[id];
        }
    }
}
