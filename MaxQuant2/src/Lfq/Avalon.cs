/*
 * Estimates an absolute abundance per protein group from peptide intensities, scaled so all groups
 * sum to 3e9. GetTrainingSet collects, for each protein group, the sequences and log intensities
 * of its group-unique peptides. GetAaInds picks which amino acids at the first and last positions
 * are common enough to become features, and CalcFeatures turns each sequence into a vector of
 * composition, terminal one-hot and length values. QuantifySvm learns per-peptide corrections
 * against iBAQ by support vector regression, QuantifyLinReg learns linear corrections that make
 * peptides of one group agree, and QuantifyEnhancedIbaq only rescales iBAQ values. Each entry
 * point stores its values as the AvalonResult of the combined data and writes them out.
 */
using System;
using System.Collections.Generic;
using BasicLib.Data;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Data;
using MsLib.Mol;
using SvmLib.Svm;
using static Utils.Num.NumUtil;

namespace MaxQuant2.Lfq
{
    public static class Avalon
    {
        private const string aminoAcids = "ARNDCEQGHILKMFPSTWYV"; //twenty different amino acids

        private static readonly Dictionary<char, int> indexOf = CreateMap(aminoAcids); //a map to store the indices of the amino acids

        /// <summary>
        /// Maps each character of the given string to its position, so with aminoAcids 'A' maps to
        /// 0 and 'V' to 19. Dictionary.Add throws on a repeated character, so the string must hold
        /// distinct letters.
        /// </summary>
        private static Dictionary<char, int> CreateMap(string aas)
        {
            Dictionary<char, int> map = new Dictionary<char, int>();
            for (int i = 0; i < aas.Length; i++)
            {
                map.Add(aas[i], i);
            }
            return map;
        }

        /// <summary>
        /// Runs the support vector regression variant with the same arguments.
        /// </summary>
        public static void Quantify(string mqparFile, string combinedFolder, bool runOnCluster)
        {
            QuantifySvm(mqparFile, combinedFolder, runOnCluster);
        }

        /// <summary>
        /// For each protein group, computes an iBAQ-style value from the first forward protein
        /// sequence and the group's peptides. Groups with no such sequence are left at 0, and then
        /// all values are rescaled to a total of 3e9 and written out.
        /// </summary>
        public static void QuantifyEnhancedIbaq(string mqparFile, string combinedFolder, bool runOnCluster)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData cdata = new CombinedData(combinedFolder);
            IbaqResult ibaqResult = cdata.IbaqResult;
            string tempFolder = mqpar.GetMainTempFolder();
            // When running on a cluster with a main temp folder, the protein set is loaded from
            // its "ps" subfolder; otherwise it comes from the parameters.
            ProteinSet proteinSet = tempFolder != null && runOnCluster ? new ProteinSet(tempFolder + "\\ps") : mqpar.GetProteinSet();
            double[] result = new double[cdata.ProteinGroupCount];
            for (int pgind = 0; pgind < cdata.ProteinGroupCount; pgind++)
            {
                ProteinGroup protGroup = cdata.GetProteinGroupAt(pgind);
                Dictionary<int, IdentifiedPeptide> id2Pep = protGroup.GetPeptideMap(cdata.GetPeptides());
                string sequence;
                if ((sequence = protGroup.GetFirstForwardProteinSequence(proteinSet)) == null)
                {
                    continue;
                }
                Dictionary<EquatableArray<String>, Int32> peptideCountMap = Ibaq.GetIbaqPeptideCount(sequence, cdata, mqpar);
                Int32 pepCount = -1;
                EquatableArray<String> enzyme = Ibaq.GetEnzyme(mqpar);
                // Without an enzyme, -1 is passed as the peptide count. With one, the indexer
                // needs the map to hold a count for it and throws KeyNotFoundException otherwise.
                if (enzyme != null)
                {
                    pepCount = peptideCountMap[enzyme];
                }
                double avalon = protGroup.GetIbaq(cdata, 0, pepCount, ibaqResult.IbaqA, ibaqResult.IbaqB, mqpar.ibaqLogFit, // ibaq stuff
                    mqpar, id2Pep, true);
                result[pgind] = avalon;
            }
            // Scaling each value by 3e9 over the sum makes the results add up to 3e9; values 1, 2
            // and 3 become 0.5e9, 1e9 and 1.5e9.
            double sum = ArrayUtils.Sum(result);
            for (int i = 0; i < result.Length; i++)
            {
                result[i] *= 3e9 / sum;
            }
            cdata.AvalonResult = new AvalonResult(result);
            cdata.WriteAquarel();
        }

        /// <summary>
        /// Learns, with epsilon support vector regression, how far each peptide's log intensity
        /// lies below its protein group's log iBAQ as a function of its sequence features. Each
        /// group is then estimated as the exponential of the median of its corrected peptide log
        /// intensities. Groups absent from the training set, or with fewer than 3 peptides, get 0.
        /// </summary>
        public static void QuantifySvm(string mqparFile, string combinedFolder, bool runOnCluster)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData cdata = new CombinedData(combinedFolder);
            int[] pgInds;
            // Each row of td holds (sequence, log intensity) pairs for one protein group, and
            // pgInds gives that row's protein group index. Rows and pgInds stay aligned through
            // every later loop.
            Tuple<string, double>[][] td = GetTrainingSet(mqpar, cdata, out pgInds);

            IbaqResult ibaqResult = cdata.IbaqResult;

            int[][] validCtermAaInds, validNtermAaInds;
            // Keeps the first 2 and last 3 residue positions, and at each position only the amino
            // acids seen there in at least 10 training peptides.
            GetAaInds(out validNtermAaInds, out validCtermAaInds, td, 2, 3, 10);

            // With normalized counts, each vector holds 20 counts, 20 fractions, the terminal
            // one-hot entries and the length, and each keeps its log intensity as Item2.
            Tuple<double[], double>[][] trainingSet = CalcFeatures(td, validNtermAaInds, validCtermAaInds, true);

            string tempFolder = mqpar.GetMainTempFolder();
            ProteinSet proteinSet = tempFolder != null && runOnCluster ? new ProteinSet(tempFolder + "\\ps") : mqpar.GetProteinSet();

            List<double> y = new List<double>();
            List<double[]> x = new List<double[]>();

            for (int i = 0; i < trainingSet.Length; i++)
            {
                Tuple<double[], double>[] pepTest = trainingSet[i];
                // Only groups with at least 5 peptides supply training samples, while the
                // prediction loop below accepts groups with 3 or more.
                if (pepTest.Length < 5)
                {
                    continue;
                }
                int protInd = pgInds[i];
                ProteinGroup protGroup = cdata.GetProteinGroupAt(protInd);
                Dictionary<int, IdentifiedPeptide> id2Pep = protGroup.GetPeptideMap(cdata.GetPeptides());
                string sequence;
                if ((sequence = protGroup.GetFirstForwardProteinSequence(proteinSet)) == null)
                {
                    continue;
                }
                Dictionary<EquatableArray<String>, Int32> peptideCountMap = Ibaq.GetIbaqPeptideCount(sequence, cdata, mqpar);
                Int32 pepCount = -1;
                EquatableArray<String> enzyme = Ibaq.GetEnzyme(mqpar);
                if (enzyme != null)
                {
                    pepCount = peptideCountMap[enzyme];
                }
                double ibaq = protGroup.GetIbaq(cdata, 0, pepCount, ibaqResult.IbaqA, ibaqResult.IbaqB, mqpar.ibaqLogFit, // ibaq stuff
                    mqpar, id2Pep, true);
                // The logarithm needs a positive iBAQ, so groups with a zero or negative value
                // give no samples.
                if (ibaq <= 0.0)
                {
                    continue;
                }
                double logIbaq = Math.Log(ibaq);
                foreach (Tuple<double[], double> featureAndLogInt in pepTest)
                {
                    double[] features = featureAndLogInt.Item1;
                    double logInt = featureAndLogInt.Item2;
                    // The target is the log ratio of the group's iBAQ to the peptide intensity:
                    // with log iBAQ 12 and log intensity 10 the sample gets 2. Every peptide of a
                    // group shares the same logIbaq, so the model learns only the per-peptide
                    // offset.
                    double value = logIbaq - logInt;
                    x.Add(features);
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        throw new Exception("Invalid y value:" + value);
                    }
                    y.Add(value);
                }
            }

            // The targets are centered on their mean, and oyAv is added back to every prediction
            // below.
            double oyAv = ArrayUtils.Mean(y);
            for (int i = 0; i < y.Count; i++)
            {
                y[i] -= oyAv;
            }

            SvmParameter parameter = new SvmParameter { svmType = SvmType.EPSILON_SVR, kernelType = SvmKernelType.RBF, c = 100, gamma = 0.005 };
            // Above 4000 samples, a random permutation picks 4000 indices. The same indices subset
            // both x and y, so features and targets stay paired.
            if (x.Count > 4000)
            {
                Random2 random = new Random2();
                int[] rand = random.NextPermutation(x.Count);
                rand = ArrayUtils.SubArray(rand, 4000);
                x = ArrayUtils.SubList(x, rand);
                y = ArrayUtils.SubList(y, rand);
            }
            // The model is trained once on the pooled samples of all qualifying groups and then
            // applied to every group.
            SvmModel model = SvmMain.SvmTrain(new SvmProblem(x.ToArray(), y.ToArray()), parameter);
            double[] result = new double[trainingSet.Length];

            for (int i = 0; i < trainingSet.Length; i++)
            {
                Tuple<double[], double>[] pepTest = trainingSet[i];
                if (pepTest.Length < 3)
                {
                    continue;
                }
                List<double[]> predictors = new List<double[]>();
                foreach (Tuple<double[], double> pair in pepTest)
                {
                    double[] features = pair.Item1;
                    predictors.Add(features);
                }
                double[] preds = new double[predictors.Count];
                for (int j = 0; j < preds.Length; j++)
                {
                    double pred = SvmMain.SvmPredict(model, SvmNode.Convert(predictors[j]));
                    // Adding the predicted offset and the mean back to a peptide's log intensity
                    // estimates the group's log abundance: log intensity 10, prediction 0.5 and
                    // mean 2 give 12.5.
                    preds[j] = pepTest[j].Item2 + pred + oyAv;
                }

                // The median of the per-peptide estimates limits the pull of single outliers;
                // estimates 12, 12.5 and 13 give exp(12.5).
                result[i] = Math.Exp(ArrayUtils.Median(preds));
            }

            double sum = ArrayUtils.Sum(result);
            for (int i = 0; i < result.Length; i++)
            {
                result[i] *= 3e9 / sum;
            }
            // Result positions follow training-set rows, so pgInds scatters them back to protein
            // group indices, and every other group stays 0.
            double[] fullResult = new double[cdata.ProteinGroupCount];
            for (int i = 0; i < result.Length; i++)
            {
                fullResult[pgInds[i]] = result[i];
            }
            cdata.AvalonResult = new AvalonResult(fullResult);
            cdata.WriteAquarel();
        }

        /// <summary>
        /// Fits linear coefficients c so that each peptide's log intensity plus its features times
        /// c agrees across the peptides of the same protein group. Each group is then estimated as
        /// the exponential of the median of these corrected values, rescaled so all groups sum to
        /// 3e9.
        /// </summary>
        public static void QuantifyLinReg(string mqparFile, string combinedFolder)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            CombinedData cdata = new CombinedData(combinedFolder);
            int[] pgInds;
            Tuple<string, double>[][] td = GetTrainingSet(mqpar, cdata, out pgInds);

            int[][] validCtermAaInds, validNtermAaInds;
            // Uses 1 N-terminal and 2 C-terminal positions, each kept only for amino acids seen
            // there at least 10 times.
            GetAaInds(out validNtermAaInds, out validCtermAaInds, td, 1, 2, 10);

            // CalcNparam counts the composition and terminal entries but not the trailing length
            // value of each feature vector. The loops over k and l below therefore stop before it,
            // and the fit does not use length.
            int nparam = CalcNparam(validNtermAaInds, validCtermAaInds, false);
            Tuple<double[], double>[][] trainingSet = CalcFeatures(td, validNtermAaInds, validCtermAaInds, false);

            // covmat and cov2vec build the normal equations of a least squares problem summed over
            // ordered peptide pairs within each group. Minimizing the squared value of (li - lj) +
            // (fi - fj)·c and setting its gradient to zero gives covmat·c = cov2vec, with both
            // sides accumulated as below.
            double[,] covmat = new double[nparam, nparam];
            double[] cov2vec = new double[nparam];

            foreach (Tuple<double[], double>[] pepTest in trainingSet)
            {
                for (int i = 0; i < pepTest.Length; i++)
                {
                    double[] fi = pepTest[i].Item1;
                    double li = pepTest[i].Item2;
                    for (int j = 0; j < pepTest.Length; j++)
                    {
                        double[] fj = pepTest[j].Item1;
                        double lj = pepTest[j].Item2;
                        for (int k = 0; k < nparam; k++)
                        {
                            // Each pair term is divided by the group's peptide count, so larger
                            // groups, which have quadratically more pairs, weigh less per pair. A
                            // pair with i equal to j contributes zero.
                            cov2vec[k] -= (li - lj) * (fi[k] - fj[k]) / pepTest.Length;
                            for (int l = 0; l < nparam; l++)
                            {
                                covmat[k, l] += (fi[l] - fj[l]) * (fi[k] - fj[k]) / pepTest.Length;
                            }
                        }
                    }
                }
            }

            // The solution gives one coefficient for each counted feature.
            double[] coeffs = SolveLinearEquation(covmat, cov2vec);

            double[] result = new double[trainingSet.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Tuple<double[], double>[] pepTest = trainingSet[i];
                List<double> preds = new List<double>();
                for (int j = 0; j < pepTest.Length; j++)
                {
                    double[] features = trainingSet[i][j].Item1;
                    // The prediction starts from the peptide's own log intensity and adds the
                    // linear correction. Unlike QuantifySvm, every training-set group, each with
                    // at least 2 peptides, gets a value.
                    double pred = trainingSet[i][j].Item2;
                    for (int k = 0; k < coeffs.Length; k++)
                    {
                        pred += features[k] * coeffs[k];
                    }
                    preds.Add(pred);
                }
                result[i] = Math.Exp(ArrayUtils.Median(preds));
            }

            double sum = ArrayUtils.Sum(result);
            for (int i = 0; i < result.Length; i++)
            {
                result[i] *= 3e9 / sum;
            }
            double[] fullResult = new double[cdata.ProteinGroupCount];
            for (int i = 0; i < result.Length; i++)
            {
                fullResult[pgInds[i]] = result[i];
            }
            cdata.AvalonResult = new AvalonResult(fullResult);
            cdata.WriteAquarel();
        }

        /// <summary>
        /// Returns the indices of all entries when there are no more than n. Otherwise it returns
        /// the indices of the n entries with the largest Item2, as chosen by GetTopN.
        /// </summary>
        private static HashSet<int> GetTopInds(IList<Tuple<double[], double>> pairs, int n)
        {
            if (pairs.Count <= n)
            {
                return new HashSet<int>(ArrayUtils.ConsecutiveInts(pairs.Count));
            }
            double[] values = new double[pairs.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = pairs[i].Item2;
            }
            return new HashSet<int>(Utils.Util.ArrayUtil.GetTopN(values, n));
        }

        /// <summary>
        /// Converts every (sequence, log intensity) pair to (feature vector, log intensity),
        /// keeping the row and column layout of td so row indices still line up with pgInds.
        /// </summary>
        private static Tuple<double[], double>[][] CalcFeatures(IList<Tuple<string, double>[]> td,
            IList<int[]> validNtermAaInds, IList<int[]> validCtermAaInds, bool normalizedCounts)
        {
            Tuple<double[], double>[][] result = new Tuple<double[], double>[td.Count][];
            for (int i = 0; i < td.Count; i++)
            {
                result[i] = new Tuple<double[], double>[td[i].Length];
                for (int j = 0; j < td[i].Length; j++)
                {
                    result[i][j] = new Tuple<double[], double>(SequenceToFeatures(td[i][j].Item1, validNtermAaInds, validCtermAaInds, normalizedCounts), td[i][j].Item2);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a peptide's feature vector in a fixed order: 20 amino acid counts, then 20
        /// fractions if normalizedCounts is set. Next come the valid one-hot entries for each
        /// N-terminal position and then each C-terminal position, and last the length. For "PEPK"
        /// the counts give P 2, E 1 and K 1, the fractions give P 0.5, and the length is 4.
        /// </summary>
        private static double[] SequenceToFeatures(string sequence, IList<int[]> validNtermAaInds,
            IList<int[]> validCtermAaInds, bool normalizedCounts)
        {
            double[] aacounts = new double[20];
            foreach (char c in sequence)
            {
                // Any character not among the 20 letters, such as a lowercase letter, throws
                // KeyNotFoundException from the dictionary lookup.
                int index = indexOf[c];
                aacounts[index]++;
            }
            List<double> result = new List<double>(aacounts);
            // The fractions are counted again and divided by the sequence length, so they sum to
            // 1.
            if (normalizedCounts)
            {
                double[] normalizedAaCounts = new double[20];
                foreach (char c in sequence)
                {
                    int index = indexOf[c];
                    normalizedAaCounts[index]++;
                }
                for (int i = 0; i < 20; i++)
                {
                    normalizedAaCounts[i] /= sequence.Length;
                }
                result.AddRange(normalizedAaCounts);
            }

            // Position i counts from the start here and from the end in the C-terminal loop, so
            // sequences must be at least as long as each list of positions.
            for (int i = 0; i < validNtermAaInds.Count; i++)
            {
                IEnumerable<double> vec = GetFeatureVector(sequence[i], validNtermAaInds[i]);
                result.AddRange(vec);
            }
            for (int i = 0; i < validCtermAaInds.Count; i++)
            {
                IEnumerable<double> vec = GetFeatureVector(sequence[sequence.Length - 1 - i], validCtermAaInds[i]);
                result.AddRange(vec);
            }
            result.Add(sequence.Length);
            return result.ToArray();
        }

        /// <summary>
        /// Sets a one-hot vector for the residue and keeps only the listed indices, in their order,
        /// so a residue outside the list yields all zeros. With list {2, 11} and residue 'K' at
        /// index 11, the result is {0, 1}.
        /// </summary>
        private static IEnumerable<double> GetFeatureVector(char c, IList<int> validNtermAaInd)
        {
            double[] terminalAaVector = new double[20];
            terminalAaVector[indexOf[c]] = 1;
            return ArrayUtils.SubArray(terminalAaVector, validNtermAaInd);
        }

        /// <summary>
        /// Counts 20 composition entries, 20 more when normalizedCounts is set, and one per valid
        /// terminal amino acid. The length value appended by SequenceToFeatures is not counted.
        /// </summary>
        private static int CalcNparam(IEnumerable<int[]> validNtermAaInds, IEnumerable<int[]> validCtermAaInds, bool normalizedCounts)
        {
            int nparam = 20;
            if (normalizedCounts)
            {
                nparam += 20;
            }
            foreach (int[] inds in validNtermAaInds)
            {
                nparam += inds.Length;
            }
            foreach (int[] inds in validCtermAaInds)
            {
                nparam += inds.Length;
            }
            return nparam;
        }

        /// <summary>
        /// Tallies, across all training peptides, how often each amino acid occurs at each of the
        /// first nnterm and last ncterm positions. For each position it returns, in ascending
        /// order, the amino acid indices with a tally of at least minAaCount. If K ends 9 peptides
        /// and minAaCount is 10, K gets no feature at the last position.
        /// </summary>
        private static void GetAaInds(out int[][] validNtermAaInds, out int[][] validCtermAaInds,
            IEnumerable<Tuple<string, double>[]> td, int nnterm, int ncterm, int minAaCount)
        {
            int[][] ntermAaCounts = new int[nnterm][];
            for (int i = 0; i < nnterm; i++)
            {
                ntermAaCounts[i] = new int[20];
            }
            int[][] ctermAaCounts = new int[ncterm][];
            for (int i = 0; i < ncterm; i++)
            {
                ctermAaCounts[i] = new int[20];
            }
            foreach (Tuple<string, double>[] trainingPeps in td)
            {
                foreach (Tuple<string, double> trainingPep in trainingPeps)
                {
                    string sequence = trainingPep.Item1;
                    // A peptide shorter than nnterm, or shorter than ncterm in the loop below,
                    // throws IndexOutOfRangeException.
                    for (int i = 0; i < nnterm; i++)
                    {
                        char c = sequence[i]; //n-terminal aa
                        ntermAaCounts[i][indexOf[c]]++;
                    }
                }
            }
            foreach (Tuple<string, double>[] trainingPeps in td)
            {
                foreach (Tuple<string, double> trainingPep in trainingPeps)
                {
                    string sequence = trainingPep.Item1;
                    for (int i = 0; i < ncterm; i++)
                    {
                        char c = sequence[sequence.Length - 1 - i]; //c-terminal aa
                        ctermAaCounts[i][indexOf[c]]++;
                    }
                }
            }
            validNtermAaInds = new int[nnterm][];
            for (int i = 0; i < nnterm; i++)
            {
                List<int> inds = new List<int>();
                for (int j = 0; j < 20; j++)
                {
                    if (ntermAaCounts[i][j] >= minAaCount)
                    {
                        inds.Add(j);
                    }
                }
                validNtermAaInds[i] = inds.ToArray();
            }
            validCtermAaInds = new int[ncterm][];
            for (int i = 0; i < ncterm; i++)
            {
                List<int> inds = new List<int>();
                for (int j = 0; j < 20; j++)
                {
                    if (ctermAaCounts[i][j] >= minAaCount)
                    {
                        inds.Add(j);
                    }
                }
                validCtermAaInds[i] = inds.ToArray();
            }
        }

        /// <summary>
        /// For each protein group, collects the sequence and natural log intensity of its peptides
        /// that are unique to the group, carry none of the listed modifications and have positive
        /// intensity. Groups with fewer than 2 such peptides are left out, and pgInds gets the
        /// protein group index of each returned row.
        /// </summary>
        public static Tuple<string, double>[][] GetTrainingSet(MaxQuantParams mqpar, CombinedData cdata, out int[] pgInds)
        {
            // These names are turned into modification indices, and any peptide carrying one of
            // them is excluded below.
            string[] fixedMods = mqpar.GetAllInVivoVarMods();
            HashSet<ushort> fixedModInds = new HashSet<ushort>();
            foreach (string fixedMod in fixedMods)
            {
                fixedModInds.Add(Tables.Modifications[fixedMod].Index);
            }

            List<Tuple<string, double>[]> trainingPeps = new List<Tuple<string, double>[]>();
            List<int> pgInds2 = new List<int>();
            for (int pgind = 0; pgind < cdata.ProteinGroupCount; pgind++)
            {
                ProteinGroup protGroup = cdata.GetProteinGroupAt(pgind);
                List<Tuple<string, double>> trainingPeps2 = new List<Tuple<string, double>>();
                foreach (int pepInd in protGroup.PeptideIds)
                {
                    IdentifiedPeptide pep = cdata.GetPeptideAt(pepInd);
                    if (!pep.UniqueGroup)
                    {
                        continue;
                    }
                    if (pep.HasAnyModification(fixedModInds))
                    {
                        continue;
                    }
                    double intensity = pep.GetIntensity(cdata, 0, mqpar);
                    // Zero or negative intensities are skipped because the logarithm below needs a
                    // positive value.
                    if (intensity <= 0.0)
                    {
                        continue;
                    }
                    trainingPeps2.Add(new Tuple<string, double>(pep.Sequence, Math.Log(intensity)));
                }
                if (trainingPeps2.Count < 2)
                {
                    continue;
                }

                trainingPeps.Add(trainingPeps2.ToArray());
                pgInds2.Add(pgind);
            }
            pgInds = pgInds2.ToArray();
            return trainingPeps.ToArray();
        }
    }
}
