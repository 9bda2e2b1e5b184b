// Stand-in for MsLib.Data.PeptideSet (maker's library, not available): the distinct peptides of a
// digestion of all proteins of a protein set, each with the proteins it occurs in, by index.
using System.Collections.Generic;
using System.IO;
using MsLib.Enums;
using MsLib.Mol;

namespace MsLib.Data
{
    /// <summary>
    /// Digests every protein of the set and keeps each distinct peptide sequence once, in the order
    /// it was first seen, with each protein index listed once for it. Write saves a count, then
    /// each sequence with its protein count and indices. The file constructor reads that layout
    /// back in the same order.
    /// </summary>
    public class PeptideSet
    {
        private readonly List<string> sequences = new List<string>();
        private readonly List<List<int>> proteins = new List<List<int>>();

        /// <summary>
        /// Digests each protein (see Protein.Digest) into peptides of minLen to maxLen residues.
        /// </summary>
        public PeptideSet(ProteinSet proteinSet, IList<Enzyme> enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, int minLen, int maxLen)
        {
            var index = new Dictionary<string, int>();
            for (int p = 0; p < proteinSet.Count; p++)
            {
                int protein = p;
                proteinSet.Get(p).Digest(enzymeMode, minLen, maxLen, maxMissedCleavages, enzymes, (s, n, c, start) =>
                {
                    int i;
                    if (!index.TryGetValue(s, out i))
                    {
                        i = sequences.Count;
                        index.Add(s, i);
                        sequences.Add(s);
                        proteins.Add(new List<int>());
                    }
                    if (!proteins[i].Contains(protein)) proteins[i].Add(protein);
                });
            }
        }

        /// <summary>
        /// Reads the set that Write saved.
        /// </summary>
        public PeptideSet(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                int n = reader.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    sequences.Add(reader.ReadString());
                    var list = new List<int>();
                    int m = reader.ReadInt32();
                    for (int j = 0; j < m; j++) list.Add(reader.ReadInt32());
                    proteins.Add(list);
                }
            }
        }

        public void Write(string path)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(sequences.Count);
                for (int i = 0; i < sequences.Count; i++)
                {
                    writer.Write(sequences[i]);
                    writer.Write(proteins[i].Count);
                    foreach (int p in proteins[i]) writer.Write(p);
                }
            }
        }

        public long Count
        {
            get { return sequences.Count; }
        }

        public string GetSequence(long index)
        {
            return sequences[(int) index];
        }

        public int[] GetProteinIndices(long index)
        {
            return proteins[(int) index].ToArray();
        }

        /// <summary>
        /// The peptide with its proteins.
        /// </summary>
        public Peptide GetPeptide(long index)
        {
            var peptide = new Peptide(sequences[(int) index]);
            foreach (int p in proteins[(int) index]) peptide.AddProtein(p, false, false);
            return peptide;
        }
    }
}
