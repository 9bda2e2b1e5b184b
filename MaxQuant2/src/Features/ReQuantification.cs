using System;
using System.Collections.Generic;
using System.Linq;
using BasicLib.Num;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Mol;

namespace MaxQuant2.Features
{
    /// <summary>
    /// Ratios for isotope clusters that were not assembled into a multiplet: the missing label
    /// partners are looked up where they must be, and the normalization of ratios.
    /// </summary>
    public static class ReQuantification
    {
        /// <summary>
        /// Normalizes a ratio by the median curve of log ratio over log intensity of the group
        /// of peptides with the same labeled amino acid counts (the curve under key -1 for groups
        /// without a curve of their own). Without curves the ratio stays as it is.
        /// </summary>
        public static void GetRatioNorm(float r, float intensity, out float rnorm, Dictionary<int, LinearInterpolator> medians,
            int[] counts, int nbase)
        {
            rnorm = r;
            if (medians == null || medians.Count == 0 || !(r > 0) || !(intensity > 0))
            {
                return;
            }
            int key = LabelAssembly.CountsToIndex(counts, nbase);
            LinearInterpolator med = medians.ContainsKey(key) ? medians[key] : medians.ContainsKey(-1) ? medians[-1] : null;
            if (med != null)
            {
                rnorm = (float)Math.Exp(Math.Log(r) - med.Get(Math.Log(intensity)));
            }
        }

        /// <summary>
        /// Re-quantifies the raw files from fileIndex on, ncores of them (up to nfiles), and writes
        /// the results beside each file's peak list.
        /// </summary>
        public static void ReQuantifyMain(string mqparFile, int fileIndex, string infoFolder, bool runOnCluster, int ncores,
            int nfiles)
        {
            ReQuantify(mqparFile, fileIndex, ncores, nfiles, false);
        }

        /// <summary>
        /// Re-quantifies the isotope clusters that the dependent-peptide search identified after
        /// the main re-quantification; results already present are kept.
        /// </summary>
        public static void ReQuantifyDependentPeptidesMain(string mqparFile, int fileIndex, string infoFolder,
            bool runOnCluster, int ncores, int nfiles)
        {
            ReQuantify(mqparFile, fileIndex, ncores, nfiles, true);
        }

        private static void ReQuantify(string mqparFile, int fileIndex, int ncores, int nfiles, bool addToExisting)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            int end = Math.Min(Math.Min(fileIndex + Math.Max(ncores, 1), nfiles), mqpar.FilePaths.Length);
            for (int i = fileIndex; i < end; i++)
            {
                GroupParams param = mqpar.GetGroupParamsForFile(i);
                if (param.multiplicity < 2)
                {
                    continue;
                }
                var run = new Run(mqpar.FilePaths[i]);
                RunLayer layer = run.GetPosLayer();
                ReQuantify(layer, param, out var ratioInfo, out var intensityInfo);
                string path = layer.BasePath + ".requant";
                if (addToExisting)
                {
                    var result = new ReQuantResult(path);
                    result.Add(ratioInfo, intensityInfo);
                    result.Write();
                }
                else
                {
                    new ReQuantResult(path, ratioInfo, intensityInfo);
                }
                run.Dispose();
            }
        }

        /// <summary>
        /// For every isotope cluster outside a multiplet, taken as the lightest form, the partner
        /// of each other label state is searched at the mass shift of one labeled C-terminal
        /// residue (the residue, among those the labels name, that gives the most partner
        /// intensity): the intensities of the peaks at the shifted isotope m/z values, within the
        /// instrument's isotope tolerance, that elute together with the cluster. Ratios are those
        /// of each state to each lighter one.
        /// </summary>
        public static void ReQuantify(RunLayer layer, GroupParams param, out Dictionary<int, float[][]> ratioInfo,
            out Dictionary<int, float[]> intensityInfo)
        {
            ratioInfo = new Dictionary<int, float[][]>();
            intensityInfo = new Dictionary<int, float[]>();
            PeakListLayer pl = layer.PeakListLayer;
            var peaks = new PeakListFullScan(pl, layer.RawFileLayer);
            peaks.ReadIsotopeClusters();
            int n = param.multiplicity;
            Modification[][] labels = Enumerable.Range(0, n).Select(param.GetModificationsByLabels).ToArray();
            char[] residues = labels.SelectMany(l => l.SelectMany(Residues)).Distinct().ToArray();
            double[] centerMz = peaks.CenterMz;
            int[] order = BasicLib.Util.ArrayUtils.Order(centerMz);
            double[] sortedMz = order.Select(k => centerMz[k]).ToArray();
            double ppm = param.msInstrument.IsotopePpmTol;
            for (int id = 0; id < peaks.IsotopeClusterCount; id++)
            {
                IsotopeCluster ic = peaks.GetIsotopeCluster(id);
                if (ic.MultipletIndex >= 0 || ic.Charge <= 0)
                {
                    continue;
                }
                float[] best = null;
                foreach (char residue in residues)
                {
                    var intensities = new float[n];
                    intensities[0] = ic.Intensity;
                    for (int s = 1; s < n; s++)
                    {
                        double shift = LabelMass(labels[s], residue) - LabelMass(labels[0], residue);
                        foreach (int member in ic.Members)
                        {
                            double mz = centerMz[member] + shift / ic.Charge;
                            intensities[s] += FindIntensity(mz, ppm, ic, order, sortedMz, peaks);
                        }
                    }
                    if (best == null || intensities.Skip(1).Sum() > best.Skip(1).Sum())
                    {
                        best = intensities;
                    }
                }
                if (best == null || !(best.Skip(1).Sum() > 0))
                {
                    continue;
                }
                int npairs = n * (n - 1) / 2;
                var ratios = new float[npairs];
                for (int j = 1; j < n; j++)
                {
                    for (int k = 0; k < j; k++)
                    {
                        ratios[j * (j - 1) / 2 + k] = best[k] > 0 ? best[j] / best[k] : float.NaN;
                    }
                }
                ratioInfo.Add(id, new[] { ratios, (float[])ratios.Clone(), new float[npairs] });
                intensityInfo.Add(id, best);
            }
        }

        /// <summary>How often the amino acid occurs in the sequence.</summary>
        public static int GetAaCount(char aa, string sequence)
        {
            return sequence.Count(c => c == aa);
        }

        /// <summary>The mass differences of all label states to the state i1.</summary>
        public static double[] CalcDeltasForNplets(int i1, IList<double> masses)
        {
            return masses.Select(m => m - masses[i1]).ToArray();
        }

        private static double LabelMass(IEnumerable<Modification> label, char residue)
        {
            return label.Where(m => Residues(m).Contains(residue)).Sum(m => m.DeltaMass);
        }

        private static IEnumerable<char> Residues(Modification m)
        {
            return Enumerable.Range(0, m.AaCount).Select(m.GetAaAt);
        }

        /// <summary>The summed intensity of the peaks at mz that elute within the time range of the cluster.</summary>
        private static float FindIntensity(double mz, double ppm, IsotopeCluster ic, int[] order, double[] sortedMz,
            IPeakListLayer peaks)
        {
            double tol = mz * ppm * 1e-6;
            int i = Array.BinarySearch(sortedMz, mz - tol);
            if (i < 0)
            {
                i = ~i;
            }
            float sum = 0;
            for (; i < sortedMz.Length && sortedMz[i] <= mz + tol; i++)
            {
                int p = order[i];
                if (peaks.MinTimes[p] <= ic.RetentionTimeMax && peaks.MaxTimes[p] >= ic.RetentionTimeMin)
                {
                    sum += peaks.Intensities[p];
                }
            }
            return sum;
        }
    }
}
