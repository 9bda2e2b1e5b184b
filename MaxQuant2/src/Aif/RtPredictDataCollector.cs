/*
 * Collects regression training data in which each peptide becomes a vector of residue counts split
 * by modification state, paired with its observed retention time. The constructor fixes the column
 * layout in map and count, which RtPredictData takes in the same shape. GetXData rows and GetYData
 * values follow the order of Add calls.
 */
using MsLib.Mol;
using System;
using System.Collections.Generic;
using MsLib.Data;

namespace MaxQuant2.Aif
{
    public class RtPredictDataCollector
    {
        internal readonly int count;
        internal readonly Dictionary<char, Dictionary<ushort, int>> map = new Dictionary<char, Dictionary<ushort, int>>();

        private readonly List<int[]> data = new List<int[]>();
        private readonly List<double> rts = new List<double>();

        /// <summary>
        /// Columns begin with one per amino-acid letter under the ushort.MaxValue key, then one per
        /// site of each internal variable modification; terminal ones get none. With 20 letters and
        /// one internal modification on M, count ends at 21. A modification listed twice makes
        /// Dictionary.Add throw.
        /// </summary>
        public RtPredictDataCollector(IEnumerable<string> varMods)
        {
            count = 0;
            foreach (char aa in AminoAcid.SingleLetterAas)
            {
                map.Add(aa, new Dictionary<ushort, int>());
                map[aa].Add(ushort.MaxValue, count);
                count++;
            }
            foreach (string modStr in varMods)
            {
                Modification mod = Tables.Modifications[modStr];
                if (!mod.IsInternal)
                {
                    continue;
                }
                foreach (ModificationSite site in mod.Sites)
                {
                    map[site.Aa].Add(mod.Index, count);
                    count++;
                }
            }
        }

        /// <summary>
        /// A residue and modification pair missing from map throws before anything is appended, so
        /// data and rts stay aligned.
        /// </summary>
        public void Add(string sequence, PeptideModificationState varMods, float retentionTime)
        {
            int[] peptideVect = new int[count];
            for (int i = 0; i < sequence.Length; i++)
            {
                char aa = sequence[i];
                ushort modInd = varMods.GetModificationAt(i);
                int ind = map[aa][modInd];
                peptideVect[ind]++;
            }
            data.Add(peptideVect);
            rts.Add(retentionTime);
        }

        /// <summary>
        /// Copies the stored vectors into a rectangular matrix with one row per added peptide and
        /// count columns.
        /// </summary>
        public double[,] GetXData()
        {
            double[,] x = new double[data.Count, count];
            for (int i = 0; i < x.GetLength(0); i++)
            {
                for (int j = 0; j < x.GetLength(1); j++)
                {
                    x[i, j] = data[i][j];
                }
            }
            return x;
        }

        public double[] GetYData()
        {
            return rts.ToArray();
        }
    }
}
