/*
 * Keeps, per integer index, a triple of float arrays and an intensity array, and mirrors them in a
 * binary file named at construction. The constructor that takes data writes the file at once. The
 * filename-only constructor loads nothing until a getter, ContainsIsotopeIndex or Add finds a
 * dictionary null and calls Read. Dispose drops both dictionaries so the next access reloads them
 * from the file. Add merges entries in memory only, so they reach disk only through a later Write.
 */
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Features {
    public class ReQuantResult {
        private readonly string filename;
        /// <summary>
        /// Each value holds exactly three arrays: slot 0 the ratios, slot 1 the normalized ratios
        /// and slot 2 the shifts stored as floats; Write and Read both assume three.
        /// </summary>
        private Dictionary<int, float[][]> ratioInfo;
        private Dictionary<int, float[]> intensityInfo;

        public ReQuantResult(string filename) {
            this.filename = filename;
        }

        public ReQuantResult(string filename, Dictionary<int, float[][]> ratioInfo,
            Dictionary<int, float[]> intensityInfo) {
            this.filename = filename;
            this.ratioInfo = ratioInfo;
            this.intensityInfo = intensityInfo;
            Write();
        }

        public float[]  GetIntensities(int index) {
            if (intensityInfo == null)
                Read();
            // Read returns without loading when the file does not exist, so a missing file yields
            // null here rather than an empty result.
            if (intensityInfo == null) return null;
            return intensityInfo.ContainsKey(index) ? intensityInfo[index] : null;
        }


        public float[]  GetRatios(int index) {
            if (ratioInfo == null)
                Read();
            if (ratioInfo == null) return null;
            return ratioInfo.ContainsKey(index) ? ratioInfo[index][0] : null;
        }

        public int[]    GetShifts(int index) {
            if (ratioInfo == null)
                Read();
            if (ratioInfo == null) return null;
            // Slot 2 holds the shifts as floats; they are converted to ints on each call.
            return ratioInfo.ContainsKey(index) ? ArrayUtils.ToInts(ratioInfo[index][2]) : null;
        }

        public float[]  GetNormalizedRatios(int index) {
            if (ratioInfo == null)
                Read();
            if (ratioInfo == null) return null;
            return ratioInfo.ContainsKey(index) ? ratioInfo[index][1] : null;
        }

        /// <summary>
        /// The layout is the ratio entry count, then for each entry its id followed by its three
        /// arrays in slot order, then the intensity entry count and each id with its array; Read
        /// must consume fields in exactly this order.
        /// </summary>
        public void     Write() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(filename);
            writer.Write(ratioInfo.Count);
            foreach (int key in ratioInfo.Keys) {
                int id = key;
                writer.Write(id);
                float[][] ratios = ratioInfo[id];
                for (int i = 0; i < 3; i++) {
                    FileUtils.Write(ratios[i], writer);
                }
            }
            writer.Write(intensityInfo.Count);
            foreach (int key in intensityInfo.Keys) {
                int id = key;
                writer.Write(id);
                float[] intensities = intensityInfo[id];
                FileUtils.Write(intensities, writer);
            }
            writer.Close();
        }

        public void     Read() {
            if (!File.Exists(filename))
                return;
            // Both dictionaries are replaced, not merged, so entries added in memory but never
            // written are lost when Read runs; a repeated id in the file makes Dictionary.Add
            // throw.
            ratioInfo = new Dictionary<int, float[][]>();
            intensityInfo = new Dictionary<int, float[]>();
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            int length = reader.ReadInt32();
            for (int i = 0; i < length; i++) {
                int id = reader.ReadInt32();
                float[][] xx = new float[3][];
                for (int j = 0; j < 3; j++)
                    xx[j] = FileUtils.ReadFloatArray(reader);
                ratioInfo.Add(id, xx);
            }
            length = reader.ReadInt32();
            for (int i = 0; i < length; i++) {
                int id = reader.ReadInt32();
                float[] xx = FileUtils.ReadFloatArray(reader);
                intensityInfo.Add(id, xx);
            }
            reader.Close();
        }


        public bool     ContainsIsotopeIndex(int id) {
            if (ratioInfo == null)
                Read();
            return ratioInfo.ContainsKey(id);
        }

        /// <summary>
        /// With both fields null, the next getter calls Read and reloads from the file.
        /// </summary>
        public void     Dispose() {
            if (ratioInfo != null) {
                ratioInfo.Clear();
                ratioInfo = null;
            }
            if (intensityInfo != null) {
                intensityInfo.Clear();
                intensityInfo = null;
            }

        }

        public void     Add(Dictionary<int, float[][]> ratioInfoIn, Dictionary<int, float[]> intensityInfoIn) {
            if (ratioInfo == null)
                Read();
            // Read leaves the fields null when no file exists, so empty dictionaries are created
            // here to merge into.
            if (ratioInfo == null)
                ratioInfo = new Dictionary<int, float[][]>();
            if (intensityInfo == null)
                intensityInfo = new Dictionary<int, float[]>();
            foreach (KeyValuePair<int, float[][]> pair in ratioInfoIn) {
                // Existing keys win: if id 5 is already present, an incoming entry for id 5 is
                // skipped and the first arrays are kept.
                if (!ratioInfo.ContainsKey(pair.Key))
                    ratioInfo.Add(pair.Key, pair.Value);
            }
            foreach (KeyValuePair<int, float[]> pair in intensityInfoIn) {
                if (!intensityInfo.ContainsKey(pair.Key))
                    intensityInfo.Add(pair.Key, pair.Value);
            }
        }
    }
}
