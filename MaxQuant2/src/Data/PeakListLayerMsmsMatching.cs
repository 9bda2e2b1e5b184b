/*
 * Links MS/MS scans to MS1 features of a peak list layer and derives multiplet-level values from
 * the layer's isotope clusters. The match setters take per-peak lists of MS2 indices with
 * precursor slots and build scan-number lookup tables, which the GetMultipletInfo lookups then
 * read back. Most getters first load missing data through the Read* calls, so they can be used in
 * any order. The same logic is repeated for the standard, Sim and Aif feature sets, each with its
 * own clusters, intensities and tables. CalcIntensityCorrection fits smooth log-intensity trends
 * over m/z and retention time and writes a correction factor into every multiplet.
 */
using System;
using System.Collections.Generic;
using BasicLib.Num;
using BasicLib.Util;
using Rawfiles;
using MaxQuant2.Basic;
using MaxQuant2.Features;
using MsLib.Mol;
using Utils.Num;

namespace MaxQuant2.Data
{
    public partial class PeakListLayer
    {
        /// <summary>
        /// Packs two isotope patterns into the parallel mass, intensity-profile and scan-index
        /// arrays that RatioCalculation.Vectorize expects. Slot 0 is built here from the Sim
        /// cluster ic1; slot 1 comes straight from the caller's arrays. The charge of ic1 is used
        /// for both patterns.
        /// </summary>
        public Dictionary<Tuple<int, int>, double>[] VectorizeSim(IsotopeCluster ic1,
            double[][] diffDistr1,
            double[] masses2, float[][] intens2, int[][] scanIndices2, double[][] diffDistr2, double approxMass)
        {
            // GetMzSim below needs the calibration splines, so they are loaded on first use.
            if (mzCalibrationParams == null)
                ReadNormParams();
            double[][] masses = new double[2][];
            float[][][] intens = new float[2][][];
            int[][][] scanIndices = new int[2][][];
            int charge = ic1.Charge;
            // Only the cluster members chosen for approxMass are used, and masses[0], intens[0]
            // and scanIndices[0] are sized to that count so the three stay index-aligned.
            int[] inds1 = ic1.GetStandardMembers(approxMass);
            masses[0] = new double[inds1.Length];
            intens[0] = new float[inds1.Length][];
            scanIndices[0] = new int[inds1.Length][];
            for (int j = 0; j < inds1.Length; j++)
            {
                // Turns a calibrated m/z into a neutral mass by removing one proton per charge.
                // For example, m/z 500.5 at charge 2 gives 2 * (500.5 - 1.00728), about 998.99.
                masses[0][j] = charge * (GetMzSim(inds1[j], mzCalibrationParams) - MolUtil.MassProton);
                Peak peak = GetPeakSim(inds1[j]);
                intens[0][j] = peak.OrigIntensityProfile;
                scanIndices[0][j] = peak.ScanIndex;
            }
            masses[1] = masses2;
            intens[1] = intens2;
            scanIndices[1] = scanIndices2;
            double[][][] diffDistrs = { diffDistr1, diffDistr2 };
            // The trailing int[2] is a zero-filled array with one entry per pattern.
            return RatioCalculation.Vectorize(masses, intens, scanIndices, charge, diffDistrs, new int[2]);
        }
        /// <summary>
        /// Stores the per-peak MS2 matches and builds four derived tables: per-multiplet match
        /// lists with their precursor bytes, and three maps from MS2 scan number to
        /// per-precursor-slot info. Each map value is an array indexed by the precursor byte p and
        /// grows on demand. matches and matchesPrecursors are indexed by peak, and a null precursor
        /// array is treated as all zeros.
        /// </summary>
        internal void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer rawFile)
        {
            // The third table below reads IsotopeClusterIndices, so it must be loaded before that
            // loop runs.
            if (IsotopeClusterIndices == null)
                ReadIsotopeClusterIndices();
            MsmsMatches = matches;
            // These two arrays are filled in step, so element n of a multiplet's id list and of
            // its precursor list refer to the same match, provided each precursor array is as long
            // as its match array.
            MsmsMatchesMultiplet = new int[MultipletCount][];
            MsmsMatchesMultipletPrec = new byte[MultipletCount][];
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[][]>();
            for (int i = 0; i < MultipletCount; i++)
            {
                Multiplet multi = GetMultiplet(i);
                var ics = multi.IsotopeClusterIndices;
                List<int> matchesans = new List<int>();
                List<byte> matchesans_prec = new List<byte>();
                // j is the slot of the cluster inside the multiplet. Empty slots hold -1 and are
                // skipped.
                for (int j = 0; j < ics.Length; j++)
                {
                    int isotopeInd = ics[j];
                    if (isotopeInd == -1)
                        continue;
                    IsotopeCluster ic = GetIsotopeCluster(isotopeInd);
                    int isoStart;
                    // Slot 0 and slot 1 use their own pattern start; every slot from 2 upward uses
                    // IsotopePatternStarts[2].
                    if (j == 0)
                    {
                        isoStart = multi.IsotopePatternStarts[0];
                    }
                    else if (j == 1)
                    {
                        isoStart = multi.IsotopePatternStarts[1];
                    }
                    else
                    {
                        isoStart = multi.IsotopePatternStarts[2];
                    }
                    int[] inds = ic.Members;
                    for (int k = 0; k < inds.Length; k++)
                    {
                        int[] thisMatches = MsmsMatches[inds[k]];
                        if (thisMatches != null)
                        {
                            // When no precursor bytes were supplied for this peak, a zero array of
                            // the same length puts every match in precursor slot 0.
                            byte[] thisMatchesPrec = matchesPrecursors[inds[k]] ?? new byte[thisMatches.Length];
                            for (int h = 0; h < thisMatches.Length; h++)
                            {
                                var m = thisMatches[h];
                                var p = thisMatchesPrec[h];
                                int ms2Scan = rawFile.GetScanNumberFromMs2Index(m);
                                // Absolute isotope position of this peak: the pattern start of the
                                // cluster plus the peak's position k among the cluster members.
                                // For example, start 1 and k = 2 give 3.
                                int isoStart2 = isoStart + k;
                                int isotopeInd2 = j;
                                // A new scan gets an array of length p + 1, with empty arrays in
                                // the lower slots. An empty array marks "no info" and makes
                                // GetMultipletInfoForMsmsScanNumber return null for that slot.
                                if (!msmsScanNumberToMultipletInfo.ContainsKey(ms2Scan))
                                {
                                    msmsScanNumberToMultipletInfo.Add(ms2Scan, new int[p + 1][]);
                                    for (int q = 0; q < p; q++)
                                        msmsScanNumberToMultipletInfo[ms2Scan][q] = new int[0];
                                }
                                // An existing scan whose array is too short for slot p is
                                // reallocated to length p + 1. Old entries are copied and the new
                                // gap slots are filled with empty arrays. For example, an array of
                                // length 3 receiving p = 4 becomes length 5, with slot 3 empty and
                                // slot 4 set next.
                                if (msmsScanNumberToMultipletInfo[ms2Scan].Length <= p)
                                {
                                    int[][] msmsScanNumberToMultipletInfoArr =
                                        msmsScanNumberToMultipletInfo[ms2Scan];
                                    msmsScanNumberToMultipletInfo[ms2Scan] = new int[p + 1][];
                                    for (int q = 0; q < msmsScanNumberToMultipletInfoArr.Length; q++)
                                    {
                                        msmsScanNumberToMultipletInfo[ms2Scan][q] = msmsScanNumberToMultipletInfoArr[q];
                                    }
                                    for (int q = msmsScanNumberToMultipletInfoArr.Length; q < p; q++)
                                        msmsScanNumberToMultipletInfo[ms2Scan][q] = new int[0];
                                } // Making sure arr contains all the spots
                                // Entry layout is {multiplet index, cluster slot, isotope
                                // position}. If several peaks map to the same scan and precursor,
                                // the last one written wins.
                                msmsScanNumberToMultipletInfo[ms2Scan][p] = new int[] { i, isotopeInd2, isoStart2 };
                            }
                            // Matches are appended per member peak in cluster-slot order, so a
                            // multiplet's list can hold the same MS2 index more than once if
                            // several of its peaks matched it.
                            matchesans.AddRange(thisMatches);
                            matchesans_prec.AddRange(thisMatchesPrec);
                        }
                    }
                }
                MsmsMatchesMultiplet[i] = matchesans.ToArray();
                MsmsMatchesMultipletPrec[i] = matchesans_prec.ToArray();
            }
            // Maps scan number to the peak index for each precursor slot, with -1 filling unused
            // slots. Every peak with matches contributes, whether or not it belongs to a cluster.
            msmsScanNumberToPeakIndex = new Dictionary<int, int[]>();
            for (int i = 0; i < MsmsMatches.Length; i++)
            {
                int[] thisMatches = MsmsMatches[i];


                if (thisMatches != null)
                {
                    byte[] thisMatchesPrec = matchesPrecursors[i] ?? new byte[thisMatches.Length];
                    for (int j = 0; j < thisMatches.Length; j++)
                    {
                        var m = thisMatches[j];
                        int p = thisMatchesPrec[j];
                        int ms2Scan = rawFile.GetScanNumberFromMs2Index(m);
                        if (!msmsScanNumberToPeakIndex.ContainsKey(ms2Scan))
                        {
                            msmsScanNumberToPeakIndex.Add(ms2Scan, new int[p + 1]);
                            for (int q = 0; q < p; q++)
                                msmsScanNumberToPeakIndex[ms2Scan][q] = -1;
                        }
                        // Same grow-and-copy step as in the multiplet table, but with -1 as the
                        // gap filler.
                        if (msmsScanNumberToPeakIndex[ms2Scan].Length <= p)
                        {
                            int[] msmsScanNumberToPeakIndexArr = msmsScanNumberToPeakIndex[ms2Scan];
                            msmsScanNumberToPeakIndex[ms2Scan] = new int[p + 1];
                            for (int q = 0; q < msmsScanNumberToPeakIndexArr.Length; q++)
                            {
                                msmsScanNumberToPeakIndex[ms2Scan][q] = msmsScanNumberToPeakIndexArr[q];
                            }
                            for (int q = msmsScanNumberToPeakIndexArr.Length; q < p; q++)
                                msmsScanNumberToPeakIndex[ms2Scan][q] = -1;
                        } // Making sure arr contains all the spots
                        // When several peaks share a scan and precursor slot, the highest peak
                        // index wins because peaks are visited in ascending order.
                        msmsScanNumberToPeakIndex[ms2Scan][p] = i;
                    }
                }
            }
            // Maps scan number to the isotope cluster index for each precursor slot. Peaks with a
            // negative cluster index are left out, so their scans only appear here if another peak
            // supplies them.
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int[]>();
            for (int i = 0; i < MsmsMatches.Length; i++)
            {
                if (IsotopeClusterIndices[i] < 0)
                    continue;
                int[] thisMatches = MsmsMatches[i];



                if (thisMatches != null)
                {
                    byte[] thisMatchesPrec = matchesPrecursors[i] ?? new byte[thisMatches.Length];
                    for (int j = 0; j < thisMatches.Length; j++)
                    {
                        var m = thisMatches[j];
                        int p = thisMatchesPrec[j];
                        int ms2Scan = rawFile.GetScanNumberFromMs2Index(m);
                        if (!msmsScanNumberToIsotopeIndex.ContainsKey(ms2Scan))
                        {
                            msmsScanNumberToIsotopeIndex.Add(ms2Scan, new int[p + 1]);
                            for (int q = 0; q < p; q++)
                                msmsScanNumberToIsotopeIndex[ms2Scan][q] = -1;
                        }
                        if (msmsScanNumberToIsotopeIndex[ms2Scan].Length <= p)
                        {
                            int[] msmsScanNumberToIsotopeIndexArr = msmsScanNumberToIsotopeIndex[ms2Scan];
                            msmsScanNumberToIsotopeIndex[ms2Scan] = new int[p + 1];
                            for (int q = 0; q < msmsScanNumberToIsotopeIndexArr.Length; q++)
                            {
                                msmsScanNumberToIsotopeIndex[ms2Scan][q] = msmsScanNumberToIsotopeIndexArr[q];
                            }
                            for (int q = msmsScanNumberToIsotopeIndexArr.Length; q < p; q++)
                                msmsScanNumberToIsotopeIndex[ms2Scan][q] = -1;
                        } // Making sure arr contains all the spots
                        msmsScanNumberToIsotopeIndex[ms2Scan][p] = IsotopeClusterIndices[i];
                    }
                }
            }
        }

       

        /// <summary>
        /// Sim counterpart of SetMsmsPeakMatches. It builds the same three scan-number maps from
        /// the Sim multiplets and clusters but keeps no per-multiplet match lists;
        /// GetMsmsIdsForMultipletSim gathers those on demand instead.
        /// </summary>
        internal void SetMsmsPeakMatchesSim(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer rawFile)
        {
            if (IsotopeClusterIndicesSim == null)
                ReadIsotopeClusterIndicesSim();
            MsmsMatchesSim = matches;
            msmsScanNumberToMultipletInfoSim = new Dictionary<int, int[][]>();
            for (int i = 0; i < MultipletCountSim; i++)
            {
                Multiplet multi = GetMultipletSim(i);
                var ics = multi.IsotopeClusterIndices;
                for (int j = 0; j < ics.Length; j++)
                {
                    int isotopeInd = ics[j];
                    if (isotopeInd == -1)
                        continue;
                    IsotopeCluster ic = GetIsotopeClusterSim(isotopeInd);
                    int isoStart;
                    // As in the standard path, slots from 2 upward all take
                    // IsotopePatternStarts[2].
                    if (j == 0)
                    {
                        isoStart = multi.IsotopePatternStarts[0];
                    }
                    else if (j == 1)
                    {
                        isoStart = multi.IsotopePatternStarts[1];
                    }
                    else
                    {
                        isoStart = multi.IsotopePatternStarts[2];
                    }
                    int[] inds = ic.Members;
                    for (int k = 0; k < inds.Length; k++)
                    {
                        int[] thisMatches = MsmsMatchesSim[inds[k]];
                        if (thisMatches != null)
                        {
                            byte[] thisMatchesPrec = matchesPrecursors[inds[k]] ?? new byte[thisMatches.Length];
                            for (int h = 0; h < thisMatches.Length; h++)
                            {
                                var m = thisMatches[h];
                                var p = thisMatchesPrec[h];
                                int ms2Scan = rawFile.GetScanNumberFromMs2Index(m);
                                int isoStart2 = isoStart + k;
                                int isotopeInd2 = j;
                                // Creates or grows the per-scan array so that precursor slot p
                                // exists, with empty arrays marking unused slots.
                                if (!msmsScanNumberToMultipletInfoSim.ContainsKey(ms2Scan))
                                {
                                    msmsScanNumberToMultipletInfoSim.Add(ms2Scan, new int[p + 1][]);
                                    for (int q = 0; q < p; q++)
                                        msmsScanNumberToMultipletInfoSim[ms2Scan][q] = new int[0];
                                }
                                if (msmsScanNumberToMultipletInfoSim[ms2Scan].Length <= p)
                                {
                                    int[][] msmsScanNumberToMultipletInfoArr =
                                        msmsScanNumberToMultipletInfoSim[ms2Scan];
                                    msmsScanNumberToMultipletInfoSim[ms2Scan] = new int[p + 1][];
                                    for (int q = 0; q < msmsScanNumberToMultipletInfoArr.Length; q++)
                                    {
                                        msmsScanNumberToMultipletInfoSim[ms2Scan][q] =
                                            msmsScanNumberToMultipletInfoArr[q];
                                    }
                                    for (int q = msmsScanNumberToMultipletInfoArr.Length; q < p; q++)
                                        msmsScanNumberToMultipletInfoSim[ms2Scan][q] = new int[0];
                                } // Making sure arr contains all the spots
                                // Stores {multiplet index, cluster slot, isotope position}; a
                                // later peak hitting the same scan and precursor overwrites this
                                // entry.
                                msmsScanNumberToMultipletInfoSim[ms2Scan][p] = new int[] { i, isotopeInd2, isoStart2 };
                            }
                        }
                    }
                }
            }
            // Every Sim peak with matches is recorded here; -1 marks unused precursor slots.
            msmsScanNumberToPeakIndexSim = new Dictionary<int, int[]>();
            for (int i = 0; i < MsmsMatchesSim.Length; i++)
            {
                int[] thisMatches = MsmsMatchesSim[i];


                if (thisMatches != null)
                {
                    byte[] thisMatchesPrec = matchesPrecursors[i] ?? new byte[thisMatches.Length];
                    for (int j = 0; j < thisMatches.Length; j++)
                    {
                        var m = thisMatches[j];
                        int p = thisMatchesPrec[j];
                        int ms2Scan = rawFile.GetScanNumberFromMs2Index(m);
                        if (!msmsScanNumberToPeakIndexSim.ContainsKey(ms2Scan))
                        {
                            msmsScanNumberToPeakIndexSim.Add(ms2Scan, new int[p + 1]);
                            for (int q = 0; q < p; q++)
                                msmsScanNumberToPeakIndexSim[ms2Scan][q] = -1;
                        }
                        if (msmsScanNumberToPeakIndexSim[ms2Scan].Length <= p)
                        {
                            int[] msmsScanNumberToPeakIndexArr = msmsScanNumberToPeakIndexSim[ms2Scan];
                            msmsScanNumberToPeakIndexSim[ms2Scan] = new int[p + 1];
                            for (int q = 0; q < msmsScanNumberToPeakIndexArr.Length; q++)
                            {
                                msmsScanNumberToPeakIndexSim[ms2Scan][q] = msmsScanNumberToPeakIndexArr[q];
                            }
                            for (int q = msmsScanNumberToPeakIndexArr.Length; q < p; q++)
                                msmsScanNumberToPeakIndexSim[ms2Scan][q] = -1;
                        } // Making sure arr contains all the spots
                        msmsScanNumberToPeakIndexSim[ms2Scan][p] = i;
                    }
                }
            }
            // If the Sim cluster indices could not be loaded, this map is not rebuilt and keeps
            // whatever value it had before.
            if (IsotopeClusterIndicesSim != null)
            {
                msmsScanNumberToIsotopeIndexSim = new Dictionary<int, int[]>();
                for (int i = 0; i < MsmsMatchesSim.Length; i++)
                {
                    if (IsotopeClusterIndicesSim[i] < 0)
                        continue;
                    int[] thisMatches = MsmsMatchesSim[i];


                    if (thisMatches != null)
                    {
                        byte[] thisMatchesPrec = matchesPrecursors[i] ?? new byte[thisMatches.Length];
                        for (int j = 0; j < thisMatches.Length; j++)
                        {
                            var m = thisMatches[j];
                            int p = thisMatchesPrec[j];
                            int ms2Scan = rawFile.GetScanNumberFromMs2Index(m);
                            if (!msmsScanNumberToIsotopeIndexSim.ContainsKey(ms2Scan))
                            {
                                msmsScanNumberToIsotopeIndexSim.Add(ms2Scan, new int[p + 1]);
                                for (int q = 0; q < p; q++)
                                    msmsScanNumberToIsotopeIndexSim[ms2Scan][q] = -1;
                            }
                            if (msmsScanNumberToIsotopeIndexSim[ms2Scan].Length <= p)
                            {
                                int[] msmsScanNumberToIsotopeIndexArr = msmsScanNumberToIsotopeIndexSim[ms2Scan];
                                msmsScanNumberToIsotopeIndexSim[ms2Scan] = new int[p + 1];
                                for (int q = 0; q < msmsScanNumberToIsotopeIndexArr.Length; q++)
                                {
                                    msmsScanNumberToIsotopeIndexSim[ms2Scan][q] = msmsScanNumberToIsotopeIndexArr[q];
                                }
                                for (int q = msmsScanNumberToIsotopeIndexArr.Length; q < p; q++)
                                    msmsScanNumberToIsotopeIndexSim[ms2Scan][q] = -1;
                            } // Making sure arr contains all the spots
                            msmsScanNumberToIsotopeIndexSim[ms2Scan][p] = IsotopeClusterIndicesSim[i];
                        }
                    }
                }
            }
        }
        #region Multiplets

        /// <summary>
        /// The charge of a multiplet is read from the cluster in its first slot, so that slot is
        /// expected to hold a valid cluster index.
        /// </summary>
        public int GetMultipletCharge(int index)
        {
            return GetMultipletCharge(GetMultiplet(index));
        }
        public int GetMultipletChargeAif(int index)
        {
            return GetMultipletChargeAif(GetMultipletAif(index));
        }
        public int GetMultipletChargeSim(int index)
        {
            return GetMultipletChargeSim(GetMultipletSim(index));
        }
        private int GetMultipletCharge(Multiplet sc)
        {
            return GetIsotopeCluster(sc.IsotopeClusterIndices[0]).Charge;
        }
        private int GetMultipletChargeAif(Multiplet sc)
        {
            return GetIsotopeClusterAif(sc.IsotopeClusterIndices[0]).Charge;
        }
        private int GetMultipletChargeSim(Multiplet sc)
        {
            return GetIsotopeClusterSim(sc.IsotopeClusterIndices[0]).Charge;
        }
        /// <summary>
        /// Sums the intensities of the multiplet's clusters, skipping empty (-1) slots. A multiplet
        /// with every slot empty yields 0.
        /// </summary>
        public double GetMultipletClusterIntensity(int ind, IPeakListLayer layer)
        {
            Multiplet sc = GetMultiplet(ind);
            int[] inds = sc.IsotopeClusterIndices;
            double res = 0;
            foreach (var i in inds)
            {
                if (i == -1)
                    continue;
                double ic = GetIsotopeClusterIntensity(i, layer);
                res += ic;
            }
            return res;
        }
        /// <summary>
        /// Aif variant: it takes Aif multiplets and sums intensities through the Full helpers,
        /// which read IntensitiesAif.
        /// </summary>
        public double GetMultipletClusterIntensityAif(int ind, IPeakListLayer layer)
        {
            Multiplet sc = GetMultipletAif(ind);
            int[] inds = sc.IsotopeClusterIndices;
            double res = 0;
            foreach (var i in inds)
            {
                if (i == -1)
                    continue;
                double ic = GetIsotopeClusterIntensityFull(i, layer);
                res += ic;
            }
            return res;
        }

        public double GetMultipletClusterIntensitySim(int ind, IPeakListLayer layer)
        {
            Multiplet sc = GetMultipletSim(ind);
            int[] inds = sc.IsotopeClusterIndices;
            double res = 0;
            foreach (var i in inds)
            {
                if (i == -1)
                    continue;
                double ic = GetIsotopeClusterIntensitySim(i, layer);
                res += ic;
            }
            return res;
        }
        /// <summary>
        /// Loads the intensity table on first use, then lets LabelAssembly combine the member peak
        /// intensities of the cluster.
        /// </summary>
        private float GetIsotopeClusterIntensity(IsotopeCluster ic, IPeakListLayer layer)
        {
            if (Intensities == null)
                ReadIntensities();
            return LabelAssembly.GetIsotopeClusterIntensity(ic, Intensities, layer);
        }
        private float GetIsotopeClusterIntensitySim(IsotopeCluster ic, IPeakListLayer layer)
        {
            if (IntensitiesSim == null)
                ReadIntensitiesSim();
            return LabelAssembly.GetIsotopeClusterIntensity(ic, IntensitiesSim, layer);
        }
        /// <summary>
        /// "Full" here means the Aif cluster and intensity set.
        /// </summary>
        private float GetIsotopeClusterIntensityFull(IsotopeCluster ic, IPeakListLayer layer)
        {
            if (IntensitiesAif == null)
                ReadIntensitiesAif();
            return LabelAssembly.GetIsotopeClusterIntensity(ic, IntensitiesAif, layer);
        }
        public float GetIsotopeClusterIntensity(int ind, IPeakListLayer layer)
        {
            return GetIsotopeClusterIntensity(GetIsotopeCluster(ind), layer);
        }
        public float GetIsotopeClusterIntensitySim(int ind, IPeakListLayer layer)
        {
            return GetIsotopeClusterIntensitySim(GetIsotopeClusterSim(ind), layer);
        }
        public float GetIsotopeClusterIntensityFull(int ind, IPeakListLayer layer)
        {
            return GetIsotopeClusterIntensityFull(GetIsotopeClusterAif(ind), layer);
        }
        
        /// <summary>
        /// Charge pair detection needs clusters, intensities and center m/z, so any that are not
        /// yet loaded are read first. The result is kept in chargePairs, which
        /// GetMultipletCluster2ChargePair reads. The ppm tolerance comes from the instrument
        /// settings.
        /// </summary>
        public void FindChargePairs(BasicGroupParams par, RawFileLayer rawFile)
        {
            if (IsotopeClusters == null)
                ReadIsotopeClusters();
            if (Intensities == null)
                ReadIntensities();
            if (CenterMz == null)
                ReadCenterMz();
            chargePairs = ChargePairDetection.FindChargePairs(par.msInstrument.CentroidMatchPpm, 0.55,
                Multiplets, IsotopeClusters, new PeakListFullScan(this, rawFile), Intensities, CenterMz);
        }

        /// <summary>
        /// Requires the same clusters, intensities and center m/z as charge pair detection. It
        /// stores the m/z trend, writes the retention-time trend through the out argument, and
        /// changes IntensityCorrection on every multiplet.
        /// </summary>
        public void CalcIntensityCorrection(BasicGroupParams par, RawFileLayer rawFile)
        {
            if (IsotopeClusters == null)
                ReadIsotopeClusters();
            if (Intensities == null)
                ReadIntensities();
            if (CenterMz == null)
                ReadCenterMz();
            intensityCorrectionMz = CalcIntensityCorrection(Multiplets, IsotopeClusters, Intensities, CenterMz, out intensityCorrectionRt);
        }


        /// <summary>
        /// Two-stage normalisation. It first fits a median log-intensity trend over m/z and sets
        /// each multiplet's IntensityCorrection to exp(-trend)/charge. It then fits a second trend
        /// over retention time on the corrected log intensities and multiplies that trend in. Both
        /// trends are centred on their mean, so on its own each stage only rescales relative to the
        /// average. Returns the m/z interpolator and passes out the retention-time one.
        /// </summary>
        private static LinearInterpolator CalcIntensityCorrection(IList<Multiplet> multiplets, IList<IsotopeCluster> isotopeClusters, IList<float> intensities, IList<double> centerMz,
                                                                    out LinearInterpolator linRt)
        {
            float[] mzs = new float[multiplets.Count];
            float[] ints = new float[multiplets.Count];
            for (int i = 0; i < multiplets.Count; i++)
            {
                Multiplet thisMultiplet = multiplets[i];
                double calibratedMass =
                    MassCalculations.GetUncalibratedSilacMass(thisMultiplet, isotopeClusters, centerMz,
                        intensities);
                // Charge is taken from the cluster in the multiplet's first slot.
                int charge = isotopeClusters[thisMultiplet.IsotopeClusterIndices[0]].Charge;
                var intensitySum = (float)thisMultiplet.Intensities.Sum();
                // Log of the intensity sum per charge. A zero intensity sum gives negative
                // infinity here.
                ints[i] = (float)Math.Log(intensitySum / charge);
                mzs[i] = (float)((calibratedMass + MolUtil.MassProton) / charge);
            }
            // Sorting both arrays by m/z lets the anchor windows below be plain index ranges.
            var inds = mzs.Order();
            mzs = mzs.SubArray(inds);
            ints = ints.SubArray(inds);
            // One anchor per thousand multiplets, capped at 30. Math.Round rounds halves to even,
            // so n > 1 needs at least 1500 multiplets: 1499 gives n = 1 and takes the else branch.
            int n = Math.Min(30, (int)Math.Round(mzs.Length / 1000.0));
            LinearInterpolator lin;
            if (n > 1)
            {
                var x = new double[n];
                var y = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Each anchor covers positions from (i - 0.5) to (i + 0.5) steps of (length -
                    // 1)/(n - 1) in sorted order. With 3000 multiplets and n = 3, anchor 1 sits at
                    // position 1500 with a window from 750 to 2249. Anchor 0's left bound, -750,
                    // is clamped to 0, and anchor 2's right bound, 3749, is clamped to 3000.
                    int lInd = (int)Math.Round((i - 0.5) / (n - 1.0) * (mzs.Length - 1.0));
                    int mCenInd = (int)Math.Round((i) / (n - 1.0) * (mzs.Length - 1.0));
                    int rInd = (int)Math.Round((i + 0.5) / (n - 1.0) * (mzs.Length - 1.0));
                    lInd = Math.Max(lInd, 0);
                    rInd = Math.Min(rInd, mzs.Length);
                    mCenInd = Math.Max(mCenInd, 0);
                    mCenInd = Math.Min(mCenInd, mzs.Length);
                    x[i] = mzs[mCenInd];
                    // The median keeps a few extreme intensities from pulling the anchor value.
                    y[i] = ints.SubArray(lInd, rInd).Median();
                }
                // Subtracting the mean centres the trend on zero, so the correction changes
                // relative levels rather than the overall scale.
                var mY = y.Mean();
                for (int i = 0; i < n; i++)
                    y[i] -= mY;
                lin = new LinearInterpolator(x, y);
            }
            else
            {
                // With too few multiplets, the trend is an interpolator built from 0.
                lin = new LinearInterpolator(0);
            }
            // Masses are recomputed here because the mzs array was reordered by the sort and no
            // longer lines up with multiplets.
            foreach (Multiplet multiplet in multiplets)
            {
                Multiplet thisMultiplet = multiplet;
                int charge = isotopeClusters[thisMultiplet.IsotopeClusterIndices[0]].Charge;
                double calibratedMass =
                    MassCalculations.GetUncalibratedSilacMass(thisMultiplet, isotopeClusters,
                        centerMz, intensities);
                float mz = (float)((calibratedMass + MolUtil.MassProton) / charge);
                // Divides out the fitted trend and the charge. For example, a trend value of 0.3
                // at charge 2 gives exp(-0.3)/2, about 0.370.
                var fac = (float)(1 / Math.Exp(lin.Get(mz)) / charge);
                multiplet.IntensityCorrection = fac;
            }
            mzs = new float[multiplets.Count];
            ints = new float[multiplets.Count];
            for (int i = 0; i < multiplets.Count; i++)
            {
                Multiplet thisMultiplet = multiplets[i];
                var intensitySum = (float)thisMultiplet.Intensities.Sum();
                // The second stage works on log intensities that already include the m/z
                // correction, so the retention-time trend is fitted on residuals of the first
                // stage.
                ints[i] = (float)Math.Log(intensitySum * thisMultiplet.IntensityCorrection);
                mzs[i] = thisMultiplet.RetentionTime;
            }
            inds = mzs.Order();
            mzs = mzs.SubArray(inds);
            ints = ints.SubArray(inds);
            // Same anchor scheme over retention time, capped at 40 anchors instead of 30.
            n = Math.Min(40, (int)Math.Round(mzs.Length / 1000.0));
            if (n > 1)
            {
                var x = new double[n];
                var y = new double[n];
                for (int i = 0; i < n; i++)
                {
                    int lInd = (int)Math.Round((i - 0.5) / (n - 1.0) * (mzs.Length - 1.0));
                    int mCenInd = (int)Math.Round((i) / (n - 1.0) * (mzs.Length - 1.0));
                    int rInd = (int)Math.Round((i + 0.5) / (n - 1.0) * (mzs.Length - 1.0));
                    lInd = Math.Max(lInd, 0);
                    rInd = Math.Min(rInd, mzs.Length);
                    mCenInd = Math.Max(mCenInd, 0);
                    mCenInd = Math.Min(mCenInd, mzs.Length);
                    x[i] = mzs[mCenInd];
                    y[i] = ints.SubArray(lInd, rInd).Median();
                }
                var mY = y.Mean();
                for (int i = 0; i < n; i++)
                    y[i] -= mY;
                linRt = new LinearInterpolator(x, y);
            }
            else
            {
                linRt = new LinearInterpolator(0);
            }
            foreach (Multiplet multiplet in multiplets)
            {
                Multiplet thisMultiplet = multiplet;
                float rt = thisMultiplet.RetentionTime;
                var fac = (float)(1 / Math.Exp(linRt.Get(rt)));
                // Multiplies in place, so the final factor is the m/z factor times exp(-rtTrend).
                multiplet.IntensityCorrection *= fac;
            }
            return lin;
        }

        /// <summary>
        /// Maps each multiplet index in a charge pair to the index of the first pair that contains
        /// it. Later pairs never overwrite an existing entry.
        /// </summary>
        public Dictionary<int, int> GetMultipletCluster2ChargePair()
        {
            // When chargePairs is not in memory, ReadNormParams is called to load it.
            if (chargePairs == null)
                ReadNormParams();
            var res = new Dictionary<int, int>();
            for (int i = 0; i < ChargePairs.Length; i++)
            {
                int[] pair = chargePairs[i];
                if (!res.ContainsKey(pair[0]))
                {
                    res.Add(pair[0], i);
                }
                if (!res.ContainsKey(pair[1]))
                {
                    res.Add(pair[1], i);
                }
            }
            return res;
        }

        /// <summary>
        /// Loads the calibration splines if needed and estimates the multiplet mass from its full
        /// isotope pattern. The count outputs of the estimator are discarded.
        /// </summary>
        public double GetCalibratedMultipletMass(int multipletInd)
        {
            if (mzCalibrationParams == null)
                ReadNormParams();
            return GetCalibratedMultipletMass(multipletInd, mzCalibrationParams);
        }

        public double GetCalibratedMultipletMassSim(int multipletInd)
        {
            if (mzCalibrationParams == null)
                ReadNormParams();
            return GetCalibratedMultipletMassSim(multipletInd, mzCalibrationParams);
        }


        internal double GetCalibratedMultipletMassAif(int multipletInd)
        {
            if (mzCalibrationParams == null)
                ReadNormParams();
            return GetCalibratedMultipletMassAif(multipletInd, mzCalibrationParams);
        }

        private double GetCalibratedMultipletMass(int multipletInd, CubicSpline[] mzCalibrationPar)
        {
            Multiplet sc = GetMultiplet(multipletInd);
            return GetCalibratedMultipletMass(sc, mzCalibrationPar);
        }

        private double GetCalibratedMultipletMassSim(int multipletInd, CubicSpline[] mzCalibrationPar)
        {
            Multiplet sc = GetMultipletSim(multipletInd);
            return GetCalibratedMultipletMassSim(sc, mzCalibrationPar);
        }
        private double GetCalibratedMultipletMassAif(int multipletInd, CubicSpline[] mzCalibrationPar)
        {
            Multiplet sc = GetMultipletAif(multipletInd);
            return GetCalibratedMultipletMassAif(sc, mzCalibrationPar);
        }

        /// <summary>
        /// Uses all cluster slots with their pattern starts and mass differences. The three out
        /// counts are not passed on.
        /// </summary>
        private double GetCalibratedMultipletMass(Multiplet sc, CubicSpline[] mzCalibrationPar)
        {
            int numPepIonIsotopeIndex;
            int numPepIonIsotopePattern;
            int numPepIon;
            double mass = GetFullIsotopePatternMassEstimateNoBootstrap(sc.IsotopeClusterIndices,
                sc.IsotopePatternStarts, sc.MassDiffs, mzCalibrationPar,
                out numPepIonIsotopeIndex, out numPepIonIsotopePattern, out numPepIon);
            return mass;
        }

        private double GetCalibratedMultipletMassSim(Multiplet sc, CubicSpline[] mzCalibrationPar)
        {
            int numPepIonIsotopeIndex;
            double mass = GetFullIsotopePatternMassEstimateNoBootstrapSim(sc.IsotopeClusterIndices, sc.IsotopePatternStarts
                , sc.MassDiffs, mzCalibrationPar, out numPepIonIsotopeIndex);
            return mass;
        }
        private double GetCalibratedMultipletMassAif(Multiplet sc, CubicSpline[] mzCalibrationPar)
        {
            int numPepIonIsotopeIndex;
            double mass = GetFullIsotopePatternMassEstimateNoBootstrapAif(sc.IsotopeClusterIndices, sc.IsotopePatternStarts
                , sc.MassDiffs, mzCalibrationPar, out numPepIonIsotopeIndex);
            return mass;
        }

        /// <summary>
        /// Returns the precomputed match list of the multiplet, loading it if needed. Returns an
        /// empty array when the table cannot be loaded or has no entry for this multiplet.
        /// </summary>
        internal int[] GetMsmsIdsForMultiplet(int multipletId)
        {
            if (MsmsMatchesMultiplet == null)
                ReadMsmsMatchesMulti();
            if (MsmsMatchesMultiplet != null)
                return MsmsMatchesMultiplet[multipletId] ?? new int[0];
            return new int[0];
        }
        /// <summary>
        /// Returns precursor bytes aligned element by element with GetMsmsIdsForMultiplet.
        /// </summary>
        internal byte[] GetMsmsPrecForMultiplet(int multipletId)
        {
            if (MsmsMatchesMultipletPrec == null)
                ReadMsmsMatchesMulti();
            if (MsmsMatchesMultipletPrec != null)
                return MsmsMatchesMultipletPrec[multipletId] ?? new byte[0];
            return new byte[0];
        }
        /// <summary>
        /// Gathers the MS2 indices on demand by walking the Sim multiplet's clusters and their
        /// member peaks in slot order. Duplicates are kept, and empty slots and peaks without
        /// matches add nothing.
        /// </summary>
        internal IList<int> GetMsmsIdsForMultipletSim(int multipletId, byte multiplicity)
        {
            if (MsmsMatchesSim == null)
                ReadMsmsMatchesSim();
            if (MsmsMatchesSim == null)
                return new int[0];
            var res = new List<int>();
            Multiplet mu = GetMultipletSim(multipletId);
            var ics = mu.IsotopeClusterIndices;
            foreach (var ic in ics)
            {
                if (ic == -1)
                    continue;
                IsotopeCluster isocl = GetIsotopeClusterSim(ic);
                var inds = isocl.Members;
                foreach (var ind in inds)
                {
                    var curInds = MsmsMatchesSim[ind];
                    if (curInds != null)
                        foreach (var ind2 in curInds)
                            res.Add(ind2);
                }
            }
            return res;
        }
        /// <summary>
        /// Concatenates the match lists of the cluster's member peaks in member order. Returns an
        /// empty array if no matches could be loaded.
        /// </summary>
        internal IList<int> GetMsmsIdsForIsotopeCluster(int isotopeId)
        {
            if (MsmsMatches == null)
                ReadMsmsMatches();
            if (MsmsMatches == null)
                return new int[0];
            var res = new List<int>();
            IsotopeCluster mu = GetIsotopeCluster(isotopeId);
            var inds = mu.Members;
            foreach (var ind in inds)
            {
                var curInds = MsmsMatches[ind];
                if (curInds != null)
                    foreach (var ind2 in curInds)
                        res.Add(ind2);
            }
            return res;
        }

        /// <summary>
        /// Returns {multiplet index, cluster slot, isotope position} for an MS2 scan and precursor
        /// slot. It returns null when the table cannot be loaded, the scan is unknown, the
        /// precursor is beyond the stored array, or the slot is an empty gap filler.
        /// </summary>
        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber, int precursor)
        {
            if (msmsScanNumberToMultipletInfo == null)
                ReadScanInfoMulti();
            if (msmsScanNumberToMultipletInfo == null)
                return null;
            if (!msmsScanNumberToMultipletInfo.ContainsKey(scanNumber))
                return null;
            int[][] arr = msmsScanNumberToMultipletInfo[scanNumber];
            if (precursor >= arr.Length)
                return null;
            var res = arr[precursor];
            if (res.Length == 0)
                return null;
            return res;
        }
        /// <summary>
        /// Sim counterpart, reading the table built by SetMsmsPeakMatchesSim with the same null
        /// cases.
        /// </summary>
        public int[] GetMultipletInfoForMsmsScanNumberSim(int scanNumber, int precursor)
        {
            if (msmsScanNumberToMultipletInfoSim == null)
                ReadScanInfoMultiSim();
            if (msmsScanNumberToMultipletInfoSim == null)
                return null;
            if (!msmsScanNumberToMultipletInfoSim.ContainsKey(scanNumber))
                return null;
            int[][] arr = msmsScanNumberToMultipletInfoSim[scanNumber];
            if (precursor >= arr.Length)
                return null;
            var res = arr[precursor];
            if (res.Length == 0)
                return null;
            return res;
        }
        #endregion
    }
}
