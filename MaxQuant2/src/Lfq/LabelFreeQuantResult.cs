using MaxQuant2.Data;
using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using MaxQuant2.Basic;

namespace MaxQuant2.Lfq
{
    /// <summary>
    /// Stores intensities for each protein and experiment.
    /// </summary>
    public class LabelFreeQuantResult
    {
        /// <summary>
        /// Intensity for each protein group, LightHeavy index and experiment.
        /// </summary>
        public readonly double[,][] intensities;
        /// <summary>
        /// Experiment names.
        /// </summary>
        private readonly string[] expNames;
        /// <summary>
        /// Normalization factor for each LightHavy index, and each experiment.
        /// </summary>
        private readonly double[] norm;
        /// <summary>
        /// Occupancy, modification index instead of index in variable modification.
        /// </summary>
        private Dictionary<int, double[][]> occupancies;
        /// <summary>
        /// Error of occupancy.
        /// </summary>
        private Dictionary<int, double[][]> occupancyErrors;

        /// <summary>
        /// Adds occupancies to this object.
        /// </summary>
        /// <param name="occ"></param>
        /// <param name="err"></param>
        /// <param name="modInd"></param>
        /// <param name="siteInd"></param>
        /// <param name="siteCount"></param>
        public void SetOccupancies(double[] occ, double[] err, int modInd, int siteInd, int siteCount)
        {
            // Both dictionaries are created together, so occupancyErrors is never null while
            // occupancies is set.
            if (occupancies == null)
            {
                occupancies = new Dictionary<int, double[][]>();
                occupancyErrors = new Dictionary<int, double[][]>();
            }
            if (!occupancies.ContainsKey(modInd))
            {
                // The site array is sized by the first call for a modification; later calls for
                // the same modInd must use a siteInd below that first siteCount.
                occupancies.Add(modInd, new double[siteCount][]);
                occupancyErrors.Add(modInd, new double[siteCount][]);
            }
            occupancies[modInd][siteInd] = occ;
            occupancyErrors[modInd][siteInd] = err;
        }

        /// <summary>
        /// Each intensity row starts out null until SetRow or InitNaN fills it; norm is stored as
        /// given and only read back for writing.
        /// </summary>
        public LabelFreeQuantResult(string[] expNames, int nproteins, int nlabel, double[] norm)
        {
            this.expNames = expNames;
            this.norm = norm;
            intensities = new double[nproteins, nlabel][];
        }

        /// <summary>
        /// Sets values for one protein and a silac index.
        /// </summary>
        /// <param name="values"></param>
        /// <param name="row"></param>
        /// <param name="silIndex"></param>
        public void SetRow(double[] values, int row, int silIndex)
        {
            intensities[row, silIndex] = values;
        }

        /// <summary>
        /// Write to disk to avoid recomputation.
        /// </summary>
        /// <param name="writer"></param>
        public void Write(BinaryWriter writer)
        {
            // Layout: n, m, names, n*m intensity arrays in row order, norm, then the occupancy
            // keys with their two arrays each. The reading constructor must follow the same order.
            int n = intensities.GetLength(0);
            int m = intensities.GetLength(1);
            writer.Write(n);
            writer.Write(m);
            FileUtils.Write(expNames, writer);
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < m; j++)
                {
                    FileUtils.Write(intensities[i, j], writer);
                }
            }
            FileUtils.Write(norm, writer);
            // Empty dictionaries are created so an empty key list is written and the reader always
            // finds the occupancy section.
            if (occupancies == null)
            {
                occupancies = new Dictionary<int, double[][]>();
                occupancyErrors = new Dictionary<int, double[][]>();
            }
            var keys = ArrayUtils.GetKeys(occupancies);
            FileUtils.Write(keys, writer);
            foreach (ushort i in keys)
            {
                FileUtils.Write(occupancies[i], writer);
                FileUtils.Write(occupancyErrors[i], writer);
            }
        }

        /// <summary>
        /// Reads back the layout produced by Write, in the same order.
        /// </summary>
        public LabelFreeQuantResult(BinaryReader reader)
        {
            var n = reader.ReadInt32();
            var m = reader.ReadInt32();
            expNames = FileUtils.ReadStringArray(reader);
            intensities = new double[n, m][];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < m; j++)
                {
                    intensities[i, j] = FileUtils.ReadDoubleArray(reader);
                }
            }
            norm = FileUtils.ReadDoubleArray(reader);
            var keys = FileUtils.ReadInt32Array(reader);
            occupancies = new Dictionary<int, double[][]>();
            occupancyErrors = new Dictionary<int, double[][]>();
            foreach (var key in keys)
            {
                occupancies.Add(key, FileUtils.Read2DDoubleArray(reader));
                occupancyErrors.Add(key, FileUtils.Read2DDoubleArray(reader));
            }
        }

        /// <summary>
        /// Experiment names.
        /// </summary>
        /// <returns></returns>
        public string[] GetExperiments()
        {
            return expNames;
        }

        /// <summary>
        /// Gets intensity of a protein row and heavy label index.
        /// </summary>
        /// <param name="i"></param>
        /// <param name="silIndex"></param>
        /// <returns></returns>
        public double[] GetRow(int i, int silIndex)
        {
            return intensities[i, silIndex];
        }

        /// <summary>
        /// Adjust medians of experiments to the same level.
        /// </summary>
        public void AdjustMedians()
        {
            // Dimension 1 is the label index and dimension 0 the protein; the experiment count is
            // taken from row [0,0], so every row must have that same length and the table must not
            // be empty.
            int np = intensities.GetLength(1);
            int nprot = intensities.GetLength(0);
            int nexps = intensities[0, 0].Length;
            var lists = new List<double>[np];
            for (int j = 0; j < np; j++)
            {
                lists[j] = new List<double>();
            }
            for (int i = 0; i < nprot; i++)
            {
                for (int k = 0; k < nexps; k++)
                {
                    var good = true;
                    for (int j = 0; j < np; j++)
                    {
                        // A protein and experiment pair counts only when every label has a nonzero
                        // value, so each label's median is taken over the same set of points.
                        if (intensities[i, j][k] == 0)
                        {
                            good = false;
                            break;
                        }
                    }
                    if (good)
                    {
                        for (int j = 0; j < np; j++)
                        {
                            lists[j].Add(intensities[i, j][k]);
                        }
                    }
                }
            }
            var medians = new double[np];
            for (int j = 0; j < np; j++)
            {
                medians[j] = ArrayUtils.Median(lists[j].ToArray());
            }
            // Each label is scaled toward the median of its medians; for example label medians 2
            // and 8 give a total of 5, so factors of 2.5 and 0.625.
            var totalmedian = ArrayUtils.Median(medians);
            for (int i = 0; i < nprot; i++)
            {
                for (int k = 0; k < nexps; k++)
                {
                    for (int j = 0; j < np; j++)
                    {
                        intensities[i, j][k] *= totalmedian / medians[j];
                    }
                }
            }
        }

        /// <summary>
        /// Fills in values of 0 for heavy label with values for lighter label times ratio.
        /// Also fills in values of 0 for lighter label with values for heavier label divided by ratio.
        /// Use this function for additional identification.
        /// </summary>
        /// <param name="combinedData"></param>
        /// <param name="exps"></param>
        /// <param name="mqpar"></param>
        public void FillInDoubletRatios(CombinedData combinedData, String[] exps, MaxQuantParams mqpar)
        {
            var npg = combinedData.ProteinGroupCount;
            for (int pg = 0; pg < npg; pg++)
            {
                var proteinGroup = combinedData.GetProteinGroupAt(pg);
                var peptides = combinedData.GetPeptides();
                var peptideDict = proteinGroup.GetPeptideMap(peptides);
                for (int i = 0; i < exps.Length; i++)
                {
                    // Pairs with neither light nor heavy intensity are skipped, since there is
                    // nothing to scale from.
                    if (intensities[pg, 0][i] == 0 && intensities[pg, 1][i] == 0)
                    {
                        continue;
                    }
                    var exp = exps[i];
                    double ratio1, ratio; int ratioCount; double peptideCount;
                    proteinGroup.GetRatio(1, 0, mqpar.GetFileIndices(exp), combinedData, out ratio1, out ratio, out ratioCount, out peptideCount, mqpar, peptideDict);
                    // Only finite, non-negative ratios are used; a ratio of 0 makes the light fill
                    // below divide by zero.
                    if (Double.IsNaN(ratio) || Double.IsInfinity(ratio) || ratio < 0)
                    {
                        continue;
                    }
                    if (intensities[pg, 0][i] > 0 && intensities[pg, 1][i] == 0)
                    {
                        // A missing heavy value is set to light times ratio, for example 100 with
                        // ratio 2 gives 200.
                        intensities[pg, 1][i] = intensities[pg, 0][i] * ratio;
                    }
                    else if (intensities[pg, 0][i] == 0 && intensities[pg, 1][i] > 0)
                    {
                        intensities[pg, 0][i] = intensities[pg, 1][i] / ratio;
                    }
                    else
                    {
                        // When both are present, the geometric mean is kept and split by the
                        // ratio: 100 and 400 with ratio 4 give a mean of 200, then 400 and 100.
                        var mean = Math.Sqrt(intensities[pg, 0][i]) * Math.Sqrt(intensities[pg, 1][i]);
                        intensities[pg, 1][i] = mean * Math.Sqrt(ratio);
                        intensities[pg, 0][i] = mean / Math.Sqrt(ratio);
                    }
                }
            }
        }

        public void FillInTripletRatios(CombinedData combinedData, MaxQuantParams mqpar, String[] exps, int labelIndexForNorm)
        {

        }

        /// <summary>
        /// Sets every intensity array to an empty array.
        /// </summary>
        public void InitNaN()
        {
            // Every array is empty, not NaN-filled, so AdjustMedians would find no experiments
            // after this.
            for (int i = 0; i < intensities.GetLength(0); i++)
            {
                for (int j = 0; j < intensities.GetLength(1); j++)
                {
                    intensities[i, j] = new double[0];
                }
            }
        }

        /// <summary>
        /// Gets occupancy.
        /// </summary>
        /// <param name="modInd"></param>
        /// <param name="isite"></param>
        /// <returns></returns>
        public double[] GetOcc(int modInd, int isite)
        {
            if (occupancies == null)
            {
                return null;
            }
            if (!occupancies.ContainsKey(modInd))
            {
                return null;
            }
            // An unset site inside a known modification returns null, the same as an unknown
            // modification.
            return occupancies[modInd][isite];
        }

        /// <summary>
        /// Gets error of occupancy.
        /// </summary>
        /// <param name="modInd"></param>
        /// <param name="isite"></param>
        /// <returns></returns>
        public double[] GetOccErr(int modInd, int isite)
        {
            if (occupancyErrors == null)
            {
                return null;
            }
            if (!occupancyErrors.ContainsKey(modInd))
            {
                return null;
            }
            return occupancyErrors[modInd][isite];
        }
    }
}
