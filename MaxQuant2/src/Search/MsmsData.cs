using System.Collections.Generic;
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Search
{
    /// <summary>
    /// The processed MS/MS spectra of a raw file in a binary file (records as SpecBuffer writes
    /// them: peak count, (mass, intensity) pairs, mass analyzer and fragmentation names) and an
    /// index file that gives each spectrum's file offset and scan number.
    /// </summary>
    public class MsmsData
    {
        private string binaryName, indexName;
        private long[] filePointers;
        private BinaryReader spectrumReader;

        public MsmsData(string binaryName, string indexName)
        {
            this.binaryName = binaryName;
            this.indexName = indexName;
        }

        /// <summary>
        /// Writes the index of the spectra at the offsets, one per scan number.
        /// </summary>
        public MsmsData(string binaryName, string indexName, long[] filePointers, IList<int> scanNumbers)
            : this(binaryName, indexName)
        {
            this.filePointers = filePointers;
            ScanNumbers = scanNumbers;
            WriteIndex();
        }

        /// <summary>
        /// The scan number of each spectrum; null until the index is read.
        /// </summary>
        public IList<int> ScanNumbers { get; protected set; }

        /// <summary>
        /// Index layout: an Int32 count, then per spectrum its Int64 offset and Int32 scan number.
        /// </summary>
        protected virtual void WriteIndex()
        {
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(indexName))
            {
                writer.Write(filePointers.Length);
                for (int i = 0; i < filePointers.Length; i++)
                {
                    writer.Write(filePointers[i]);
                    writer.Write(ScanNumbers[i]);
                }
            }
        }

        /// <summary>
        /// A missing index leaves ScanNumbers null: no spectra.
        /// </summary>
        public virtual void ReadIndex()
        {
            if (!File.Exists(indexName))
            {
                return;
            }
            using (BinaryReader reader = FileUtils.GetBinaryReader(indexName))
            {
                int n = reader.ReadInt32();
                filePointers = new long[n];
                var scans = new int[n];
                for (int i = 0; i < n; i++)
                {
                    filePointers[i] = reader.ReadInt64();
                    scans[i] = reader.ReadInt32();
                }
                ScanNumbers = scans;
            }
        }

        /// <summary>
        /// The spectrum of the scan; all outputs null where there is none.
        /// </summary>
        public virtual void GetSpectrumFromScanNumber(int scanNumber, byte precursor, out double[] masses,
            out float[] intensities, out string massAnalyzer, out string fragType)
        {
            masses = null;
            intensities = null;
            massAnalyzer = null;
            fragType = null;
            int index = IndexOf(scanNumber);
            if (index < 0)
            {
                return;
            }
            if (spectrumReader == null)
            {
                spectrumReader = FileUtils.GetBinaryReader(binaryName);
            }
            spectrumReader.BaseStream.Seek(filePointers[index], SeekOrigin.Begin);
            MsmsDataMsx.ReadSpectrum(spectrumReader, out masses, out intensities, out massAnalyzer, out fragType);
        }

        public void GetSpectrumFromScanNumber(int scanNumber, out double[] masses, out float[] intensities,
            out string massAnalyzer, out string fragType)
        {
            GetSpectrumFromScanNumber(scanNumber, 0, out masses, out intensities, out massAnalyzer, out fragType);
        }

        /// <summary>
        /// The number of peaks of the scan's spectrum, 0 where there is none.
        /// </summary>
        public int GetSpectrumPeakCountFromScanNumber(int scanNumber)
        {
            double[] masses;
            float[] intensities;
            string massAnalyzer, fragType;
            GetSpectrumFromScanNumber(scanNumber, out masses, out intensities, out massAnalyzer, out fragType);
            return masses == null ? 0 : masses.Length;
        }

        /// <summary>
        /// Whether the index of the spectra could be read, i.e. the spectrum files exist.
        /// </summary>
        public bool IsInitialized()
        {
            if (ScanNumbers == null)
            {
                ReadIndex();
            }
            return ScanNumbers != null;
        }

        private int IndexOf(int scanNumber)
        {
            if (ScanNumbers == null)
            {
                ReadIndex();
            }
            return ScanNumbers == null ? -1 : ScanNumbers.IndexOf(scanNumber);
        }

        public virtual void Dispose()
        {
            if (spectrumReader != null)
            {
                spectrumReader.Close();
            }
            spectrumReader = null;
            filePointers = null;
            ScanNumbers = null;
        }
    }
}
