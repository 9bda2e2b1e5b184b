/*
 * Recalibrates and filters peptide identification scores for a set of raw files, through two entry
 * points. FdrThresholding loads the parameters, the protein set and each file's recalibration
 * flag, then counts usable scores and gathers their covariance. It fits posterior error
 * probabilities (PEPs) per file set for standard and, when present, AIF identifications, aligns
 * them to one limit PEP, rescales them so the mean PEP under that limit is 0.01, saves limit, data
 * count and covariance to a pepLimit file, and drops entries above a target-decoy threshold.
 * FdrThresholdingSp must run later on the same combined folder: it reads that file, fits SP
 * identifications with the stored count and covariance, scales them to the stored limit and
 * thresholds them the same way. Each step loads identifications from a provider, edits the top
 * peptide of each entry, writes the list back and disposes the provider before the next file.
 */
using BasicLib.Util;
using MaxQuant2.Data;
using MaxQuant2.Basic;
using MsLib.Data;
using MsLib.Search;
using MsLib.Mol;
using MsLib.Enums;
using Rawfiles;
using Utils.Num;
using System.IO;
using System;
using System.Linq;
using System.Collections.Generic;

namespace MaxQuant2.Search
{
    public static class SearchEngineEnhancement
    {
        /// <summary>
        /// Tag passed to Logger.Debug by both public entry points.
        /// </summary>
        private const string classname = "T07SearchEngineEnhancement";

        /// <summary>
        /// Passed as perFileThreshold to the per-type thresholding methods; being true, each file
        /// is filtered by its own capped threshold instead of the median threshold of its file
        /// list.
        /// </summary>
        private const bool perFileThresholding = true;

        /// <summary>
        /// Runs the standard and AIF pipeline end to end; the steps are ordered because each one
        /// reads back the PEPs that the step before it wrote into the identification lists.
        /// </summary>
        public static void FdrThresholding(string mqparFile, int nThreads, string combinedFolder)
        {
            Logger.Debug(classname, "Apply FDR Threshold");

            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);

            // When a main temp folder is set, the protein set is built in a proteins subfolder of
            // it, created here if needed and deleted once thresholding is done; when it is null,
            // null is passed on to GetProteinSet.
            string mainTempFolder = mqpar.GetMainTempFolder(); //could be nonnull when called from main pipeline
            if(mainTempFolder != null)
            {
                mainTempFolder = Path.Combine(mqpar.GetMainTempFolder(), @"proteins"); //subfolder for proteins
                if(!Directory.Exists(mainTempFolder))
                {
                    Directory.CreateDirectory(mainTempFolder);
                }
            }

            PeptideListController plc = new PeptideListController(mqpar.GetSearchFolder());

            ProteinSet proteinSet = plc.GetProteinSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants, mqpar.equalIl, mainTempFolder, true);

            // One flag per entry of FilePaths, indexed the same way; every later split into
            // recalibrated and non-recalibrated files reads it by file index. Each run's positive
            // layer is opened only to read the flag and is disposed straight after.
            bool[] isRecalibrated = new bool[mqpar.FilePaths.Length];
            for(int index = 0; index < mqpar.FilePaths.Length; index++)
            {
                RunLayer rl = new Run(mqpar.FilePaths[index]).GetPosLayer();
                isRecalibrated[index] = (rl.PeakListLayer.IsRecalibrated);
                rl.Dispose();
            }

            // Shared by the Normal and AIF counting passes, which both add (score, log length)
            // pairs to it, so the covariance read below spans both kinds of identifications
            // together.
            CovarianceCollector cc = new CovarianceCollector();

            // Each counting call returns a median data count, or int.MinValue when no file set
            // yielded a positive count; AIF is counted only when the parameters report AIF data.
            int ndataNormal = CountPepDataNormal(mqpar, proteinSet, isRecalibrated, cc);
            // int.MinValue marks a missing AIF count so the selection below can tell it apart from
            // a real one.
            int ndataAif = int.MinValue;
            if(mqpar.HasAif)
            {
                ndataAif = CountPepDataAif(mqpar, proteinSet, isRecalibrated, cc);
            }
            int ndata;
            // Picks the one data count used by every fit: with AIF absent or empty the Normal
            // count is used, even if it is int.MinValue too; with only AIF data the AIF count;
            // with both, the smaller, so 800 and 500 give 500.
            if(ndataAif < 0)
            {
                ndata = ndataNormal;
            } else if(ndataNormal < 0)
            {
                ndata = ndataAif;
            } else
            {
                ndata = System.Math.Min(ndataNormal, ndataAif);
            }

            // Read only after both counting passes so every pair collected in cc is included; the
            // same 2x2 matrix goes into each fit below and into the pepLimit file.
            double[,] cov = cc.GetCovariance();

            // Each PepCalc call returns the limit PEP of the first file set, or NaN when the name
            // mapping has no sets; inside the call the other sets are already scaled to that
            // limit.
            double pepLimitNormal = PepCalcNormal(mqpar, proteinSet, nThreads, isRecalibrated, ndata, cov);
            // NaN marks a missing AIF limit for the checks below.
            double pepLimitAif = double.NaN;
            if(mqpar.HasAif)
            {
                pepLimitAif = PepCalcAif(mqpar, proteinSet, nThreads, isRecalibrated, ndata, cov);
            }

            //correct peps
            if(!double.IsNaN(pepLimitAif) && !double.IsNaN(pepLimitNormal))
            {
                // Scales every AIF PEP by the Normal-over-AIF limit ratio so both kinds share one
                // limit; limits 0.03 and 0.06 give a factor of 0.5, so an AIF PEP of 0.06 becomes
                // 0.03.
                CorrectPepAif(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), pepLimitNormal / pepLimitAif);
            }
            // The Normal limit is preferred; the AIF limit is taken only when there was no Normal
            // limit.
            double pepLimit = double.IsNaN(pepLimitNormal) ? pepLimitAif : pepLimitNormal;

            // GlobalPepCalibration rescales every stored PEP, so pepLimit is multiplied by the
            // same factor to stay on the new scale; a factor of 2 turns a limit of 0.03 into 0.06.
            double factor = GlobalPepCalibration(mqpar, pepLimit);

            pepLimit *= factor;

            // Six lines, one value each, in the order pepLimit, ndata, cov[0,0], cov[0,1],
            // cov[1,0], cov[1,1]; FdrThresholdingSp parses them back in exactly this order, so
            // writer and reader must change together.
            string pepLimitFile = combinedFolder + "\\pepLimit";
            StreamWriter sw = new StreamWriter(pepLimitFile);
            sw.WriteLine(pepLimit);
            sw.WriteLine(ndata);
            sw.WriteLine(cov[0, 0]);
            sw.WriteLine(cov[0, 1]);
            sw.WriteLine(cov[1, 0]);
            sw.WriteLine(cov[1, 1]);
            sw.Close();

            //apply fdr thresholding by reverse hits for all precursors
            FdrThresholdingNormal(mqpar, proteinSet, isRecalibrated);
            // Thresholding comes last because it removes entries; the counts, fits and calibration
            // above all work on the complete identification lists.
            if(mqpar.HasAif)
            {
                FdrThresholdingAif(mqpar, proteinSet, isRecalibrated);
            }

            // The protein set is disposed and its temp folder removed only when that folder was
            // set up here; otherwise the set is left as GetProteinSet returned it.
            if(mainTempFolder != null)
            {
                proteinSet.Dispose();
                FileUtils.Rmdir(mainTempFolder);
            }
        }

        /// <summary>
        /// SP counterpart of FdrThresholding and run after it: it builds the same protein set and
        /// recalibration flags, then reuses the limit PEP, data count and covariance
        /// FdrThresholding saved, so SP PEPs are fitted with the same settings and end up on the
        /// same scale.
        /// </summary>
        public static void FdrThresholdingSp(string combinedFolder, string mqparFile, int nThreads)
        {
            Logger.Debug(classname, "Apply FDR Threshold (SP)");

            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);

            string mainTempFolder = mqpar.GetMainTempFolder(); //could be nonnull when called from main pipeline
            if(mainTempFolder != null)
            {
                mainTempFolder = Path.Combine(mqpar.GetMainTempFolder(), @"proteins"); //subfolder for proteins
                if(!Directory.Exists(mainTempFolder))
                {
                    Directory.CreateDirectory(mainTempFolder);
                }
            }

            PeptideListController plc = new PeptideListController(mqpar.GetSearchFolder());

            ProteinSet proteinSet = plc.GetProteinSet(mqpar.fastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants, mqpar.equalIl, mainTempFolder, true);

            bool[] isRecalibrated = new bool[mqpar.FilePaths.Length];
            for(int index = 0; index < mqpar.FilePaths.Length; index++)
            {
                RunLayer rl = new Run(mqpar.FilePaths[index]).GetPosLayer();
                isRecalibrated[index] = (rl.PeakListLayer.IsRecalibrated);
                rl.Dispose();
            }

            // Reads the file FdrThresholding wrote into the same combined folder; a missing file
            // or a line that does not parse throws, and the six values are taken in their written
            // order.
            string pepLimitFile = Path.Combine(combinedFolder, "pepLimit");
            StreamReader sr = new StreamReader(pepLimitFile);
            double pepLimit = double.Parse(sr.ReadLine());
            int ndata = int.Parse(sr.ReadLine());
            double[,] cov = new double[2, 2];
            cov[0, 0] = double.Parse(sr.ReadLine());
            cov[0, 1] = double.Parse(sr.ReadLine());
            cov[1, 0] = double.Parse(sr.ReadLine());
            cov[1, 1] = double.Parse(sr.ReadLine());
            sr.Close();

            // Fits SP PEPs per file set and aligns every set to the first set's limit, which is
            // returned; the stored limit over that value then scales all SP PEPs, so 0.04 over
            // 0.08 halves them and the SP limit lands on the stored one.
            double pepLimitSp = PepCalcSp(mqpar, proteinSet, nThreads, isRecalibrated, ndata, cov);

            //correct peps
            CorrectPepSp(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), pepLimit / pepLimitSp);

            //apply fdr thresholding by reverse hits for all precursors
            FdrThresholdingSp(mqpar, proteinSet, isRecalibrated);

            if(mainTempFolder != null)
            {
                proteinSet.Dispose();
                FileUtils.Rmdir(mainTempFolder);
            }
        }

        /// <summary>
        /// Computes one limit PEP per file set of the name mapping, then multiplies each later
        /// set's PEPs by the first set's limit over its own, so every set's limit maps onto the
        /// first; limits 0.05 and 0.1 give the second set a factor of 0.5.
        /// </summary>
        private static double PepCalcSp(MaxQuantParams mqpar, ProteinSet proteinSet, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            Dictionary<string, int[]> dm = MsmsFileWriting.GetNameMapping(mqpar);
            // GetValues yields the file-index arrays of the mapping; the first array is the
            // reference set that all others are aligned to.
            int[][] dl = dm.GetValues();
            double[] pepLimit = new double[dl.Length];
            for(int i = 0; i < dl.Length; i++)
            {
                pepLimit[i] = CalcPep2Sp(mqpar, dl[i], proteinSet, nthreads, isRecal, ndata, cov);
            }
            for(int i = 1; i < dl.Length; i++)
            {
                CorrectPepSp(mqpar, dl[i], pepLimit[0] / pepLimit[i]);
            }
            // NaN when the mapping holds no sets.
            return pepLimit.Length > 0 ? pepLimit[0] : double.NaN;
        }

        /// <summary>
        /// Scales all Normal and AIF PEPs by one factor chosen so the mean PEP of entries at or
        /// under pepLimit becomes 0.01. The sum and count run over Normal, Nmods, Stage1 and AIF
        /// lists of every file before any scaling; 1000 such entries summing to 5 give a mean of
        /// 0.005 and a factor of 2. The factor is returned so the caller can rescale its limit as
        /// well.
        /// </summary>
        private static double GlobalPepCalibration(MaxQuantParams mqpar, double pepLimit)
        {
            double sumPep = 0;
            double count = 0;

            CountPepNormal(mqpar, ref sumPep, ref count, pepLimit);
            if(mqpar.HasAif)
            {
                CountPepAif(mqpar, ref sumPep, ref count, pepLimit);
            }

            double sumPepCorrect = sumPep / count;
            double factor = 0.01 / sumPepCorrect;

            CorrectPepNormal(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), factor);
            if(mqpar.HasAif)
            {
                CorrectPepAif(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), factor);
            }

            return factor;
        }

        /// <summary>
        /// Applies one factor to the Normal, Nmods and Stage1 lists of the given files; the AIF
        /// variant below scales only Normal and Nmods.
        /// </summary>
        private static void CorrectPepNormal(MaxQuantParams mqpar, IEnumerable<int> fileInds, double factor)
        {
            IdentificationProvider ip = new IdentificationProvider();
            CorrectPep(mqpar, fileInds, QueryType.Normal, ip, factor);
            CorrectPep(mqpar, fileInds, QueryType.Nmods, ip, factor);
            CorrectPep(mqpar, fileInds, QueryType.Stage1, ip, factor);
        }

        /// <summary>
        /// Adds to the caller's running sum and count for the three standard query types, over
        /// every file in FilePaths rather than a subset.
        /// </summary>
        private static void CountPepNormal(MaxQuantParams mqpar, ref double sumPep, ref double count, double pepLimit)
        {
            IdentificationProvider ip = new IdentificationProvider();
            CountPep(mqpar, QueryType.Normal, ip, ref sumPep, ref count, pepLimit);
            CountPep(mqpar, QueryType.Nmods, ip, ref sumPep, ref count, pepLimit);
            CountPep(mqpar, QueryType.Stage1, ip, ref sumPep, ref count, pepLimit);
        }

        /// <summary>
        /// AIF variant covering only the Normal and Nmods query types.
        /// </summary>
        private static void CorrectPepAif(MaxQuantParams mqpar, IEnumerable<int> fileInds, double factor)
        {
            IdentificationProviderAif ip = new IdentificationProviderAif();
            CorrectPep(mqpar, fileInds, QueryType.Normal, ip, factor);
            CorrectPep(mqpar, fileInds, QueryType.Nmods, ip, factor);
        }

        private static void CountPepAif(MaxQuantParams mqpar, ref double sumPep, ref double count, double pepLimit)
        {
            IdentificationProviderAif ip = new IdentificationProviderAif();
            CountPep(mqpar, QueryType.Normal, ip, ref sumPep, ref count, pepLimit);
            CountPep(mqpar, QueryType.Nmods, ip, ref sumPep, ref count, pepLimit);
        }

        /// <summary>
        /// SP lists have no query type, so one call covers each file.
        /// </summary>
        private static void CorrectPepSp(MaxQuantParams mqpar, IEnumerable<int> fileInds, double factor)
        {
            IdentificationProviderSp ip = new IdentificationProviderSp();
            CorrectPep(mqpar, fileInds, ip, factor);
        }

        /// <summary>
        /// Splits the set's files by recalibration flag, keeping input order within each part, so
        /// the two parts are fitted separately. The same split precedes every per-set count, fit
        /// and threshold below.
        /// </summary>
        private static double CalcPep2Sp(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach(int fileInd in fileInds)
            {
                if(isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                } else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }

            IdentificationProviderSp ip = new IdentificationProviderSp();
            return CalcPepSp(mqpar, recalFiles, nonRecalFiles, proteinSet, ip, nthreads, ndata, cov);
        }

        /// <summary>
        /// Same split as CalcPep2Sp, followed by the standard fit over Normal, Nmods and Stage1.
        /// </summary>
        private static double CalcPep2Normal(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach(int fileInd in fileInds)
            {
                if(isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                } else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }

            IdentificationProvider ip = new IdentificationProvider();
            return CalcPepNormal(mqpar, recalFiles, nonRecalFiles, proteinSet, ip, nthreads, ndata, cov);
        }

        /// <summary>
        /// Same split, followed by the standard data count for the set.
        /// </summary>
        private static int CountPepData2Normal(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, IList<bool> isRecal, CovarianceCollector cc)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach(int fileInd in fileInds)
            {
                if(isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                } else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }

            IdentificationProvider ip = new IdentificationProvider();
            return CountPepDataNormal(mqpar, recalFiles, nonRecalFiles, proteinSet, ip, cc);
        }

        /// <summary>
        /// Same split, followed by the AIF data count for the set.
        /// </summary>
        private static int CountPepData2Aif(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, IList<bool> isRecal, CovarianceCollector cc)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach(int fileInd in fileInds)
            {
                if(isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                } else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }

            IdentificationProviderAif ip = new IdentificationProviderAif();
            return CountPepDataAif(mqpar, recalFiles, nonRecalFiles, proteinSet, ip, cc);
        }

        /// <summary>
        /// Same split, followed by the AIF fit.
        /// </summary>
        private static double CalcPep2Aif(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach(int fileInd in fileInds)
            {
                if(isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                } else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }

            IdentificationProviderAif ip = new IdentificationProviderAif();
            return CalcPepAif(mqpar, recalFiles, nonRecalFiles, proteinSet, ip, nthreads, ndata, cov);
        }

        /// <summary>
        /// Thresholds the Normal, Nmods and Stage1 lists one file set at a time; a single provider
        /// instance is reused across all sets.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, ProteinSet proteinSet, IList<bool> isRecal)
        {
            //fdr thresholding selecting significant peps
            Dictionary<string, int[]> dm = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] dl = dm.GetValues();
            IdentificationProvider ip = new IdentificationProvider();
            foreach(int[] fileInds in dl)
            {
                FdrThresholding2Normal(mqpar, fileInds, proteinSet, isRecal, ip);
            }
        }

        /// <summary>
        /// Collects each set's data count, keeps only positive ones and returns their median
        /// rounded to an int, or int.MinValue when none is positive; set counts 300, 500, 700 and
        /// int.MinValue keep the first three and give 500.
        /// </summary>
        private static int CountPepDataNormal(MaxQuantParams mqpar, ProteinSet proteinSet, IList<bool> isRecal, CovarianceCollector cc)
        {
            Dictionary<string, int[]> dm = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] dl = dm.GetValues();
            List<int> lt = new List<int>();
            foreach(int[] fileInds in dl)
            {
                int pepLimit = CountPepData2Normal(mqpar, fileInds, proteinSet, isRecal, cc);
                // Non-positive results, including int.MinValue from sets without data, stay out of
                // the median.
                if(pepLimit > 0)
                {
                    lt.Add(pepLimit);
                }
            }
            if(lt.Count == 0)
            {
                return int.MinValue;
            }
            // Math.Round rounds halves to even by default, so a median of 402.5 becomes 402.
            return (int)System.Math.Round(ArrayUtils.Median(lt));
        }

        /// <summary>
        /// AIF counterpart of CountPepDataNormal with the same filtering and median.
        /// </summary>
        private static int CountPepDataAif(MaxQuantParams mqpar, ProteinSet proteinSet, IList<bool> isRecal, CovarianceCollector cc)
        {
            Dictionary<string, int[]> dm = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] dl = dm.GetValues();
            List<int> lt = new List<int>();
            foreach(int[] fileInds in dl)
            {
                int pepLimit = CountPepData2Aif(mqpar, fileInds, proteinSet, isRecal, cc);
                if(pepLimit > 0)
                {
                    lt.Add(pepLimit);
                }
            }
            if(lt.Count == 0)
            {
                return int.MinValue;
            }
            return (int)System.Math.Round(ArrayUtils.Median(lt));
        }

        /// <summary>
        /// Same per-set fit and alignment as PepCalcSp, for standard identifications.
        /// </summary>
        private static double PepCalcNormal(MaxQuantParams mqpar, ProteinSet proteinSet, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            Dictionary<string, int[]> dm = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] dl = dm.GetValues();
            double[] pepLimit = new double[dl.Length];
            for(int i = 0; i < dl.Length; i++)
            {
                pepLimit[i] = CalcPep2Normal(mqpar, dl[i], proteinSet, nthreads, isRecal, ndata, cov);
            }
            for(int i = 1; i < dl.Length; i++)
            {
                CorrectPepNormal(mqpar, dl[i], pepLimit[0] / pepLimit[i]);
            }
            // NaN when there are no sets, which FdrThresholding tests before using the limit.
            return pepLimit.Length > 0 ? pepLimit[0] : double.NaN;
        }

        /// <summary>
        /// AIF counterpart of the per-set thresholding loop.
        /// </summary>
        private static void FdrThresholdingAif(MaxQuantParams mqpar, ProteinSet proteinSet, IList<bool> isRecal)
        {
            Dictionary<string, int[]> dm = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] dl = dm.GetValues();
            IdentificationProviderAif ip = new IdentificationProviderAif();
            foreach(int[] fileInds in dl)
            {
                FdrThresholding2Aif(mqpar, fileInds, proteinSet, isRecal, ip);
            }
        }

        /// <summary>
        /// Same per-set fit and alignment as PepCalcSp, for AIF identifications.
        /// </summary>
        private static double PepCalcAif(MaxQuantParams mqpar, ProteinSet proteinSet, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            Dictionary<string, int[]> dm = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] dl = dm.GetValues();
            double[] pepLimit = new double[dl.Length];
            for(int i = 0; i < dl.Length; i++)
            {
                pepLimit[i] = CalcPep2Aif(mqpar, dl[i], proteinSet, nthreads, isRecal, ndata, cov);
            }
            for(int i = 1; i < dl.Length; i++)
            {
                CorrectPepAif(mqpar, dl[i], pepLimit[0] / pepLimit[i]);
            }
            return pepLimit.Length > 0 ? pepLimit[0] : double.NaN;
        }

        /// <summary>
        /// SP counterpart of the per-set thresholding loop.
        /// </summary>
        private static void FdrThresholdingSp(MaxQuantParams mqpar, ProteinSet proteinSet, IList<bool> isRecal)
        {
            Dictionary<string, int[]> dm = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] dl = dm.GetValues();
            IdentificationProviderSp ip = new IdentificationProviderSp();
            foreach(int[] fileInds in dl)
            {
                FdrThresholding2Sp(mqpar, fileInds, proteinSet, isRecal, ip);
            }
        }

        /// <summary>
        /// Same recalibration split as above, then thresholds the set's standard lists.
        /// </summary>
        private static void FdrThresholding2Normal(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, IList<bool> isRecal, IdentificationProvider ip)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach(int fileInd in fileInds)
            {
                if(isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                } else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }

            FdrThresholdingNormal(mqpar, recalFiles, nonRecalFiles, perFileThresholding, proteinSet, ip);
        }

        private static void FdrThresholding2Aif(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, IList<bool> isRecal, IdentificationProviderAif ip)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach(int fileInd in fileInds)
            {
                if(isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                } else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }

            FdrThresholdingAif(mqpar, recalFiles, nonRecalFiles, perFileThresholding, proteinSet, ip);
        }

        private static void FdrThresholding2Sp(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, IList<bool> isRecal, IdentificationProviderSp ip)
        {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach(int fileInd in fileInds)
            {
                if(isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                } else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }

            FdrThresholdingSp(mqpar, recalFiles, nonRecalFiles, perFileThresholding, proteinSet, ip);
        }

        /// <summary>
        /// Finds the largest PEP at which the running reverse-to-target ratio still meets
        /// peptideFdr. Only the peptide at index 0 of each entry is read; it counts as a target
        /// when IsForward on the protein set is true. After each step in the sorted walk, reverses
        /// equals the steps taken minus the targets seen; after 101 entries with 100 targets, 1/100
        /// = 0.01 passes an FDR of 0.01. The result is the maximum over every passing step, so a
        /// later pass can lift it past failing steps; with no passing step it is 0.
        /// </summary>
        private static double FindReverseHitThresholdValue(Identifications identifications, double peptideFdr, ProteinSet proteinSet)
        {
            int n = identifications.Count;
            if(n == 0)
            {
                return 1; //slipping by not logarithmized pep
            }
            double[] peps = new double[n];
            bool[] target = new bool[n];
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                peps[i] = pep.Pep;
                target[i] = pep.IsForward(proteinSet);
            }
            // ord lists entry indices sorted by PEP; peps and target stay in entry order and are
            // read through it.
            int[] ord = ArrayUtils.Order(peps);
            double targets = 0;
            List<double> lt = new List<double>();
            for(int i = 0; i < n; i++)
            {
                int j = ord[i];
                if(target[j])
                {
                    targets++;
                }
                double reverses = i + 1 - targets;
                // targets is a double, so before the first target the ratio is Infinity or NaN
                // instead of an exception, and both compare false.
                if(reverses / targets <= peptideFdr)
                {
                    lt.Add(peps[j]);
                }
            }
            return lt.Count > 0 ? ArrayUtils.Max(lt.ToArray()) : 0;
        }

        /// <summary>
        /// Same search as FindReverseHitThresholdValue, over AIF identifications.
        /// </summary>
        private static double FindReverseHitThresholdValueAif(IdentificationsAif identifications, double peptideFdr, ProteinSet proteinSet)
        {
            int n = identifications.Count;
            if(n == 0)
            {
                return 1; //slipping by not logarithmized pep
            }
            double[] peps = new double[n];
            bool[] target = new bool[n];
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                peps[i] = pep.Pep;
                target[i] = pep.IsForward(proteinSet);
            }
            int[] ord = ArrayUtils.Order(peps);
            double targets = 0;
            List<double> lt = new List<double>();
            for(int i = 0; i < n; i++)
            {
                int j = ord[i];
                if(target[j])
                {
                    targets++;
                }
                double reverses = i + 1 - targets;
                if(reverses / targets <= peptideFdr)
                {
                    lt.Add(peps[j]);
                }
            }
            return lt.Count > 0 ? ArrayUtils.Max(lt.ToArray()) : 0;
        }

        /// <summary>
        /// Same search as FindReverseHitThresholdValue, over SP identifications.
        /// </summary>
        private static double FindReverseHitThresholdValueSp(IdentificationsSp identifications, double peptideFdr, ProteinSet proteinSet)
        {
            int n = identifications.Count;
            if(n == 0)
            {
                return 1; //slipping by not logarithmized pep
            }
            double[] peps = new double[n];
            bool[] target = new bool[n];
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                peps[i] = pep.Pep;
                target[i] = pep.IsForward(proteinSet);
            }
            int[] ord = ArrayUtils.Order(peps);
            double targets = 0;
            List<double> lt = new List<double>();
            for(int i = 0; i < n; i++)
            {
                int j = ord[i];
                if(target[j])
                {
                    targets++;
                }
                double reverses = i + 1 - targets;
                if(reverses / targets <= peptideFdr)
                {
                    lt.Add(peps[j]);
                }
            }
            return lt.Count > 0 ? ArrayUtils.Max(lt.ToArray()) : 0;
        }

        /// <summary>
        /// Replaces each entry's top PEP by the fitted inversion for its spectrum's Ms2Key,
        /// evaluated at the score and the log of sequence length, then writes the list back.
        /// InitLayers must run first for this file's layers, since GetLayerForScanNumber resolves
        /// the scan through them and returns the index used to read analyzer, fragmentation and
        /// signal type. Every entry's key must be present in inversions, or the dictionary indexer
        /// throws KeyNotFoundException.
        /// </summary>
        private static void SetPep(PeakListLayer pll, RawFileLayer rfl, Identifications identifications, IDictionary<Ms2Key, BayesianInversion2D> inversions, MaxQuantParams mqpar)
        {
            // Read once so the choice between delta score and peptide score matches the one made
            // when fitting.
            bool deltaScore = mqpar.useDeltaScore;
            int n = identifications.Count;

            DependentLayer.InitLayers(pll, rfl);

            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                var indEntry = identifications.IdentificationIndex[i];
                int scanNumber = indEntry.ScanNumber;
                int layerIndex;
                DependentLayer l = DependentLayer.GetLayerForScanNumber(scanNumber, out layerIndex);
                byte precursor = indEntry.Precursor;
                // Fragmentation type is indexed by the entry's precursor number, so one scan can
                // map to different keys for different precursors.
                Ms2Key ms2Key = new Ms2Key(l.GetMassAnalyzer(layerIndex), l.GetFragmentationType(layerIndex)[precursor], l.GetSignalType(layerIndex));
                pep.Pep = inversions[ms2Key].GetValue(deltaScore ? identifications.GetDeltaScore(i) : pep.Score, Math.Log(pep.Sequence.Length)); //compute posterior pep and write it in
            }
            identifications.Write();
        }

        /// <summary>
        /// One inversion serves every AIF entry, because AIF fits pool all entries into a single
        /// accumulator without a spectrum key.
        /// </summary>
        private static void SetPepAif(IdentificationsAif identifications, BayesianInversion2D bi, MaxQuantParams mqpar)
        {
            bool deltaScore = mqpar.useDeltaScore;
            int n = identifications.Count;
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                pep.Pep = bi.GetValue(deltaScore ? identifications.GetDeltaScore(i) : pep.Score, Math.Log(pep.Sequence.Length)); //compute posterior pep and write it in
            }
            identifications.Write();
        }

        /// <summary>
        /// Like SetPep, but the key comes straight from the raw file layer via the MS2 index of the
        /// scan, so no DependentLayer setup is needed; ScanNumbers and Precursors are parallel
        /// arrays indexed like the entries.
        /// </summary>
        private static void SetPepSp(RawFileLayer rfl, IdentificationsSp identifications, IDictionary<Ms2Key, BayesianInversion2D> inversions, MaxQuantParams mqpar)
        {
            bool deltaScore = mqpar.useDeltaScore;
            int n = identifications.Count;
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                int scanNumber = identifications.ScanNumbers[i];
                int ms2Index = rfl.GetMs2IndexFromScanNumber(scanNumber);
                byte precursor = identifications.Precursors[i];
                Ms2Key ms2Key = new Ms2Key(rfl.GetMs2MassAnalyzer(ms2Index), rfl.GetMs2FragmentationType(ms2Index)[precursor], rfl.GetMs2SignalType(ms2Index));
                pep.Pep = inversions[ms2Key].GetValue(deltaScore ? identifications.GetDeltaScore(i) : pep.Score, Math.Log(pep.Sequence.Length)); //compute posterior pep and write it in
            }
            identifications.Write();
        }

        /// <summary>
        /// Keeps only entries whose top peptide sequence is in sequences and writes the reduced
        /// list back; an empty collection leaves no entries. Lookup cost depends on the collection
        /// passed, constant per entry for a HashSet and linear for a List.
        /// </summary>
        internal static void FilterBySequenceNormal(Identifications identifications, ICollection<string> sequences)
        {
            int n = identifications.Count;
            List<int> lt = new List<int>();
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                if(sequences.Contains(pep.Sequence))
                {
                    lt.Add(i);
                }
            }
            // The indices passed are in ascending order, as the loop collects them.
            identifications.Extract(lt.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// AIF counterpart of FilterBySequenceNormal.
        /// </summary>
        internal static void FilterBySequenceAif(IdentificationsAif identifications, ICollection<string> sequences)
        {
            int n = identifications.Count;
            List<int> lt = new List<int>();
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                if(sequences.Contains(pep.Sequence))
                {
                    lt.Add(i);
                }
            }
            identifications.Extract(lt.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// SP counterpart of FilterBySequenceNormal.
        /// </summary>
        internal static void FilterBySequenceSp(IdentificationsSp identifications, ICollection<string> sequences)
        {
            int n = identifications.Count;
            List<int> lt = new List<int>();
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                if(sequences.Contains(pep.Sequence))
                {
                    lt.Add(i);
                }
            }
            identifications.Extract(lt.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Keeps entries whose top PEP is at or below pepThreshold, so with 0.05 a PEP of exactly
        /// 0.05 stays and 0.0501 goes; writing back makes the removal permanent for every later
        /// step.
        /// </summary>
        private static void ApplyReverseHitThreshold(Identifications identifications, double pepThreshold)
        {
            int n = identifications.Count;
            List<int> lt = new List<int>();
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                if(pep.Pep <= pepThreshold)
                {
                    lt.Add(i);
                }
            }
            identifications.Extract(lt.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// AIF counterpart of ApplyReverseHitThreshold.
        /// </summary>
        private static void ApplyReverseHitThresholdAif(IdentificationsAif identifications, double pepThreshold)
        {
            int n = identifications.Count;
            List<int> lt = new List<int>();
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                if(pep.Pep <= pepThreshold)
                {
                    lt.Add(i);
                }
            }
            identifications.Extract(lt.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// SP counterpart of ApplyReverseHitThreshold.
        /// </summary>
        private static void ApplyReverseHitThresholdSp(IdentificationsSp identifications, double pepThreshold)
        {
            int n = identifications.Count;
            List<int> lt = new List<int>();
            for(int i = 0; i < n; i++)
            {
                SearchEnginePeptide pep = identifications.GetPeptidesAt(i)[0];
                if(pep.Pep <= pepThreshold)
                {
                    lt.Add(i);
                }
            }
            identifications.Extract(lt.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Recalibrated and non-recalibrated files are thresholded separately for Normal and Nmods,
        /// matching how their PEPs were fitted, and Stage1 once over the whole set.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, bool perFileThreshold, ProteinSet proteinSet, IdentificationProvider ip)
        {
            //perFileThreshold indicates that every raw file has its own fdr threshold. if not, only one
            if(recalFiles.Count > 0)
            {
                FdrThresholdingNormal(mqpar, recalFiles, QueryType.Normal, proteinSet, ip, perFileThreshold);
                FdrThresholdingNormal(mqpar, recalFiles, QueryType.Nmods, proteinSet, ip, perFileThreshold);
            }
            if(nonRecalFiles.Count > 0)
            {
                FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Normal, proteinSet, ip, perFileThreshold);
                FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Nmods, proteinSet, ip, perFileThreshold);
            }
            // Stage1 runs on the concatenated list even when one of the two parts is empty.
            int[] globalFiles = ArrayUtils.Concat(recalFiles, nonRecalFiles);
            FdrThresholdingNormal(mqpar, globalFiles, QueryType.Stage1, proteinSet, ip, perFileThreshold);
        }

        /// <summary>
        /// AIF lists are thresholded for Normal and Nmods only, per recalibration part.
        /// </summary>
        private static void FdrThresholdingAif(MaxQuantParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, bool perFileThreshold, ProteinSet proteinSet, IdentificationProviderAif ip)
        {
            if(recalFiles.Count > 0)
            {
                FdrThresholdingAif(mqpar, recalFiles, QueryType.Normal, proteinSet, ip, perFileThreshold);
                FdrThresholdingAif(mqpar, recalFiles, QueryType.Nmods, proteinSet, ip, perFileThreshold);
            }
            if(nonRecalFiles.Count > 0)
            {
                FdrThresholdingAif(mqpar, nonRecalFiles, QueryType.Normal, proteinSet, ip, perFileThreshold);
                FdrThresholdingAif(mqpar, nonRecalFiles, QueryType.Nmods, proteinSet, ip, perFileThreshold);
            }
        }

        /// <summary>
        /// SP lists are thresholded once per recalibration part, with no query type.
        /// </summary>
        private static void FdrThresholdingSp(MaxQuantParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, bool perFileThreshold, ProteinSet proteinSet, IdentificationProviderSp ip)
        {
            //perFileThreshold indicates that every raw file has its own fdr threshold. if not, only one
            if(recalFiles.Count > 0)
            {
                FdrThresholdingSp(mqpar, recalFiles, proteinSet, ip, perFileThreshold);
            }
            if(nonRecalFiles.Count > 0)
            {
                FdrThresholdingSp(mqpar, nonRecalFiles, proteinSet, ip, perFileThreshold);
            }
        }

        /// <summary>
        /// With peptideFdr below 1, each file gets its target-decoy threshold capped at peptidePep,
        /// and the median of the capped values, capped again, is the shared alternative; raw 0.02,
        /// 0.05 and 0.3 with peptidePep 0.1 become 0.02, 0.05 and 0.1 with median 0.05. With
        /// peptideFdr of 1 or more, peptidePep is used everywhere. A file with no entries gets 1
        /// from the search, which the cap lowers to peptidePep whenever that is below 1.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, IList<int> fileInds, QueryType type, ProteinSet proteinSet, IdentificationProvider ip, bool perFileThreshold)
        {
            string[] files = ArrayUtils.SubArray(mqpar.FilePaths, fileInds);
            double[] thresholds = new double[files.Length];
            double threshold;
            if(mqpar.peptideFdr < 1)
            {
                for(int i = 0; i < files.Length; i++)
                {
                    thresholds[i] = FindReverseHitThresholdValue(ip.GetIdentifications(files[i], type), mqpar.peptideFdr, proteinSet);
                    // Releases what GetIdentifications loaded before the next file is requested;
                    // the same pairing follows every call on the provider in this class.
                    ip.Dispose();
                    thresholds[i] = Math.Min(thresholds[i], mqpar.peptidePep);
                }
                // The median is computed here even though, with perFileThresholding true, the
                // per-file values are the ones applied.
                threshold = ArrayUtils.Median(thresholds);
                threshold = Math.Min(threshold, mqpar.peptidePep);
            } else
            {
                for(int i = 0; i < files.Length; i++)
                {
                    thresholds[i] = mqpar.peptidePep;
                }
                threshold = mqpar.peptidePep;
            }
            for(int i = 0; i < files.Length; i++)
            {
                // The list is fetched again for filtering, so the search and the filter each work
                // on their own load of the file's identifications.
                ApplyReverseHitThreshold(ip.GetIdentifications(files[i], type), perFileThreshold ? thresholds[i] : threshold);
                ip.Dispose();
            }
        }

        /// <summary>
        /// AIF counterpart of the per-type thresholding, with the same capping and median.
        /// </summary>
        private static void FdrThresholdingAif(MaxQuantParams mqpar, IList<int> fileInds, QueryType type, ProteinSet proteinSet, IdentificationProviderAif ip, bool perFileThreshold)
        {
            string[] files = ArrayUtils.SubArray(mqpar.FilePaths, fileInds);
            double[] thresholds = new double[files.Length];
            double threshold;
            if(mqpar.peptideFdr < 1)
            {
                for(int i = 0; i < files.Length; i++)
                {
                    thresholds[i] = FindReverseHitThresholdValueAif(ip.GetIdentifications(files[i], type), mqpar.peptideFdr, proteinSet);
                    ip.Dispose();
                    thresholds[i] = Math.Min(thresholds[i], mqpar.peptidePep);
                }
                threshold = ArrayUtils.Median(thresholds);
                threshold = Math.Min(threshold, mqpar.peptidePep);
            } else
            {
                for(int i = 0; i < files.Length; i++)
                {
                    thresholds[i] = mqpar.peptidePep;
                }
                threshold = mqpar.peptidePep;
            }
            for(int i = 0; i < files.Length; i++)
            {
                ApplyReverseHitThresholdAif(ip.GetIdentifications(files[i], type), perFileThreshold ? thresholds[i] : threshold);
                ip.Dispose();
            }
        }

        /// <summary>
        /// SP counterpart of the per-type thresholding, with the same capping and median.
        /// </summary>
        private static void FdrThresholdingSp(MaxQuantParams mqpar, IList<int> fileInds, ProteinSet proteinSet, IdentificationProviderSp ip, bool perFileThreshold)
        {
            string[] files = ArrayUtils.SubArray(mqpar.FilePaths, fileInds);
            double[] thresholds = new double[files.Length];
            double threshold;
            if(mqpar.peptideFdr < 1)
            {
                for(int i = 0; i < files.Length; i++)
                {
                    thresholds[i] = FindReverseHitThresholdValueSp(ip.GetIdentifications(files[i]), mqpar.peptideFdr, proteinSet);
                    ip.Dispose();
                    thresholds[i] = Math.Min(thresholds[i], mqpar.peptidePep);
                }
                threshold = ArrayUtils.Median(thresholds);
                threshold = Math.Min(threshold, mqpar.peptidePep);
            } else
            {
                for(int i = 0; i < files.Length; i++)
                {
                    thresholds[i] = mqpar.peptidePep;
                }
                threshold = mqpar.peptidePep;
            }
            for(int i = 0; i < files.Length; i++)
            {
                ApplyReverseHitThresholdSp(ip.GetIdentifications(files[i]), perFileThreshold ? thresholds[i] : threshold);
                ip.Dispose();
            }
        }

        /// <summary>
        /// Pools the AIF entries of all given files into one accumulator, skipping NaN or infinite
        /// scores, and feeds each kept (score, log length) pair into cc as well. Returns a list
        /// holding the single dataNum from GetCounts, or an empty list when that count is not
        /// positive.
        /// </summary>
        private static IEnumerable<int> CountPepDataAif(MaxQuantParams mqpar, IEnumerable<int> fileInds, QueryType type, ProteinSet proteinSet, IdentificationProviderAif ip, CovarianceCollector cc)
        {
            bool deltaScore = mqpar.useDeltaScore;
            Ms2Value val = new Ms2Value();
            foreach(int fileInd in fileInds)
            {
                string file = mqpar.FilePaths[fileInd];
                IdentificationsAif identifications = ip.GetIdentifications(file, type);
                int n = identifications.Count;
                for(int i = 0; i < n; i++)
                {
                    bool correct = identifications.IsHighestScoringCorrect(i, proteinSet);
                    // With useDeltaScore the delta score replaces the highest score as the value
                    // passed on.
                    double score = deltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                    double logLen = Math.Log(identifications.GetBestSequence(i).Length);
                    // The log length is computed before this check, but a skipped entry enters
                    // neither the accumulator nor the covariance.
                    if(double.IsNaN(score) || double.IsInfinity(score))
                    {
                        continue;
                    }
                    val.Add(correct, score, logLen);
                    cc.Add(score, logLen);
                }
                ip.Dispose();
            }
            List<int> lt = new List<int>();
            int npos;
            int dataNum;
            val.GetCounts(out npos, out dataNum);
            if(dataNum > 0)
            {
                lt.Add(dataNum);
            }
            return lt;
        }

        /// <summary>
        /// Same counting for standard entries, except that entries are bucketed by Ms2Key, so the
        /// list holds one positive dataNum per bucket. The file's run layers are opened and
        /// DependentLayer.InitLayers set up so each scan's key can be read, and the raw file layer
        /// is disposed after the file.
        /// </summary>
        private static IEnumerable<int> CountPepDataNormal(MaxQuantParams mqpar, IEnumerable<int> fileInds, QueryType type, ProteinSet proteinSet, IdentificationProvider ip, CovarianceCollector cc)
        {
            // One accumulator per Ms2Key, created the first time the key is seen.
            Dictionary<Ms2Key, Ms2Value> dic = new Dictionary<Ms2Key, Ms2Value>();
            bool deltaScore = mqpar.useDeltaScore;
            foreach(int fileInd in fileInds)
            {
                string file = mqpar.FilePaths[fileInd];
                RunLayer rl = new Run(file).GetPosLayer();
                RawFileLayer rfl = rl.RawFileLayer;
                PeakListLayer pll = rl.PeakListLayer;
                DependentLayer.InitLayers(pll, rfl);
                Identifications identifications = ip.GetIdentifications(file, type);
                int n = identifications.Count;
                for(int i = 0; i < n; i++)
                {
                    bool correct = identifications.IsHighestScoringCorrect(i, proteinSet);
                    double score = deltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                    string bestSequence = identifications.GetBestSequence(i);
                    double logLen = Math.Log(bestSequence.Length);
                    if(double.IsNaN(score) || double.IsInfinity(score))
                    {
                        continue;
                    }
                    var indEntry = identifications.IdentificationIndex[i];
                    int scanNumber = indEntry.ScanNumber;
                    int layerIndex;
                    DependentLayer l = DependentLayer.GetLayerForScanNumber(scanNumber, out layerIndex);
                    byte precursor = indEntry.Precursor;
                    Ms2Key ms2Key = new Ms2Key(l.GetMassAnalyzer(layerIndex), l.GetFragmentationType(layerIndex)[precursor], l.GetSignalType(layerIndex));
                    if(!dic.ContainsKey(ms2Key))
                    {
                        dic.Add(ms2Key, new Ms2Value());
                    }
                    dic[ms2Key].Add(correct, score, logLen);
                    cc.Add(score, logLen);
                }
                rfl.Dispose();
                ip.Dispose();
            }
            List<int> lt = new List<int>();
            foreach(Ms2Key ms2Key in dic.Keys)
            {
                int npos;
                int dataNum;
                dic[ms2Key].GetCounts(out npos, out dataNum);
                if(dataNum > 0)
                {
                    lt.Add(dataNum);
                }
            }
            return lt;
        }

        /// <summary>
        /// Fits and applies PEPs for one query type over the given files in three passes. First,
        /// usable entries are bucketed by Ms2Key with correctness, score and log length, and each
        /// bucket gets its own BayesianInversion2D from GetResult with the shared data count and
        /// covariance. Second, SetPep writes posterior PEPs into every file. Third,
        /// CorrectNmodsNcleave adjusts them by modification and cleavage class, and GetLimitPep
        /// returns the limit of the result.
        /// </summary>
        private static double CalcPepNormal(MaxQuantParams mqpar, IEnumerable<int> fileInds, QueryType type, ProteinSet proteinSet, IdentificationProvider ip, int nthreads, int ndata, double[,] cov)
        {
            Dictionary<Ms2Key, Ms2Value> dic = new Dictionary<Ms2Key, Ms2Value>();
            bool deltaScore = mqpar.useDeltaScore;
            foreach(int fileInd in fileInds)
            {
                string file = mqpar.FilePaths[fileInd];
                RunLayer rl = new Run(file).GetPosLayer();
                RawFileLayer rfl = rl.RawFileLayer;
                PeakListLayer pll = rl.PeakListLayer;
                DependentLayer.InitLayers(pll, rfl);
                Identifications identifications = ip.GetIdentifications(file, type);
                int n = identifications.Count;
                for(int i = 0; i < n; i++)
                {
                    bool correct = identifications.IsHighestScoringCorrect(i, proteinSet);
                    double score = deltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                    string bestSequence = identifications.GetBestSequence(i);
                    double logLen = Math.Log(bestSequence.Length);
                    if(double.IsNaN(score) || double.IsInfinity(score))
                    {
                        continue;
                    }
                    var indEntry = identifications.IdentificationIndex[i];
                    int scanNumber = indEntry.ScanNumber;
                    int layerIndex;
                    DependentLayer l = DependentLayer.GetLayerForScanNumber(scanNumber, out layerIndex);
                    byte precursor = indEntry.Precursor;
                    Ms2Key ms2Key = new Ms2Key(l.GetMassAnalyzer(layerIndex), l.GetFragmentationType(layerIndex)[precursor], l.GetSignalType(layerIndex));
                    if(!dic.ContainsKey(ms2Key))
                    {
                        dic.Add(ms2Key, new Ms2Value());
                    }
                    dic[ms2Key].Add(correct, score, logLen);
                }
                rfl.Dispose();
                ip.Dispose();
            }
            // Empty when the files had no entries or every score was NaN or infinite; the stored
            // PEPs are then left untouched.
            if(dic.Count == 0)
            {
                return 1; //slipping
            }
            // One inversion per key, each fitted with the same ndata and covariance from the
            // global counting pass.
            Dictionary<Ms2Key, BayesianInversion2D> inversions = new Dictionary<Ms2Key, BayesianInversion2D>();
            foreach(Ms2Key ms2Key in dic.Keys)
            {
                inversions.Add(ms2Key, dic[ms2Key].GetResult(nthreads, ndata, cov));
            }
            // The run layers are opened anew for each file in this pass, and SetPep sets up
            // DependentLayer for them itself.
            foreach(string file in fileInds.Select(index => mqpar.FilePaths[index]))
            {
                RunLayer rl = new Run(file).GetPosLayer();
                RawFileLayer rfl = rl.RawFileLayer;
                PeakListLayer pll = rl.PeakListLayer;
                SetPep(pll, rfl, ip.GetIdentifications(file, type), inversions, mqpar);
                ip.Dispose();
                pll.Dispose();
                rfl.Dispose();
            }
            // Correction and limit search read back the PEPs SetPep just wrote, so they must
            // follow it.
            CorrectNmodsNcleave(mqpar, fileInds, type, proteinSet, ip);
            return GetLimitPep(mqpar, fileInds, type, proteinSet, ip);
        }

        /// <summary>
        /// Two passes over the same files. The first gathers every entry's top PEP, correctness and
        /// a key made of its ModificationKey plus a stored cleavage class, and builds one
        /// PepCorrectionCombined from all of them. The second rereads each file, recomputes the
        /// same key and replaces each PEP with the corrected value. Entries of files whose enzyme
        /// mode is not Standard enter the first pass with class 0 and are left unchanged in the
        /// second, though their lists are still written back.
        /// </summary>
        private static void CorrectNmodsNcleave(MaxQuantParams mqpar, IEnumerable<int> fileInds, QueryType type, ProteinSet proteinSet, IdentificationProvider ip)
        {
            List<bool> isCorrect = new List<bool>();
            List<double> peps = new List<double>();
            // Keys line up index by index with peps and isCorrect.
            List<Tuple<ModificationKey, short>> keys = new List<Tuple<ModificationKey, short>>();
            // Passed by ref to GetNcleave, which sets it anew on each call.
            bool consecutiveCleave = false;
            foreach(int i in fileInds)
            {
                // Enzyme settings come from each file's parameter group, so files of one set may
                // use different enzymes.
                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                EnzymeMode enzymeMode = gp.enzymeMode;
                var enzymes = gp.enzymes.ToEnzymes();
                Identifications identifications = ip.GetIdentifications(mqpar.FilePaths[i], type);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    bool correct = identifications.IsHighestScoringCorrect(j, proteinSet);
                    ModificationKey key = identifications.GetMods(j);
                    short ncleave;
                    if(enzymeMode == EnzymeMode.Standard)
                    {
                        int toRed = DigestionUtil.GetNcleave(enzymes, pep.Sequence, ref consecutiveCleave);
                        // CalcNcleaveStored turns the raw count and the consecutive flag into the
                        // class used in the key.
                        ncleave = (short)CalcNcleaveStored(toRed, consecutiveCleave);
                    } else
                    {
                        ncleave = 0;
                    }

                    double pep_ = pep.Pep;
                    peps.Add(pep_);
                    keys.Add(new Tuple<ModificationKey, short>(key, ncleave));
                    isCorrect.Add(correct);

                }
                ip.Dispose();
            }
            // Built once from all entries of all given files for this query type.
            PepCorrectionCombined pc = new PepCorrectionCombined(peps.ToArray(), isCorrect.ToArray(), keys.ToArray());
            foreach(int i in fileInds)
            {
                Identifications identifications = ip.GetIdentifications(mqpar.FilePaths[i], type);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    GroupParams gp = mqpar.GetGroupParamsForFile(i);
                    EnzymeMode enzymeMode = gp.enzymeMode;
                    if(enzymeMode != EnzymeMode.Standard)
                    {
                        continue;
                    }
                    var enzymes = gp.enzymes.ToEnzymes();
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    ModificationKey key = identifications.GetMods(j);
                    double pep_ = pep.Pep;

                    //correct
                    string sequence = pep.Sequence;
                    // Recomputed exactly as in the first pass so the key matches the one the entry
                    // was collected under.
                    short ncleave = (short)CalcNcleaveStored(DigestionUtil.GetNcleave(enzymes, sequence, ref consecutiveCleave), consecutiveCleave);

                    pep.Pep = pc.CorrectPep(pep_, new Tuple<ModificationKey, short>(key, ncleave));
                }
                identifications.Write();
                ip.Dispose();
            }
        }

        /// <summary>
        /// SP version of the per-type fit: the same three passes, with keys read directly from the
        /// raw file layer and no query type.
        /// </summary>
        private static double CalcPepSp(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, IdentificationProviderSp ip, int nthreads, int ndata, double[,] cov)
        {
            Dictionary<Ms2Key, Ms2Value> dic = new Dictionary<Ms2Key, Ms2Value>();
            bool deltaScore = mqpar.useDeltaScore;
            foreach(int fileInd in fileInds)
            {
                string file = mqpar.FilePaths[fileInd];
                // Only the raw file layer is used, since SP keys are read from it directly.
                RawFileLayer rfl = new Run(file).GetPosLayer().RawFileLayer;
                IdentificationsSp identifications = ip.GetIdentifications(file);
                int n = identifications.Count;
                for(int i = 0; i < n; i++)
                {
                    bool correct = identifications.IsHighestScoringCorrect(i, proteinSet);
                    double score = deltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                    double logLen = Math.Log(identifications.GetBestSequence(i).Length);
                    if(double.IsNaN(score) || double.IsInfinity(score))
                    {
                        continue;
                    }
                    int scanNumber = identifications.ScanNumbers[i];
                    int ms2Index = rfl.GetMs2IndexFromScanNumber(scanNumber);
                    byte precursor = identifications.Precursors[i];
                    Ms2Key ms2Key = new Ms2Key(rfl.GetMs2MassAnalyzer(ms2Index), rfl.GetMs2FragmentationType(ms2Index)[precursor], rfl.GetMs2SignalType(ms2Index));
                    if(!dic.ContainsKey(ms2Key))
                    {
                        dic.Add(ms2Key, new Ms2Value());
                    }
                    dic[ms2Key].Add(correct, score, logLen);
                }
                rfl.Dispose();
                ip.Dispose();
            }
            if(dic.Count == 0)
            {
                return 1; //slipping
            }
            Dictionary<Ms2Key, BayesianInversion2D> inversions = new Dictionary<Ms2Key, BayesianInversion2D>();
            foreach(Ms2Key ms2Key in dic.Keys)
            {
                inversions.Add(ms2Key, dic[ms2Key].GetResult(nthreads, ndata, cov));
            }
            foreach(string file in fileInds.Select(index => mqpar.FilePaths[index]))
            {
                RawFileLayer rfl = new Run(file).GetPosLayer().RawFileLayer;
                SetPepSp(rfl, ip.GetIdentifications(file), inversions, mqpar);
                rfl.Dispose();
                ip.Dispose();
            }
            // As in the standard fit, correction and limit search must follow SetPepSp because
            // they read the PEPs it wrote.
            CorrectNmodsNcleave(mqpar, fileInds, proteinSet, ip);
            return GetLimitPep(mqpar, fileInds, proteinSet, ip);
        }

        /// <summary>
        /// SP version of the two-pass correction; a file whose enzyme mode is not Standard is
        /// skipped as a whole in the second pass and not written back.
        /// </summary>
        private static void CorrectNmodsNcleave(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, IdentificationProviderSp ip)
        {
            List<bool> isCorrect = new List<bool>();
            List<double> peps = new List<double>();
            List<Tuple<ModificationKey, short>> keys = new List<Tuple<ModificationKey, short>>();
            bool consecutiveCleave = false;
            foreach(int i in fileInds)
            {
                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                EnzymeMode enzymeMode = gp.enzymeMode;
                var enzymes = gp.enzymes.ToEnzymes();
                string file = mqpar.FilePaths[i];
                IdentificationsSp identifications = ip.GetIdentifications(file);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    bool correct = identifications.IsHighestScoringCorrect(j, proteinSet);
                    ModificationKey key = identifications.GetMods(j);
                    double pep_ = pep.Pep;
                    peps.Add(pep_);
                    short ncleave;
                    if(enzymeMode == EnzymeMode.Standard)
                    {
                        int toRed = DigestionUtil.GetNcleave(enzymes, pep.Sequence, ref consecutiveCleave);
                        ncleave = (short)CalcNcleaveStored(toRed, consecutiveCleave);
                    } else
                    {
                        ncleave = 0;
                    }
                    keys.Add(new Tuple<ModificationKey, short>(key, ncleave));
                    isCorrect.Add(correct);
                }
                ip.Dispose();
            }
            PepCorrectionCombined pc = new PepCorrectionCombined(peps.ToArray(), isCorrect.ToArray(), keys.ToArray());
            foreach(int i in fileInds)
            {
                string file = mqpar.FilePaths[i];
                IdentificationsSp identifications = ip.GetIdentifications(file);
                int n = identifications.Count;
                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                EnzymeMode enzymeMode = gp.enzymeMode;
                if(enzymeMode != EnzymeMode.Standard)
                {
                    continue;
                }
                var enzymes = gp.enzymes.ToEnzymes();
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    ModificationKey key = identifications.GetMods(j);
                    double pep_ = pep.Pep;

                    //correct
                    string sequence = pep.Sequence;
                    short ncleave = (short)CalcNcleaveStored(DigestionUtil.GetNcleave(enzymes, sequence, ref consecutiveCleave), consecutiveCleave);

                    pep.Pep = pc.CorrectPep(pep_, new Tuple<ModificationKey, short>(key, ncleave));
                }
                identifications.Write();
                ip.Dispose();
            }
        }

        /// <summary>
        /// AIF version of the per-type fit: all entries of all files share one accumulator and one
        /// inversion, as no per-spectrum key is built; the correction and limit steps follow as in
        /// the standard flow.
        /// </summary>
        private static double CalcPepAif(MaxQuantParams mqpar, IEnumerable<int> fileInds, QueryType type, ProteinSet proteinSet, IdentificationProviderAif ip, int nthreads, int ndata, double[,] cov)
        {
            Ms2Value val = new Ms2Value();
            bool deltaScore = mqpar.useDeltaScore;
            foreach(int fileInd in fileInds)
            {
                string file = mqpar.FilePaths[fileInd];
                IdentificationsAif identifications = ip.GetIdentifications(file, type);
                int n = identifications.Count;
                for(int i = 0; i < n; i++)
                {
                    bool correct = identifications.IsHighestScoringCorrect(i, proteinSet);
                    double score = deltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                    double logLen = Math.Log(identifications.GetBestSequence(i).Length);
                    if(double.IsNaN(score) || double.IsInfinity(score))
                    {
                        continue;
                    }
                    val.Add(correct, score, logLen);
                }
                ip.Dispose();
            }
            if(val.Count == 0)
            {
                return 1; //slipping
            }
            // A single inversion for all AIF entries, fitted with the shared data count and
            // covariance.
            BayesianInversion2D bi = val.GetResult(nthreads, ndata, cov);
            foreach(string file in fileInds.Select(index => mqpar.FilePaths[index]))
            {
                SetPepAif(ip.GetIdentifications(file, type), bi, mqpar);
                ip.Dispose();
            }
            CorrectNmodsNcleave(mqpar, fileInds, type, proteinSet, ip);
            return GetLimitPep(mqpar, fileInds, type, proteinSet, ip);
        }

        /// <summary>
        /// AIF version of the two-pass correction; unlike the standard and SP versions, every file
        /// is corrected in the second pass, and files not in Standard mode use class 0 there, the
        /// same key they were collected under.
        /// </summary>
        private static void CorrectNmodsNcleave(MaxQuantParams mqpar, IEnumerable<int> fileInds, QueryType type, ProteinSet proteinSet, IdentificationProviderAif ip)
        {
            List<bool> isCorrect = new List<bool>();
            List<double> peps = new List<double>();
            List<Tuple<ModificationKey, short>> keys = new List<Tuple<ModificationKey, short>>();
            bool consecutiveCleave = false;
            foreach(int i in fileInds)
            {
                string file = mqpar.FilePaths[i];
                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                EnzymeMode enzymeMode = gp.enzymeMode;
                var enzymes = gp.enzymes.ToEnzymes();
                IdentificationsAif identifications = ip.GetIdentifications(file, type);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    bool correct = identifications.IsHighestScoringCorrect(j, proteinSet);
                    ModificationKey key = identifications.GetMods(j);
                    double pep_ = pep.Pep;
                    short ncleave;
                    if(enzymeMode == EnzymeMode.Standard)
                    {
                        int toRed = DigestionUtil.GetNcleave(enzymes, pep.Sequence, ref consecutiveCleave);
                        ncleave = (short)CalcNcleaveStored(toRed, consecutiveCleave);
                    } else
                    {
                        ncleave = 0;
                    }
                    peps.Add(pep_);
                    keys.Add(new Tuple<ModificationKey, short>(key, ncleave));
                    isCorrect.Add(correct);
                }
                ip.Dispose();
            }
            PepCorrectionCombined pc = new PepCorrectionCombined(peps.ToArray(), isCorrect.ToArray(), keys.ToArray());
            foreach(int i in fileInds)
            {
                string file = mqpar.FilePaths[i];
                IdentificationsAif identifications = ip.GetIdentifications(file, type);
                int n = identifications.Count;
                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                EnzymeMode enzymeMode = gp.enzymeMode;
                var enzymes = gp.enzymes.ToEnzymes();
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    ModificationKey key = identifications.GetMods(j);
                    double pep_ = pep.Pep;

                    //correct
                    short ncleave;
                    if(enzymeMode == EnzymeMode.Standard)
                    {
                        int toRed = DigestionUtil.GetNcleave(enzymes, pep.Sequence, ref consecutiveCleave);
                        ncleave = (short)CalcNcleaveStored(toRed, consecutiveCleave);
                    } else
                    {
                        ncleave = 0;
                    }
                    pep.Pep = pc.CorrectPep(pep_, new Tuple<ModificationKey, short>(key, ncleave));
                }
                identifications.Write();
                ip.Dispose();
            }
        }

        /// <summary>
        /// Returns the PEP at which wrong hits first reach 1% of correct ones. All top PEPs of the
        /// files are walked in ArrayUtils.Order's order, counting correct and incorrect, and the
        /// first entry meeting the condition gives the result. 100 correct entries followed by one
        /// incorrect give 1 &gt;= 1, so that incorrect entry's PEP is returned; an incorrect first
        /// entry returns at once, as 1 &gt;= 0.
        /// </summary>
        private static double GetLimitPep(MaxQuantParams mqpar, IEnumerable<int> fileInds, QueryType type, ProteinSet proteinSet, IdentificationProvider ip)
        {
            List<bool> isCorrect = new List<bool>();
            List<double> peps = new List<double>();
            foreach(int i in fileInds)
            {
                Identifications identifications = ip.GetIdentifications(mqpar.FilePaths[i], type);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    bool correct = identifications.IsHighestScoringCorrect(j, proteinSet);
                    double pep_ = pep.Pep;
                    peps.Add(pep_);
                    isCorrect.Add(correct);
                }
                ip.Dispose();
            }
            // With no entries at all, 1 is returned without walking.
            if(isCorrect.Count == 0)
            {
                return 1; //slipping
            }
            int[] ord = ArrayUtils.Order(peps);
            double correct_ = 0;
            double incorrect = 0;
            double limitPep = double.NaN;
            foreach(int j in ord)
            {
                if(isCorrect[j])
                {
                    correct_++;
                } else
                {
                    incorrect++;
                }
                if(incorrect >= 0.01 * correct_) //allows up to 1% false positives
                {
                    return peps[j];
                }
            }
            // Reached only when no entry met the condition; the last entry in the order then
            // supplies the limit.
            if(double.IsNaN(limitPep))
            {
                limitPep = peps[ord[ord.Length - 1]];
            }
            return limitPep;
        }

        /// <summary>
        /// Same walk as the standard GetLimitPep over SP lists, leaving the loop with break instead
        /// of an early return.
        /// </summary>
        private static double GetLimitPep(MaxQuantParams mqpar, IEnumerable<int> fileInds, ProteinSet proteinSet, IdentificationProviderSp ip)
        {
            List<bool> isCorrect = new List<bool>();
            List<double> peps = new List<double>();
            foreach(int i in fileInds)
            {
                IdentificationsSp identifications = ip.GetIdentifications(mqpar.FilePaths[i]);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    bool correct = identifications.IsHighestScoringCorrect(j, proteinSet);
                    double pep_ = pep.Pep;
                    peps.Add(pep_);
                    isCorrect.Add(correct);
                }
                ip.Dispose();
            }
            if(isCorrect.Count == 0)
            {
                return 1; //slipping
            }
            int[] ord = ArrayUtils.Order(peps);
            double correct_ = 0;
            double incorrect = 0;
            double limitPep = double.NaN;
            foreach(int j in ord)
            {
                if(isCorrect[j])
                {
                    correct_++;
                } else
                {
                    incorrect++;
                }
                if(incorrect >= 0.01 * correct_) //allows up to 1% false positives
                {
                    limitPep = peps[j];
                    break;
                }
            }
            if(double.IsNaN(limitPep))
            {
                limitPep = peps[ord[ord.Length - 1]];
            }
            return limitPep;
        }

        /// <summary>
        /// Same walk as the standard GetLimitPep over AIF lists, leaving the loop with break
        /// instead of an early return.
        /// </summary>
        private static double GetLimitPep(MaxQuantParams mqpar, IEnumerable<int> fileInds, QueryType type, ProteinSet proteinSet, IdentificationProviderAif ip)
        {
            List<bool> isCorrect = new List<bool>();
            List<double> peps = new List<double>();
            foreach(int i in fileInds)
            {
                IdentificationsAif identifications = ip.GetIdentifications(mqpar.FilePaths[i], type);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    bool correct = identifications.IsHighestScoringCorrect(j, proteinSet);
                    double pep_ = pep.Pep;
                    peps.Add(pep_);
                    isCorrect.Add(correct);
                }
                ip.Dispose();
            }
            if(isCorrect.Count == 0)
            {
                return 1; //slipping
            }
            int[] ord = ArrayUtils.Order(peps);
            double correct_ = 0;
            double incorrect = 0;
            double limitPep = double.NaN;
            foreach(int j in ord)
            {
                if(isCorrect[j])
                {
                    correct_++;
                } else
                {
                    incorrect++;
                }
                if(incorrect >= 0.01 * correct_) //allows up to 1% false positives
                {
                    limitPep = peps[j];
                    break;
                }
            }
            if(double.IsNaN(limitPep))
            {
                limitPep = peps[ord[ord.Length - 1]];
            }
            return limitPep;
        }

        /// <summary>
        /// Maps a cleavage count and the consecutive flag to the class stored in the key: 0 stays
        /// 0, 1 becomes 1 when consecutive and 2 otherwise, and any other count n becomes n + 1, so
        /// 2 maps to 3 and 3 to 4. The classes never collide, which keeps the two kinds of single
        /// cleavage apart from each other and from higher counts.
        /// </summary>
        private static int CalcNcleaveStored(int ncleave, bool consecutiveCleave)
        {
            if(ncleave == 0)
            {
                return 0;
            } else if(ncleave == 1)
            {
                return consecutiveCleave ? 1 : 2;
            } else
            {
                return ncleave + 1;
            }
        }

        /// <summary>
        /// Fits up to five lists for one file set: Normal and Nmods for recalibrated files, the
        /// same for non-recalibrated files, then Stage1. The first list's limit becomes the set's
        /// reference and every other list is scaled by the reference over its own limit. Scaling
        /// happens only after all fits, so each fit saw unscaled PEPs.
        /// </summary>
        private static double CalcPepNormal(MaxQuantParams mqpar, ICollection<int> recalFiles, ICollection<int> nonRecalFiles, ProteinSet proteinSet, IdentificationProvider ip, int nthreads, int ndata, double[,] cov)
        {
            // Each tuple holds a list's limit PEP, the files it covered and its query type, so
            // that list can be rescaled afterwards.
            List<Tuple<double, ICollection<int>, QueryType>> lt = new List<Tuple<double, ICollection<int>, QueryType>>();
            if(recalFiles.Count > 0)
            {
                lt.Add(new Tuple<double, ICollection<int>, QueryType>(CalcPepNormal(mqpar, recalFiles, QueryType.Normal, proteinSet, ip, nthreads, ndata, cov), recalFiles, QueryType.Normal));
                lt.Add(new Tuple<double, ICollection<int>, QueryType>(CalcPepNormal(mqpar, recalFiles, QueryType.Nmods, proteinSet, ip, nthreads, ndata, cov), recalFiles, QueryType.Nmods));
            }
            if(nonRecalFiles.Count > 0)
            {
                lt.Add(new Tuple<double, ICollection<int>, QueryType>(CalcPepNormal(mqpar, nonRecalFiles, QueryType.Normal, proteinSet, ip, nthreads, ndata, cov), nonRecalFiles, QueryType.Normal));
                lt.Add(new Tuple<double, ICollection<int>, QueryType>(CalcPepNormal(mqpar, nonRecalFiles, QueryType.Nmods, proteinSet, ip, nthreads, ndata, cov), nonRecalFiles, QueryType.Nmods));
            }
            ICollection<int> globalFiles = recalFiles.Concat(nonRecalFiles).ToArray();
            // Stage1 is always fitted over all of this group's files, whatever their recalibration
            // state, so lt is never empty here.
            lt.Add(new Tuple<double, ICollection<int>, QueryType>(CalcPepNormal(mqpar, globalFiles, QueryType.Stage1, proteinSet, ip, nthreads, ndata, cov), globalFiles, QueryType.Stage1));

            //global fdr threshold
            for(int i = 1; i < lt.Count; i++)
            {
                // A reference of 0.04 and a list limit of 0.08 give 0.5, so that list's limit
                // lands on 0.04.
                CorrectPep(mqpar, lt[i].Item2, lt[i].Item3, ip, lt[0].Item1 / lt[i].Item1);
            }
            return lt[0].Item1;
        }

        /// <summary>
        /// Gathers per-bucket data counts from every list of the set and returns their median
        /// rounded, or int.MinValue when no bucket had data. The order of the calls does not change
        /// the median.
        /// </summary>
        private static int CountPepDataNormal(MaxQuantParams mqpar, ICollection<int> recalFiles, ICollection<int> nonRecalFiles, ProteinSet proteinSet, IdentificationProvider ip, CovarianceCollector cc)
        {
            List<int> lt = new List<int>();
            if(recalFiles.Count > 0)
            {
                lt.AddRange(CountPepDataNormal(mqpar, recalFiles, QueryType.Normal, proteinSet, ip, cc));
                lt.AddRange(CountPepDataNormal(mqpar, recalFiles, QueryType.Nmods, proteinSet, ip, cc));
            }
            // Stage1 counts cover all of this group's files, as its fit does.
            ICollection<int> globalFiles = recalFiles.Concat(nonRecalFiles).ToArray();
            lt.AddRange(CountPepDataNormal(mqpar, globalFiles, QueryType.Stage1, proteinSet, ip, cc));
            if(nonRecalFiles.Count > 0)
            {
                lt.AddRange(CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Normal, proteinSet, ip, cc));
                lt.AddRange(CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Nmods, proteinSet, ip, cc));
            }
            if(lt.Count == 0)
            {
                return int.MinValue;
            }
            return (int)System.Math.Round(ArrayUtils.Median(lt));
        }

        /// <summary>
        /// AIF version: Normal and Nmods only, with at most one count per list.
        /// </summary>
        private static int CountPepDataAif(MaxQuantParams mqpar, ICollection<int> recalFiles, ICollection<int> nonRecalFiles, ProteinSet proteinSet, IdentificationProviderAif ip, CovarianceCollector cc)
        {
            List<int> lt = new List<int>();
            if(recalFiles.Count > 0)
            {
                lt.AddRange(CountPepDataAif(mqpar, recalFiles, QueryType.Normal, proteinSet, ip, cc));
                lt.AddRange(CountPepDataAif(mqpar, recalFiles, QueryType.Nmods, proteinSet, ip, cc));
            }
            if(nonRecalFiles.Count > 0)
            {
                lt.AddRange(CountPepDataAif(mqpar, nonRecalFiles, QueryType.Normal, proteinSet, ip, cc));
                lt.AddRange(CountPepDataAif(mqpar, nonRecalFiles, QueryType.Nmods, proteinSet, ip, cc));
            }
            if(lt.Count == 0)
            {
                return int.MinValue;
            }
            return (int)System.Math.Round(ArrayUtils.Median(lt));
        }

        /// <summary>
        /// As the standard version without Stage1; lt[0] is read at the end, so at least one of the
        /// two file lists must be non-empty, else ArgumentOutOfRangeException is thrown.
        /// </summary>
        private static double CalcPepAif(MaxQuantParams mqpar, ICollection<int> recalFiles, ICollection<int> nonRecalFiles, ProteinSet proteinSet, IdentificationProviderAif ip, int nthreads, int ndata, double[,] cov)
        {
            List<Tuple<double, ICollection<int>, QueryType>> lt = new List<Tuple<double, ICollection<int>, QueryType>>();
            if(recalFiles.Count > 0)
            {
                lt.Add(new Tuple<double, ICollection<int>, QueryType>(CalcPepAif(mqpar, recalFiles, QueryType.Normal, proteinSet, ip, nthreads, ndata, cov), recalFiles, QueryType.Normal));
                lt.Add(new Tuple<double, ICollection<int>, QueryType>(CalcPepAif(mqpar, recalFiles, QueryType.Nmods, proteinSet, ip, nthreads, ndata, cov), recalFiles, QueryType.Nmods));
            }
            if(nonRecalFiles.Count > 0)
            {
                lt.Add(new Tuple<double, ICollection<int>, QueryType>(CalcPepAif(mqpar, nonRecalFiles, QueryType.Normal, proteinSet, ip, nthreads, ndata, cov), nonRecalFiles, QueryType.Normal));
                lt.Add(new Tuple<double, ICollection<int>, QueryType>(CalcPepAif(mqpar, nonRecalFiles, QueryType.Nmods, proteinSet, ip, nthreads, ndata, cov), nonRecalFiles, QueryType.Nmods));
            }

            //global fdr threshold
            for(int i = 1; i < lt.Count; i++)
            {
                CorrectPep(mqpar, lt[i].Item2, lt[i].Item3, ip, lt[0].Item1 / lt[i].Item1);
            }
            return lt[0].Item1;
        }

        /// <summary>
        /// SP version with one list per recalibration part; the same non-empty precondition applies
        /// for lt[0].
        /// </summary>
        private static double CalcPepSp(MaxQuantParams mqpar, ICollection<int> recalFiles, ICollection<int> nonRecalFiles, ProteinSet proteinSet, IdentificationProviderSp ip, int nthreads, int ndata, double[,] cov)
        {
            List<Tuple<double, ICollection<int>>> lt = new List<Tuple<double, ICollection<int>>>();
            if(recalFiles.Count > 0)
            {
                lt.Add(new Tuple<double, ICollection<int>>(CalcPepSp(mqpar, recalFiles, proteinSet, ip, nthreads, ndata, cov), recalFiles));
            }
            if(nonRecalFiles.Count > 0)
            {
                lt.Add(new Tuple<double, ICollection<int>>(CalcPepSp(mqpar, nonRecalFiles, proteinSet, ip, nthreads, ndata, cov), nonRecalFiles));
            }

            //global fdr threshold
            for(int i = 1; i < lt.Count; i++)
            {
                CorrectPep(mqpar, lt[i].Item2, ip, lt[0].Item1 / lt[i].Item1);
            }
            return lt[0].Item1;
        }

        /// <summary>
        /// Multiplies the top PEP of every entry by factor and writes each file back; the product
        /// is stored as is, so a factor of 2 turns 0.3 into 0.6 and 0.7 into 1.4.
        /// </summary>
        private static void CorrectPep(MaxQuantParams mqpar, IEnumerable<int> fileInds, QueryType type, IdentificationProvider ip, double factor)
        {
            foreach(int i in fileInds)
            {
                Identifications identifications = ip.GetIdentifications(mqpar.FilePaths[i], type);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    double pep_ = pep.Pep;
                    pep.Pep = pep_ * factor;
                }
                identifications.Write();
                ip.Dispose();
            }
        }

        /// <summary>
        /// Adds the top PEPs at or below pepLimit to sumPep and counts them, over every file in
        /// FilePaths for one query type; the caller sums several types into the same pair before
        /// dividing.
        /// </summary>
        private static void CountPep(MaxQuantParams mqpar, QueryType type, IdentificationProvider ip, ref double sumPep, ref double count, double pepLimit)
        {
            foreach(string file in mqpar.FilePaths)
            {
                Identifications identifications = ip.GetIdentifications(file, type);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    double pep_ = pep.Pep;
                    // Entries exactly at the limit count, so with a limit of 0.03 a PEP of 0.03 is
                    // included.
                    if(pep_ <= pepLimit)
                    {
                        sumPep += pep_;
                        count++;
                    }
                }
                ip.Dispose();
            }
        }

        /// <summary>
        /// AIF counterpart of CountPep.
        /// </summary>
        private static void CountPep(MaxQuantParams mqpar, QueryType type, IdentificationProviderAif ip, ref double sumPep, ref double count, double pepLimit)
        {
            foreach(string file in mqpar.FilePaths)
            {
                IdentificationsAif identifications = ip.GetIdentifications(file, type);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    double pep_ = pep.Pep;
                    if(pep_ <= pepLimit)
                    {
                        sumPep += pep_;
                        count++;
                    }
                }
                ip.Dispose();
            }
        }

        /// <summary>
        /// SP counterpart of CorrectPep, with no query type.
        /// </summary>
        private static void CorrectPep(MaxQuantParams mqpar, IEnumerable<int> fileInds, IdentificationProviderSp ip, double factor)
        {
            foreach(int i in fileInds)
            {
                IdentificationsSp identifications = ip.GetIdentifications(mqpar.FilePaths[i]);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    double pep_ = pep.Pep;
                    pep.Pep = pep_ * factor;
                }
                identifications.Write();
                ip.Dispose();
            }
        }

        /// <summary>
        /// AIF counterpart of CorrectPep.
        /// </summary>
        private static void CorrectPep(MaxQuantParams mqpar, IEnumerable<int> fileInds, QueryType type, IdentificationProviderAif ip, double factor)
        {
            foreach(int i in fileInds)
            {
                IdentificationsAif identifications = ip.GetIdentifications(mqpar.FilePaths[i], type);
                int n = identifications.Count;
                for(int j = 0; j < n; j++)
                {
                    SearchEnginePeptide pep = identifications.GetPeptidesAt(j)[0];
                    double pep_ = pep.Pep;
                    pep.Pep = pep_ * factor;
                }
                identifications.Write();
                ip.Dispose();
            }
        }
    }
}
