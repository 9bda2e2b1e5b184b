/*
 * Stores peptide sequences and their modification states in two parallel arrays of fixed size,
 * filled by index.
 */
using MsLib.Data;

namespace MaxQuant2.Aif
{
    internal class AifSequenceInfo
    {
        public string[] Sequences { get; set; }
        public PeptideModificationState[] Mods { get; set; }

        public AifSequenceInfo(int count) 
        {
            Sequences = new string[count];
            Mods = new PeptideModificationState[count];
        }

        /// <summary>
        /// Gives the allocated length, not the number of slots filled by Add.
        /// </summary>
        public int Count
        {
            get
            {
                return Sequences.Length;
            }
        }

        public void Add(int index, string sequence, PeptideModificationState mod)
        {
            Sequences[index] = sequence;
            Mods[index] = mod;
        }
    }
}
