using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using MsLib.Data;

namespace MaxQuant2.Data
{
    /// <summary>
    /// Keeps identified peptides for saving in disk to reduce memory used.
    /// </summary>
    public class IdentifiedPeptideList
    {
        /// <summary>
        /// Path to save file, not including extension names like ".Data".
        /// </summary>
        private string path;
        /// <summary>
        /// List of file positions for each peptide.
        /// </summary>
        private readonly List<long> filePosList = new List<long>();
        /// <summary>
        /// BinaryWriter in disk.
        /// </summary>
        private BinaryWriter dataWriter;
        /// <summary>
        /// BinaryReader in disk.
        /// </summary>
        private BinaryReader dataReader;
        /// <summary>
        /// Temporary cached peptide.
        /// </summary>
        private IdentifiedPeptide cachedPeptide;
        /// <summary>
        /// Index of temporary cached peptide.
        /// </summary>
        private int cachedPeptideIndex = -1;

        /// <summary>
        /// Starts a new list for filling; each Add appends a peptide to the data file at path plus
        /// ".Data".
        /// </summary>
        public IdentifiedPeptideList(string path)
        {
            this.path = path;
            dataWriter = FileUtils.GetBinaryWriter(path + ".Data");
        }

        /// <summary>
        /// Rebuilds the list from an index written by Write: a count followed by that many file
        /// offsets. No writer is opened, so Add must not be called on a list made this way.
        /// </summary>
        public IdentifiedPeptideList(BinaryReader reader, string path)
        {
            this.path = path;
            var count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                filePosList.Add(reader.ReadInt64());
            }
        }

        /// <summary>
        /// Adds a peptides.
        /// </summary>
        /// <param name="pep"></param>
        public void Add(IdentifiedPeptide pep)
        {
            // The offset is taken before writing, so entry i points at the first byte of peptide i
            // in the data file.
            filePosList.Add(dataWriter.BaseStream.Position);
            pep.Write(dataWriter);
        }

        /// <summary>
        /// Number of peptides.
        /// </summary>
        public int Count
        {
            get
            {
                return filePosList.Count;
            }
        }

        /// <summary>
        /// Gets the ith peptide.
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public IdentifiedPeptide Get(int i)
        {
            // Only the last peptide read is cached, so alternating between two indices reads from
            // disk on every call.
            if (i == cachedPeptideIndex)
            {
                return cachedPeptide;
            }
            if (dataReader == null)
            {
                // The reader is opened lazily on first use; FillingFinished should run first so
                // the writer no longer holds the same file.
                dataReader = FileUtils.GetBinaryReader(path + ".Data");
            }
            // Seeks from the start of the file, so peptides can be read in any order.
            dataReader.BaseStream.Seek(filePosList[i], SeekOrigin.Begin);
            cachedPeptide = new IdentifiedPeptide(dataReader);
            cachedPeptideIndex = i;
            return cachedPeptide;
        }

        /// <summary>
        /// Deletes the data file in disk.
        /// </summary>
        public void Delete()
        {
            // Readers and writers are closed first, because an open handle would stop the file
            // being deleted.
            CloseIo();
            File.Delete(path + ".Data");
        }

        /// <summary>
        /// Moves the data file to another location.
        /// </summary>
        /// <param name="path1"></param>
        public void Move(string path1)
        {
            // Closing first releases the handles before the move; afterwards path points at the
            // new location and later reads open the moved file.
            CloseIo();
            File.Move(path + ".Data", path1 + ".Data");
            path = path1;
        }

        /// <summary>
        /// Closes input and output files.
        /// </summary>
        public void CloseIo()
        {
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            if (dataWriter != null)
            {
                dataWriter.Close();
                dataWriter = null;
            }
        }

        /// <summary>
        /// Copys the data file to another location.
        /// </summary>
        /// <param name="path1"></param>
        public void Copy(string path1)
        {
            CloseIo();
            File.Copy(path + ".Data", path1 + ".Data");
            // After the copy this object refers to the copy, not to the original file.
            path = path1;
        }

        /// <summary>
        /// Writes the index file.
        /// </summary>
        public void Write()
        {
            // The index goes to path itself, without the ".Data" extension, so it sits beside the
            // data file under the same base name.
            var writer = FileUtils.GetBinaryWriter(path);
            writer.Write(filePosList.Count);
            foreach (var l in filePosList)
            {
                writer.Write(l);
            }
            writer.Close();
        }

        /// <summary>
        /// Finish filling data to list and have to close writer or may access file violation.
        /// </summary>
        public void FillingFinished()
        {
            // Needed before the first Get, since a reader opened while the writer is still open
            // may hit a file access conflict.
            dataWriter.Close();
            dataWriter = null;
        }

        /// <summary>
        /// Whether peptide at index i has unique group.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool IsUniqueGroup(int index)
        {
            return Get(index).UniqueGroup;
        }

        /// <summary>
        /// Gets PEP for peptide i.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public double GetPep(int index)
        {
            return Get(index).GetPep();
        }

        public string GetSequence(int index)
        {
            return Get(index).Sequence;
        }
    }
}
