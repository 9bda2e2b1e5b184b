/*
 * Computes label-free protein intensities across experiments, and modification-site occupancies
 * from them, in three stages that pass data through files in the combined folder. CalcNormCoeffs
 * fits one log-scale normalization coefficient per raw file of the LFQ subset, with the first file
 * as the fixed reference, by a Levenberg–Marquardt fit that makes peptide intensities agree
 * between experiment pairs. It writes them to lfqNorm_<index>, which both later stages read, so it
 * must run first. Quantify splits the protein groups into contiguous ranges, one per node and
 * core; each job turns pairwise experiment log ratios into intensities and writes tmpLfq<job>.
 * Collect merges and deletes those files, adjusts labelled data, adds site occupancies and stores
 * the result in the combined data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Utils;
using Utils.Util;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using MaxQuant2.Worker;

namespace MaxQuant2.Lfq
{
    /// <summary>
    /// Class for calculating the quantified value of a protein.
    /// </summary>
    public static class LabelFreeQuantification
    {
        /// <summary>
        /// Passed as prefracMaxIntensity to both the normalization fit and the per-protein ratio
        /// steps, so the fractions of one experiment are combined there by taking the largest
        /// normalized intensity rather than the sum. The per-experiment total intensities are still
        /// computed as sums, because CalcIntensity is called with false for them.
        /// </summary>
        private const bool prefracMaxIntensityConst = true;
        private const bool filterEvidenceByFile = true;

        /// <summary>
        /// Rereads the parameters and combined data rather than taking them from Collect. Through
        /// Occupy it reads row 0 of lfqResult, so it has to run after the partial results are
        /// merged. Every internal modification index gets exactly one SetOccupancies call per site,
        /// or one placeholder call, so the result has an entry for each index.
        /// </summary>
        private static void LfqOccupancies(LabelFreeQuantResult lfqResult, string mqparFile, string combinedFolder, int lfqInd)
        {
            // For each selected variable modification, compute occupancy (aka. stoichiometry) for each site
            // from the modified, unmodified and protein intensities of every experiment.

            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            int[] files = mqpar.GetLfqFileInds(lfqInd);
            string[] exps = mqpar.GetExperimentValues(files);
            CombinedData cdata = new CombinedData(combinedFolder);
            string[] modNames = cdata.GetInternalModifications();
            var modificationsToAnalyse = new HashSet<string>();
            // With the restriction on, the modifications listed in restrictMods are the ones left
            // out of occupancy analysis and all others are analysed. Without it, every internal
            // modification is analysed.
            if (mqpar.restrictProteinQuantification)
            {
                var modSet = new HashSet<string>(mqpar.restrictMods);
                foreach (var mod in modNames)
                {
                    if (!modSet.Contains(mod)) modificationsToAnalyse.Add(mod);
                }
            }
            else
            {
                foreach (var mod in modNames)
                {
                    modificationsToAnalyse.Add(mod);
                }
            }
            // Iterates by position rather than over the set, because the modification index i is
            // the key that GetSiteCount, GetSiteAt and SetOccupancies use. An excluded
            // modification still gets a call with empty arrays, site index 0 and count 1.
            for (int i = 0; i < modNames.Length; i++)
            {
                if (modificationsToAnalyse.Contains(modNames[i]))
                    Occupy(i, cdata, exps, mqpar, lfqResult);
                else
                    lfqResult.SetOccupancies(new double[0], new double[0], i, 0, 1);
            }
        }

        /// <summary>
        /// For each site of one modification, builds per-experiment vectors of modified, unmodified
        /// and protein intensity and turns them into an occupancy and error per experiment. Protein
        /// intensities are row 0 of the merged LFQ result for the chosen protein group, so
        /// occupancies are measured against the LFQ values computed earlier in Collect.
        /// </summary>
        private static void Occupy(int modInd, CombinedData cdata, IList<string> exps, BasicParams mqpar, LabelFreeQuantResult lfqResult)
        {
            int siteCount = cdata.GetSiteCount(modInd);
            for (int i = 0; i < siteCount; i++)
            {
                Site site = cdata.GetSiteAt(i, modInd);
                int[] groups = site.ProtGroupIds.ToArray();
                int pgInd = SelectProteinGroup(groups, lfqResult); // if evidence belongs to more than one group, use the one with the highest protein intensities
                Dictionary<int, IdentifiedPeptide> pepMap = site.GetPeptideMap(cdata);
                // note: For not-identified-between runs it is possible that the site (i.e. this line in the combined sites.txt table) does not have
                // an evidence list on its own. Only the protein group row (proteinGroup.txt) has an evidence list. We can skip the site.
                if (site.BestLocEvidenceIndex < 0)
                    continue;
                double[] protein = lfqResult.GetRow(pgInd, 0);
                // Each experiment can span several raw files (fractions); GetFileIndices returns
                // them so the site intensities are pooled per experiment. Channel 0 is requested,
                // matching protein row 0.
                double[] modified = new double[exps.Count];
                double[] unmodified = new double[exps.Count];
                for (int j = 0; j < exps.Count; j++)
                {
                    string e = exps[j];
                    modified[j] = ArrayUtils.Sum(site.GetIntensityMultiple(mqpar.GetFileIndices(e), 0, pepMap));
                    unmodified[j] = site.GetIntensityUnmod(mqpar.GetFileIndices(e), 0, pepMap);
                }
                double[] occ = new double[exps.Count];
                double[] occErr = new double[exps.Count];
                // An occupancy is computed only where all three intensities of this experiment are
                // positive, because CalcOccupancy divides by them and takes logarithms. Otherwise
                // value and error are both NaN.
                for (int k = 0; k < occ.Length; k++)
                {
                    if (protein[k] > 0 && modified[k] > 0 && unmodified[k] > 0)
                        occ[k] = CalcOccupancy(k, protein, modified, unmodified, out occErr[k]);
                    else
                    {
                        occ[k] = double.NaN;
                        occErr[k] = double.NaN;
                    }
                }
                // Called once per site with its index and the total site count of this
                // modification.
                lfqResult.SetOccupancies(occ, occErr, modInd, i, siteCount);
            }
        }

        /// <summary>
        /// Estimates the occupancy of experiment i by pairing it with every other experiment j in
        /// which all three intensities are positive. For each such j it forms the log ratios j over
        /// i of protein, modified and unmodified intensity, always with i as the reference so the
        /// three can be combined in CalcOcc. With no usable partner the result and error are NaN,
        /// so a site measured in only one experiment gets no occupancy. CalcOcc returns odds,
        /// modified over unmodified share, which TransformToOcc maps to a fraction.
        /// </summary>
        private static double CalcOccupancy(int i, IList<double> intensityProt, IList<double> intensityMod, IList<double> intensityUnmod, out double error)
        {
            List<double> lrProt = new List<double>();
            List<double> lrUnmod = new List<double>();
            List<double> lrMod = new List<double>();
            for (int j = 0; j < intensityProt.Count; j++)
            {
                if (i == j) continue;
                if (intensityProt[j] > 0 && intensityMod[j] > 0 && intensityUnmod[j] > 0)
                {
                    lrProt.Add(Math.Log(intensityProt[j] / intensityProt[i]));
                    lrMod.Add(Math.Log(intensityMod[j] / intensityMod[i]));
                    lrUnmod.Add(Math.Log(intensityUnmod[j] / intensityUnmod[i]));
                }
            }
            if (lrProt.Count == 0)
            {
                error = double.NaN;
                return double.NaN;
            }
            return TransformToOcc(CalcOcc(lrProt.ToArray(), lrMod.ToArray(), lrUnmod.ToArray(), out error));
        }

        /// <summary>
        /// Maps odds x to the fraction x / (1 + x). Odds 1/3 give 1 / (1 + 3) = 0.25; NaN stays
        /// NaN.
        /// </summary>
        private static double TransformToOcc(double x)
        {
            return 1 / (1 + 1 / x);
        }

        /// <summary>
        /// Each experiment pair yields an odds estimate from how the modified and unmodified forms
        /// move once the protein change is taken out. If the occupancy is o in the reference and p
        /// in the partner, exp(nm) = p / o and exp(nu) = (1 - p) / (1 - o), and the ratio reduces
        /// to o / (1 - o). Example: o = 0.25 and p = 0.5 give exp(nm) = 2 and exp(nu) = 2/3, so
        /// ratio = (1/3) / 1 = 1/3, which TransformToOcc turns back into 0.25.
        /// </summary>
        private static double CalcOcc(IList<double> lrProt, IList<double> lrMod, IList<double> lrUnmod, out double error)
        {
            List<double> occs = new List<double>();
            List<double> errs = new List<double>();
            for (int i = 0; i < lrProt.Count; i++)
            {
                double nu = lrUnmod[i] - lrProt[i];
                double nm = lrMod[i] - lrProt[i];
                double ratio = (1 - Math.Exp(nu)) / (Math.Exp(nm) - 1);
                // A non-positive ratio means both forms moved in the same direction relative to
                // the protein, which no occupancy explains, so the pair is dropped. When neither
                // form changed the ratio is 0/0 = NaN; that passes this test, but the error below
                // becomes infinite and the pair is dropped there.
                if (ratio <= 0) continue;
                // The error grows without bound as either normalized change approaches zero, where
                // the ratio is poorly determined. In the example above the terms are 1 / (1/3)^2 =
                // 9 and 1 / (1 - 2)^2 = 1, so err = sqrt(10), about 3.16.
                double err = Math.Sqrt(1 / (1 - Math.Exp(nu)) / (1 - Math.Exp(nu)) + 1 / (1 - Math.Exp(nm)) / (1 - Math.Exp(nm)));
                if (double.IsNaN(err) || double.IsInfinity(err)) continue;
                // Log odds are kept so CallcOccis can average them on a log scale.
                occs.Add(Math.Log(ratio));
                errs.Add(err);
            }
            if (occs.Count == 0)
            {
                error = double.NaN;
                return double.NaN;
            }
            return CallcOccis(occs.ToArray(), errs.ToArray(), out error);
        }

        /// <summary>
        /// Combines per-pair log odds into one odds value, weighting each by 1/err so pairs with
        /// small errors dominate. Example: log odds -1 with err 1 and 0 with err 3 give sum = -1
        /// and sum2 = 1.333, mean -0.75, odds exp(-0.75), about 0.47, and error sqrt(2) / 1.333,
        /// about 1.06. A single pair is returned directly with its own error.
        /// </summary>
        private static double CallcOccis(IList<double> occs, IList<double> errs, out double error)
        {
            if (occs.Count == 1)
            {
                error = errs[0];
                return Math.Exp(occs[0]);
            }
            double sum = 0, sum2 = 0;
            for (int i = 0; i < occs.Count; i++)
            {
                sum += occs[i] / errs[i];
                sum2 += 1 / errs[i];
            }
            error = Math.Sqrt(occs.Count) / sum2;
            return Math.Exp(sum / sum2);
        }

        /// <summary>
        /// Returns -1 for a site without protein groups and the only group when there is one. With
        /// several groups, each candidate's row 0 intensities are summed across experiments and the
        /// group with the largest sum, as chosen by MaxInd, is used.
        /// </summary>
        private static int SelectProteinGroup(IList<int> pgIds, LabelFreeQuantResult lfqResult)
        {
            if (pgIds.Count == 0) return -1;
            if (pgIds.Count == 1) return pgIds[0];
            double[] intensities = new double[pgIds.Count];
            for (int i = 0; i < intensities.Length; i++)
            {
                intensities[i] = ArrayUtils.Sum(lfqResult.GetRow(pgIds[i], 0));
            }
            return pgIds[intensities.MaxInd()];
        }

        /// <summary>
        /// Saves the results
        /// </summary>
        public static void Collect(string mqparFile, string combinedFolder, int nfiles, int lfqInd)
        {
            // Must run after CalcNormCoeffs, whose lfqNorm_<lfqInd> file it reads, and after every
            // Quantify job of this LFQ index has finished, because each tmpLfq file is read and
            // then deleted.
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            int[] files = mqpar.GetLfqFileInds(lfqInd);
            GroupParams gpar = mqpar.GetGroupParamsForFile(files[0]);
            // Hybrid results keep one intensity row per protein group; other modes keep one row
            // per label channel, matching the layout the jobs wrote.
            bool hybrid = gpar.lfqMode == LfqMode.Hybrid;
            int multiplicity = gpar.multiplicity;
            CombinedData cdata = new CombinedData(combinedFolder);
            int pgCount = cdata.ProteinGroupCount;
            // Jobs whose index is at or above the protein group count write no file (see
            // Quantify), so at most pgCount files are read.
            nfiles = Math.Min(nfiles, pgCount);
            BinaryReader br = FileUtils.GetBinaryReader(cdata.Folder + @"\lfqNorm_" + lfqInd);
            double[] norm = br.ReadDoubleArray();
            string[] exps = mqpar.GetExperimentValues(files);
            // Sorted so the experiment order matches the jobs', which also sort; the column
            // positions in the merged rows depend on it.
            Array.Sort(exps);
            LabelFreeQuantResult lfqResult = new LabelFreeQuantResult(exps, pgCount, hybrid ? 1 : multiplicity, norm);

            // file size can potentially be very big; therefore we do not read all data
            // into memory at the same time, but successively.
            for (int i = 0; i < nfiles; i++)
            {
                string fileName = combinedFolder + @"\tmpLfq" + i;
                BinaryReader brl = FileUtils.GetBinaryReader(fileName);
                LabelFreeQuantResult lfqi = new LabelFreeQuantResult(brl);
                // Each job filled only the rows of its own protein group range, so copying only
                // non-empty cells overlays the files into one result. A later file overwrites an
                // earlier one for the same cell.
                for (int j = 0; j < lfqi.intensities.GetLength(0); j++)
                    for (int k = 0; k < lfqi.intensities.GetLength(1); k++)
                        if (lfqi.intensities[j, k].Length > 0)
                            lfqResult.intensities[j, k] = lfqi.intensities[j, k];
                brl.Close();
            }
            // The temporary files are deleted only after all of them were merged, so a failure
            // while reading leaves them on disk.
            for (int i = 0; i < nfiles; i++)
            {
                string fileName = combinedFolder + @"\tmpLfq" + i;
                File.Delete(fileName);
            }

            // Median adjustment and doublet ratio fill-in apply only to labelled, non-hybrid data;
            // multiplicity 1 data are left as the jobs computed them.
            if (!hybrid)
            {
                if (multiplicity != 1)
                    lfqResult.AdjustMedians();
                if (multiplicity == 2)
                    lfqResult.FillInDoubletRatios(cdata, exps, mqpar);
            }
            // Occupancies read the merged and adjusted row 0 intensities, so this call has to
            // follow the adjustments.
            LfqOccupancies(lfqResult, mqparFile, combinedFolder, lfqInd);
            // The first LFQ index creates the array and puts this same result object into every
            // slot; later indices read the stored array back and replace only their own slot. This
            // relies on index 0 being collected before the others.
            if (lfqInd == 0)
            {
                cdata.LabelFreeResult = new LabelFreeQuantResult[mqpar.LfqGroupCount];
                for (int i = 0; i < mqpar.LfqGroupCount; i++)
                    cdata.LabelFreeResult[i] = lfqResult;
            }
            else
            {
                cdata.ReadLabelFree();
                cdata.LabelFreeResult[lfqInd] = lfqResult;
            }
            cdata.WriteLabelFree();
        }

        /// <summary>
        /// Runs the workflow on the cluster
        /// </summary>
        public static void Quantify(string infoFolder, string mqparFile, string combinedFolder,
            int nodeIndex, int nNodes, int lfqInd, bool runOnCluster, int ncores)
        {
            // Hands all arguments to an LfqQuant2 instance and starts it.
            LfqQuant2 lfqq = new LfqQuant2(infoFolder, combinedFolder, mqparFile, nodeIndex,
                ncores, nNodes, runOnCluster, lfqInd);
            lfqq.Start();
        }

        /// <summary>
        /// Quantifies a combined data set on a single node
        /// </summary>
        public static void Quantify(string mqparFile, string combinedFolder, int nodeIndex,
            int coreIndex, int nnodes, int lfqInd, int ncores)
        {
            // Computes the protein group range of one job and quantifies it, writing
            // tmpLfq<jobIndex>. Jobs covering all nodes and cores together cover every protein
            // group exactly once.
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            int[] files = mqpar.GetLfqFileInds(lfqInd);
            CombinedData cdata = new CombinedData(combinedFolder);
            int pgCount = cdata.ProteinGroupCount;
            // Jobs are numbered across nodes and cores: with 2 nodes of 4 cores, node 1 core 2 is
            // job 1 * 4 + 2 = 6 of 8.
            int jobCount = nnodes * ncores;
            int jobIndex = nodeIndex * ncores + coreIndex;
            if (pgCount > jobCount)
            {
                // Ranges are inclusive and contiguous, since each job ends one before the next
                // job's start. With 10 groups and 4 jobs, and Math.Round sending halves to the
                // even number, the ranges are 0-1, 2-4, 5-7 and 8-9.
                int start = (int)(Math.Round((double)jobIndex / jobCount * pgCount));
                int end = (int)(Math.Round((jobIndex + 1.0) / jobCount * pgCount)) - 1;
                QuantifyImpl(jobIndex, mqparFile, combinedFolder, start, end, lfqInd, files);
            }
            else
            {
                // With no more groups than jobs, each job takes the group equal to its index, and
                // jobs beyond the last group write nothing, which is why Collect caps its file
                // count.
                if (jobIndex < pgCount)
                {
                    QuantifyImpl(jobIndex, mqparFile, combinedFolder, jobIndex, jobIndex, lfqInd, files);
                }
            }
        }

        /// <summary>
        /// Reads the parameter group of the subset's first file and routes to hybrid or plain LFQ.
        /// Hybrid mode is limited to multiplicity 2 and throws otherwise, the same check
        /// CalcNormCoefficients makes.
        /// </summary>
        private static void QuantifyImpl(int jobIndex, string mqparFile, string combinedFolder,
            int istart, int iend, int lfqInd, int[] fileInds)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            GroupParams gpar = mqpar.GetGroupParamsForFile(fileInds[0]);
            int multiplicity = gpar.multiplicity;
            bool hybrid = gpar.lfqMode == LfqMode.Hybrid;
            if (hybrid && multiplicity != 2)
                throw new Exception("Hybrid quantification can only be applied to multiplicity = 2 data.");
            if (hybrid)
            {
                bool normRatios = gpar.useNormRatiosForHybridLfq;
                QuantifyHybrid(jobIndex, combinedFolder, mqpar, lfqInd, fileInds, istart, iend, prefracMaxIntensityConst, normRatios, gpar.lfqMinRatioCount);
            }
            else
                QuantifyLfq(jobIndex, combinedFolder, mqpar, lfqInd, fileInds, multiplicity, istart, iend, prefracMaxIntensityConst, gpar.lfqMinRatioCount);
        }

        /// <summary>
        /// Computes one intensity row per protein group in the inclusive range istart to iend from
        /// channel 0 intensities and the channel ratios, then writes the whole result object to
        /// tmpLfq&lt;jobIndex&gt;; rows outside the range are not set here.
        /// </summary>
        private static void QuantifyHybrid(int jobIndex, string combinedFolder, MaxQuantParams mqpar, int lfqInd, int[] fileInds, int istart, int iend,
            bool prefracMaxIntensity, bool normRatios, int minRatioCount)
        {
            CombinedData combinedData = new CombinedData(combinedFolder);
            // Needs the coefficients written by CalcNormCoeffs: one log-scale value per subset
            // file after the first.
            BinaryReader br = FileUtils.GetBinaryReader(combinedData.Folder + @"\lfqNorm_" + lfqInd);
            double[] norm = br.ReadDoubleArray();
            br.Close();
            int npg = combinedData.ProteinGroupCount;
            string[] experiments = mqpar.GetExperimentValues(fileInds);
            Array.Sort(experiments);
            // rawFileIndices[i] holds the raw files of the i-th sorted experiment, so evidence
            // lookup per experiment follows the same column order as the result.
            var rawFileIndices = new HashSet<int>[experiments.Length];
            for (int i = 0; i < experiments.Length; i++)
            {
                rawFileIndices[i] = mqpar.GetFileIndices(experiments[i]);
            }
            LabelFreeQuantResult result = new LabelFreeQuantResult(experiments, npg, 1, norm);
            result.InitNaN();
            for (int i = istart; i <= iend; i++)
            {
                CalcHybrid(i, combinedData, rawFileIndices, experiments, norm, mqpar, minRatioCount, result,
                    prefracMaxIntensity, fileInds, normRatios);
            }
            WriteLabelFree(result, combinedFolder + @"\tmpLfq" + jobIndex);
        }

        /// <summary>
        /// Like QuantifyHybrid, but each label channel silInd is quantified separately into row
        /// silInd, and a single IntensityCorrectionFunc built here is applied to every evidence
        /// intensity in the ratio step.
        /// </summary>
        private static void QuantifyLfq(int jobIndex, string combinedFolder, MaxQuantParams mqpar, int lfqInd, int[] fileInds, int multiplicity, int istart, int iend, bool prefracMaxIntensity, int minRatioCount)
        {
            CombinedData combinedData = new CombinedData(combinedFolder);
            BinaryReader br = FileUtils.GetBinaryReader(combinedData.Folder + @"\lfqNorm_" + lfqInd);
            double[] norm = br.ReadDoubleArray();
            br.Close();
            IntensityCorrectionFunc icf = new IntensityCorrectionFunc(0);
            int npg = combinedData.ProteinGroupCount;
            string[] experiments = mqpar.GetExperimentValues(fileInds);
            Array.Sort(experiments);
            var rawFileIndices = new HashSet<int>[experiments.Length];
            for (int i = 0; i < experiments.Length; i++)
            {
                rawFileIndices[i] = mqpar.GetFileIndices(experiments[i]);
            }
            LabelFreeQuantResult result = new LabelFreeQuantResult(experiments, npg, multiplicity, norm);
            result.InitNaN();
            for (int silInd = 0; silInd < multiplicity; silInd++)
                for (int i = istart; i <= iend; i++)
                {
                    Calc(i, combinedData, rawFileIndices, silInd, experiments, norm, mqpar, minRatioCount, result,
                        prefracMaxIntensity, fileInds, multiplicity, icf);
                }
            WriteLabelFree(result, combinedFolder + @"\tmpLfq" + jobIndex);
        }

        /// <summary>
        /// Saves the results
        /// </summary>
        public static void WriteLabelFree(LabelFreeQuantResult result, string folder)
        {
            // Writes to the path given, which the jobs build as the combined folder plus
            // tmpLfq<job>; Collect reads it back with the LabelFreeQuantResult(BinaryReader)
            // constructor.
            BinaryWriter bw = FileUtils.GetBinaryWriter(folder);
            result.Write(bw);
            bw.Close();
        }

        /// <summary>
        /// Collapses one peptide's evidence in one experiment into one value. Each intensity is
        /// first multiplied by exp(cs.Interpolate(log I)) and then by exp of its file's
        /// coefficient. Subset position 0 has no coefficient and keeps factor 1, as does a negative
        /// position, which Array.BinarySearch gives for a file outside the subset. Example without
        /// correction: intensities 100 and 50 at positions 0 and 2, with norm[1] = ln 2, become 100
        /// and 100, so max mode gives 100 and sum mode 200.
        /// </summary>
        private static double CalcIntensityFit(IList<double> intensities, IList<int> fileIndices,
            IList<double> norm, bool prefracMaxIntensity, IntensityCorrectionFunc cs)
        {
            double max = 0;
            double sum = 0;
            for (int i = 0; i < intensities.Count; i++)
            {
                double intensity = intensities[i] * Math.Exp(cs.Interpolate(Math.Log(intensities[i])));
                int fi = fileIndices[i];
                double ln = 0;
                if (fi > 0) ln = norm[fi - 1];
                double intensityNorm = Math.Exp(ln) * intensity;
                if (prefracMaxIntensity)
                {
                    if (intensityNorm > max) max = intensityNorm;
                }
                else
                {
                    sum += intensityNorm;
                }
            }
            return prefracMaxIntensity ? max : sum;
        }

        /// <summary>
        /// Calculates the normalization coefficients between fractions
        /// </summary>
        public static void CalcNormCoeffs(string mqparFile, string combinedFolder, int nthreads, int lfqInd)
        {
            // First stage of the workflow: every Quantify job and Collect for this LFQ index reads
            // the lfqNorm_<lfqInd> file written here. It holds one log-scale coefficient for each
            // subset file except the first.
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData combinedData = new CombinedData(combinedFolder);
            int[] fileInds = mqpar.GetLfqFileInds(lfqInd);
            double[] normCoeffs = CalcNormCoefficients(combinedData, fileInds, nthreads, mqpar, prefracMaxIntensityConst);
            BinaryWriter bw = FileUtils.GetBinaryWriter(combinedData.Folder + @"\lfqNorm_" + lfqInd);
            FileUtils.Write(normCoeffs, bw);
            bw.Close();
        }

        /// <summary>
        /// Retrieves peptide evidences and calculates their intensity product.
        /// </summary>
        private static void CalcHybrid(int i, CombinedData combinedData, IList<HashSet<int>> rawFileIndices, ICollection<string> exps,
            IList<double> norm, MaxQuantParams mqpar, int minRatioCount, LabelFreeQuantResult result,
            bool prefracMaxIntensity, int[] fileIndices, bool normRatios)
        {
            // Quantifies protein group i in hybrid mode: gathers per-experiment evidence, computes
            // pairwise log ratios, picks the block of experiments to report and stores their
            // intensities in row 0. Experiments outside the chosen block receive 0.
            ProteinGroup proteinGroup = combinedData.GetProteinGroupAt(i);
            IDictionary<int, IdentifiedPeptide> peptideMap = proteinGroup.GetPeptideMap(combinedData.GetPeptides());
            int[][] pepIds;
            double[][] intensities, ratios;
            int[][] fileInds;
            bool[][] hasMsms;
            double[][] pep2;
            double[] totalIntensities;
            double[] peps;
            GetProteinInfoHybrid(proteinGroup, combinedData, rawFileIndices, exps.Count, norm,
                out pepIds, out intensities, out ratios, out fileInds, out hasMsms, out pep2, out totalIntensities, out peps, mqpar, peptideMap, fileIndices, normRatios);

            int[][] counts;
            // prefracMaxIntensity affects only the pairwise ratios; the final scaling uses
            // totalIntensities, which are summed over fractions.
            double[][] lratios = CalcLogRatiosHybrid(intensities, ratios, fileInds, hasMsms, pep2, pepIds, norm, minRatioCount, out counts,
                prefracMaxIntensity, mqpar.lfqRequireMsms);
            int[] block = GetQuantificationBlock(lratios, peps);
            double[] weights = CalcResultIntensitiesWeights(block, exps.Count, lratios, totalIntensities);
            result.SetRow(weights, i, 0);
        }

        /// <summary>
        /// Retrieves peptide evidences and calculates their intensity product.
        /// </summary>
        private static void Calc(int i, CombinedData combinedData, IList<HashSet<int>> rawFileIndices, int silInd, ICollection<string> exps,
            IList<double> norm, MaxQuantParams mqpar, int minRatioCount, LabelFreeQuantResult result, 
            bool prefracMaxIntensity, int[] fileIndices, int multiplicity, IntensityCorrectionFunc icf)
        {
            // Per-channel counterpart of CalcHybrid: peptides are matched on peptide and charge,
            // ratios come from intensities alone, and the result goes to row silInd.
            ProteinGroup proteinGroup = combinedData.GetProteinGroupAt(i);
            IDictionary<int, IdentifiedPeptide> peptideMap = proteinGroup.GetPeptideMap(combinedData.GetPeptides());
            int[][] pepIds, charges, fileInds;
            double[][] intensities;
            bool[][] hasMsms;
            double[] totalIntensities;
            double[] peps;
            GetProteinInfo(proteinGroup, combinedData, rawFileIndices, silInd,
                exps.Count, norm, out pepIds, out charges, out intensities, out fileInds, out hasMsms, out totalIntensities, out peps, mqpar, peptideMap, fileIndices, multiplicity);
            int[][] counts;
            double[][] lratios = CalcLogRatios(intensities, fileInds, hasMsms, pepIds, charges, norm, minRatioCount, out counts,
                prefracMaxIntensity, mqpar.lfqStabilizeLargeRatios, icf, mqpar.lfqRequireMsms);
            int[] block = GetQuantificationBlock(lratios, peps);
            double[] weights = CalcResultIntensitiesWeights(block, exps.Count, lratios, totalIntensities);
            result.SetRow(weights, i, silInd);
        }

        /// <summary>
        /// Turns the pairwise log ratios inside the block into one intensity per experiment. For
        /// each valid pair the log ratio of the later position over the earlier is added to the
        /// later position's fi and subtracted from the earlier one's. Dividing by count + 1 gives a
        /// centred log level per experiment. The levels are exponentiated and scaled so their mean
        /// equals the mean total intensity of the block; experiments outside the block stay 0.
        /// </summary>
        private static double[] CalcResultIntensitiesWeights(int[] block, int nexp, double[][] lratios, double[] totalIntensities)
        {
            double[] result = new double[nexp];
            // A block of one experiment has no ratios, so that experiment reports its own
            // normalized total intensity.
            if (block.Length == 1)
            {
                result[block[0]] = totalIntensities[block[0]];
            }
            else
            {
                double[] fi = new double[block.Length];
                int[] count = new int[block.Length];
                var indices = GetIndices(block, lratios);
                foreach (int[] ind in indices)
                {
                    // block is sorted ascending by GetBlocks, so block[ind[0]] is the larger
                    // experiment index and the entry lies inside the lower-triangular lratios
                    // table.
                    double ratio = lratios[block[ind[0]]][block[ind[1]]];
                    fi[ind[0]] += ratio;
                    count[ind[0]]++;
                    fi[ind[1]] -= ratio;
                    count[ind[1]]++;
                }
                // Example with two experiments and log ratio ln 4, about 1.386: fi becomes -0.693
                // and 0.693, exp gives 0.5 and 2, fact = 1.25. With totals 300 and 500, mean 400,
                // the results are 160 and 640, which keep the ratio 4 and the mean 400.
                for (int i = 0; i < fi.Length; i++)
                    fi[i] = fi[i] / (count[i] + 1);
                double totalIntensity = 0;
                foreach (int pepIndex in block)
                    totalIntensity += totalIntensities[pepIndex];
                totalIntensity /= block.Length;
                double[] ri = new double[block.Length];
                for (int i = 0; i < block.Length; i++)
                    ri[i] = fi[i];
                double fact = 0;
                for (int i = 0; i < block.Length; i++)
                    fact += Math.Exp(ri[i]);
                fact /= block.Length;
                for (int i = 0; i < block.Length; i++)
                {
                    ri[i] = Math.Exp(ri[i]);
                    ri[i] *= totalIntensity / fact;
                }
                for (int i = 0; i < block.Length; i++)
                    result[block[i]] = ri[i];
            }
            return result;
        }

        /// <summary>
        /// Picks the set of experiments linked by valid ratios that has the most members. Among
        /// equally large sets it takes the one whose product of per-experiment peps values is
        /// smallest, as chosen by MinInd.
        /// </summary>
        private static int[] GetQuantificationBlock(IList<double[]> lratios, IList<double> peps)
        {
            int[] subBlock;
            int[][] blocks = GetBlocks(lratios);
            blocks = GetLargestBlocks(blocks);
            if (blocks.Length == 1)
                subBlock = blocks[0];
            else
            {
                double[] confidences = new double[blocks.Length];
                for (int i = 0; i < blocks.Length; i++)
                    confidences[i] = peps.SubArray(blocks[i]).Product();
                subBlock = blocks[confidences.MinInd()];
            }
            return subBlock;
        }

        /// <summary>
        /// Builds a lower-triangular table: lratios[i] has i entries, and lratios[i][j] for j &lt;
        /// i is the log ratio of experiment i over experiment j, or NaN when fewer than minPeptides
        /// peptides are shared or no ratio could be fitted. counts[i][j] holds the number of shared
        /// peptides, or 0 where the entry is NaN.
        /// </summary>
        private static double[][] CalcLogRatiosHybrid(IList<double[]> intensities, IList<double[]> ratios, IList<int[]> fileInds,
            IList<bool[]> hasMsms, IList<double[]> pep2, IList<int[]> pepIds, IList<double> norm, int minPeptides, out int[][] counts, 
            bool prefracMaxIntensity, bool requireMsms)
        {
            int nexp = intensities.Count;
            var lratios = new double[nexp][];
            counts = new int[nexp][];
            for (int i = 0; i < nexp; i++)
            {
                lratios[i] = new double[i];
                counts[i] = new int[i];
                for (int j = 0; j < i; j++)
                {
                    lratios[i][j] = CalcLogRatioHybrid(intensities[i], ratios[i], fileInds[i], hasMsms[i], pep2[i], intensities[j], ratios[j], fileInds[j], hasMsms[j], pep2[j],
                        pepIds[i], pepIds[j], norm, minPeptides, out counts[i][j], prefracMaxIntensity, requireMsms);
                }
            }
            return lratios;
        }

        /// <summary>
        /// Same triangular layout as CalcLogRatiosHybrid, but matches peptides on peptide and
        /// charge, uses intensity ratios alone and can stabilize them with total intensities.
        /// </summary>
        private static double[][] CalcLogRatios(IList<double[]> intensities, IList<int[]> fileInds, IList<bool[]> hasMsms, IList<int[]> pepIds, IList<int[]> charges,
            IList<double> norm, int minPeptides, out int[][] counts, bool prefracMaxIntensity, bool stabilize, IntensityCorrectionFunc icf, bool requireMsms)
        {
            int nexp = intensities.Count;
            var lratios = new double[nexp][];
            counts = new int[nexp][];
            for (int i = 0; i < nexp; i++)
            {
                lratios[i] = new double[i];
                counts[i] = new int[i];
                for (int j = 0; j < i; j++)
                {
                    lratios[i][j] = CalcLogRatio(intensities[i], fileInds[i], hasMsms[i], intensities[j], fileInds[j], hasMsms[j],
                        pepIds[i], pepIds[j], charges[i], charges[j], norm, minPeptides, out counts[i][j], prefracMaxIntensity, stabilize, icf, requireMsms);
                }
            }
            return lratios;
        }

        /// <summary>
        /// Fills one entry of each out array per experiment by calling the single-experiment
        /// overload with that experiment's raw files.
        /// </summary>
        private static void GetProteinInfoHybrid(ProteinGroup proteinGroup, CombinedData combinedData, IList<HashSet<int>> rawFileIndices,
            int nexp, IList<double> norm, out int[][] pepIds, out double[][] intensities, out double[][] ratios,
            out int[][] fileInds, out bool[][] hasMsms, out double[][] pep2, out double[] totalIntensities, out double[] peps, 
            MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices, bool normRatios)
        {
            pepIds = new int[nexp][];
            intensities = new double[nexp][];
            ratios = new double[nexp][];
            fileInds = new int[nexp][];
            hasMsms = new bool[nexp][];
            pep2 = new double[nexp][];
            totalIntensities = new double[nexp];
            peps = new double[nexp];
            for (int i = 0; i < nexp; i++)
            {
                GetProteinInfoHybrid(proteinGroup, combinedData, rawFileIndices[i], norm,
                    out totalIntensities[i], out pepIds[i], out intensities[i], out ratios[i], out fileInds[i], out hasMsms[i], out pep2[i], out peps[i], mqpar, peptideMap, 
                    fileIndices, normRatios);
            }
        }

        private static void GetProteinInfo(ProteinGroup proteinGroup, CombinedData combinedData, IList<HashSet<int>> rawFileIndices, int mInd,
            int nexp, IList<double> norm, out int[][] pepIds, out int[][] charges, out double[][] intensities,
            out int[][] fileInds, out bool[][] hasMsms, out double[] totalIntensities, out double[] peps, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap,
            int[] fileIndices, int multiplicity)
        {
            pepIds = new int[nexp][];
            charges = new int[nexp][];
            intensities = new double[nexp][];
            fileInds = new int[nexp][];
            hasMsms = new bool[nexp][];
            totalIntensities = new double[nexp];
            peps = new double[nexp];
            for (int i = 0; i < nexp; i++)
            {
                GetProteinInfo(proteinGroup, combinedData, rawFileIndices[i], mInd, norm, out totalIntensities[i], out pepIds[i], out charges[i],
                    out intensities[i], out fileInds[i], out hasMsms[i], out peps[i], mqpar, peptideMap, fileIndices, multiplicity);
            }
        }

        /// <summary>
        /// Collects the evidence of one protein group in one experiment as parallel arrays.
        /// Multiplet evidence contributes its channel 0 intensity and a channel ratio. Isotope
        /// MS/MS evidence contributes intensity only, with a NaN ratio, which CalcRatio skips. A
        /// shared peptide whose ratios all are NaN falls back to its intensity ratio in
        /// MedianRatioHybrid.
        /// </summary>
        private static void GetProteinInfoHybrid(ProteinGroup proteinGroup, CombinedData combinedData, HashSet<int> rawFileIndices,
            IList<double> norm, out double totalIntensities, out int[] pepIds, out double[] intensities, out double[] ratios, out int[] fileInds,
            out bool[] hasMsms, out double[] pep2, out double peps, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices, bool normRatios)
        {
            MultipletEvidence[] mevs = proteinGroup.GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap);
            int nmev = mevs.Length;
            int[] pepIdsMevs = new int[nmev];
            double[] intensMevsMother = new double[nmev];
            double[] ratiosMevs = new double[nmev];
            int[] fileIndsMevs = new int[nmev];
            bool[] hasMsmsMevs = new bool[nmev];
            double[] pep2Mevs = new double[nmev];
            for (int i = 0; i < nmev; i++)
            {
                MultipletEvidence mev = mevs[i];
                pepIdsMevs[i] = combinedData.GetModifiedPeptideAt(mev.ModifiedPeptideId).PeptideId;

                intensMevsMother[i] = mev.GetIntensity(0);
                // Stores the reciprocal of the channel 1 over channel 0 ratio, that is channel 0
                // over channel 1; normRatios chooses the normalized ratio over the raw one.
                ratiosMevs[i] = 1 / (normRatios ? mev.GetNormalizedRatio(1, 0) : mev.GetRatio(1, 0));

                // Array.BinarySearch requires fileIndices sorted ascending. The result is the
                // file's position in the LFQ subset, which selects its normalization coefficient.
                fileIndsMevs[i] = Array.BinarySearch(fileIndices, mev.RawFileIndex);
                // Only MS/MS-identified and AIF multiplets count as having MS/MS; other multiplet
                // types do not.
                hasMsmsMevs[i] = mev is MultipletMsmsEvidence || (mev is MultipletAifEvidence);
                pep2Mevs[i] = mev.GetPep();
            }
            IsotopeMsmsEvidence[] iMsmss = proteinGroup.GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap);
            int nmsms = iMsmss.Length;
            int[] pepIdsMsmsDaughter = new int[nmsms];
            double[] intensMsmsDaughter = new double[nmsms];
            double[] ratiosMsms = new double[nmsms];
            int[] fileIndsMsms = new int[nmsms];
            bool[] hasMsmsMsms = new bool[nmsms];
            double[] pep2Msms = new double[nmsms];
            for (int i = 0; i < nmsms; i++)
            {
                var iMsms = iMsmss[i];
                pepIdsMsmsDaughter[i] = combinedData.GetModifiedPeptideAt(iMsms.ModifiedPeptideId).PeptideId;
                double intensMsms = 0;
                ratiosMsms[i] = double.NaN;
                // Requantified evidence has an intensity per channel. Otherwise the evidence
                // counts only when its best hit lies in channel 0, the channel quantified here,
                // and keeps intensity 0 else.
                if (iMsms.IsRequantified)
                {
                    intensMsms = iMsms.GetIntensity(0);
                }
                else
                {
                    int silInd = iMsms.GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (silInd == 0)
                    {
                        intensMsms = iMsms.Intensity;
                    }
                }
                intensMsmsDaughter[i] = intensMsms;
                fileIndsMsms[i] = Array.BinarySearch(fileIndices, iMsms.RawFileIndex);
                hasMsmsMsms[i] = iMsms.GetBestPepMsmsHit().MultipletIndexArray[0] == 0;
                pep2Msms[i] = iMsms.GetPep();
            }
            // Zero-intensity entries, including those whose best hit was in another channel, are
            // removed from every parallel array with the same index list so the arrays stay
            // aligned.
            var keep = new List<int>();
            for (int i = 0; i < nmsms; i++)
                if (intensMsmsDaughter[i] > 0)
                    keep.Add(i);

            var keepArr = keep.ToArray();
            pepIdsMsmsDaughter = pepIdsMsmsDaughter.SubArray(keepArr);
            intensMsmsDaughter = intensMsmsDaughter.SubArray(keepArr);
            ratiosMsms = ratiosMsms.SubArray(keepArr);
            fileIndsMsms = fileIndsMsms.SubArray(keepArr);
            hasMsmsMsms = hasMsmsMsms.SubArray(keepArr);
            pep2Msms = pep2Msms.SubArray(keepArr);

            // Multiplet evidence comes first and isotope evidence after, in every array alike.
            // peps multiplies the GetPep value of each listed peptide, repeats included, and
            // totalIntensities sums the normalized intensities of all evidence.
            pepIds = ArrayUtils.Concat(pepIdsMevs, pepIdsMsmsDaughter);
            intensities = ArrayUtils.Concat(intensMevsMother, intensMsmsDaughter);
            ratios = ArrayUtils.Concat(ratiosMevs, ratiosMsms);
            fileInds = ArrayUtils.Concat(fileIndsMevs, fileIndsMsms);
            hasMsms = ArrayUtils.Concat(hasMsmsMevs, hasMsmsMsms);
            pep2 = ArrayUtils.Concat(pep2Mevs, pep2Msms);
            peps = CalcPep(pepIds, combinedData);
            totalIntensities = CalcIntensity(intensities, fileInds, norm, false);
        }

        /// <summary>
        /// Per-channel version of the hybrid collector: mInd selects the channel, and a negative
        /// mInd takes the summed intensity of all channels of a multiplet. No ratios are gathered.
        /// </summary>
        private static void GetProteinInfo(ProteinGroup proteinGroup, CombinedData combinedData, HashSet<int> rawFileIndices, int mInd,
            IList<double> norm, out double totalIntensities, out int[] pepIds, out int[] charges, out double[] intensities, out int[] fileInds,
            out bool[] hasMsms, out double peps, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices, int multiplicity)
        {
            MultipletEvidence[] mevs = proteinGroup.GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap);
            int nmev = mevs.Length;
            int[] pepIdsMevs = new int[nmev];
            int[] chargesMevs = new int[nmev];
            double[] intensMevsMother = new double[nmev];
            int[] fileIndsMevs = new int[nmev];
            bool[] hasMsmsMevs = new bool[nmev];
            for (int i = 0; i < nmev; i++)
            {
                MultipletEvidence mev = mevs[i];
                pepIdsMevs[i] = combinedData.GetModifiedPeptideAt(mev.ModifiedPeptideId).PeptideId;
                chargesMevs[i] = mev.Charge;
                intensMevsMother[i] = mInd < 0 ? mev.GetIntensitySum() : mev.GetIntensity(mInd);
                fileIndsMevs[i] = Array.BinarySearch(fileIndices, mev.RawFileIndex);
                hasMsmsMevs[i] = mev is MultipletMsmsEvidence || (mev is MultipletAifEvidence);
            }
            IsotopeMsmsEvidence[] iMsmss = proteinGroup.GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar, peptideMap);
            // For unlabelled data isotope MS/MS evidence is not used at all.
            if (multiplicity < 2)
                iMsmss = new IsotopeMsmsEvidence[0];
            int nmsms = iMsmss.Length;
            int[] pepIdsMsmss = new int[nmsms];
            int[] chargesMsmss = new int[nmsms];
            double[] intensMsmsDaughter = new double[nmsms];
            int[] fileIndsMsmss = new int[nmsms];
            bool[] hasMsmsMsmss = new bool[nmsms];
            for (int i = 0; i < nmsms; i++)
            {
                IsotopeMsmsEvidence iMsms = iMsmss[i];
                pepIdsMsmss[i] = combinedData.GetModifiedPeptideAt(iMsms.ModifiedPeptideId).
                        PeptideId;
                chargesMsmss[i] = iMsms.Charge;
                double intensMsms = 0;
                if (iMsms.IsRequantified)
                    intensMsms = iMsms.GetIntensity(mInd);
                else
                {
                    int silInd = iMsms.GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (silInd == mInd)
                        intensMsms = iMsms.Intensity;
                }
                intensMsmsDaughter[i] = intensMsms;
                fileIndsMsmss[i] = Array.BinarySearch(fileIndices, iMsms.RawFileIndex);
                hasMsmsMsmss[i] = iMsms.GetBestPepMsmsHit().MultipletIndexArray[0] == mInd;
            }
            var keep = new List<int>();
            for (int i = 0; i < nmsms; i++)
                if (intensMsmsDaughter[i] > 0)
                    keep.Add(i);

            var keepArr = keep.ToArray();
            pepIdsMsmss = pepIdsMsmss.SubArray(keepArr);
            chargesMsmss = chargesMsmss.SubArray(keepArr);
            intensMsmsDaughter = intensMsmsDaughter.SubArray(keepArr);
            fileIndsMsmss = fileIndsMsmss.SubArray(keepArr);
            hasMsmsMsmss = hasMsmsMsmss.SubArray(keepArr);

            pepIds = ArrayUtils.Concat(pepIdsMevs, pepIdsMsmss);
            charges = ArrayUtils.Concat(chargesMevs, chargesMsmss);
            intensities = ArrayUtils.Concat(intensMevsMother, intensMsmsDaughter);
            fileInds = ArrayUtils.Concat(fileIndsMevs, fileIndsMsmss);
            hasMsms = ArrayUtils.Concat(hasMsmsMevs, hasMsmsMsmss);
            // Keeps a single evidence, the most intense, per peptide, charge and file position, so
            // repeated detections within one file do not count several times in the ratios or
            // totals.
            FilterEvidenceByFile(ref pepIds, ref charges, ref intensities, ref fileInds, ref hasMsms);
            peps = CalcPep(pepIds, combinedData);
            totalIntensities = CalcIntensity(intensities, fileInds, norm, false);
        }

        /// <summary>
        /// Groups evidence indices by (peptide id, charge, file position) and keeps the index of
        /// the highest intensity in each group, selecting the same indices from every parallel
        /// array. The output order follows the dictionary's enumeration of its groups.
        /// </summary>
        private static void FilterEvidenceByFile(ref int[] pepIds, ref int[] charges,
            ref double[] intensities, ref int[] fileInds, ref bool[] hasMsms)
        {
            Dictionary<Tuple<int, int, int>, List<int>> indices = new Dictionary<Tuple<int, int, int>, List<int>>();
            for (int i = 0; i < pepIds.Length; i++)
            {
                Tuple<int, int, int> it = new Tuple<int, int, int>(pepIds[i], charges[i], fileInds[i]);
                if (!indices.ContainsKey(it))
                {
                    indices.Add(it, new List<int>());
                }
                indices[it].Add(i);
            }
            List<int> inds = new List<int>();
            foreach (List<int> list in indices.Values)
            {
                int j = GetBestInd(list, intensities);
                inds.Add(j);
            }
            pepIds = ArrayUtils.SubArray(pepIds, inds);
            charges = ArrayUtils.SubArray(charges, inds);
            intensities = ArrayUtils.SubArray(intensities, inds);
            fileInds = ArrayUtils.SubArray(fileInds, inds);
            hasMsms = ArrayUtils.SubArray(hasMsms, inds);
        }

        /// <summary>
        /// Finds the maximum within the group and maps its position back to the original evidence
        /// index.
        /// </summary>
        private static int GetBestInd(IList<int> inds, IList<double> intensities)
        {
            double[] ints = intensities.SubArray(inds);
            int k = ints.MaxInd();
            return inds[k];
        }

        /// <summary>
        /// Product of GetPep over the listed peptides; an empty list gives 1.
        /// GetQuantificationBlock uses it to break ties between equally large blocks, where the
        /// smaller product wins.
        /// </summary>
        private static double CalcPep(IEnumerable<int> pepIds, CombinedData data)
        {
            double res = 1;
            foreach (int i in pepIds)
                res *= data.GetPeptideAt(i).GetPep();
            return res;
        }

        /// <summary>
        /// Two passes: find the largest block size, then return every block of that size, so all
        /// ties reach GetQuantificationBlock.
        /// </summary>
        private static int[][] GetLargestBlocks(IEnumerable<int[]> blocks)
        {
            int max = 0;
            foreach (int[] block in blocks)
            {
                if (block.Length > max)
                {
                    max = block.Length;
                }
            }
            List<int[]> list = new List<int[]>();
            foreach (int[] block in blocks)
            {
                if (block.Length == max)
                {
                    list.Add(block);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Log ratio of experiment 1 over experiment 2 for hybrid data. Each shared peptide gets a
        /// collapsed intensity and a median evidence ratio per side; peptides seen on one side only
        /// still feed the protein-level ratio in FitRatioHybrid. Returns NaN with count 0 when
        /// fewer than minPeptides peptides are shared or no ratio could be fitted.
        /// </summary>
        private static double CalcLogRatioHybrid(IList<double> intIn1, IList<double> ratioIn1, IList<int> fileIndIn1, IList<bool> hasMsms1, IList<double> pep21,
            IList<double> intIn2, IList<double> ratioIn2, IList<int> fileIndIn2, IList<bool> hasMsms2, IList<double> pep22, 
            IList<int> pepIdsj, IList<int> pepIdsk, IList<double> norm, int minPeptides, out int count,
            bool prefracMaxIntensity, bool requireMsms)
        {
            double[][] intJ, intK, ratioJ, ratioK, intJu, intKu;
            double[] commonPep;
            int[][] fileIndJ, fileIndK, fileIndJu, fileIndKu;
            int peptideCountLocal = GetCommonIntensitiesHybrid(intIn1, ratioIn1, fileIndIn1, hasMsms1, pep21, intIn2, ratioIn2, fileIndIn2, hasMsms2, pep22, pepIdsj, pepIdsk, out intJ, out ratioJ, out fileIndJ,
                out intK, out ratioK, out fileIndK, out commonPep, out intJu, out fileIndJu, out intKu, out fileIndKu, requireMsms);
            if (peptideCountLocal < minPeptides)
            {
                count = 0;
                return double.NaN;
            }
            double[] interpolJ = new double[intJ.Length];
            double[] interpolK = new double[intJ.Length];
            double[] ratiosJ = new double[intJ.Length];
            double[] ratiosK = new double[intJ.Length];
            for (int i = 0; i < interpolJ.Length; i++)
            {
                interpolJ[i] = CalcIntensity(intJ[i], fileIndJ[i], norm, prefracMaxIntensity);
                interpolK[i] = CalcIntensity(intK[i], fileIndK[i], norm, prefracMaxIntensity);
            }
            double[] interpolJu = new double[intJu.Length];
            for (int i = 0; i < interpolJu.Length; i++)
                interpolJu[i] = CalcIntensity(intJu[i], fileIndJu[i], norm, prefracMaxIntensity);
            double[] interpolKu = new double[intKu.Length];
            for (int i = 0; i < interpolKu.Length; i++)
                interpolKu[i] = CalcIntensity(intKu[i], fileIndKu[i], norm, prefracMaxIntensity);
            for (int i = 0; i < ratiosJ.Length; i++)
            {
                ratiosJ[i] = CalcRatio(ratioJ[i]);
                ratiosK[i] = CalcRatio(ratioK[i]);
            }
            count = peptideCountLocal;
            double ratio = FitRatioHybrid(interpolJ, interpolK, ratiosJ, ratiosK, interpolJu, interpolKu);
            if (double.IsNaN(ratio))
            {
                count = 0;
                return double.NaN;
            }
            return Math.Log(ratio);
        }

        /// <summary>
        /// Same structure as CalcLogRatioHybrid, but peptides are keyed by peptide and charge,
        /// intensities go through CalcIntensityFit with the correction function, and the fit uses
        /// intensities only.
        /// </summary>
        private static double CalcLogRatio(IList<double> intIn1, IList<int> fileIndIn1, IList<bool> hasMsms1, IList<double> intIn2, IList<int> fileIndIn2, IList<bool> hasMsms2,
            IList<int> pepIdsj, IList<int> pepIdsk, IList<int> chargesj, IList<int> chargesk, IList<double> norm, int minPeptides, out int count,
            bool prefracMaxIntensity, bool stabilize, IntensityCorrectionFunc icf, bool requireMsms)
        {
            double[][] intJ, intK, intJu, intKu;
            int[][] fileIndJ, fileIndK, fileIndJu, fileIndKu;
            int peptideCountLocal = GetCommonIntensities(intIn1, fileIndIn1, hasMsms1, intIn2, fileIndIn2, hasMsms2, pepIdsj, pepIdsk, chargesj, chargesk, out intJ, out fileIndJ,
                out intK, out fileIndK, out intJu, out fileIndJu, out intKu, out fileIndKu, requireMsms);
            if (peptideCountLocal < minPeptides)
            {
                count = 0;
                return double.NaN;
            }
            double[] interpolJ = new double[intJ.Length];
            double[] interpolK = new double[intJ.Length];
            for (int i = 0; i < interpolJ.Length; i++)
            {
                interpolJ[i] = CalcIntensityFit(intJ[i], fileIndJ[i], norm, prefracMaxIntensity, icf);
                interpolK[i] = CalcIntensityFit(intK[i], fileIndK[i], norm, prefracMaxIntensity, icf);
            }
            double[] interpolJu = new double[intJu.Length];
            for (int i = 0; i < interpolJu.Length; i++)
                interpolJu[i] = CalcIntensityFit(intJu[i], fileIndJu[i], norm, prefracMaxIntensity, icf);
            double[] interpolKu = new double[intKu.Length];
            for (int i = 0; i < interpolKu.Length; i++)
                interpolKu[i] = CalcIntensityFit(intKu[i], fileIndKu[i], norm, prefracMaxIntensity, icf);
            count = peptideCountLocal;
            double ratio = FitRatio(interpolJ, interpolK, interpolJu, interpolKu, stabilize);
            if (double.IsNaN(ratio))
            {
                count = 0;
                return double.NaN;
            }
            return Math.Log(ratio);
        }

        /// <summary>
        /// Blends the median peptide ratio with the total-intensity ratio by the same rule as
        /// FitRatio; only the peptide ratio differs, as it comes from MedianRatioHybrid.
        /// </summary>
        private static double FitRatioHybrid(IList<double> i1, IList<double> i2, IList<double> r1, IList<double> r2, IList<double> i1U, IList<double> i2U)
        {
            double ratioPeps = MedianRatioHybrid(i1, i2, r1, r2);
            double ratioProteins = GetProtRatio(i1, i2, i1U, i2U);
            if (double.IsNaN(ratioPeps))
                return ratioProteins;
            if (double.IsNaN(ratioProteins))
                return ratioPeps;
            int nEv1 = i1.Count;
            int max = Math.Max(i1.Count + i1U.Count, i2.Count + i2U.Count);
            if (nEv1 == max)
                return ratioPeps;
            double fac = (double)max / nEv1;
            if (fac < 2.5)
                return ratioPeps;
            else
            {
                if (fac > 5)
                    return ratioProteins;
            }
            double fac2 = (fac - 2.5) / 2.5;
            double ratio1 = Math.Log(ratioPeps);
            double ratio2 = Math.Log(ratioProteins);
            double res = ratio2 * fac2 + ratio1 * (1 - fac2);
            return Math.Exp(res);
        }

        /// <summary>
        /// With stabilize off only the median peptide ratio is used. Otherwise fac is the larger
        /// side's peptide group count over the shared count. Below 2.5 the peptide ratio is kept,
        /// above 5 the total-intensity ratio is used, and in between the two log ratios are mixed
        /// linearly. Example: 4 shared groups plus 8 unique on side 1 and 2 unique on side 2 give
        /// max 12 and fac 3, so fac2 = 0.2 and the result is exp(0.2 ln protRatio + 0.8 ln
        /// pepRatio).
        /// </summary>
        private static double FitRatio(IList<double> i1, IList<double> i2, IList<double> i1U, IList<double> i2U, bool stabilize)
        {
            double ratioPeps = MedianRatio(i1, i2);
            if (!stabilize)
                return ratioPeps;
            double ratioProteins = GetProtRatio(i1, i2, i1U, i2U);
            // If either estimate is missing the other is returned unchanged.
            if (double.IsNaN(ratioPeps))
                return ratioProteins;
            if (double.IsNaN(ratioProteins))
                return ratioPeps;
            int nEv1 = i1.Count;
            int max = Math.Max(i1.Count + i1U.Count, i2.Count + i2U.Count);
            // With no unique groups on either side the peptide ratio already covers all evidence.
            if (nEv1 == max)
                return ratioPeps;
            double fac = (double)max / nEv1;
            if (fac < 2.5)
                return ratioPeps;
            else
            {
                if (fac > 5)
                    return ratioProteins;
            }
            double fac2 = (fac - 2.5) / 2.5;
            double ratio1 = Math.Log(ratioPeps);
            double ratio2 = Math.Log(ratioProteins);
            double res = ratio2 * fac2 + ratio1 * (1 - fac2);
            return Math.Exp(res);
        }

        /// <summary>
        /// For each shared peptide, uses the difference of the log evidence ratios of the two sides
        /// when both are finite, and the log intensity ratio otherwise. Returns exp of the median
        /// of these values.
        /// </summary>
        private static double MedianRatioHybrid(IList<double> i1, IList<double> i2, IList<double> r1, IList<double> r2)
        {
            double[] lr = new double[i1.Count];
            for (int i = 0; i < i1.Count; i++)
            {
                double ratio1 = r1[i];
                double ratio2 = r2[i];
                if (double.IsNaN(ratio1) || double.IsInfinity(ratio1) || double.IsNaN(ratio2) || double.IsInfinity(ratio2))
                {
                    lr[i] = Math.Log(i1[i]) - Math.Log(i2[i]);
                    continue;
                }
                double x1 = Math.Log(ratio1);
                double x2 = Math.Log(ratio2);
                lr[i] = x1 - x2;
            }
            double rat = lr.Median();
            return Math.Exp(rat);
        }

        /// <summary>
        /// Median of the per-peptide log intensity ratios, back-transformed, so a few outlying
        /// peptides barely move it. Example: ratios 2, 3 and 100 give the median log ln 3 and the
        /// result 3.
        /// </summary>
        private static double MedianRatio(IList<double> i1, IList<double> i2)
        {
            double[] lr = new double[i1.Count];
            for (int i = 0; i < i1.Count; i++)
                lr[i] = Math.Log(i1[i]) - Math.Log(i2[i]);
            double rat = lr.Median();
            return Math.Exp(rat);
        }

        /// <summary>
        /// Ratio of all collapsed intensities on side 1, shared and unique, over those on side 2. A
        /// non-positive or infinite value, as from a zero denominator, becomes NaN; 0/0 is NaN
        /// already.
        /// </summary>
        private static double GetProtRatio(IList<double> i1, IList<double> i2, IList<double> i1U, IList<double> i2U)
        {
            double result = (i1.Sum() + i1U.Sum()) / (i2.Sum() + i2U.Sum());
            if (result <= 0 || double.IsInfinity(result))
                return double.NaN;
            return result;
        }

        /// <summary>
        /// Prepares and runs the normalization fit. All positive evidence intensities are stored
        /// once in flat lists, listInt with the subset file position in listInd, and indices[p, e]
        /// lists the positions that belong to modified peptide p in experiment e. Mrqcof uses these
        /// lists to find the intensities to compare. The coefficients start at 0, which means no
        /// scaling.
        /// </summary>
        private static double[] CalcNormCoefficients(CombinedData combinedData, int[] fileInds,
            int nthreads, MaxQuantParams mqpar, bool prefracMaxIntensity)
        {
            GroupParams gpar = mqpar.groups[mqpar.ParamGroupIndices[fileInds[0]]];
            bool hybrid = gpar.lfqMode == LfqMode.Hybrid;
            if (hybrid && gpar.multiplicity != 2)
                throw new Exception("Hybrid quantification can only be applied to multiplicity = 2 data.");
            // Pairs of files sharing fraction and experiment, whose coefficients the fit pulls
            // together with the weight 1e-4 passed below.
            Tuple<int, int>[] redundantFiles = GetRedundantFiles(mqpar, fileInds);
            // One coefficient per subset file except position 0, the fixed reference.
            double[] normCoeffs = new double[fileInds.Length - 1];
            int nModifiedPeptides = combinedData.ModifiedPeptideCount;
            string[] experiments = mqpar.GetExperimentValues(fileInds);
            int nexp = experiments.Length;
            Array.Sort(experiments);
            var exInds = new int[experiments.Length][];
            for (int i = 0; i < nexp; i++)
                exInds[i] = mqpar.GetFileIndices(experiments[i]).ToArray();

            // Indexed by modified peptide and experiment rather than by file; the fractions of one
            // experiment are combined later in GetMpIntensity.
            int[,][] indices = new int[nModifiedPeptides, nexp][];
            var listInt = new List<double>();
            var listInd = new List<int>();

            for (int i = 0; i < nModifiedPeptides; i++)
            {
                ModificationSpecificPeptide ip = combinedData.GetModifiedPeptideAt(i);
                MultipletEvidence[][] mevs = GetEvidenceByFile(ip, combinedData, mqpar);
                for (int j = 0; j < nexp; j++)
                {
                    MultipletEvidence[] mevCorrExps = ArrayUtils.Concat(mevs.SubArray(exInds[j]));
                    var indMod = new List<int>();
                    for (int k = 0; k < mevCorrExps.Length; k++)
                    {
                        // Hybrid mode normalizes on channel 0 only, other modes on the sum of all
                        // channels. Evidence with no intensity or from a file outside the LFQ
                        // subset, where the search result is negative, is left out.
                        double intensity = hybrid ? mevCorrExps[k].GetIntensity(0) : mevCorrExps[k].GetIntensitySum();
                        int fileInd = GetSubsetIndex(fileInds, mevCorrExps[k].RawFileIndex);
                        if (intensity <= 0 || fileInd < 0)
                            continue;
                        indMod.Add(listInt.Count);
                        listInt.Add(intensity);
                        listInd.Add(fileInd);
                    }
                    indices[i, j] = indMod.ToArray();
                }
            }
            BasicLib.Util.Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "GetIndexPairs");
            int minEdgesPerNode = gpar.lfqMinEdgesPerNode;
            int avEdgesPerNode = gpar.lfqAvEdgesPerNode;
            // Selects the experiment pairs that contribute residuals: all pairs unless fast mode
            // thins them.
            List<Tuple<int, int>> expInd = GetIndexPairs(nexp, minEdgesPerNode, avEdgesPerNode, combinedData, mqpar, exInds, gpar.fastLfq);
            BasicLib.Util.Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "FitNonlin");
            double chisq;
            FitNonlin(normCoeffs, out chisq, indices, listInt.ToArray(), listInd.ToArray(), mqpar, nthreads, prefracMaxIntensity, redundantFiles, 1e-4, expInd);
            return normCoeffs;
        }

        private static int GetSubsetIndex(int[] fileInds, int ind)
        {
            return Array.BinarySearch(fileInds, ind);
        }

        /// <summary>
        /// Chooses the experiment pairs compared in the fit. Without fast mode, or with at most
        /// avEdgesPerNode + 1 experiments, every pair is used. Otherwise pairs are visited in the
        /// order counts.Order() gives for their shared peptide counts and removed one at a time. A
        /// removal is skipped if it would drop an endpoint below minEdgesPerNode neighbours or
        /// separate the two experiments. Removal stops once the target edge count is reached.
        /// </summary>
        private static List<Tuple<int, int>> GetIndexPairs(int nexp, int minEdgesPerNode, int avEdgesPerNode,
            CombinedData combinedData, BasicParams mqpar, IList<int[]> rawFileIndices, bool fastLfq)
        {
            if (!fastLfq || nexp <= avEdgesPerNode + 1)
                return GetIndexPairsComplete(nexp);
            int[][] peptideCounts = GetPepCounts(nexp, combinedData, mqpar, rawFileIndices);
            var counts = new List<int>();
            var edges = new List<Tuple<int, int>>();
            for (int i = 0; i < nexp; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    edges.Add(new Tuple<int, int>(i, j));
                    counts.Add(peptideCounts[i][j]);
                }
            }
            // counts and edges were filled in the same order, so the sort indices taken from
            // counts reorder edges consistently.
            int[] order = counts.Order();
            edges = edges.SubList(order);
            bool[][] keep = new bool[nexp][];
            for (int i = 0; i < nexp; i++)
            {
                keep[i] = new bool[i];
                for (int j = 0; j < i; j++)
                {
                    keep[i][j] = true;
                }
            }
            int nedges = nexp * (nexp - 1) / 2;
            // Target: the complete count minus the pair count of a complete graph on nexp -
            // avEdgesPerNode nodes. With 10 experiments and avEdgesPerNode 3: 45 - 7 * 6 / 2 = 24
            // pairs kept.
            int nedgesToKeep = nedges - (nexp - avEdgesPerNode) * (nexp - avEdgesPerNode - 1) / 2;
            foreach (var e in edges)
            {
                int i1 = e.Item1;
                int i2 = e.Item2;
                int nNeighbors1 = CountNeighbors(keep, i1);
                int nNeighbors2 = CountNeighbors(keep, i2);
                bool couldRemove = nNeighbors1 > minEdgesPerNode && nNeighbors2 > minEdgesPerNode;
                // try removing edge
                keep[i1][i2] = false;
                // The edge is cleared first so IsDisconnected searches the graph without it, and
                // it is restored when removal is not allowed; nedges only counts removals that
                // stay.
                bool makesDisconnected = !couldRemove || IsDisconnected(keep, i1, i2);
                if (makesDisconnected)
                    keep[i1][i2] = true;
                else
                    nedges--;
                if (nedges <= nedgesToKeep)
                    break;
            }
            var res = new List<Tuple<int, int>>();
            for (int i = 0; i < nexp; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    if (keep[i][j])
                        res.Add(new Tuple<int, int>(i, j));
                }
            }
            return res;
        }

        /// <summary>
        /// Depth-first search from i1 over kept edges. Returns false as soon as i2 is reached and
        /// true when the reachable set is used up without reaching it.
        /// </summary>
        private static bool IsDisconnected(IList<bool[]> keep, int i1, int i2)
        {
            var cluster = new HashSet<int>();
            var candidates = new Stack<int>();
            candidates.Push(i1);
            while (candidates.Count > 0)
            {
                int current = candidates.Pop();
                if (current == i2)
                    return false;
                cluster.Add(current);
                var neighbors = GetNeighbors(keep, cluster, candidates, current);
                foreach (var n in neighbors)
                {
                    if (n == i2) return false;
                    candidates.Push(n);
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the lower-triangular table: links of node current to smaller nodes sit in its own
        /// row, links to larger nodes in column current of the later rows.
        /// </summary>
        private static int CountNeighbors(IList<bool[]> keep, int current)
        {
            int nNeighbors = 0;
            for (int i = 0; i < current; i++)
            {
                if (keep[current][i]) nNeighbors++;
            }
            for (int i = current + 1; i < keep.Count; i++)
            {
                if (keep[i][current]) nNeighbors++;
            }
            return nNeighbors;
        }

        /// <summary>
        /// Same scan as CountNeighbors, but returns only nodes neither visited nor already waiting
        /// on the stack, so no node is pushed twice.
        /// </summary>
        private static IEnumerable<int> GetNeighbors(IList<bool[]> keep, ICollection<int> cluster, Stack<int> candidates, int current)
        {
            List<int> neighbors = new List<int>();
            for (int i = 0; i < current; i++)
            {
                if (!keep[current][i]) continue;
                if (!cluster.Contains(i) && !candidates.Contains(i))
                    neighbors.Add(i);
            }
            for (int i = current + 1; i < keep.Count; i++)
            {
                if (!keep[i][current]) continue;
                if (!cluster.Contains(i) && !candidates.Contains(i))
                    neighbors.Add(i);
            }
            return neighbors;
        }

        /// <summary>
        /// For each experiment pair counts the modified peptides with at least one multiplet
        /// evidence in both experiments, in the same lower-triangular layout as the edge list.
        /// </summary>
        private static int[][] GetPepCounts(int nexp, CombinedData combinedData, BasicParams mqpar, IList<int[]> rawFileIndices)
        {
            var peptideCounts = new int[nexp][];
            for (int i = 0; i < nexp; i++)
                peptideCounts[i] = new int[i];
            int nMods = combinedData.ModifiedPeptideCount;
            for (int i = 0; i < nMods; i++)
            {
                ModificationSpecificPeptide ip = combinedData.GetModifiedPeptideAt(i);
                MultipletEvidence[][] evs = GetEvidenceByFile(ip, combinedData, mqpar);
                var has = new bool[nexp];
                for (int j = 0; j < nexp; j++)
                {
                    MultipletEvidence[] mevCorrExps = ArrayUtils.Concat(evs.SubArray(rawFileIndices[j]));
                    has[j] = mevCorrExps.Length > 0;
                }
                for (int j = 0; j < nexp; j++)
                {
                    for (int k = 0; k < j; k++)
                    {
                        if (has[j] && has[k])
                            peptideCounts[j][k]++;
                    }
                }
            }
            return peptideCounts;
        }

        /// <summary>
        /// Every pair (i, j) with j &lt; i, giving nexp (nexp - 1) / 2 pairs, for example 6 for 4
        /// experiments.
        /// </summary>
        private static List<Tuple<int, int>> GetIndexPairsComplete(int nexp)
        {
            var list = new List<Tuple<int, int>>();
            for (int i = 0; i < nexp; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    list.Add(new Tuple<int, int>(i, j));
                }
            }
            return list;
        }

        /// <summary>
        /// Groups the evidences of the peptide by raw file
        /// </summary>
        private static MultipletEvidence[][] GetEvidenceByFile(
            ModificationSpecificPeptide ip, CombinedData combinedData, BasicParams mqpar)
        {
            // Buckets exist for every raw file in the parameters, not just the LFQ subset, so
            // RawFileIndex can index them directly; callers pick an experiment's files with
            // SubArray.
            var evidences = new List<MultipletEvidence>[mqpar.FilePaths.Length];
            for (int i = 0; i < evidences.Length; i++)
                evidences[i] = new List<MultipletEvidence>();
            MultipletEvidence[] mevs = ip.GetMultipletEvidence(combinedData);
            foreach (MultipletEvidence mev in mevs)
            {
                evidences[mev.RawFileIndex].Add(mev);
            }
            var evidenceArr = new MultipletEvidence[evidences.Length][];
            for (int i = 0; i < evidences.Length; i++)
                evidenceArr[i] = evidences[i].ToArray();
            return evidenceArr;
        }

        /// <summary>
        /// Groups all raw files by (fraction, experiment). For each group with more than one file,
        /// returns every pair of their positions in the sorted LFQ subset, skipping files outside
        /// it. Files enter each group in ascending index order, so the first item of each pair is
        /// the later subset position.
        /// </summary>
        private static Tuple<int, int>[] GetRedundantFiles(BasicParams mqpar, int[] fileInds)
        {
            var indHash = new Dictionary<Tuple<short, string>, List<int>>();
            for (int i = 0; i < mqpar.FileCount; i++)
            {
                var tup = new Tuple<short, string>(mqpar.Fractions[i], mqpar.Experiments[i]);
                if (!indHash.ContainsKey(tup))
                {
                    indHash.Add(tup, new List<int>());
                }
                indHash[tup].Add(i);
            }
            var indicesList = new List<Tuple<int, int>>();
            foreach (var list in indHash.Values.Where(w => w.Count > 1))
            {
                for (int i = 0; i < list.Count; i++)
                {
                    // Both searches need fileInds sorted ascending; they turn raw file indices
                    // into subset positions.
                    int ii = Array.BinarySearch(fileInds, list[i]);
                    if (ii < 0) continue;
                    for (int j = 0; j < i; j++)
                    {
                        int ij = Array.BinarySearch(fileInds, list[j]);
                        if (ij < 0) continue;
                        indicesList.Add(new Tuple<int, int>(ii, ij));
                    }
                }
            }
            return indicesList.ToArray();
        }

        /// <summary>
        /// Levenberg–Marquardt fit that updates normCoeffs in place. The first Mrqmin call, with
        /// alamda -1, computes the starting curvature, gradient and chi-square. Further calls run
        /// until the damping leaves the range 1e-20 to 1e20 or 100 iterations pass. A last call
        /// with alamda 0 only computes the covariance.
        /// </summary>
        private static void FitNonlin(double[] normCoeffs, out double chisq, int[,][] indices, IList<double> intensities,
            IList<int> rawFileIds, BasicParams mqpar, int nthreads, bool prefracMaxIntensity,
            Tuple<int, int>[] redundantFileInds, double redundantFilesFactor, IList<Tuple<int, int>> expInd)
        {
            int ma = normCoeffs.Length;
            double[,] covar = new double[ma, ma];
            double[,] alpha = new double[ma, ma];
            double alamda = -1;
            double ochisq = 0;
            double[] atry = new double[ma];
            double[] beta = new double[ma];
            double[] da = new double[ma];
            double[,] oneda = new double[ma, 1];
            try
            {
                Mrqmin(normCoeffs, ma, covar, alpha, out chisq, ref alamda, ref ochisq, oneda, atry, beta, da,
                    indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
            }
            catch (Exception e)
            {
                // If the first call throws, the first coefficient whose gradient entry is zero is
                // reported as a file that could not be normalized; the offset of one reflects that
                // position 0 has no coefficient. If there is no such coefficient, the original
                // exception is rethrown.
                for (int i = 0; i < oneda.GetLength(0); i++)
                {
                    if (oneda[i, 0] == 0)
                    {
                        int ind = i + 1;
                        // The message box appears only in non-cluster builds; the exception is
                        // thrown either way.
                        if (!BuildType.clusterVersion)
                            System.Windows.Forms.MessageBox.Show(
                                "There are problems with normalizing file " + mqpar.GetFileName(ind));
                        throw new Exception("There are problems with normalizing file " + mqpar.GetFileName(ind), e);
                    }
                }
                throw;
            }
            // The damping becomes extreme after long runs of successes or of failures, which ends
            // the loop, as does the cap of 100 iterations.
            int count = 0;
            while (alamda > 1e-20 && alamda < 1e20 && count < 100)
            {
                Mrqmin(normCoeffs, ma, covar, alpha, out chisq, ref alamda, ref ochisq, oneda, atry, beta,
                da, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
                count++;
            }
            alamda = 0;
            Mrqmin(normCoeffs, ma, covar, alpha, out chisq, ref alamda, ref ochisq, oneda, atry, beta, da,
                indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
        }

        /// <summary>
        /// Performs one damped step. The curvature matrix alpha, with its diagonal multiplied by 1
        /// + alamda, is solved against beta by Gaussj; the step is read from oneda. If the trial
        /// chi-square is lower, alamda drops tenfold and the trial coefficients, curvature and
        /// gradient become current. Otherwise alamda grows tenfold and the coefficients stay.
        /// Example: starting at 0.001, two successes give 1e-5.
        /// </summary>
        private static void Mrqmin(double[] normCoeffs, int ma, double[,] covar, double[,] alpha, out double chisq,
            ref double alamda, ref double ochisq, double[,] oneda, double[] atry, IList<double> beta, IList<double> da,
            int[,][] indices, IList<double> intensities, IList<int> rawFileIds, int nthreads,
            bool prefracMaxIntensity, Tuple<int, int>[] redundantFileInds, double redundantFilesFactor, IList<Tuple<int, int>> expInd)
        {
            if (alamda < 0)
            {
                alamda = 0.001;
                if (nthreads > 1)
                    MrqcofMulti(normCoeffs, ma, alpha, beta, out ochisq, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
                else
                    Mrqcof(normCoeffs, alpha, beta, out ochisq, indices, intensities, rawFileIds, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
                chisq = ochisq;
                for (int i = 0; i < ma; i++)
                {
                    atry[i] = normCoeffs[i];
                }
            }
            for (int i = 0; i < ma; i++)
                for (int j = 0; j < ma; j++)
                    covar[i, j] = alpha[i, j];
            for (int i = 0; i < ma; i++)
            {
                covar[i, i] = alpha[i, i] * (1 + alamda);
                oneda[i, 0] = beta[i];
            }
            NumUtils.Gaussj(covar, ma, oneda, 1);
            for (int i = 0; i < ma; i++)
            {
                da[i] = oneda[i, 0];
            }
            // With alamda 0 the diagonal is undamped and no step is taken; Covsrt is applied to
            // covar and the method returns.
            if (alamda == 0)
            {
                NumUtils.Covsrt(covar);
                chisq = ochisq;
                return;
            }

            for (int i = 0; i < ma; i++)
                atry[i] = normCoeffs[i] + da[i];
            // covar and da serve as storage for the trial curvature and gradient, which is why
            // they are copied into alpha and beta when the step is accepted.
            if (nthreads > 1)
                MrqcofMulti(atry, ma, covar, da, out chisq, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
            else
                Mrqcof(atry, covar, da, out chisq, indices, intensities, rawFileIds, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
            if (chisq < ochisq)
            {
                alamda *= 0.1;
                ochisq = chisq;
                for (int i = 0; i < ma; i++)
                {
                    for (int j = 0; j < ma; j++)
                        alpha[i, j] = covar[i, j];
                    beta[i] = da[i];
                    normCoeffs[i] = atry[i];
                }
            }
            else
            {
                alamda *= 10;
                chisq = ochisq;
            }

        }

        /// <summary>
        /// Builds the normal equations of the fit. For each modified peptide and each chosen
        /// experiment pair where it has evidence in both, the residual is the log ratio of the two
        /// normalized experiment intensities, with target 0; chisq sums the squares. Its derivative
        /// per coefficient is (dI1/da) / I1 - (dI2/da) / I2, taken from dida and dida2. alpha
        /// gathers products of derivatives in its lower triangle and beta subtracts residual times
        /// derivative.
        /// </summary>
        private static void Mrqcof(double[] normCoeffs, double[,] alpha, IList<double> beta, out double chisq,
            int[,][] indices, IList<double> intensities, IList<int> rawFileIds, bool prefracMaxIntensity,
            IEnumerable<Tuple<int, int>> redundantFileInds, double redundantFilesFactor, IList<Tuple<int, int>> expInd)
        {
            int ma = normCoeffs.Length;
            for (int j = 0; j < ma; j++)
            {
                for (int k = 0; k <= j; k++)
                    alpha[j, k] = 0;
                beta[j] = 0;
            }
            chisq = 0;
            int mnp = indices.GetLength(0);
            // The coefficients are on a log scale; exponentiating once here avoids doing it per
            // evidence.
            double[] norm = Exp(normCoeffs);
            for (int mp = 0; mp < mnp; mp++)
                foreach (Tuple<int, int> tuple in expInd)
                {
                    int rawFile1 = tuple.Item1;
                    int rawFile2 = tuple.Item2;
                    if (indices[mp, rawFile1].Length == 0 || indices[mp, rawFile2].Length == 0)
                        continue;
                    double[] dyda = new double[ma];
                    double[] dida = new double[ma];
                    double[] dida2 = new double[ma];
                    double dum1 = GetMpIntensity(indices[mp, rawFile1], intensities, rawFileIds, norm, dida, prefracMaxIntensity);
                    double dum2 = GetMpIntensity(indices[mp, rawFile2], intensities, rawFileIds, norm, dida2, prefracMaxIntensity);
                    for (int i = 0; i < ma; i++)
                    {
                        dyda[i] = dida[i] / dum1 - dida2[i] / dum2;
                    }
                    // Example: normalized intensities 200 and 100 give ymod = ln 2, about 0.693,
                    // which adds about 0.48 to chisq.
                    double ymod = Math.Log(dum1 / dum2);
                    for (int i = 0; i < ma; i++)
                    {
                        double wt = dyda[i];
                        for (int j = 0; j <= i; j++)
                        {
                            alpha[i, j] += wt * dyda[j];
                        }
                        beta[i] -= ymod * wt;
                    }
                    chisq += ymod * ymod;
                }
            // Penalty terms for files sharing fraction and experiment: each adds a residual of
            // redundantFilesFactor times the difference of their coefficients, with derivatives of
            // plus and minus the factor. For the subset's first file, which has no coefficient, a
            // constant enters the residual and no derivative is set.
            foreach (Tuple<int, int> ind in redundantFileInds)
            {
                int ind1 = ind.Item1;
                int ind2 = ind.Item2;
                double[] dyda = new double[ma];
                double ymod = 0;
                if (ind1 > 0)
                {
                    ymod += normCoeffs[ind1 - 1] * redundantFilesFactor;
                    dyda[ind1 - 1] = redundantFilesFactor;
                }
                else ymod += redundantFilesFactor;
                if (ind2 > 0)
                {
                    ymod -= normCoeffs[ind2 - 1] * redundantFilesFactor;
                    dyda[ind2 - 1] = -redundantFilesFactor;
                }
                else ymod -= redundantFilesFactor;
                for (int i = 0; i < ma; i++)
                {
                    double wt = dyda[i];
                    for (int j = 0; j <= i; j++)
                    {
                        alpha[i, j] += wt * dyda[j];
                    }
                    beta[i] -= ymod * wt;
                }
                chisq += ymod * ymod;
            }
            // Only the lower triangle was accumulated; mirroring it gives Gaussj a full symmetric
            // matrix.
            for (int j = 1; j < ma; j++)
                for (int k = 0; k < j; k++)
                    alpha[k, j] = alpha[j, k];
        }

        /// <summary>
        /// Parallel version of Mrqcof. Modified peptides are split into contiguous ranges, one per
        /// thread, and each thread accumulates into its own alpha, beta and chisq, which are summed
        /// after every thread has joined. The redundant-file terms and the mirroring then run once
        /// on the sums.
        /// </summary>
        private static void MrqcofMulti(double[] normCoeffs, int ma, double[,] alpha, IList<double> beta, out double chisq,
            int[,][] indices, IList<double> intensities, IList<int> rawFileIds, int nthreads, bool prefracMaxIntensity,
            IEnumerable<Tuple<int, int>> redundantFileInds, double redundantFilesFactor, IList<Tuple<int, int>> expInd)
        {
            for (int j = 0; j < ma; j++)
            {
                for (int k = 0; k <= j; k++)
                    alpha[j, k] = 0;
                beta[j] = 0;
            }
            chisq = 0;
            int mnp = indices.GetLength(0);
            // Never more threads than peptides. Range bounds are rounded: 10 peptides on 4 threads
            // give bounds 0, 2, 5, 8 and 10, with halves rounded to even.
            nthreads = Math.Min(nthreads, mnp);
            int[] inds = new int[nthreads + 1];
            for (int i = 0; i < nthreads + 1; i++)
            {
                inds[i] = (int)Math.Round((double)i / nthreads * mnp);
            }
            double[][,] alphaX = new double[nthreads][,];
            double[][] betaX = new double[nthreads][];
            double[] chisqX = new double[nthreads];
            for (int i = 0; i < nthreads; i++)
            {
                alphaX[i] = new double[ma, ma];
                betaX[i] = new double[ma];
            }
            var threads = new Thread[nthreads];
            double[] expNorm = Exp(normCoeffs);
            for (int i0 = 0; i0 < nthreads; i0++)
            {
                // The loop variable is copied so each lambda captures its own thread index;
                // without the copy a thread could read a later value of i0.
                int index = i0;
                threads[index] = new Thread(() => chisqX[index] = MrqcofCalc(expNorm, ma, alphaX[index], betaX[index],
                    indices, intensities, rawFileIds, inds[index], inds[index + 1], prefracMaxIntensity, expInd));
                threads[index].Start();
            }
            for (int i = 0; i < nthreads; i++)
                threads[i].Join();

            for (int i = 0; i < nthreads; i++)
            {
                for (int j = 0; j < ma; j++)
                {
                    for (int k = 0; k <= j; k++)
                        alpha[j, k] += alphaX[i][j, k];
                    beta[j] += betaX[i][j];
                }
                chisq += chisqX[i];
            }
            foreach (Tuple<int, int> ind in redundantFileInds)
            {
                int ind1 = ind.Item1;
                int ind2 = ind.Item2;
                double[] dyda = new double[ma];
                double ymod = 0;
                if (ind1 > 0)
                {
                    ymod += normCoeffs[ind1 - 1] * redundantFilesFactor;
                    dyda[ind1 - 1] = redundantFilesFactor;
                }
                else ymod += redundantFilesFactor;
                if (ind2 > 0)
                {
                    ymod -= normCoeffs[ind2 - 1] * redundantFilesFactor;
                    dyda[ind2 - 1] = -redundantFilesFactor;
                }
                else ymod -= redundantFilesFactor;
                for (int i = 0; i < ma; i++)
                {
                    double wt = dyda[i];
                    for (int j = 0; j <= i; j++)
                        alpha[i, j] += wt * dyda[j];
                    beta[i] -= ymod * wt;
                }
                chisq += ymod * ymod;
            }
            for (int j = 1; j < ma; j++)
                for (int k = 0; k < j; k++)
                    alpha[k, j] = alpha[j, k];
        }

        /// <summary>
        /// Runs Mrqcof's per-peptide loop for peptides from mpMin up to but excluding mpMax,
        /// writing into the caller's thread-private alpha and beta and returning that range's
        /// chi-square.
        /// </summary>
        private static double MrqcofCalc(IList<double> expNorm, int ma, double[,] alpha, IList<double> beta,
            int[,][] indices, IList<double> intensities, IList<int> rawFileIds, int mpMin, int mpMax, bool prefracMaxIntensity,
            IList<Tuple<int, int>> expInd)
        {
            double chisq = 0;
            for (int mp = mpMin; mp < mpMax; mp++)
                foreach (Tuple<int, int> tuple in expInd)
                {
                    int rawFile1 = tuple.Item1;
                    int rawFile2 = tuple.Item2;
                    if (indices[mp, rawFile1].Length == 0 || indices[mp, rawFile2].Length == 0)
                        continue;
                    double[] dyda = new double[ma];
                    double[] dida = new double[ma];
                    double[] dida2 = new double[ma];
                    double dum1 = GetMpIntensity(indices[mp, rawFile1], intensities, rawFileIds, expNorm, dida, prefracMaxIntensity);
                    double dum2 = GetMpIntensity(indices[mp, rawFile2], intensities, rawFileIds, expNorm, dida2, prefracMaxIntensity);
                    for (int i = 0; i < ma; i++)
                    {
                        dyda[i] = dida[i] / dum1 - dida2[i] / dum2;
                    }
                    double ymod = Math.Log(dum1 / dum2);
                    for (int i = 0; i < ma; i++)
                    {
                        double wt = dyda[i];
                        for (int j = 0; j <= i; j++)
                            alpha[i, j] += wt * dyda[j];
                        beta[i] -= ymod * wt;
                    }
                    chisq += ymod * ymod;
                }
            return chisq;
        }

        public static double[] Exp(double[] x)
        {
            int n = x.Length;
            double[] result = new double[n];
            for (int i = 0; i < n; i++)
                result[i] = Math.Exp(x[i]);
            return result;
        }

        /// <summary>
        /// Like CalcIntensityFit without the intensity correction: scales each intensity by exp of
        /// its file's coefficient, with position 0 and negative positions unscaled, and returns the
        /// maximum or the sum.
        /// </summary>
        private static double CalcIntensity(IList<double> intensities, IList<int> fileIndices,
            IList<double> norm, bool prefracMaxIntensity)
        {
            double max = 0;
            double sum = 0;
            for (int i = 0; i < intensities.Count; i++)
            {
                double intensity = intensities[i];
                int fi = fileIndices[i];
                double ln = 0;
                if (fi > 0) ln = norm[fi - 1];
                double intensityNorm = Math.Exp(ln) * intensity;
                if (prefracMaxIntensity)
                {
                    if (intensityNorm > max) max = intensityNorm;
                }
                else
                {
                    sum += intensityNorm;
                }
            }
            return prefracMaxIntensity ? max : sum;
        }

        /// <summary>
        /// Median of the logs of the non-NaN ratios, back-transformed; NaN when none remains.
        /// </summary>
        private static double CalcRatio(IEnumerable<double> ratios)
        {
            List<double> r = new List<double>();
            foreach (double ratio in ratios)
                if (!double.IsNaN(ratio))
                    r.Add(Math.Log(ratio));
            return r.Count == 0 ? double.NaN : Math.Exp(r.ToArray().Median());
        }

        /// <summary>
        /// Matches the evidence of two experiments on (peptide id, charge). Keys found on both
        /// sides become aligned groups in intJ and intK with their file positions, and their number
        /// is returned. Keys found on one side only become groups in intJu or intKu. With
        /// requireMsms, a key is dropped entirely unless some evidence on either side has MS/MS.
        /// </summary>
        private static int GetCommonIntensities(IList<double> int1, IList<int> fileInd1, IList<bool> hasMsms1,
            IList<double> int2, IList<int> fileInd2, IList<bool> hasMsms2, IList<int> pepIds1, IList<int> pepIds2,
            IList<int> charges1, IList<int> charges2, out double[][] intJ, out int[][] fileIndJ, out double[][] intK, out int[][] fileIndK,
            out double[][] intJu, out int[][] fileIndJu, out double[][] intKu, out int[][] fileIndKu, bool requireMsms)
        {
            PairC<int, int>[] pepIdsu = GetAllPairs(pepIds1, pepIds2, charges1, charges2);

            var pep1inds = new List<int>[pepIdsu.Length];
            var pep2inds = new List<int>[pepIdsu.Length];
            bool[] hasMsms = new bool[pepIdsu.Length];
            for (int j = 0; j < pepIdsu.Length; j++)
            {
                pep1inds[j] = new List<int>();
                pep2inds[j] = new List<int>();
            }
            for (int i = 0; i < pepIds1.Count; i++)
            {
                // Array.BinarySearch needs pepIdsu sorted; every key is found because pepIdsu was
                // built from both lists.
                int ind1 = Array.BinarySearch(pepIdsu, new PairC<int, int>(pepIds1[i], charges1[i]));
                pep1inds[ind1].Add(i);
                if (hasMsms1[i])
                    hasMsms[ind1] = true;
            }
            for (int i = 0; i < pepIds2.Count; i++)
            {
                int ind2 = Array.BinarySearch(pepIdsu, new PairC<int, int>(pepIds2[i], charges2[i]));
                pep2inds[ind2].Add(i);
                if (hasMsms2[i])
                    hasMsms[ind2] = true;
            }
            var inds1 = new List<int[]>();
            var inds2 = new List<int[]>();
            var indsu1 = new List<int[]>();
            var indsu2 = new List<int[]>();
            int c = 0;
            for (int i = 0; i < pepIdsu.Length; i++)
            {
                if (requireMsms && !hasMsms[i]) continue;
                if (pep1inds[i].Count > 0 && pep2inds[i].Count > 0)
                {
                    c++;
                    inds1.Add(pep1inds[i].ToArray());
                    inds2.Add(pep2inds[i].ToArray());
                }
                else
                {
                    if (pep1inds[i].Count > 0)
                        indsu1.Add(pep1inds[i].ToArray());
                    if (pep2inds[i].Count > 0)
                        indsu2.Add(pep2inds[i].ToArray());
                }
            }
            intJ = new double[inds1.Count][];
            fileIndJ = new int[inds1.Count][];
            intK = new double[inds1.Count][];
            fileIndK = new int[inds1.Count][];
            for (int i = 0; i < inds1.Count; i++)
            {
                intJ[i] = int1.SubArray(inds1[i]);
                intK[i] = int2.SubArray(inds2[i]);
                fileIndJ[i] = fileInd1.SubArray(inds1[i]);
                fileIndK[i] = fileInd2.SubArray(inds2[i]);
            }

            intJu = new double[indsu1.Count][];
            fileIndJu = new int[indsu1.Count][];
            for (int i = 0; i < indsu1.Count; i++)
            {
                intJu[i] = int1.SubArray(indsu1[i]);
                fileIndJu[i] = fileInd1.SubArray(indsu1[i]);
            }

            intKu = new double[indsu2.Count][];
            fileIndKu = new int[indsu2.Count][];
            for (int i = 0; i < indsu2.Count; i++)
            {
                intKu[i] = int2.SubArray(indsu2[i]);
                fileIndKu[i] = fileInd2.SubArray(indsu2[i]);
            }
            return c;
        }

        /// <summary>
        /// Concatenates the pep-Ids of each list and returns all unique combinations of pepId + charge
        /// </summary>
        private static PairC<int, int>[] GetAllPairs(IList<int> pepIds1, IList<int> pepIds2, IList<int> charges1, IList<int> charges2)
        {
            var pepIds = new List<PairC<int, int>>();
            for (int i = 0; i < pepIds1.Count; i++)
            {
                pepIds.Add(new PairC<int, int>(pepIds1[i], charges1[i]));
            }
            for (int i = 0; i < pepIds2.Count; i++)
            {
                pepIds.Add(new PairC<int, int>(pepIds2[i], charges2[i]));
            }
            // Duplicates are removed by UniqueValues; the caller searches the result with
            // Array.BinarySearch.
            return pepIds.UniqueValues();
        }

        /// <summary>
        /// Hybrid counterpart keyed by peptide id alone, without charge. It also returns the ratio
        /// groups of each side and, per shared peptide, a combined pep2 value.
        /// </summary>
        private static int GetCommonIntensitiesHybrid(IList<double> int1, IList<double> ratio1, IList<int> fileInd1, IList<bool> hasMsms1, IList<double> pep21,
            IList<double> int2, IList<double> ratio2, IList<int> fileInd2, IList<bool> hasMsms2, IList<double> pep22,
            IList<int> pepIds1, IList<int> pepIds2, out double[][] intJ, out double[][] ratioJ, out int[][] fileIndJ,
            out double[][] intK, out double[][] ratioK, out int[][] fileIndK, out double[] commonPep,
            out double[][] intJu, out int[][] fileIndJu, out double[][] intKu, out int[][] fileIndKu, bool requireMsms)
        {
            int[] pepIdsu = pepIds1.Concat(pepIds2).ToArray().UniqueValues();

            var pep1inds = new List<int>[pepIdsu.Length];
            var pep2inds = new List<int>[pepIdsu.Length];
            bool[] hasMsms = new bool[pepIdsu.Length];
            for (int j = 0; j < pepIdsu.Length; j++)
            {
                pep1inds[j] = new List<int>();
                pep2inds[j] = new List<int>();
            }
            for (int i = 0; i < pepIds1.Count; i++)
            {
                int ind1 = Array.BinarySearch(pepIdsu, pepIds1[i]);
                pep1inds[ind1].Add(i);
                if (hasMsms1[i])
                    hasMsms[ind1] = true;
            }
            for (int i = 0; i < pepIds2.Count; i++)
            {
                int ind2 = Array.BinarySearch(pepIdsu, pepIds2[i]);
                pep2inds[ind2].Add(i);
                if (hasMsms2[i])
                    hasMsms[ind2] = true;
            }
            var inds1 = new List<int[]>();
            var inds2 = new List<int[]>();
            var indsu1 = new List<int[]>();
            var indsu2 = new List<int[]>();
            int c = 0;
            for (int i = 0; i < pepIdsu.Length; i++)
            {
                if (requireMsms && !hasMsms[i]) continue;
                if (pep1inds[i].Count > 0 && pep2inds[i].Count > 0)
                {
                    c++;
                    inds1.Add(pep1inds[i].ToArray());
                    inds2.Add(pep2inds[i].ToArray());
                }
                else
                {
                    if (pep1inds[i].Count > 0)
                        indsu1.Add(pep1inds[i].ToArray());
                    if (pep2inds[i].Count > 0)
                        indsu2.Add(pep2inds[i].ToArray());
                }
            }
            intJ = new double[inds1.Count][];
            ratioJ = new double[inds1.Count][];
            fileIndJ = new int[inds1.Count][];
            intK = new double[inds1.Count][];
            ratioK = new double[inds1.Count][];
            fileIndK = new int[inds1.Count][];
            commonPep = new double[inds1.Count];
            for (int i = 0; i < inds1.Count; i++)
            {
                intJ[i] = int1.SubArray(inds1[i]);
                intK[i] = int2.SubArray(inds2[i]);
                ratioJ[i] = ratio1.SubArray(inds1[i]);
                ratioK[i] = ratio2.SubArray(inds2[i]);
                fileIndJ[i] = fileInd1.SubArray(inds1[i]);
                fileIndK[i] = fileInd2.SubArray(inds2[i]);
                double[] pep1 = pep21.SubArray(inds1[i]);
                double[] pep2 = pep22.SubArray(inds2[i]);
                // The shared peptide's value is the smallest pep2 among all its evidence in either
                // experiment.
                commonPep[i] = Math.Min(pep1.Min(), pep2.Min());
            }

            intJu = new double[indsu1.Count][];
            fileIndJu = new int[indsu1.Count][];
            for (int i = 0; i < indsu1.Count; i++)
            {
                intJu[i] = int1.SubArray(indsu1[i]);
                fileIndJu[i] = fileInd1.SubArray(indsu1[i]);
            }

            intKu = new double[indsu2.Count][];
            fileIndKu = new int[indsu2.Count][];
            for (int i = 0; i < indsu2.Count; i++)
            {
                intKu[i] = int2.SubArray(indsu2[i]);
                fileIndKu[i] = fileInd2.SubArray(indsu2[i]);
            }
            return c;
        }

        /// <summary>
        /// Combines the evidence at the given positions into one normalized intensity and adds its
        /// derivatives to dida. In max mode only the evidence with the highest normalized intensity
        /// counts, so only its file gets a derivative. In sum mode each evidence adds
        /// exp(coefficient) times intensity to both the result and its file's derivative. Position
        /// 0 uses factor 1 and gets no derivative. In max mode the list must not be empty; the
        /// callers skip empty lists.
        /// </summary>
        private static double GetMpIntensity(IEnumerable<int> ind, IList<double> intensities,
            IList<int> rawFileIds, IList<double> expNorm, IList<double> dida, bool prefracMaxIntensity)
        {
            if (prefracMaxIntensity)
            {
                int maxInd = -1;
                double max = double.MinValue;
                foreach (int i in ind)
                {
                    int fileInd = rawFileIds[i];
                    double intensity = intensities[i];
                    double ln1 = 1;
                    if (fileInd > 0) ln1 = expNorm[fileInd - 1];
                    double inen = ln1 * intensity;
                    if (inen > max)
                    {
                        max = inen;
                        maxInd = i;
                    }
                }
                double result = 0d;
                int maxFileInd = rawFileIds[maxInd];
                double maxIntensity = intensities[maxInd];
                double ln = 1;
                if (maxFileInd > 0)
                {
                    ln = expNorm[maxFileInd - 1];
                    dida[maxFileInd - 1] += ln * maxIntensity;
                }
                result += ln * maxIntensity;
                return result;
            }
            else
            {
                double result = 0d;
                foreach (int i in ind)
                {
                    int fileInd = rawFileIds[i];
                    double intensity = intensities[i];
                    double ln = 1;
                    if (fileInd > 0)
                    {
                        ln = expNorm[fileInd - 1];
                        dida[fileInd - 1] += ln * intensity;
                    }
                    result += ln * intensity;
                }
                return result;
            }
        }

        /// <summary>
        /// Pairs of positions within the block, later position first, whose log ratio is not NaN.
        /// Positions, not experiment indices, are returned so the caller can address its per-block
        /// arrays.
        /// </summary>
        private static IEnumerable<int[]> GetIndices(IList<int> block, IList<double[]> lratios)
        {
            var indices = new List<int[]>();
            for (int i = 0; i < block.Count; i++)
            {
                for (int j = 0; j < i; j++)
                {
                    if (double.IsNaN(lratios[block[i]][block[j]]))
                        continue;
                    indices.Add(new[] { i, j });
                }
            }
            return indices.ToArray();
        }

        /// <summary>
        /// Splits the experiments into blocks that are connected by valid log ratios.
        /// </summary>
        /// <param name="lratios">The log ratios. If there is a non double value,
        /// then there are not enough evidences for determining the ratios.</param>
        /// <returns>The sorted experiment indices of each block.</returns>
        private static int[][] GetBlocks(IList<double[]> lratios)
        {
            // Repeatedly takes any unassigned experiment and collects its connected component, so
            // every experiment lands in exactly one block. Each block is sorted because
            // CalcResultIntensitiesWeights reads the triangular table in position order.
            var blocks = new List<int[]>();
            var indicesUsed = new HashSet<int>();
            for (int i = 0; i < lratios.Count; i++)
                indicesUsed.Add(i);
            while (indicesUsed.Count > 0)
            {
                int[] block = GetBlock(lratios, indicesUsed.GetAny());
                foreach (int i in block)
                    indicesUsed.Remove(i);
                Array.Sort(block);
                blocks.Add(block);
            }
            return blocks.ToArray();
        }

        /// <summary>
        /// Depth-first search from x. Two experiments are linked when their table entry, read from
        /// the row of the larger index, is not NaN.
        /// </summary>
        private static int[] GetBlock(IList<double[]> lratios, int x)
        {
            var cluster = new HashSet<int>();
            var candidates = new Stack<int>();
            cluster.Add(x);
            candidates.Push(x);
            while (candidates.Count > 0)
            {
                int current = candidates.Pop();
                for (int i = 0; i < lratios.Count; i++)
                {
                    if (i == current) continue;
                    double ratio = i < current ? lratios[current][i] : lratios[i][current];
                    if (double.IsNaN(ratio)) continue;
                    if (cluster.Contains(i)) continue;
                    cluster.Add(i);
                    candidates.Push(i);
                }
            }
            return cluster.ToArray();
        }
    }
}
