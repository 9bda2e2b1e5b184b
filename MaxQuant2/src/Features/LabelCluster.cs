/*
 * Groups label pairs into a cluster kept in a lower-triangular table, where cell [i][j] with j < i
 * holds the pairs linking label i to label j. A cluster starts from one pair or is merged from two
 * clusters plus a linking pair. Fits and CheckIfFits test whether such a merge is consistent, and
 * TryAdd extends a cluster in place. Pairs sharing a column are compared on Index1 and pairs
 * sharing a row on Index2, so each label keeps a single isotope index. The union of isotope
 * indices is kept alongside for collision tests, and the connection matrix feeds the connectivity
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuant2.Features
{
    public class LabelCluster
    {
        readonly int[] labelCounts;
        readonly HashSet<int> isotopeIndices = new HashSet<int>();
        /// <summary>
        /// Row i has exactly i cells, so pairs[i][j] exists only for j &lt; i and row 0 is empty.
        /// </summary>
        readonly List<LabelPair>[][] pairs;

        /// <summary>
        /// labelInd2 must be below labelInd1 or the final Add indexes past the row; with nlabels 3
        /// the rows have 0, 1 and 2 cells, and a pair for labels 2 and 0 lands in pairs[2][0].
        /// </summary>
        public LabelCluster(LabelPair pair, int labelInd1, int labelInd2, int nlabels)
        {
            this.labelCounts = pair.LabelCounts;
            isotopeIndices.Add(pair.Index1);
            isotopeIndices.Add(pair.Index2);
            pairs = new List<LabelPair>[nlabels][];
            for (int i = 0; i < nlabels; i++)
            {
                pairs[i] = new List<LabelPair>[i];
                for (int j = 0; j < pairs[i].Length; j++)
                {
                    pairs[i][j] = new List<LabelPair>();
                }
            }
            pairs[labelInd1][labelInd2].Add(pair);
        }

        /// <summary>
        /// The isotope set is the union of lp, lc1 and lc2, and each cell concatenates lc1's list
        /// then lc2's, so a pair present in both clusters appears twice. Rows are built for lc1's
        /// row count, and lc2 is read at the same cells.
        /// </summary>
        public LabelCluster(LabelCluster lc1, LabelCluster lc2, LabelPair lp, int labelInd1, int labelInd2, int nlabels)
        {
            this.labelCounts = lp.LabelCounts;
            isotopeIndices.Add(lp.Index1);
            isotopeIndices.Add(lp.Index2);
            foreach (int i in lc1.isotopeIndices) isotopeIndices.Add(i);
            foreach (int i in lc2.isotopeIndices) isotopeIndices.Add(i);
            pairs = new List<LabelPair>[nlabels][];
            for (int i = 0; i < lc1.pairs.Length; i++)
            {
                pairs[i] = new List<LabelPair>[i];
                for (int j = 0; j < pairs[i].Length; j++)
                {
                    pairs[i][j] = new List<LabelPair>();
                    pairs[i][j].AddRange(lc1.pairs[i][j]);
                    pairs[i][j].AddRange(lc2.pairs[i][j]);
                }
            }
            pairs[labelInd1][labelInd2].Add(lp);
        }

        public IList<int> LabelCounts { get { return this.labelCounts; } }

        public IEnumerable<int> IsotopeIndices { get { return this.isotopeIndices; } }

        /// <summary>
        /// Counts cells holding at least one pair, not pairs; several pairs in one cell count once.
        /// </summary>
        public int LinkCount
        {
            get
            {
                int n = 0;
                foreach (var ar1 in pairs)
                {
                    foreach (var ar2 in ar1)
                    {
                        if (ar2.Count > 0) n++;
                    }
                }
                return n;
            }
        }

        /// <summary>
        /// Depth-first search from label 0; true only when every label is reached. A label can be
        /// pushed more than once before it is visited, which only repeats work because visited is a
        /// set.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                var connections = ConnectionMatrix;
                var stack = new Stack<int>();
                var visited = new HashSet<int>();
                stack.Push(0);
                while (stack.Count > 0)
                {
                    int current = stack.Pop();
                    visited.Add(current);
                    for (int i = 0; i < connections.GetLength(0); i++)
                    {
                        if (connections[i, current])
                        {
                            if (!visited.Contains(i))
                            {
                                stack.Push(i);
                            }
                        }
                    }
                }
                return visited.Count == connections.GetLength(0);
            }
        }

        /// <summary>
        /// Symmetric adjacency over all labels, true where a cell in either orientation is
        /// non-empty; the diagonal stays false.
        /// </summary>
        bool[,] ConnectionMatrix
        {
            get
            {
                bool[,] result = new bool[pairs.Length, pairs.Length];
                for (int i = 0; i < pairs.Length; i++)
                {
                    for (int j = 0; j < pairs[i].Length; j++)
                    {
                        if (pairs[i][j].Count > 0)
                        {
                            result[i, j] = true;
                            result[j, i] = true;
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Fits treats its two clusters differently, so both orders are tried.
        /// </summary>
        public bool CheckIfFits(LabelCluster other, LabelPair lp, int labelInd1, int labelInd2)
        {
            return Fits(this, other, lp, labelInd1, labelInd2) || Fits(other, this, lp, labelInd1, labelInd2);
        }

        /// <summary>
        /// lp belongs at row labelInd1, column labelInd2. b1_1 needs cluster1's column labelInd2 to
        /// already contain lp.Index1, and b2_1 needs every pair in cluster2's column to share it;
        /// b1_2 and b2_2 do the same for Index2 along row labelInd1 with the clusters swapped. The
        /// "every" checks pass on empty cells but the "some" checks do not, so cluster1 must
        /// already use that column and cluster2 that row.
        /// </summary>
        public static bool Fits(LabelCluster cluster1, LabelCluster cluster2, LabelPair lp, int labelInd1, int labelInd2)
        {
            bool b1_1 = false;
            for (int i = labelInd2 + 1; i < cluster1.pairs.Length; i++)
            {
                var pairs_i = cluster1.pairs[i][labelInd2];
                foreach (var pair in pairs_i)
                {
                    if (pair.Index1 == lp.Index1)
                    {
                        b1_1 = true;
                        break;
                    }
                }
            }
            // Each break leaves only the inner loop; later rows are still scanned, but a flag
            // never changes back.
            bool b2_1 = true;
            for (int i = labelInd2 + 1; i < cluster2.pairs.Length; i++)
            {
                var pairs_i = cluster2.pairs[i][labelInd2];
                foreach (var pair in pairs_i)
                {
                    if (pair.Index1 != lp.Index1)
                    {
                        b2_1 = false;
                        break;
                    }
                }
            }
            bool b1_2 = false;
            for (int j = 0; j < labelInd1; j++)
            {
                var pairs_j = cluster2.pairs[labelInd1][j];
                foreach (var pair in pairs_j)
                {
                    if (pair.Index2 == lp.Index2)
                    {
                        b1_2 = true;
                        break;
                    }
                }
            }
            bool b2_2 = true;
            for (int j = 0; j < labelInd1; j++)
            {
                var pairs_j = cluster1.pairs[labelInd1][j];
                foreach (var pair in pairs_j)
                {
                    if (pair.Index2 != lp.Index2)
                    {
                        b2_2 = false;
                        break;
                    }
                }
            }
            return b1_1 && b2_1 && b1_2 && b2_2;
        }


        /// <summary>
        /// The first index argument is the row and the second the column, so lp goes into
        /// pairs[labelInd2][labelInd1]. It is accepted only if every pair in column labelInd1 has
        /// lp's Index1 and every pair in row labelInd2 has lp's Index2; an empty column and row
        /// accept anything. The target cell is itself checked, so an identical pair is appended
        /// again, and LabelCounts is left unchanged.
        /// </summary>
        public bool TryAdd(LabelPair lp, int labelInd2, int labelInd1)
        {
            bool b1 = true;
            for (int i = labelInd1 + 1; i < pairs.Length; i++)
            {
                var pairs_i = pairs[i][labelInd1];
                foreach (var pair in pairs_i)
                {
                    if (pair.Index1 != lp.Index1)
                    {
                        b1 = false;
                        break;
                    }
                }
            }
            bool b2 = true;
            for (int j = 0; j < labelInd2; j++)
            {
                var pairs_j = pairs[labelInd2][j];
                foreach (var pair in pairs_j)
                {
                    if (pair.Index2 != lp.Index2)
                    {
                        b2 = false;
                        break;
                    }
                }
            }
            bool ok = b1 && b2;

            if (!ok) return false;
            pairs[labelInd2][labelInd1].Add(lp);
            isotopeIndices.Add(lp.Index1);
            isotopeIndices.Add(lp.Index2);
            return true;
        }

        /// <summary>
        /// Returns true as soon as any member isotope index is in the given set.
        /// </summary>
        public bool CollidesWith(HashSet<int> isotopeClusters)
        {
            foreach (var i in isotopeIndices)
            {
                if (isotopeClusters.Contains(i)) return true;
            }
            return false;
        }

        /// <summary>
        /// Same triangular shape, keeping only the first pair of each cell; empty cells stay null.
        /// </summary>
        public LabelPair[][] GetPairs()
        {
            var arr = new LabelPair[pairs.Length][];
            for (int i = 0; i < pairs.Length; i++)
            {
                arr[i] = new LabelPair[i];
                for (int j = 0; j < arr[i].Length; j++)
                {
                    if (pairs[i][j].Count > 0) arr[i][j] = pairs[i][j][0];
                }
            }
            return arr;
        }
    }
}
