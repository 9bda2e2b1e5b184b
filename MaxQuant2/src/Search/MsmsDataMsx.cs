/*
 * Reads spectra stored in a binary file by seeking to offsets listed in a separate index file,
 * where each entry holds a file offset, a scan number and a precursor byte. The full constructor
 * writes the index immediately, while the name-only constructor lets GetSpectrumFromScanNumber
 * load it on first use. The spectrum file is opened lazily and stays open until Dispose.
 */
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using Rawfiles;

namespace MaxQuant2.Search
{
    public class MsmsDataMsx : MsmsData
    {
        private string binaryName, indexName;
        private long[] filePointers;

        private BinaryReader spectrumReader;

        private IList<byte> precursors;

        /// <summary>
        /// filePointers, scannumbers and precursors are parallel lists. WriteIndex loops over
        /// filePointers, so the other two need at least as many entries.
        /// </summary>
        public MsmsDataMsx(string binaryName, string indexName, long[] filePointers, IList<int> scannumbers,
            IList<byte> precursors)
            : this(binaryName, indexName)
        {
            this.filePointers = filePointers;
            ScanNumbers = scannumbers;
            this.precursors = precursors;
            WriteIndex();
        }

        public MsmsDataMsx(string binaryName, string indexName) : base(binaryName, indexName)
        {
            this.binaryName = binaryName;
            this.indexName = indexName;
        }

        /// <summary>
        /// Layout: an Int32 count, then for each entry an Int64 offset, an Int32 scan number and a
        /// byte, which ReadIndex reads back in the same order.
        /// </summary>
        protected override void WriteIndex()
        {
            BinaryWriter writer = BasicLib.Util.FileUtils.GetBinaryWriter(indexName);
            writer.Write(filePointers.Length);
            for (int i = 0; i < filePointers.Length; i++)
            {
                writer.Write(filePointers[i]);
                writer.Write(ScanNumbers[i]);
                writer.Write(precursors[i]);
            }
            writer.Close();
        }

        public override void ReadIndex()
        {
            // Without an index file the fields stay as they were, so ScanNumbers may remain null
            // and lookups return nulls.
            if (!File.Exists(indexName))
            {
                return;
            }
            BinaryReader reader = BasicLib.Util.FileUtils.GetBinaryReader(indexName);

            int size = reader.ReadInt32();

            filePointers = new long[size];
            ScanNumbers = new int[size];
            precursors = new byte[size];

            for (int i = 0; i < filePointers.Length; i++)
            {
                filePointers[i] = reader.ReadInt64();
                ScanNumbers[i] = reader.ReadInt32();
                precursors[i] = reader.ReadByte();
            }
            reader.Close();
        }

        public override void GetSpectrumFromScanNumber(int scannumber, byte precursor, out double[] masses,
            out float[] intensities, out string massAnalyzer, out string fragType)
        {
            // The index is loaded once, on the first lookup after the name-only constructor.
            if (ScanNumbers == null)
            {
                ReadIndex();
            }
            masses = null;
            intensities = null;
            massAnalyzer = null;
            fragType = null;
            if (ScanNumbers == null)
            {
                return;
            }
            int[] indices = ArrayUtils.IndicesOf(ScanNumbers, scannumber);
            if (indices == null || indices.Length <= 0)
            {
                return;
            }
            if (spectrumReader == null)
            {
                spectrumReader = BasicLib.Util.FileUtils.GetBinaryReader(binaryName);
            }
            // This reads the precursor value as a position within the matches when it is below the
            // number of matches; otherwise only the search below can pick the entry.
            int index = precursor < indices.Length ? indices[precursor] : -1;
            // A stored precursor equal to the argument overrides the positional pick. For scan 5
            // at entries 7 and 9 with precursors 0 and 2, precursor 2 lies past the two matches,
            // so the search selects entry 9. Precursor 1 keeps entry 9 by position, since no
            // stored value matches it.
            int index2 = ArrayUtils.IndexOf(ArrayUtils.SubArray(this.precursors, indices),
                precursor);
            if (index2 >= 0)
            {
                index = indices[index2];
            }
            if (index < 0)
            {
                return;
            }

            spectrumReader.BaseStream.Seek(filePointers[index], SeekOrigin.Begin);
            ReadSpectrum(spectrumReader, out masses, out intensities, out massAnalyzer, out fragType);
        }

        /// <summary>
        /// A record is an Int32 peak count, then that many interleaved double mass and float
        /// intensity pairs, then two length-prefixed strings as BinaryReader.ReadString expects.
        /// </summary>
        public static void ReadSpectrum(BinaryReader spectrumReader, out double[] masses, out float[] intensities,
            out string massAnalyzer, out string fragType)
        {
            int numPeaks = spectrumReader.ReadInt32();
            masses = new double[numPeaks];
            intensities = new float[numPeaks];
            for (int i = 0; i < numPeaks; i++)
            {
                masses[i] = spectrumReader.ReadDouble();
                intensities[i] = spectrumReader.ReadSingle();
            }
            massAnalyzer = spectrumReader.ReadString();
            fragType = spectrumReader.ReadString();
        }

        /// <summary>
        /// After disposal, indexName is null and File.Exists returns false for it, so further
        /// lookups return nulls.
        /// </summary>
        public override void Dispose()
        {
            if (spectrumReader != null)
            {
                spectrumReader.Close();
            }
            spectrumReader = null;
            binaryName = null;
            indexName = null;
            filePointers = null;
            ScanNumbers = null;
            precursors = null;
        }
    }
}
