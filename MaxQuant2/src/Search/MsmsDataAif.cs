/*
 * Gives indexed random access to peak lists stored one after another in a binary file, with a
 * separate index file holding one byte offset per spectrum. Offsets passed to the constructor are
 * written to the index at once; otherwise they are loaded from the index on the first spectrum
 * access. One BinaryReader is opened lazily and kept until Dispose, and every read seeks to the
 * record's offset first, so the result does not depend on where the last call left the stream.
 */
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Search
{
    public class MsmsDataAif 
    {
        private string filename;
        private string indexName;
        private long[] filePointers;
        private BinaryReader spectrumReader;

        /// <summary>
        /// The chained constructor runs first, so indexName is set before WriteIndex uses it.
        /// </summary>
        public MsmsDataAif(string filename, string indexName, long[] filePointers) : this(filename, indexName)
        {
            this.filePointers = filePointers;
            WriteIndex();
        }

        public MsmsDataAif(string filename, string indexName)
        {
            this.filename = filename;
            this.indexName = indexName;
        }

        /// <summary>
        /// Layout is an Int32 count, then that many Int64 offsets, which ReadIndex reads back in
        /// the same order.
        /// </summary>
        public void WriteIndex()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(indexName);
            writer.Write(filePointers.Length);
            foreach (long t in filePointers)
            {
                writer.Write(t);
            }
            writer.Close();
        }

        public void ReadIndex()
        {
            // A missing index leaves filePointers unchanged, and the spectrum readers take a
            // still-null filePointers as no data.
            if (!File.Exists(indexName))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(indexName);
            int n = reader.ReadInt32();
            filePointers = new long[n];
            for (int i = 0; i < filePointers.Length; i++)
            {
                filePointers[i] = reader.ReadInt64();
            }
            reader.Close();
        }

        /// <summary>
        /// Record layout is an Int32 peak count, then per peak a double, a float, two Int32 values,
        /// a length-prefixed string and a float, read into parallel arrays of that length.
        /// </summary>
        public void GetSpectrumAt(int ind, out double[] masses, out float[] intensities, out int[] silacState, out int[] weight, out string[] aacounts, out float[] corrs)
        {
            if (filePointers == null)
            {
                ReadIndex();
            }
            // All outputs null means no index; a zero peak count gives empty arrays instead.
            if (filePointers == null)
            {
                masses = null;
                intensities = null;
                silacState = null;
                weight = null;
                aacounts = null;
                corrs = null;
                return;
            }
            if (spectrumReader == null)
            {
                spectrumReader = FileUtils.GetBinaryReader(filename);
            }
            spectrumReader.BaseStream.Seek(filePointers[ind], SeekOrigin.Begin);
            int peakCount = spectrumReader.ReadInt32();
            masses = new double[peakCount];
            intensities = new float[peakCount];
            silacState = new int[peakCount];
            weight = new int[peakCount];
            aacounts = new string[peakCount];
            corrs = new float[peakCount];
            for (int i = 0; i < peakCount; i++)
            {
                masses[i] = spectrumReader.ReadDouble();
                intensities[i] = spectrumReader.ReadSingle();
                silacState[i] = spectrumReader.ReadInt32();
                weight[i] = spectrumReader.ReadInt32();
                aacounts[i] = spectrumReader.ReadString();
                corrs[i] = spectrumReader.ReadSingle();
            }
        }

        /// <summary>
        /// Returns 0 both when there is no index and when the spectrum has no peaks.
        /// </summary>
        public int GetSpectrumPeakCountAt(int ind)
        {
            if (filePointers == null)
            {
                ReadIndex();
            }
            if (filePointers == null)
            {
                return 0;
            }
            else
            {
                if (spectrumReader == null)
                {
                    spectrumReader = FileUtils.GetBinaryReader(filename);
                }
                spectrumReader.BaseStream.Seek(filePointers[ind], SeekOrigin.Begin);
                return spectrumReader.ReadInt32();
            }
        }

        public void Dispose()
        {
            if (spectrumReader != null) spectrumReader.Close();
            spectrumReader = null;
            filename = null;
            indexName = null;
            filePointers = null;
        }
    }
}
