/*
 * Follows peptide ions through a stream of MS1 scans in real time and proposes precursors for
 * MS/MS. Each call to Next centroids the scan and links its centroids to peaks from the last few
 * cached scans by m/z. It then regroups all live peaks into charged isotope clusters and, for
 * multiplicity 2 or 3, joins those clusters into SILAC clusters by label mass difference, isotope
 * shape and co-elution. Clusters whose last scan leaves the cache are written to PeakList, and
 * when a template peak list is set, live clusters are matched against it to mark or skip them.
 * SequencingLogic then fills the free MS/MS slots, and SetSequencedCandidates feeds the chosen
 * peaks back before the next scan, since all cluster and peak indices are rebuilt on every call to
 * Next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicLib.Util;
using BasicLib.Data;
using MsLib.Mol;
using MsLib.Data;
using MaxQuant2.Features;
using BasicLib.Num;
using MsLib.Enums;

namespace MaxQuant2.Realtime
{
    // The task of this class is to trace ion cascades (cluster isotope peaks in RT and m/z) using the data
    // of one MS scan after another
    public abstract class RealTimeAnalyzer
    {
        /// <summary>
        /// Number of label states: 1 means no SILAC, 2 pairs, 3 triplets. FindSilacPartners
        /// switches on it, and GetIsotopeClusterIndices takes it to know how many states a cluster
        /// has.
        /// </summary>
        private readonly byte multiplicity; // must be set in constructor
        /// <summary>
        /// Label names of the first label set; it is the only set used for pairs, and it is used
        /// together with labels2 for triplets.
        /// </summary>
        protected readonly string[] labels1;
        protected readonly string[] labels2;
        
        // Options
        public static int nBoots = 75;
        /// <summary>
        /// Retention time window passed to every template matching call, together with the
        /// dynamicTimeWindow flag.
        /// </summary>
        public static readonly float timeTol = 5; // Old default - dynamic time window detection will determine the value from now on -> 5
        /// <summary>
        /// Mass tolerance in ppm for the same template matching calls; linking centroids between
        /// scans uses massMatchPpm instead.
        /// </summary>
        public static readonly double massPpmTol = 12; // Old default - dynamic mass tolerance detection will determine the value from now on -> 12
        
        /// <summary>
        /// How many scans a peak may skip and still be extended; because of it Next keeps 1 +
        /// missingScans + 1 = 3 centroid lists in the cache.
        /// </summary>
        private const int missingScans = 1;
        /// <summary>
        /// Minimum cosine between two elution profiles for peaks to count as isotope neighbours; it
        /// is also handed to DeIsotoping.GetMatches when clusters are split.
        /// </summary>
        private const double correlationThreshold = 0.6;
        private const double isotopeValleyFactor = 1.2;
        /// <summary>
        /// Tolerance in ppm for linking a centroid of the current scan to one of an earlier scan in
        /// UpdatePeaks, tested with MassMatch.
        /// </summary>
        private const double massMatchPpm = 7;
        /// <summary>
        /// How many of the closest template matches MatchIsotope tries, in order of mass distance,
        /// before it gives up on a cluster.
        /// </summary>
        private const int maxTolerance = 1;
        /// <summary>
        /// Minimum elution profile correlation for two isotope clusters to form a SILAC pair,
        /// checked both in FindPairs and in IsSilacPair.
        /// </summary>
        private const double silacTimeCorrelationThreshold = 0.5;
        private const double silacIsotopeCorrelationThreshold = 0.5;
        private const double theorIsotopeCorrelationThreshold = 0.6; // used for removing artifacts
        /// <summary>
        /// Number of points and centroid position mode handed to PeakDetection.DetectPeaksNormal in
        /// DetectPeaks.
        /// </summary>
        private const int npoints = 11;
        private const CentroidPosition centroidPosition = CentroidPosition.gaussian;

        /// <summary>
        /// Isotope clusters of the current scan. Their Members index into peaks, mz, mzErr and
        /// intens, so DetectIsotopeClusters rebuilds all five together.
        /// </summary>
        private RealTimeIsotopeCluster[] isotopeClusters;
        /// <summary>
        /// Cluster indices grouped by charge; bucket i holds charge minCharge + i, and FindPairs
        /// reads one bucket per charge.
        /// </summary>
        private int[][] isotopeClusterIdsByCharge;
        /// <summary>
        /// SILAC clusters of the current scan; with multiplicity 1 each one wraps a single isotope
        /// cluster. Their position in this array is what peaks carry as LabelIndex.
        /// </summary>
        private RealTimeSilacCluster[] silacClusters;
        private AminoAcid[] allAas;
        /// <summary>
        /// Center masses of the live peaks in ascending order, parallel to peaks; mzErr and intens
        /// are parallel to it as well.
        /// </summary>
        private double[] mz;
        private float[] mzErr;
        private float[] intens;
        /// <summary>
        /// Minimum last-scan intensity that a best peak must reach in GetBestPeaks.
        /// </summary>
        private double intensityThreshold;
        /// <summary>
        /// Peaks from an earlier run used for targeting. When it is null, no template matching and
        /// no retention time extrapolation happen.
        /// </summary>
        private RealTimePeakList templatePeakList;
        /// <summary>
        /// Scan index of the first call to Next; trimming the cache never goes below it.
        /// </summary>
        private int initialIndex;
        /// <summary>
        /// Milliseconds accumulated in peak linking, isotope clustering and SILAC pairing
        /// respectively, measured with Environment.TickCount.
        /// </summary>
        private int time1;
        private int time2;
        private int time3;
        
        /// <summary>
        /// Allowed charge range. The charge bucket arrays have maxCharge - minCharge + 1 entries,
        /// so changing either bound between scans changes their layout.
        /// </summary>
        private int maxLabeledAa = 3, minCharge = 1, maxCharge = 6;

        /// <summary>
        /// Tolerance in ppm for the isotope pattern match in IsSilacPair and for
        /// DeIsotoping.GetMatches when clusters are split.
        /// </summary>
        private readonly double ppmTol = 1.0;
        /// <summary>
        /// Maximum number of precursors per scan; -1 removes the limit in GetTopMarkedPeaks.
        /// </summary>
        private int topx = 5;
        /// <summary>
        /// Live peaks from the last DetectIsotopeClusters, sorted by center mass; empty before the
        /// first scan.
        /// </summary>
        private RealTimePeak[] peaks = new RealTimePeak[0];
        private bool dynamicTimeWindow = true;
        private RealTimeTargetingMode targeting = RealTimeTargetingMode.None;

        /// <summary>
        /// Retention time of each scan, indexed by scan index. FirstScanIndex pads it with NaN so
        /// that times[LastScanIndex] gives the right time.
        /// </summary>
        private readonly List<double> times = new List<double>();
        /// <summary>
        /// Finished clusters collected by WriteFinishedClusters; PeakList hands them out sorted.
        /// </summary>
        private readonly RealTimePeakList peakList = new RealTimePeakList();

        /// <summary>
        /// Scratch lists filled by ImproveIsotopeClusterIndices; DetectIsotopeClusters creates them
        /// before its refinement loop and sets them to null afterwards.
        /// </summary>
        private List<int[]> resultClusters = new List<int[]>();
        private List<byte> resultClusterCharges = new List<byte>();

        /// <summary>
        /// Counter for assigned MS/MS numbers; each peak returned by GetPeaksForSequencing takes
        /// the next value, so the first is 1000001.
        /// </summary>
        private int msmsId = 1000000;

        /// <summary>
        /// Maps current retention times to template retention times; MatchLastSilac feeds it and
        /// every template match receives it.
        /// </summary>
        private readonly RealTimeExtrapolator extrapolator = new RealTimeExtrapolator();

        /// <summary>
        /// Parallel lists: entry i of the first holds the template MS/MS number a marked peak
        /// carried, and entry i of the second holds the new number given to that peak.
        /// </summary>
        private readonly List<int> msmsScanNumberPairs1 = new List<int>();
        private readonly List<int> msmsScanNumberPairs2 = new List<int>();

        /// <summary>
        /// Centroid lists of the most recent scans, oldest first; once Next has added the current
        /// scan, cache[0] holds scan index - cache.Count + 1.
        /// </summary>
        private readonly List<RealTimeCentroidList> cache = new List<RealTimeCentroidList>();
        /// <summary>
        /// Current scan index; it is -1 before the first call unless FirstScanIndex moved it.
        /// </summary>
        private int index = -1;
        /// <summary>
        /// True only during the first Next call, so that initialIndex takes the first scan's index.
        /// </summary>
        private bool firstPass = true;


        /// <summary>
        /// Implemented by subclasses to choose peaks for MS/MS from the current clusters; the
        /// protected helpers below serve it. It receives the slots left after the marked template
        /// peaks, which is negative when topx is -1.
        /// </summary>
        protected abstract RealTimePeak[] SequencingLogic(int topx);

        /// <summary>
        /// Leaves multiplicity at 0 and both label arrays null.
        /// </summary>
        protected RealTimeAnalyzer()
        {
        }

        /// <summary>
        /// labels2 is read only for multiplicity 3.
        /// </summary>
        protected RealTimeAnalyzer(byte multiplicity, string[] labels1, string[] labels2)
        {
            this.multiplicity = multiplicity;
            this.labels1 = labels1;
            this.labels2 = labels2;
        }

        public RealTimeTargetingMode Targeting
        {
            get { return targeting; }
            set { targeting = value; }
        }

        // array of arrays with 2 elements: parent scan number (in first column), and corresponding daughter scan number in second column
        public int[][] MsmsScanNumberPairs
        {
            // Builds a new jagged array from the two parallel lists on each get, so changes made
            // to the result do not reach the analyzer.
            get
            {
                var arr1 = msmsScanNumberPairs1.ToArray();
                var arr2 = msmsScanNumberPairs2.ToArray();
                var arr3 = new int[arr1.Length][];
                for (int i = 0; i < arr1.Length; i++)
                {
                    arr3[i] = new[] {arr1[i], arr2[i]}; // acquisition order
                }
                return arr3;
            }
        }

        public RealTimeExtrapolator Extrapolator
        {
            get { return extrapolator; }
        }

        public RealTimePeakList PeakList
        {
            get
            {
                // Sorting happens on each get, so the list is in retention time order only once
                // this property has been read.
                peakList.SortMe(); // retention time order
                return peakList;
            }
        }

        public RealTimePeakList TemplatePeakList
        {
            set { templatePeakList = value; }
        }

        public int MinCharge
        {
            set { minCharge = value; }
        }

        public int MaxCharge
        {
            set { maxCharge = value; }
        }

        public int FirstScanIndex
        {
            // Must be set before the first Next. index becomes value - 1 so that the first scan
            // gets index value, and value NaN entries are added to times so that times stays
            // indexed by scan index. Example: value 5 adds NaN for scans 0 to 4, and the first
            // scan becomes scan 5.
            set
            {
                index = value - 1;
                for (int i = 0; i < value; i++)
                {
                    times.Add(double.NaN);
                }
            }
        }

        public double IntensityThreshold
        {
            set { intensityThreshold = value; }
        }

        // if topx = -1, all peaks from the current scan will be selected for sequencing
        public int Topx
        {
            get { return topx; }
            set { topx = value; }
        }

        // How many amino acids can be labeled simultaneously. Must be at least 3 if super-SILAC is used, in this case it's 3 in the default case.
        public int MaxLabeledAa
        {
            get { return maxLabeledAa; }
            set { maxLabeledAa = value; }
        }

        public RealTimePeak[] Peaks
        {
            get { return peaks; }
        }

        public Candidate[] Next(double[,] spec, double time)
        {
            // Uses an ion injection time of 1, so each IonCount equals LastIntensity / 1000.
            return Next(spec, time, 1);
        }

        /// <summary>
        /// Processes one scan and returns its precursor candidates, highest last-scan intensity
        /// first; spec holds m/z in row 0 and intensity in row 1. The steps must run in this order:
        /// trim the cache and write finished clusters with the previous scan's clusters, add the
        /// new centroids, extend peaks, rebuild isotope and SILAC clusters, match the template,
        /// then pick peaks.
        /// </summary>
        public Candidate[] Next(double[,] spec, double time, double ionInjectTime)
        {
            // Appended before index is raised, so times[index] is this scan's time as long as
            // FirstScanIndex padded the list.
            times.Add(time);

            int tickCount = Environment.TickCount;

            index++;
            if (firstPass) { initialIndex = index; }

            // Make sure that we do not torture ourselves endlessly
            int maxIndex = Math.Max(initialIndex, index - 1 - missingScans);
            // maxIndex is the oldest scan kept after trimming, and minIndex the oldest scan now in
            // the cache. With missingScans 1, initialIndex 0 and index 3, maxIndex is 1 and
            // minIndex is 0, so one pass removes scan 0. Before index 3 both equal initialIndex
            // and nothing is removed; after that the gap is always one, so the cache holds at most
            // three lists.
            int minIndex = Math.Max(initialIndex, index - (1 + missingScans + 1));

            // Remove too old peaks
            for (int i = minIndex; i < maxIndex; i++)
            {
                // pos = index - cache.Count is the scan about to be dropped; at index 3 with three
                // cached lists it is scan 0. Its clusters come from the previous call, because
                // DetectIsotopeClusters has not yet run for this scan.
                WriteFinishedClusters(index - cache.Count);
                // The oldest list is disposed and removed only after its clusters have been
                // written.
                cache[0].Dispose();
                cache.RemoveAt(0);
            }
            firstPass = false;

            double[] masses;
            float[] intensities;
            // Splits the 2×n array into the m/z and intensity arrays that Spectrum takes.
            ConvertSpec(spec, out masses, out intensities);
            Spectrum spectrum = new Spectrum(masses, intensities);
            // Added last, so cache[cache.Count - 1] always holds the current scan.
            cache.Add(DetectPeaks(spectrum));

            spectrum.Dispose();

            // maxIndex is the scan now stored in cache[0], which UpdatePeaks uses as the base for
            // its cache offsets.
            UpdatePeaks(maxIndex);
            time1 += Environment.TickCount - tickCount; tickCount = Environment.TickCount;
            // Rebuilds peaks, mz, mzErr, intens and isotopeClusters from all live peaks;
            // FindSilacPartners reads these arrays.
            DetectIsotopeClusters();
            time2 += Environment.TickCount - tickCount; tickCount = Environment.TickCount;
            FindSilacPartners();
            time3 += Environment.TickCount - tickCount; 

            // Only isotope clusters are matched here; the marks it sets are read by
            // GetTopMarkedPeaks in the next step.
            if (templatePeakList != null) { MatchIsotope(); }

            // All per-candidate arrays below are parallel to cs, so entry i of each belongs to
            // cs[i].
            RealTimePeak[] cs = GetPeaksForSequencing();
            float[] sums = GetSumIntensities(cs);
            float[] maxs = GetMaxIntensities(cs);
            float[] lasts = GetLastIntensities(cs);
            int[] charges = GetCharges(cs);
            double[][] mzs;
            float[][] intenss;
            int[][] aaCounts;
            GetSilac(cs, out mzs, out intenss, out aaCounts);
            int[] sns = GetSn(cs);
            double[] preCursorMzs = GetMz(cs);
            Candidate[] candidates = new Candidate[preCursorMzs.Length];
            for (int i = 0; i < candidates.Length; i++)
            {
                candidates[i] = new Candidate(sums[i], maxs[i], preCursorMzs[i], charges[i], mzs[i], intenss[i], cs[i]);
                candidates[i].AaCounts = aaCounts[i];
                candidates[i].TemplateUid = cs[i].MarkedMsmsScanNumber;
                // Total number of labelled amino acids in the SILAC partition, or -1 when the peak
                // is in no SILAC cluster. Example: AaCounts {1, 1} gives 2.
                candidates[i].LabelCount = (aaCounts[i] == null) ? -1 : ArrayUtils.Sum(aaCounts[i]);
                candidates[i].PredictedSn = sns[i];
            }
            // Order sorts the last intensities ascending and Revert flips the result. Example:
            // lasts {3, 9, 5} gives order {0, 2, 1}, reversed {1, 2, 0}.
            var io = ArrayUtils.Order(lasts);
            ArrayUtils.Revert(io); // From highest intensity to lowest
            Candidate[] reordered = new Candidate[candidates.Length];

            for (int i = 0; i < io.Length; i++)
            {
                reordered[i] = candidates[io[i]];
                // Example: LastIntensity 50000 and ionInjectTime 0.02 give 50000 / 1000 × 0.02 =
                // 1.
                reordered[i].IonCount = reordered[i].RefPeak.LastIntensity / 1000 * ionInjectTime; // intensity is in (counts per second) * 1000
            }

            return reordered;
        }

        /// <summary>
        /// Feeds back the candidates that were actually sent to MS/MS; a null list is ignored. It
        /// must be called before the next Next, because IsotopeClusterIndex and LabelIndex point
        /// into the current cluster arrays.
        /// </summary>
        public void SetSequencedCandidates(List<Candidate> candidates)
        {
            if (candidates != null)
            {
                foreach (var can in candidates)
                {
                    // PredictedSn is the MS/MS number that GetPeaksForSequencing gave the peak;
                    // Marked is cleared so the peak is not picked again as a template target.
                    can.RefPeak.MsmsScanNumber = can.PredictedSn;
                    can.RefPeak.MarkedMsmsScanNumber = can.PredictedSn;
                    can.RefPeak.Sequenced = true;
                    can.RefPeak.Marked = false;
                    // The reference peak must belong to an isotope cluster here, because its
                    // cluster index is used directly; the cluster takes over the peak's Uid.
                    RealTimeIsotopeCluster isoCluster = isotopeClusters[can.RefPeak.IsotopeClusterIndex];
                    isoCluster.Uid = can.RefPeak.Uid;
                    // Spread information to other members of the cluster
                    foreach (int member in isoCluster.Members)
                    {
                        int index = member;
                        peaks[index].Sequenced = true;
                        peaks[index].SequenceCount += 1; // For statistical purpose
                        peaks[index].Marked = false;
                    }

                    // LabelIndex is the SILAC cluster index set by CalcSilacProperties; -1 means
                    // the peak is in no SILAC cluster, and only its own isotope cluster is
                    // updated.
                    int labelInd = can.RefPeak.LabelIndex;
                    if (labelInd != -1)
                    {
                        // Only the peak with the same intensity is in the peaks list 
                        foreach (RealTimePeak rtp in peaks)
                        {
                            // Peaks of the candidate's own isotope cluster carry the same
                            // LabelIndex too, so their SequenceCount is raised more than once in
                            // one call.
                            if (rtp.LabelIndex == labelInd)
                            {
                                rtp.Sequenced = true;
                                rtp.SequenceCount += 1; // For statistical purpose
                                rtp.Marked = false;
                                // Set all members of the isotope clusters of the mate peak sequenced
                                isoCluster = isotopeClusters[rtp.IsotopeClusterIndex];
                                foreach (int member in isoCluster.Members)
                                {
                                    int index = member;
                                    peaks[index].Sequenced = true;
                                    peaks[index].SequenceCount += 1; // For statistical purpose
                                    peaks[index].Marked = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void ConvertSpec(double[,] spec, out double[] masses, out float[] intensities)
        {
            // spec must have two rows; its column count is the number of points.
            int len = spec.GetLength(1);
            masses = new double[len];
            intensities = new float[len];
            for (int i = 0; i < len; i++)
            {
                masses[i] = spec[0, i];
                intensities[i] = (float) spec[1, i];
            }
        }

        public List<double> RetentionTimes
        {
            get { return times; }
        }

        private RealTimePeak[] GetPeaksForSequencing()
        {
            // Marked template peaks take slots first, and SequencingLogic only fills what is left.
            RealTimePeak[] topMarkedPeaks = GetTopMarkedPeaks();
            // Pair ids are msmsId + 1, msmsId + 2, and so on, in the order the loop below hands
            // out numbers, and marked peaks come first in result, so each pair's second value
            // equals the MsmsScanNumber its peak receives. Example: msmsId 1000000 and two marked
            // peaks give 1000001 and 1000002, and the first chosen peak gets 1000003.
            int id = msmsId;
            for (int i = 0; i < topMarkedPeaks.Length; i++)
            {
                id++;
                msmsScanNumberPairs1.Add(topMarkedPeaks[i].MarkedMsmsScanNumber);
                msmsScanNumberPairs2.Add(id);
            }

            // In Sequenced targeting with a template, only marked template peaks are sent;
            // otherwise the subclass gets topx minus the marked count.
            RealTimePeak[] chosenPeaks =
                (targeting == RealTimeTargetingMode.Sequenced && templatePeakList != null)
                    ? new RealTimePeak[0]
                    : SequencingLogic(topx - topMarkedPeaks.Length);

            RealTimePeak[] result = ArrayUtils.Concat(topMarkedPeaks, chosenPeaks);
            for (int i = 0; i < result.Length; i++)
            {
                // msmsId advances by one per returned peak, so the numbers stay unique across
                // scans.
                msmsId++;
                result[i].MsmsScanNumber = msmsId;
            }
            return result;
        }

        /// <summary>
        /// Returns the marked, unsequenced peaks seen in the current scan, highest last intensity
        /// first, and at most topx of them when topx is not negative.
        /// </summary>
        private RealTimePeak[] GetTopMarkedPeaks()
        {
            List<RealTimePeak> frontRunners = new List<RealTimePeak>();
            RealTimePeak[] markedPeaks = GetMarkedPeaks();
            foreach (RealTimePeak rtp in markedPeaks)
            {
                if (rtp.LastScanIndex == index)
                {
                    frontRunners.Add(rtp);
                }
            }
            RealTimePeak[] practical = frontRunners.ToArray();
            double[] intensities = new double[practical.Length];
            for (int i = 0; i < intensities.Length; i++)
            {
                // Negated so that the ascending order puts the most intense peak first.
                intensities[i] = -practical[i].LastIntensity;
            }
            var ind = ArrayUtils.Order(intensities);
            practical = ArrayUtils.SubArray(practical, ind);
            if (topx >= 0 && practical.Length > topx)
            {
                practical = ArrayUtils.SubArray(practical, topx); // keep only n peaks of highest intensity
            }
            return practical;
        }

        private RealTimePeak[] GetMarkedPeaks()
        {
            List<RealTimePeak> result = new List<RealTimePeak>();
            // Take all marked peaks that have not been sequenced yet
            foreach (RealTimePeak rtp in peaks)
            {
                if (rtp.Marked && !rtp.Sequenced)
                {
                    result.Add(rtp);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Matches each current isotope cluster against the template by monoisotopic m/z, charge
        /// and time, and copies the template entry's state. A sequenced, unmarked entry makes the
        /// cluster's most intense peak sequenced, and a marked entry makes it marked. Only that one
        /// peak changes, not the other members.
        /// </summary>
        private void MatchIsotope()
        {
            foreach (RealTimeIsotopeCluster ic in isotopeClusters)
            {
                // The most intense member stands for the cluster; imax is its position among the
                // members, which are sorted by m/z.
                float[] intensities = ArrayUtils.SubArray(intens, ic.Members);
                int imax = ArrayUtils.MaxInd(intensities);
                int peakInd = ic.Members[imax];
                // Converts to monoisotopic m/z: the member counts as isotope imax +
                // IsotopePatternStart, and the average mass difference to the monoisotope for that
                // isotope is divided by the charge to give an m/z shift.
                double mass = mz[peakInd] - MolUtil.GetAverageDifferenceToMonoisotope(mz[peakInd] * ic.Charge, imax + ic.IsotopePatternStart) / ic.Charge;
                int charge = ic.Charge;
                // Time of the scan in which that peak was last seen.
                float time = (float)times[peaks[peakInd].LastScanIndex];
                // Negative bool indicates that m/z and retention time values shall not be added to the templatePeakList in order to allow for further time extrapolation
                int[] indices = templatePeakList.MatchIsotope(mass, charge, time, massPpmTol, timeTol, extrapolator, true, dynamicTimeWindow);
                if (indices.Length == 0) { continue; }
                // Matches are tried in order of absolute distance to the template's monoisotopic
                // m/z.
                double[] dists = new double[indices.Length];
                for (int i = 0; i < dists.Length; i++) dists[i] = Math.Abs(mass - templatePeakList.GetMonoMz(indices[i]));
                var tmp = ArrayUtils.Order(dists);
                for (int i = 0; i < Math.Min(tmp.Length, maxTolerance); i++)  // Take only best <maxTolerance> matching peaks
                {
                    bool success = false;
                    int index = indices[tmp[i]];
                    if (templatePeakList.IsSequenced(index) && !templatePeakList.IsMarked(index))
                    {
                        peaks[peakInd].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(index);
                        peaks[peakInd].Sequenced = true;
                        peaks[peakInd].SequenceCount += 1; // For statistical purpose
                        success = true;
                    }
                    if (templatePeakList.IsMarked(index))
                    {
                        peaks[peakInd].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(index);
                        peaks[peakInd].Marked = true;
                        peaks[peakInd].MarkedMsmsScanNumber = templatePeakList.GetMsmsScanNumber(index); // For statistical purpose
                        success = true;
                    }
                    // Stops at the first template entry that gives a state. An entry that is
                    // neither sequenced nor marked lets the next closest one be tried, up to
                    // maxTolerance entries.
                    if (success) { break; }
                }
            }
        }
        
        /// <summary>
        /// Does the same matching as MatchIsotope, but per label state of each SILAC cluster. The
        /// state's position and the cluster's amino acid counts are passed, GetBestCandidate picks
        /// one template entry, and the state's most intense peak takes over its sequenced or marked
        /// state.
        /// </summary>
        private void MatchSilac()
        {
            foreach (RealTimeSilacCluster sc in silacClusters)
            {
                int[] isotopeIndices = sc.GetIsotopeClusterIndices(multiplicity);
                int[] aaCounts = sc.AaCounts;
                // Pattern starts come from the SILAC fit, not from each isotope cluster's own fit.
                int[] start = sc.GetIsotopePatternStart(multiplicity);
                for (int isotopeInd = 0; isotopeInd < isotopeIndices.Length; isotopeInd++)
                {
                    int i = isotopeIndices[isotopeInd];
                    RealTimeIsotopeCluster ic = isotopeClusters[i];
                    float[] intensities = ArrayUtils.SubArray(intens, ic.Members);
                    int imax = ArrayUtils.MaxInd(intensities);
                    int peakInd = ic.Members[imax];
                    double mass = mz[peakInd] - MolUtil.GetAverageDifferenceToMonoisotope(mz[peakInd] * ic.Charge,
                                                                                          start[isotopeInd] + imax) /
                                  ic.Charge;
                    int charge = ic.Charge;
                    int ind = isotopeInd;
                    float time = (float) times[peaks[peakInd].LastScanIndex];
                    // Negative bool indicates that m/z and retention time values shall not be added to the templatePeakList in order to allow for further time extrapolation
                    int[] indices = templatePeakList.MatchSilac(mass, charge, ind, time, aaCounts, massPpmTol, timeTol,
                                                                extrapolator, true, dynamicTimeWindow);
                    if (indices.Length == 0) continue;
                    int index = templatePeakList.GetBestCandidate(mass, indices);
                    if (templatePeakList.IsSequenced(index) && !templatePeakList.IsMarked(index))
                    {
                        peaks[peakInd].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(index);
                        peaks[peakInd].Sequenced = true;
                        peaks[peakInd].SequenceCount += 1; // For statistical purpose
                    }
                    if (templatePeakList.IsMarked(index))
                    {
                        peaks[peakInd].MsmsScanNumber = templatePeakList.GetMsmsScanNumber(index);
                        peaks[peakInd].Marked = true;
                        peaks[peakInd].MarkedMsmsScanNumber = templatePeakList.GetMsmsScanNumber(index); // For statistical purpose
                    }
                }
            }
        }

        /// <summary>
        /// Writes every structure whose last scan is pos into peakList: first SILAC clusters, then
        /// isotope clusters in no SILAC cluster, then unclustered peaks that carry a Uid. Next
        /// calls it with the scan about to leave the cache, before clusters are rebuilt, so it
        /// reads the previous scan's arrays. A cluster still seen in a later scan has a larger last
        /// scan and waits.
        /// </summary>
        private void WriteFinishedClusters(int pos)
        {
            int[] scIndices = GetFinishedSilacClusters(pos);
            foreach (var ind in scIndices)
            {
                RealTimeSilacCluster c = silacClusters[ind];
                RealTimeIsotopeCluster[] ics = ArrayUtils.SubArray(isotopeClusters, c.GetIsotopeClusterIndices(multiplicity));
                int[] start = c.GetIsotopePatternStart(multiplicity);
                peakList.AddSilac(c, ics, mz, mzErr, peaks, intens, times, start, targeting);
                // MatchLastSilac reads the entry that was just added, so it must follow AddSilac
                // directly.
                if (templatePeakList != null) { MatchLastSilac(); }
            }

            int[] icIndices = GetFinishedUnpairedIsotopeClusters(pos);
            foreach (var ind in icIndices)
            {
                RealTimeIsotopeCluster ic = isotopeClusters[ind];
                double[] massErrors;
                // The isotope fit is redone here to get the start offset that AddIso stores; row 0
                // of may holds neutral masses, and may[0][0] is the lightest member.
                var may = GetIsotopePattern(ic, out massErrors, mz, mzErr, intens);
                var hys = may[1];
                double subtrahend;
                double mass = may[0][0];
                var shouldBe = MolUtil.GetAverageIsotopePattern(mass, true);
                int start = NumUtils.Fit(shouldBe[1], hys, out subtrahend);
                peakList.AddIso(ic, -1, -1, mz, mzErr, peaks, intens, times, start, targeting);
            }

            int[] sequencedPeaks = GetFinishedSequencedSinglePeaks(pos);
            foreach (var p in sequencedPeaks)
            {
                peakList.AddPeak(peaks[p], times);
            }
        }

        /// <summary>
        /// Matches each label state of the newest SILAC cluster in peakList against the template.
        /// For each state that finds a match, it adds the point (this state's time, the template
        /// entry's max time) to the extrapolator. It is called right after AddSilac, so the last
        /// cluster is the one just written.
        /// </summary>
        public void MatchLastSilac()
        {
            int lastInd = peakList.SilacCount - 1; // Last silac cluster is last one in array
            int[] isoIndices = peakList.GetIsoIndices(lastInd);
            int[] aaCounts = peakList.GetAaCounts(lastInd);
            for (int pairInd = 0; pairInd < isoIndices.Length; pairInd++)
            {
                int i = isoIndices[pairInd];
                double mass = peakList.GetMonoMz(i);
                int charge = peakList.GetCharge(i);
                int ind = pairInd;
                // Time at this state's maximum intensity, paired below with the template entry's
                // time at maximum.
                float time = peakList.GetMaxTime(i);
                // Positive bool indicates that m/z and retention time values shall be added to the templatePeakList in order to allow for further time extrapolation
                int[] indices = templatePeakList.MatchSilac(mass, charge, ind, time, aaCounts, massPpmTol, timeTol,
                    extrapolator, false, dynamicTimeWindow);
                if (indices.Length == 0) continue;
                int index = templatePeakList.GetBestCandidate(mass, indices);
                // The extrapolator is fed with the retention time of the next eluting cluster from the template.
                extrapolator.AddPoint(time, templatePeakList.GetMaxTime(index));
            }
        }

        /// <summary>
        /// Peaks in no isotope cluster whose Uid is not -1 and whose last scan is pos.
        /// </summary>
        private int[] GetFinishedSequencedSinglePeaks(int pos)
        {
            List<int> result = new List<int>();
            for (int i = 0; i < peaks.Length; i++)
            {
                if (peaks[i].IsotopeClusterIndex == -1 && peaks[i].Uid != -1 && peaks[i].LastScanIndex == pos) result.Add(i);
            }
            return result.ToArray();
        }

        // Unpaired with respect to SILAC but still a valid isotope cluster
        private int[] GetFinishedUnpairedIsotopeClusters(int pos)
        {
            // Unpaired clusters are found through their peaks, so a cluster counts once any member
            // has LabelIndex -1; CalcSilacProperties sets LabelIndex on all members of a SILAC
            // cluster together.
            int[] unpairedPeaks = GetUnpairedIsotopeIndices(peaks);
            List<int> completedIsotopeClusters = new List<int>();
            foreach (int i in unpairedPeaks)
            {
                RealTimeIsotopeCluster c = isotopeClusters[i];
                int last = GetLastScanNumber(c);
                if (last == pos)
                {
                    completedIsotopeClusters.Add(i);
                }
            }
            return completedIsotopeClusters.ToArray();
        }

        /// <summary>
        /// SILAC clusters whose newest peak, across all label states, ended at scan pos.
        /// </summary>
        private int[] GetFinishedSilacClusters(int pos)
        {
            List<int> completed = new List<int>();
            for (int i = 0; i < silacClusters.Length; i++)
            {
                RealTimeSilacCluster c = silacClusters[i];
                int last = GetLastScanNumber(c);
                if (last == pos)
                {
                    completed.Add(i);
                }
            }
            return completed.ToArray();
        }

        /// <summary>
        /// Highest LastScanIndex among the members, or int.MinValue for a cluster without members.
        /// </summary>
        private int GetLastScanNumber(RealTimeIsotopeCluster c)
        {
            int last = int.MinValue;
            foreach (int i in c.Members)
            {
                RealTimePeak p = peaks[i];
                int l = p.LastScanIndex;
                if (l > last)
                {
                    last = l;
                }
            }
            return last;
        }

        private int GetLastScanNumber(RealTimeSilacCluster c)
        {
            int last = int.MinValue;
            foreach (int tmp in c.GetIsotopeClusterIndices(multiplicity))
            {
                RealTimeIsotopeCluster ic = isotopeClusters[tmp];
                foreach (int i in ic.Members)
                {
                    RealTimePeak p = peaks[i];
                    int l = p.LastScanIndex;
                    if (l > last)
                    {
                        last = l;
                    }
                }
            }
            return last;
        }

        /// <summary>
        /// A set is used so that each cluster appears once, even when several of its peaks qualify;
        /// the result follows the HashSet's order.
        /// </summary>
        private static int[] GetUnpairedIsotopeIndices(IEnumerable<RealTimePeak> p)
        {
            HashSet<int> set = new HashSet<int>();
            foreach (RealTimePeak rtp in p)
            {
                if (rtp.LabelIndex == -1 && rtp.IsotopeClusterIndex != -1)
                {
                    set.Add(rtp.IsotopeClusterIndex);
                }
            }
            return set.ToArray();
        }

        /// <summary>
        /// Charge of each peak's isotope cluster, or 0 for a peak in none.
        /// </summary>
        private int[] GetCharges(RealTimePeak[] p)
        {
            int[] charges = new int[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                int clustInd = p[i].IsotopeClusterIndex;
                if (clustInd >= 0)
                {
                    charges[i] = isotopeClusters[clustInd].Charge;
                }
            }
            return charges;
        }

        /// <summary>
        /// For each peak in a SILAC cluster, fills in the m/z and intensity of the best
        /// current-scan peak of every label state, plus the cluster's amino acid counts. Entries
        /// stay null for peaks in no SILAC cluster.
        /// </summary>
        private void GetSilac(RealTimePeak[] p, out double[][] mzs, out float[][] intensities,
                              out int[][] aaCounts)
        {
            mzs = new double[p.Length][];
            intensities = new float[p.Length][];
            aaCounts = new int[p.Length][];
            for (int i = 0; i < p.Length; i++)
            {
                int icInd = p[i].IsotopeClusterIndex;
                if (icInd >= 0)
                {
                    int scInd = isotopeClusters[icInd].SilacClusterIndex;
                    if (scInd >= 0)
                    {
                        RealTimeSilacCluster sc = silacClusters[scInd];
                        int[] indices = sc.GetIsotopeClusterIndices(multiplicity);
                        double[] mz1 = new double[indices.Length];
                        float[] intens1 = new float[indices.Length];
                        for (int j = 0; j < indices.Length; j++)
                        {
                            RealTimeIsotopeCluster ic1 = isotopeClusters[indices[j]];
                            RealTimePeak peak = GetBestPeak(ic1);
                            // A label state with no peak in the current scan gives NaN for both
                            // values.
                            mz1[j] = peak != null ? peak.LastMz : double.NaN;
                            intens1[j] = peak != null ? (float)peak.Intensity : float.NaN;
                        }
                        mzs[i] = mz1;
                        intensities[i] = intens1;
                        aaCounts[i] = sc.AaCounts;
                    }
                }
            }
        }

        /// <summary>
        /// Amino acid counts of each peak's SILAC cluster, or null where there is none.
        /// </summary>
        private int[][] GetAaContent(RealTimePeak[] p)
        {
            int[][] aaContent = new int[p.Length][];
            for (int i = 0; i < p.Length; i++)
            {
                int ici = p[i].IsotopeClusterIndex;
                if (ici >= 0)
                {
                    int sci = isotopeClusters[ici].SilacClusterIndex;
                    if (sci >= 0)
                    {
                        aaContent[i] = silacClusters[sci].AaCounts;
                    }
                }
            }
            return aaContent;
        }

        /// <summary>
        /// Sum of the member intensities seen in the current scan, or 0 for a peak in no cluster.
        /// </summary>
        private float[] GetSumIntensities(RealTimePeak[] p)
        {
            float[] intensity = new float[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                int icInd = p[i].IsotopeClusterIndex;
                if (icInd >= 0)
                {
                    intensity[i] = GetSumIntensity(isotopeClusters[icInd]);
                }
            }
            return intensity;
        }

        /// <summary>
        /// Largest member intensity in the current scan, or 0 for a peak in no cluster.
        /// </summary>
        private float[] GetMaxIntensities(RealTimePeak[] p)
        {
            float[] intensity = new float[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                int icInd = p[i].IsotopeClusterIndex;
                if (icInd >= 0)
                {
                    intensity[i] = GetMaxIntensity(isotopeClusters[icInd]);
                }
            }
            return intensity;
        }

        private float[] GetLastIntensities(RealTimePeak[] p)
        {
            float[] intensity = new float[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                intensity[i] = p[i].LastIntensity;
            }
            return intensity;
        }

        /// <summary>
        /// Marks every peak of every label state of the given SILAC clusters as sequenced; Marked
        /// is left unchanged.
        /// </summary>
        protected void SetSequenced(IEnumerable<RealTimeSilacCluster> sc)
        {
            foreach (RealTimeSilacCluster rtsc in sc)
            {
                foreach (int i in rtsc.GetIsotopeClusterIndices(multiplicity))
                {
                    foreach (int j in isotopeClusters[i].Members)
                    {
                        RealTimePeak c = peaks[j];
                        c.Sequenced = true;
                        c.SequenceCount += 1; // For statistical purpose
                    }
                }
            }
        }

        /// <summary>
        /// Marks every member of the given isotope clusters as sequenced; Marked is left unchanged.
        /// </summary>
        protected void SetSequenced(IEnumerable<RealTimeIsotopeCluster> sc)
        {
            foreach (RealTimeIsotopeCluster ic in sc)
            {
                foreach (int i in ic.Members)
                {
                    RealTimePeak c = peaks[i];
                    c.Sequenced = true;
                    c.SequenceCount += 1; // For statistical purpose
                }
            }
        }

        /// <summary>
        /// These two overloads drop one output of the three-output version.
        /// </summary>
        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeSilacCluster> sc, out RealTimeSilacCluster[] scOut)
        {
            RealTimeIsotopeCluster[] icOut;
            return GetBestPeaks(sc, out scOut, out icOut);
        }

        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeSilacCluster> sc, out RealTimeIsotopeCluster[] icOut)
        {
            RealTimeSilacCluster[] scOut;
            return GetBestPeaks(sc, out scOut, out icOut);
        }

        /// <summary>
        /// For each SILAC cluster, picks the most intense peak seen in the current scan across all
        /// label states. A cluster is skipped when no peak is current or the best intensity is
        /// below intensityThreshold, so the three outputs stay parallel. The search starts at 0
        /// with a strict comparison, so a peak with LastIntensity 0 is never chosen. Example:
        /// current peaks of 40 and 70 with threshold 50 give the 70 peak and its isotope cluster.
        /// </summary>
        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeSilacCluster> sc, out RealTimeSilacCluster[] scOut,
                                              out RealTimeIsotopeCluster[] icOut)
        {
            List<RealTimePeak> result = new List<RealTimePeak>();
            List<RealTimeSilacCluster> scList = new List<RealTimeSilacCluster>();
            List<RealTimeIsotopeCluster> icList = new List<RealTimeIsotopeCluster>();
            foreach (RealTimeSilacCluster rtsc in sc)
            {
                float intensity = 0;
                RealTimePeak best = null;
                RealTimeIsotopeCluster isotopeCluster = null;
                foreach (int i in rtsc.GetIsotopeClusterIndices(multiplicity))
                {
                    RealTimeIsotopeCluster ic = isotopeClusters[i];
                    foreach (int j in ic.Members)
                    {
                        RealTimePeak c = peaks[j];
                        if (c.LastScanIndex == index)
                        {
                            float newIntens = c.LastIntensity;
                            if (newIntens > intensity)
                            {
                                intensity = newIntens;
                                best = c;
                                isotopeCluster = ic;
                            }
                        }
                    }
                }
                if (best != null && intensity >= intensityThreshold)
                {
                    result.Add(best);
                    scList.Add(rtsc);
                    icList.Add(isotopeCluster);
                }
            }
            scOut = scList.ToArray();
            icOut = icList.ToArray();
            return result.ToArray();
        }

        /// <summary>
        /// Makes the same selection for plain isotope clusters; scOut holds the clusters that gave
        /// a peak, parallel to the result.
        /// </summary>
        protected RealTimePeak[] GetBestPeaks(IEnumerable<RealTimeIsotopeCluster> sc, out RealTimeIsotopeCluster[] scOut)
        {
            List<RealTimePeak> result = new List<RealTimePeak>();
            List<RealTimeIsotopeCluster> scList = new List<RealTimeIsotopeCluster>();
            foreach (RealTimeIsotopeCluster rtsc in sc)
            {
                float intensity = 0;
                RealTimePeak best = null;
                foreach (int i in rtsc.Members)
                {
                    RealTimePeak c = peaks[i];
                    if (c.LastScanIndex == index)
                    {
                        float newIntens = c.LastIntensity;
                        if (newIntens > intensity)
                        {
                            intensity = newIntens;
                            best = c;
                        }
                    }
                }
                if (best != null && intensity >= intensityThreshold)
                {
                    result.Add(best);
                    scList.Add(rtsc);
                }
            }
            scOut = scList.ToArray();
            return result.ToArray();
        }

        /// <summary>
        /// Most intense member seen in the current scan, or null if no member is current. Starting
        /// at -1 lets a peak of intensity 0 be returned, which GetBestPeaks never returns.
        /// </summary>
        protected RealTimePeak GetBestPeak(RealTimeIsotopeCluster sc)
        {
            float intensity = -1;
            RealTimePeak best = null;
            foreach (int i in sc.Members)
            {
                RealTimePeak c = peaks[i];
                if (c.LastScanIndex == index)
                {
                    float newIntens = c.LastIntensity;
                    if (newIntens > intensity)
                    {
                        intensity = newIntens;
                        best = c;
                    }
                }
            }
            return best;
        }

        private float GetSumIntensity(RealTimeIsotopeCluster c)
        {
            int[] indices = c.Members;
            float sum = 0.0f;
            foreach (int i in indices)
            {
                RealTimePeak peak = peaks[i];
                if (peak.LastScanIndex == index)
                {
                    float intens = peak.LastIntensity;
                    sum += intens;
                }
            }
            return sum;
        }

        private float GetMaxIntensity(RealTimeIsotopeCluster c)
        {
            int[] indices = c.Members;
            float max = 0;
            foreach (int i in indices)
            {
                RealTimePeak peak = peaks[i];
                if (peak.LastScanIndex == index)
                {
                    float intens = peak.LastIntensity;
                    max = Math.Max(intens, max);
                }
            }
            return max;
        }

        /// <summary>
        /// Isotope clusters in no SILAC cluster, with a neutral mass of at least 700 and no
        /// sequenced member peak.
        /// </summary>
        protected RealTimeIsotopeCluster[] GetUnsequencedIsotopeClusters()
        {
            List<RealTimeIsotopeCluster> result = new List<RealTimeIsotopeCluster>();
            foreach (RealTimeIsotopeCluster rtic in isotopeClusters)
            {
                if (rtic.SilacClusterIndex != -1) continue;
                double mass = mz[rtic.Members[0]];
                // Members are sorted by m/z, so member 0 is the lightest peak. Example: m/z 400.5
                // at charge 2 gives (400.5 - 1.00728) × 2 ≈ 799 and is kept; at charge 1 it gives
                // about 399.5 and is skipped.
                if ((mass - MolUtil.MassProton) * rtic.Charge < 700) continue; // only isotope clusters with bigger masses than threshold are considered
                // The flag stays true only if no member is sequenced; a single sequenced peak
                // excludes the whole cluster.
                bool sequenced = true;
                foreach (int ind in rtic.Members)
                {
                    RealTimePeak rtp = peaks[ind];
                    if (rtp.Sequenced)
                    {
                        sequenced = false;
                        break;
                    }
                }
                if (sequenced)
                {
                    result.Add(rtic);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Isotope clusters that belong to a SILAC cluster and have no sequenced member; no mass
        /// limit applies here.
        /// </summary>
        protected RealTimeIsotopeCluster[] GetUnsequencedIsotopeClustersInSilac()
        {
            List<RealTimeIsotopeCluster> result = new List<RealTimeIsotopeCluster>();
            foreach (RealTimeIsotopeCluster rtic in isotopeClusters)
            {
                if (rtic.SilacClusterIndex == -1) continue; // Check only isotope clusters that are associated with silac clusters
                bool sequenced = true;
                foreach (int ind in rtic.Members)
                {
                    RealTimePeak rtp = peaks[ind];
                    if (rtp.Sequenced)
                    {
                        sequenced = false;
                        break;
                    }
                }
                if (sequenced)
                {
                    result.Add(rtic);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// SILAC clusters in which no peak of any label state is sequenced. The inner break leaves
        /// the member loop, and the check after it leaves the state loop.
        /// </summary>
        protected RealTimeSilacCluster[] GetUnsequencedSilacClusters()
        {
            List<RealTimeSilacCluster> result = new List<RealTimeSilacCluster>();
            foreach (RealTimeSilacCluster rtsc in silacClusters)
            {
                bool sequenced = true;
                foreach (int indexTmp in rtsc.GetIsotopeClusterIndices(multiplicity))
                {
                    foreach (int ind in isotopeClusters[indexTmp].Members)
                    {
                        RealTimePeak rtp = peaks[ind];
                        if (rtp.Sequenced)
                        {
                            sequenced = false;
                            break;
                        }
                    }
                    if (!sequenced)
                    {
                        break;
                    }
                }
                if (sequenced)
                {
                    result.Add(rtsc);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Extends peaks with the centroids of the current scan. minInd is the scan in cache[0], so
        /// scan k lives at cache[k - minInd]. Earlier scans are searched newest first, and a
        /// centroid linked in one scan is not tried against an older one, which lets a peak skip up
        /// to missingScans scans. Centroids left unlinked start new peaks.
        /// </summary>
        private void UpdatePeaks(int minInd)
        {
            RealTimeCentroidList currentCl = cache[index - minInd];
            bool[] used = new bool[currentCl.Count];
            for (int k = index - 1; k >= minInd; k--)
            {
                // Maps each earlier centroid to the current centroids that chose it as their
                // closest m/z within massMatchPpm.
                Dictionary<int, List<int>> map = new Dictionary<int, List<int>>();
                RealTimeCentroidList prevCl = cache[k - minInd];
                for (int i = 0; i < currentCl.Count; i++)
                {
                    if (used[i]) continue;
                    double m1 = currentCl.CenterMass(i);
                    int j = prevCl.GetClosestIndex(m1);
                    if (j != -1)
                    {
                        double m2 = prevCl.CenterMass(j);
                        if (MassMatch(m1, m2, massMatchPpm))
                        {
                            if (!map.ContainsKey(j))
                            {
                                map.Add(j, new List<int>());
                            }
                            map[j].Add(i);
                        }
                    }
                }
                bool success;
                foreach (KeyValuePair<int, List<int>> kvp in map)
                {
                    // When several current centroids chose the same earlier one, only the closest
                    // in m/z is offered. The others stay unused and may link to an older scan or
                    // start new peaks.
                    if (kvp.Value.Count > 1)
                    {
                        List<int> possible = kvp.Value;
                        double diff = double.MaxValue;
                        int index = -1;
                        for (int i = 0; i < possible.Count; i++)
                        {
                            double m2 = prevCl.CenterMass(kvp.Key);
                            double talk = Math.Abs(currentCl.CenterMass(possible[i]) - m2);
                            if (talk < diff)
                            {
                                diff = talk;
                                index = i;
                            }
                        }
                        if (!used[possible[index]])
                        {
                            RealTimePeak rtp = prevCl.GetPeak(kvp.Key);
                            // Grow can refuse, and the centroid then stays unused; this.index is
                            // needed because the local index hides the field.
                            success = rtp.Grow(this.index, possible[index], currentCl);
                            if (success)
                            {
                                used[possible[index]] = true;
                            }
                        }
                    }
                    else
                    {
                        if (!used[kvp.Value[0]])
                        {
                            RealTimePeak rtp = prevCl.GetPeak(kvp.Key);
                            success = rtp.Grow(this.index, kvp.Value[0], currentCl);
                            if (success)
                            {
                                used[kvp.Value[0]] = true;
                            }
                        }
                    }
                }
            }
            // Every centroid still unused starts a peak of its own at the current scan.
            for (int i = 0; i < currentCl.Count; i++)
            {
                if (!used[i])
                {
                    RealTimePeak newPeak = new RealTimePeak();
                    newPeak.Grow(this.index, i, currentCl);
                }
            }
        }

        /// <summary>
        /// Relative difference to the mean of the two masses, in ppm. Example: 500.000 and 500.003
        /// give 2 × 0.003 / 1000.003 × 1e6 ≈ 6 ppm, a match at 7 ppm but not at 5.
        /// </summary>
        public static bool MassMatch(double m1, double m2, double ppm)
        {
            double result = 2 * Math.Abs(m1 - m2) / (m1 + m2) * 1e6;
            return result <= ppm;
        }

        /// <summary>
        /// Live peaks: every peak in a cached centroid list that has more than one point, plus
        /// every peak of the previous peaks array whose isotope cluster or SILAC cluster number is
        /// among those collected. These numbers come from the previous scan's clustering, which is
        /// still in force when this runs. Peaks with number -1 are never pulled in, since -1 is
        /// never collected.
        /// </summary>
        private RealTimePeak[] CurrentPeaks
        {
            get
            {
                if (cache == null) { return new RealTimePeak[0]; }
                HashSet<int> isotopeClusterIndices = new HashSet<int>();
                HashSet<int> silacClusterIndices = new HashSet<int>();

                HashSet<RealTimePeak> result = new HashSet<RealTimePeak>();
                foreach (RealTimeCentroidList l in cache)
                {
                    foreach (var x in l.Peaks)
                    {
                        RealTimePeak p = x;
                        if (p != null && p.Count > 1) // disregard too small peaks
                        {
                            result.Add(p);
                            if (p.IsotopeClusterIndex >= 0)
                            {
                                isotopeClusterIndices.Add(p.IsotopeClusterIndex); // For correlation
                            }
                            if (p.LabelIndex >= 0)
                            {
                                silacClusterIndices.Add(p.LabelIndex); // For correlation
                            }
                        }
                    }
                }
                // Add the completion of all peaks belonging to a dying isotope cluster
                foreach (RealTimePeak p in peaks)
                {
                    if (isotopeClusterIndices.Contains(p.IsotopeClusterIndex) || (silacClusterIndices.Contains(p.LabelIndex)))
                    {
                        result.Add(p);
                    }
                }
                return result.ToArray();
            }
        }

        public bool DynamicTimeWindow
        {
            get { return dynamicTimeWindow; }
            set { dynamicTimeWindow = value; }
        }

        /// <summary>
        /// Returns the largest of the members' values in the given array, which must be indexed
        /// like peaks; the result is 0 if there are no members or none is positive.
        /// </summary>
        public double GetIsotopeClusterIntensity(RealTimeIsotopeCluster ic, float[] intensities)
        {
            double result = 0;
            int[] inds = ic.Members;
            for (int i = 0; i < inds.Length; i++)
            {
                double intens = intensities[inds[i]];
                if (intens > result)
                {
                    result = intens;
                }
            }
            return result;
        }

        // Because the forwards-backwards handling is dependent on time, this needs to be calculated on every iteration
        private void FindSilacPartners()
        {
            // Rebuilds silacClusters from the current isotope clusters according to multiplicity.
            // It keeps only those whose combined pattern fits the average isotope pattern with a
            // correlation of at least theorIsotopeCorrelationThreshold, and CalcSilacProperties
            // then writes the links back to peaks and isotope clusters.
            switch (multiplicity)
            {
                // Without labels, every isotope cluster becomes a one-state SILAC cluster that
                // only carries its fit to the average isotope pattern.
                case 1: // No SILAC
                    List<RealTimeSilacCluster> sc1 = new List<RealTimeSilacCluster>();
                    for (int i = 0; i < isotopeClusters.Length; i++)
                    {
                        RealTimeSilacCluster sc = new RealTimeSilacCluster(i);
                        double[] massErrors1;
                        var may = GetIsotopePattern(isotopeClusters[sc.IsotopeClusterindex1], out massErrors1, mz, mzErr, intens);
                        var hys = may[1];
                        var mass = may[0][0];
                        var shouldBe1 = MolUtil.GetAverageIsotopePattern(mass, true);
                        double subtrahend2;
                        // The returned offset is stored as the pattern start, and the out value as
                        // the theoretical correlation that the filter below tests.
                        int offset1 = NumUtils.Fit(shouldBe1[1], hys, out subtrahend2);
                        sc.TheorIsotopeCorr = subtrahend2;
                        sc.IsotopePatternStart1 = offset1;
                        sc1.Add(sc);
                    }
                    silacClusters = sc1.ToArray();
                    // Extract the clusters of high correlation
                    silacClusters = ExtractIsotopeCorrelation(silacClusters, theorIsotopeCorrelationThreshold);
                    allAas = new AminoAcid[0]; break;
                case 2:
                    List<RealTimeSilacCluster> sc2 = new List<RealTimeSilacCluster>();
                    // One pair list per charge; index 0 stands for minCharge.
                    int numCharges = maxCharge - minCharge + 1;
                    LabelPair[][] pairs = new LabelPair[numCharges][];
                    allAas = MolUtil.CalcAllAas(new[] { labels1 });
                    var aminoAcidSingleLetters = AminoAcid.GetSingleLetters(allAas);
                    var lc1 = new LabelCombinations(labels1, maxLabeledAa,
                                                            aminoAcidSingleLetters);
                    for (int charge = 0; charge < numCharges; charge++)
                    {
                        pairs[charge] = FindPairs(minCharge + charge, lc1);
                        pairs[charge] = LabelAssembly.MakeConsistent(pairs[charge]);
                        for (int i = 0; i < pairs[charge].Length; i++)
                        {
                            LabelPair p = pairs[charge][i];
                            RealTimeSilacCluster sc = new RealTimeSilacCluster(p);
                            // Isotope Pattern
                            double[] massErrors1;
                            double[] massErrors2;
                            int offset;
                            double[][] pat1 = GetIsotopePattern(isotopeClusters[sc.IsotopeClusterindex1], out massErrors1, mz, mzErr, intens);
                            double[][] pat2 = GetIsotopePattern(isotopeClusters[sc.IsotopeClusterindex2], out massErrors2, mz, mzErr, intens);
                            // The first state's pattern is convolved with CalcDiff2 of the amino
                            // acid counts and the second state's with CalcDiff1, crosswise as in
                            // IsSilacPair, before both are summed with their offsets.
                            var thisDiff = lc1.CalcDiff2(sc.AaCounts);
                            var thatDiff = lc1.CalcDiff1(sc.AaCounts);
                            
                            var val1 = thisDiff.GetIsotopeDistribution(0.2);
                            var val2 = thatDiff.GetIsotopeDistribution(0.2);
                            var mass = pat1[0][0];
                            double[][] val3 = Molecule.Convolute(pat1, val1, 0.2, 1d);
                            double[][] val4 = Molecule.Convolute(pat2, val2, 0.2, 1d);
                            int[] offsets;
                            var hys = LabelAssembly.SumWeights(new[] { val3, val4 }, out offsets);
                            var shouldBe = MolUtil.GetAverageIsotopePattern(mass, true);
                            // The theoretical pattern is convolved with the same distribution as
                            // the first state, so both sides of the fit describe the same
                            // composition.
                            shouldBe = Molecule.Convolute(shouldBe, val1, 0.2, 1e-06);
                            double subtrahend;
                            offset = NumUtils.Fit(shouldBe[1], hys, out subtrahend);
                            sc.TheorIsotopeCorr = subtrahend;
                            // Each state's start is the common fit offset plus that state's offset
                            // within the summed pattern.
                            sc.IsotopePatternStart1 = offset + offsets[0];
                            sc.IsotopePatternStart2 = offset + offsets[1];
                            sc2.Add(sc);
                        }
                    }
                    silacClusters = sc2.ToArray();
                    // Extract the clusters of high correlation
                    silacClusters = ExtractIsotopeCorrelation(silacClusters, theorIsotopeCorrelationThreshold);
                    break;
                case 3:
                    FindSilacTriplets();
                    break;
            }
            CalcSilacProperties();
        }

        /// <summary>
        /// Keeps the clusters with TheorIsotopeCorr ≥ threshold; NaN fails the test.
        /// </summary>
        private static RealTimeSilacCluster[] ExtractIsotopeCorrelation(IEnumerable<RealTimeSilacCluster> clusters, double threshold)
        {
            List<RealTimeSilacCluster> clustersGood = new List<RealTimeSilacCluster>();
            foreach (RealTimeSilacCluster sc in clusters)
            {
                if (sc.TheorIsotopeCorr >= threshold)
                {
                    clustersGood.Add(sc);
                }
            }
            return clustersGood.ToArray();
        }

        // Matching also has to work with missing values
        private void FindSilacTriplets()
        {
            // Builds triplets per charge from three pair lists: label set 1 alone, label set 2
            // alone, and both sets together. Full triangles are added first, then two-sided ones
            // with a missing state. The prefer set is shared by both searches for one charge, and
            // the pair arrays are passed by ref, so the second search sees what the first left.
            int numCharges = maxCharge - minCharge + 1;
            allAas = MolUtil.CalcAllAas(new[] { labels1, labels2 });
            var aminoAcidSingleLetters = AminoAcid.GetSingleLetters(allAas);
            var lc1 = new LabelCombinations(labels1, maxLabeledAa,
                                                            aminoAcidSingleLetters);
            var lc2 = new LabelCombinations(labels2, maxLabeledAa,
                                                            aminoAcidSingleLetters);
            var lc3 = new LabelCombinations(labels1, labels2, maxLabeledAa,
                                                            aminoAcidSingleLetters);
            List<RealTimeSilacCluster> result = new List<RealTimeSilacCluster>();
            for (int charge = 0; charge < numCharges; charge++)
            {
                HashSet<int> prefer = new HashSet<int>();
                LabelPair[] pairs0 = FindPairs(minCharge + charge, lc1);
                LabelPair[] pairs1 = FindPairs(minCharge + charge, lc2);
                LabelPair[] pairs2 = FindPairs(minCharge + charge, lc3);
                LabelPair[,] triangles = LabelAssembly.FindFullTriangles(
                    ref pairs0, ref pairs1, ref pairs2, prefer);
                for (int i = 0; i < triangles.GetLength(0); i++)
                {
                    result.Add(new RealTimeSilacCluster(triangles[i, 0], triangles[i, 1],
                                                        triangles[i, 2]));
                }
                LabelPair[,] coneTriangles = LabelAssembly.FindTwoSidedTriangles(ref pairs0, ref pairs1,
                                                                                 ref pairs2, prefer);
                for (int i = 0; i < coneTriangles.GetLength(0); i++)
                {
                    result.Add(new RealTimeSilacCluster(coneTriangles[i, 0], coneTriangles[i, 1],
                                                        coneTriangles[i, 2]));
                }
            }
            silacClusters = result.ToArray();
            // Properties are computed for all triplets before filtering, since the filter reads
            // TheorIsotopeCorr.
            foreach (RealTimeSilacCluster c in silacClusters)
            { 
                CalcSilacClusterProperties(c, lc1, lc2); 
            }
            // Extract the clusters of high correlation
            silacClusters = ExtractIsotopeCorrelation(silacClusters, theorIsotopeCorrelationThreshold);
        }

        // This method calculates various information that needs to be calculated after the silac clusters have been found. 
        public void CalcSilacClusterProperties(RealTimeSilacCluster c,
                                               LabelCombinations labelCombinations01,
                                               LabelCombinations labelCombinations02)
        {
            // Brings the up to three label states to one common composition before fitting. num4
            // is the largest of the state compositions, and num0, num2 and num3 become what each
            // state lacks to reach it. Each observed pattern is convolved with its missing part,
            // the results are summed with their offsets, and the sum is fitted to the average
            // pattern at the first present state's mass.
            double[] massErrors1;
            int[] offsets;
            // Isotope Pattern Error and Start
            double subtrahend;
            Molecule diff0 = labelCombinations01.CalcDiff1(c.AaCounts);
            Molecule diff1 = labelCombinations01.CalcDiff2(c.AaCounts);
            Molecule diff2 = labelCombinations02.CalcDiff1(c.AaCounts);
            Molecule diff3 = labelCombinations02.CalcDiff2(c.AaCounts);
            Molecule max = Molecule.Max(diff0, diff2);
            Molecule diff0ToAdd = Molecule.GetDifferences(max, diff0).Item1;
            Molecule diff2ToAdd = Molecule.GetDifferences(max, diff2).Item1;
            Molecule num0 = max;
            Molecule num2 = Molecule.Sum(diff1, diff0ToAdd);
            Molecule num3 = Molecule.Sum(diff3, diff2ToAdd);
            Molecule num4 = Molecule.Max(Molecule.Max(num0, num2), num3);
            num0 = Molecule.GetDifferences(num4, num0).Item1;
            num2 = Molecule.GetDifferences(num4, num2).Item1;
            num3 = Molecule.GetDifferences(num4, num3).Item1;
            double[][] pat00 = null;
            double[][] pat10 = null;
            double[][] pat20 = null;
            // A missing state (index -1) leaves its pattern null, and the null is passed on to
            // SumWeights.
            if (c.IsotopeClusterindex1 >= 0)
            {
                pat00 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex1], out massErrors1, mz, mzErr, intens);
            }
            if (c.IsotopeClusterindex2 >= 0)
            {
                pat10 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex2], out massErrors1, mz, mzErr, intens);
            }
            if (c.IsotopeClusterindex3 >= 0)
            {
                pat20 = GetIsotopePattern(isotopeClusters[c.IsotopeClusterindex3], out massErrors1, mz, mzErr, intens);
            }
            double[][] diff0Weighted = num0.GetIsotopeDistribution(0.2);
            double[][] diff2Weighted = num2.GetIsotopeDistribution(0.2);
            double[][] diff3Weighted = num3.GetIsotopeDistribution(0.2);
            double[][] val00 = null;
            double[][] val10 = null;
            double[][] val20 = null;
            if (pat00 != null)
            {
                val00 = Molecule.Convolute(pat00, diff0Weighted, 0.2, 1d);
            }
            if (pat10 != null)
            {
                val10 = Molecule.Convolute(pat10, diff2Weighted, 0.2, 1d);
            }
            if (pat20 != null)
            {
                val20 = Molecule.Convolute(pat20, diff3Weighted, 0.2, 1d);
            }
            double[] val5 = LabelAssembly.SumWeights(new[]
                                                         {
                                                             val00,
                                                             val10,
                                                             val20
                                                         }, out offsets);
            // Mass of the first present state; it stays NaN when no state is present.
            double mass = double.NaN;
            if (pat00 != null)
            {
                mass = pat00[0][0];
            }
            else if (pat10 != null)
            {
                mass = pat10[0][0];
            }
            else if (pat20 != null)
            {
                mass = pat20[0][0];
            }
            var shouldBe = MolUtil.GetAverageIsotopePattern(mass, true);
            shouldBe = Molecule.Convolute(shouldBe, diff0Weighted, 0.2, 1e-06);
            int offset = NumUtils.Fit(shouldBe[1], val5, out subtrahend);
            c.IsotopePatternStart1 = offset + offsets[0];
            c.IsotopePatternStart2 = offset + offsets[1];
            c.IsotopePatternStart3 = offset + offsets[2];
            c.TheorIsotopeCorr = subtrahend;
        }

        /// <summary>
        /// Resets and then rewrites the links between SILAC clusters, isotope clusters and peaks.
        /// If an isotope cluster belongs to several SILAC clusters, the highest index wins, since
        /// later clusters overwrite earlier ones.
        /// </summary>
        public void CalcSilacProperties()
        {
            foreach (RealTimePeak c in peaks)
            {
                c.LabelIndex = -1;
            }
            foreach (RealTimeIsotopeCluster c in isotopeClusters)
            {
                c.SilacClusterIndex = -1;
            }
            for (int i = 0; i < silacClusters.Length; i++)
            {
                RealTimeSilacCluster c = silacClusters[i];
                int icIndex1 = c.IsotopeClusterindex1;
                if (icIndex1 != -1)
                {
                    isotopeClusters[icIndex1].SilacClusterIndex = i;
                    foreach (int j in isotopeClusters[icIndex1].Members)
                    {
                        peaks[j].LabelIndex = i;
                    }
                }
                int icIndex2 = c.IsotopeClusterindex2;
                if (icIndex2 != -1)
                {
                    isotopeClusters[icIndex2].SilacClusterIndex = i;
                    foreach (int j in isotopeClusters[icIndex2].Members)
                    {
                        peaks[j].LabelIndex = i;
                    }
                }
                int icIndex3 = c.IsotopeClusterindex3;
                if (icIndex3 != -1)
                {
                    isotopeClusters[icIndex3].SilacClusterIndex = i;
                    foreach (int j in isotopeClusters[icIndex3].Members)
                    {
                        peaks[j].LabelIndex = i;
                    }
                }
            }
        }

        public RealTimePeak GetPeak(int peakIndex)
        {
            return peaks[peakIndex];
        }

        public RealTimeIsotopeCluster GetIsotopeCluster(int isotopeIndex)
        {
            return isotopeClusters[isotopeIndex];
        }

        /// <summary>
        /// Finds all ordered pairs of isotope clusters of one charge that could be two label
        /// states: their m/z ranges are close enough, their elution profiles correlate, and some
        /// label partition explains their isotope patterns. Both (i, j) and (j, i) are tried.
        /// </summary>
        private LabelPair[] FindPairs(int charge,
                                      LabelCombinations labelCombinations)
        {
            int[] icInds = isotopeClusterIdsByCharge[charge - minCharge];
            double[][][] isoPat = new double[icInds.Length][][];
            double[][] massErrors = new double[icInds.Length][];
            for (int i = 0; i < icInds.Length; i++)
            {
                isoPat[i] = GetIsotopePattern(isotopeClusters[icInds[i]], out massErrors[i], mz, mzErr, intens);
            }
            double[][] boundingBoxes = new double[icInds.Length][];
            for (int i = 0; i < icInds.Length; i++)
            {
                boundingBoxes[i] = GetBoundingBox(isotopeClusters[icInds[i]]);
            }
            float[][] intensityProfiles = new float[icInds.Length][];
            int[] offsets = new int[icInds.Length];
            for (int i = 0; i < icInds.Length; i++)
            {
                RealTimeIsotopeCluster c1 = isotopeClusters[icInds[i]];
                intensityProfiles[i] = CalcIsotopeClusterProfile(c1, out offsets[i]);
            }
            // Largest label mass difference plus 1, in m/z. Example: 8 at charge 2 gives 4.5, so
            // clusters whose m/z ranges lie more than 4.5 apart are skipped.
            double heavierThan = (labelCombinations.MaxMassDiff + 1d)/charge;
            List<LabelPair> pairs = new List<LabelPair>();
            for (int i = 0; i < icInds.Length; i++)
            {
                double iMin = boundingBoxes[i][0];
                double iMax = boundingBoxes[i][1];
                for (int j = 0; j < icInds.Length; j++)
                {
                    if (i == j) continue;
                    double jMin = boundingBoxes[j][0];
                    double jMax = boundingBoxes[j][1];
                    if (iMin > jMax + heavierThan) continue;
                    if (jMin > iMax + heavierThan) continue;
                    int ioffset;
                    // ioffset is the scan shift found between the two profiles; it is passed to
                    // IsSilacPair and stored in the pair.
                    double coeff = LabelAssembly.Correlate(intensityProfiles[i],
                                                           offsets[i],
                                                           intensityProfiles[j],
                                                           offsets[j], 1, out ioffset);
                    if (coeff < silacTimeCorrelationThreshold) continue;
                    int[] parts;
                    double iss;
                    double ratio;
                    if (IsSilacPair(
                        icInds[i], icInds[j],
                        isoPat[i], massErrors[i],
                        isoPat[j], massErrors[j],
                        labelCombinations, ioffset, out parts,
                        out iss, out ratio))
                        pairs.Add(new LabelPair(icInds[i], icInds[j], parts, iss, coeff, ratio, ioffset));
                }
            }
            return pairs.ToArray();
        }

        /// <summary>
        /// Sums the interpolated intensities of all members on one scan axis. The array has a zero
        /// slot before the first scan and after the last one, and minIndex is returned as the scan
        /// of slot 0. Example: members spanning scans 10 to 14 give delta 5, length 7, slot 1 for
        /// scan 10 and minIndex 9.
        /// </summary>
        private float[] CalcIsotopeClusterProfile(RealTimeIsotopeCluster cl, out int minIndex)
        {
            int[] memb = cl.Members;
            int count = memb.Length;
            RealTimePeak[] currPeaks = new RealTimePeak[count];
            for (int j = 0; j < count; j++)
            {
                currPeaks[j] = peaks[memb[j]];
            }
            int[][] times = new int[count][];
            int[] startScan = new int[count];
            int[] endScan = new int[count];
            for (int j = 0; j < count; j++)
            {
                times[j] = currPeaks[j].GetScanIndices();
                startScan[j] = times[j][0];
                endScan[j] = times[j][times[j].Length - 1];
            }
            minIndex = ArrayUtils.Min(startScan);
            int maxIndex = ArrayUtils.Max(endScan);
            int delta = maxIndex - minIndex + 1;
            float[] result = new float[delta + 2];
            for (int j = 0; j < count; j++)
            {
                int[] indices = times[j];
                double[] intens = new double[indices.Length];
                for (int k = 0; k < intens.Length; k++)
                {
                    intens[k] = currPeaks[j].GetIntensity(k);
                }
                LabelAssembly.Interpolate(ref indices, ref intens);
                for (int k = 0; k < times[j].Length; k++)
                {
                    result[indices[k] - minIndex + 1] += (float)intens[k];
                }
            }
            minIndex = minIndex - 1;
            return result;
        }

        /// <summary>
        /// m/z of the first and last member; members are sorted by m/z, so these are the lowest and
        /// highest values.
        /// </summary>
        private double[] GetBoundingBox(RealTimeIsotopeCluster c)
        {
            int[] peakInd = c.Members;
            double min = mz[peakInd[0]];
            double max = mz[peakInd[peakInd.Length - 1]];
            return new[]
                       {
                           min, max
                       };
        }

        // param offset needs to be in index units, not in daltons
        private bool IsSilacPair(int isoId1, int isoId2,
            double[][] pattern1, double[] errors1,
            double[][] pattern2, double[] errors2,
            LabelCombinations labelCombinations,
            int offset, out int[] counts,
            out double isotopeCorrelation,
            out double ratio)
        {
            // Tries each label partition: pattern 1 is convolved with distribution 2 and pattern 2
            // with distribution 1, and the results must match within ppmTol with a correlation of
            // at least 0.5. The elution profiles, shifted by offset, must then correlate by at
            // least 0.5, and the highest elution correlation wins. On success, counts, ratio and
            // isotopeCorrelation describe that partition, isotopeCorrelation holding the elution
            // correlation; on failure counts is null and the others are NaN.
            double pair_max = double.MinValue;
            int pair_bestDifference = -1;
            double[] pair_diff1 = null;
            double[] pair_diff2 = null;
            double[] pair_diffErr1 = null;
            double[] pair_diffErr2 = null;
            for (int diffInd = 0; diffInd < labelCombinations.PartitionCount; diffInd++)
            {
                double[] diff1 = null;
                double[] diffErr1 = null;
                double[] diff2 = null;
                double[] diffErr2 = null;
                double[][] distr1 = labelCombinations.GetIsotopeDistribution1(diffInd);
                double[][] distr2 = labelCombinations.GetIsotopeDistribution2(diffInd);
                Molecule.ConvoluteWithoutErrors(pattern1[0], pattern1[1], distr2[0], distr2[1], 1, 1, ref diff1, ref diffErr1);
                Molecule.ConvoluteWithoutErrors(pattern2[0], pattern2[1], distr1[0], distr1[1], 1, 1, ref diff2, ref diffErr2);
                if (LabelAssembly.IsotopePatternsMatch(diff1, diffErr1, diff2, diffErr2, silacIsotopeCorrelationThreshold,
                                                       out isotopeCorrelation, new Tolerance(ppmTol, Unit.Ppm)))
                {
                    double corr = Correlate(new[] { isoId1, isoId2 },
                        new[] { distr2, distr1 },
                        new[] { 0, offset });
                    if (corr >= silacTimeCorrelationThreshold)
                    {
                        if (corr > pair_max)
                        {
                            pair_max = corr;
                            pair_bestDifference = diffInd;
                            pair_diff1 = diff1;
                            pair_diff2 = diff2;
                            pair_diffErr1 = diffErr1;
                            pair_diffErr2 = diffErr2;
                        }
                    }
                }
            }
            if (pair_bestDifference != -1)
            {
                double[][] distr1 = labelCombinations.GetIsotopeDistribution1(pair_bestDifference);
                double[][] distr2 = labelCombinations.GetIsotopeDistribution2(pair_bestDifference);
                counts = labelCombinations.GetPartition(pair_bestDifference);
                ratio = LabelAssembly.CalcRatio(pair_diff1, pair_diff2, pair_diffErr1, pair_diffErr2);
                
                isotopeCorrelation = Correlate(new[] { isoId1, isoId2 },
                    new[] { distr2, distr1 },
                    new[] { 0, offset });
                return true;
            }
            else
            {
                counts = null;
                isotopeCorrelation = double.NaN;
                ratio = double.NaN;
                return false;
            }
        }

        private double Correlate(int[] isoInd, double[][][] diffDistr, int[] offsets)
        {
            // Correlates the first two vectors built by Vectorize.
            Dictionary<Tuple<int, int>, double>[] vectorized = Vectorize(isoInd, diffDistr, offsets);
            return LabelAssembly.Correlate(vectorized[0], vectorized[1]);
        }

        private Dictionary<Tuple<int, int>, double>[] Vectorize(int[] isoInd,
                                                                double[][][] diffDistr,
                                                                int[] offsets)
        {
            RealTimeIsotopeCluster[] ics = new RealTimeIsotopeCluster[isoInd.Length];
            for (int i = 0; i < ics.Length; i++)
            {
                // Index -1 leaves a null entry, which the other overload skips.
                if (isoInd[i] != -1)
                {
                    ics[i] = isotopeClusters[isoInd[i]];
                }
            }
            return Vectorize(ics, diffDistr, offsets);
        }

        private Dictionary<Tuple<int, int>, double>[] Vectorize(IList<RealTimeIsotopeCluster> ics,
                                                                double[][][] diffDistr,
                                                                int[] offsets)
        {
            // Turns each cluster into neutral masses, intensity traces and scan indices per member
            // for RatioCalculation.Vectorize; the charge is taken from the last non-null cluster.
            int numClusters = diffDistr.Length;
            double[][] mzs = new double[numClusters][];
            float[][][] intens = new float[numClusters][][];
            int[][][] ssns = new int[numClusters][][];
            int charge = -1;
            for (int i = 0; i < numClusters; i++)
            {
                if (ics[i] == null) continue;
                int[] peakInds = ics[i].Members;
                charge = ics[i].Charge;
                mzs[i] = new double[peakInds.Length];
                intens[i] = new float[peakInds.Length][];
                ssns[i] = new int[peakInds.Length][];
                for (int j = 0; j < peakInds.Length; j++)
                {
                    // Neutral mass: charge × (m/z - proton mass).
                    mzs[i][j] = charge * (mz[peakInds[j]] - MolUtil.MassProton);
                    RealTimePeak peak = peaks[peakInds[j]];
                    intens[i][j] = peak.GetIntensities();
                    ssns[i][j] = peak.GetScanIndices();
                }
            }
            return RatioCalculation.Vectorize(mzs, intens, ssns, charge, diffDistr, offsets);
        }

        private void DetectIsotopeClusters()
        {
            // New lists are needed because ImproveIsotopeClusterIndices clears and refills them.
            resultClusters = new List<int[]>();
            resultClusterCharges = new List<byte>();

            peaks = CurrentPeaks;
            // Calculate the centers of mass
            mz = new double[peaks.Length];
            for (int i = 0; i < peaks.Length; i++)
            {
                mz[i] = peaks[i].CenterMass;
            }
            // peaks, mz, mzErr and intens are put in ascending m/z order here, and every cluster
            // member index from now on is a position in these arrays.
            int[] ind = ArrayUtils.Order(mz);
            mz = ArrayUtils.SubArray(mz, ind);
            peaks = ArrayUtils.SubArray(peaks, ind);

            mzErr = new float[peaks.Length];
            intens = new float[peaks.Length];
            for (int i = 0; i < peaks.Length; i++)
            {
                mzErr[i] = (float)peaks[i].MzError;
                intens[i] = (float)peaks[i].Intensity;
            }
            int[][] clusterInd = CalcClusterIndices();
            // All first clusters start with charge 0, which makes the first round try to split
            // each of them.
            byte[] clusterCharges = new byte[clusterInd.Length];
            bool hasChanged;
            // Repeats until a round neither splits nor drops a cluster.
            do
            {
                clusterInd = ImproveIsotopeClusterIndices(clusterInd, ref clusterCharges, out hasChanged);
            } while (hasChanged);
            // Save the isotope clusters, remember: we need the peaks later on (e.g. extending is possible)
            resultClusters = null;
            resultClusterCharges = null;
            // Peaks in no cluster keep -1.
            int[] clusterIndices = new int[peaks.Length];
            for (int i = 0; i < peaks.Length; i++)
            {
                clusterIndices[i] = -1;
            }
            for (int i = 0; i < clusterInd.Length; i++)
            {
                int length = clusterInd[i].Length;
                for (int j = 0; j < length; j++)
                {
                    clusterIndices[clusterInd[i][j]] = i;
                }
            }
            for (int i = 0; i < peaks.Length; i++)
            {
                RealTimePeak c = peaks[i];
                c.IsotopeClusterIndex = clusterIndices[i];
            }
            isotopeClusters = new RealTimeIsotopeCluster[clusterInd.Length];
            for (int i = 0; i < clusterInd.Length; i++)
            {
                int charge = clusterCharges[i];
                int[] cluster = clusterInd[i];
                double[] mzTmp = new double[cluster.Length];
                for (int j = 0; j < cluster.Length; j++)
                {
                    mzTmp[j] = mz[cluster[j]];
                }
                // Members are sorted again by m/z, which GetBoundingBox and the lightest-member
                // lookups rely on.
                int[] indices = ArrayUtils.Order(mzTmp);
                cluster = ArrayUtils.SubArray(cluster, indices); // order by m/z
                isotopeClusters[i] = new RealTimeIsotopeCluster(cluster, charge);
            }
            // Isotope fits must exist before FindSilacPartners runs.
            FitIsotopeClusterDistribution();
            isotopeClusterIdsByCharge = SortIsotopeClusterIndicesByCharge();
        }

        // We think it may help to speed up things to sort them by charges beforehand
        private int[][] SortIsotopeClusterIndicesByCharge()
        {
            // Bucket i holds the positions in isotopeClusters of clusters with charge minCharge +
            // i.
            int numCharges = maxCharge - minCharge + 1;
            List<int>[] tmp = new List<int>[numCharges];
            for (int i = 0; i < numCharges; i++)
            {
                tmp[i] = new List<int>();
            }
            for (int i = 0; i < isotopeClusters.Length; i++)
            {
                RealTimeIsotopeCluster c = isotopeClusters[i];
                tmp[c.Charge - minCharge].Add(i);
            }
            int[][] result = new int[numCharges][];
            for (int i = 0; i < numCharges; i++)
            {
                result[i] = tmp[i].ToArray();
            }
            return result;
        }

        private void FitIsotopeClusterDistribution()
        {
            // Fits each cluster's observed intensities to the average isotope pattern at its
            // lightest member's neutral mass; the offset tells which isotope the first member is.
            for (int i = 0; i < isotopeClusters.Length; i++)
            {
                RealTimeIsotopeCluster c = isotopeClusters[i];
                double[] massErrors1;
                double[][] inData = GetIsotopePattern(c, out massErrors1, mz, mzErr, intens);
                double[] hys = inData[1];
                double mass = inData[0][0];
                double[][] shouldBe = MolUtil.GetAverageIsotopePattern(mass, true);
                double subtrahend;
                int offset = NumUtils.Fit(shouldBe[1], hys, out subtrahend);
                c.IsotopeCorrelation = subtrahend;
                c.IsotopePatternStart = offset;
            }
        }

        private static double[][] GetIsotopePattern(RealTimeIsotopeCluster c, out double[] massErrors, double[] mz, float[] mzErr, float[] intensities)
        {
            // Row 0 holds neutral masses charge × (m/z - proton mass), row 1 the intensities, and
            // massErrors the m/z errors times the charge. Example: m/z 500.5 at charge 2 gives
            // about 998.985.
            int[] ind = c.Members;
            int charge = c.Charge;
            double[][] inData = new double[2][];
            inData[0] = new double[ind.Length];
            inData[1] = new double[ind.Length];
            massErrors = new double[ind.Length];
            for (int i = 0; i < ind.Length; i++)
            {
                inData[0][i] = charge * (mz[ind[i]] - MolUtil.MassProton);
                inData[1][i] = intensities[ind[i]];
                massErrors[i] = mzErr[ind[i]] * charge;
            }
            return inData;
        }

        // Uses m/z values
        // Checks for each peak if there is another under it
        // Memberships will not be propagated
        private int[][] CalcClusterIndices()
        {
            // Links each peak to lighter peaks that could be its isotope neighbours: within 1.1
            // m/z, a gap no larger than the 13C spacing plus five combined errors, a gap that fits
            // some charge, and an elution correlation of at least correlationThreshold. Peaks with
            // more than 150 points are left out.
            NeighbourList nl = new NeighbourList();
            for (int i = 0; i < peaks.Length; i++)
            {
                if (peaks[i].Count > 150) continue;
                double m1 = mz[i];
                double e1 = mzErr[i];
                // mz is sorted, so the search starts at the first peak with m/z ≥ m1 - 1.1 and
                // stops before i.
                int minIndex = ArrayUtils.CeilIndex(mz, m1 - 1.1);
                for (int j = minIndex; j < i; j++)
                {
                    if (peaks[j].Count > 150) continue;
                    double m2 = mz[j];
                    double e2 = mzErr[j];
                    double delta = Math.Abs(m2 - m1);
                    // Five times the combined error of both centers. Example: errors 0.001 and
                    // 0.002 give about 0.0112.
                    double errSum = 5*Math.Sqrt(e2*e2 + e1*e1);
                    if (delta > MolUtil.C13C12Diff + errSum) continue;
                    if (!DeIsotoping.FitsMassDifference(delta, errSum * errSum, minCharge, maxCharge, Math.Min(m2, m1))) continue; // Do not follow through if delta does not fit
                    if (CalcCorrelation(peaks[j], peaks[i]) < correlationThreshold) continue;
                    nl.Add(j, i);
                }
            }
            List<int[]> result = new List<int[]>();
            for (int i = 0; i < peaks.Length; i++)
            {
                // Each non-empty neighbour entry gives the cluster from GetClusterAt, sorted by
                // m/z.
                if (nl.IsEmptyAt(i)) { continue; }
                int[] cl = nl.GetClusterAt(i);
                int[] cl2 = SortByMass(cl, mz);
                result.Add(cl2);
            }
            return result.ToArray();
        }

        private static int[] SortByMass(int[] c, double[] mz)
        {
            double[] mz2 = new double[c.Length];
            for (int i = 0; i < c.Length; i++)
            {
                mz2[i] = mz[c[i]];
            }
            int[] ind = ArrayUtils.Order(mz2);
            return ArrayUtils.SubArray(c, ind);
        }

        private static double CalcCorrelation(RealTimePeak psI, RealTimePeak psJ)
        {
            // Cosine between the two elution profiles over their joint scan range. Scans where
            // both are 0 are dropped, but the padding slots at both ends are kept. Example: scans
            // 5 to 7 and 6 to 8 give range 5 to 8 and arrays of 6, with slots 0 and 5 as zero
            // padding.
            int[] timesI = psI.GetScanIndices();
            int[] timesJ = psJ.GetScanIndices();
            int min = Math.Min(timesI[0], timesJ[0]);
            int max = Math.Max(timesI[timesI.Length - 1], timesJ[timesJ.Length - 1]);
            int delta = max - min + 1;
            double[] intsI = new double[delta + 2];
            float[] intsIf = psI.GetIntensities();
            for (int i = 0; i < timesI.Length; i++)
            {
                intsI[timesI[i] - min + 1] = intsIf[i];
            }
            double[] intsJ = new double[delta + 2];
            float[] intsJf = psJ.GetIntensities();
            for (int i = 0; i < timesJ.Length; i++)
            {
                intsJ[timesJ[i] - min + 1] = intsJf[i];
            }
            // Now we have to deal with the holes by removing the corresponding entries
            int len = 0;
            int len2 = intsI.Length;
            int[] indices = new int[len2];
            for (int i = 0; i < len2; i++)
            {
                if (intsI[i] > 0 || intsJ[i] > 0 || i == 0 || i == len2 - 1)
                {
                    indices[len++] = i;
                }
            }
            indices = ArrayUtils.SubArray(indices, len);
            intsI = ArrayUtils.SubArray(intsI, indices);
            intsJ = ArrayUtils.SubArray(intsJ, indices);
            return ArrayUtils.Cosine(intsI, intsJ);
        }

        // First has to be heavier than second
        private int[][] SplitIsotopeCluster(int[] m, out int resultCharge)
        {
            // Finds the largest subset of m that forms one isotope pattern and splits it from the
            // rest. For each charge from maxCharge down and each start peak,
            // DeIsotoping.GetMatches gives a candidate set; the largest wins, and a tie keeps the
            // earlier, higher charge. The winning set becomes result[0] with resultCharge and the
            // rest becomes result[1]; if the set covers all peaks, m is returned alone.
            int len = m.Length;
            if (len < 2) { throw new Exception("Cannot split cluster of length " + len + "."); } // Countercheck
            int[] maxInd = new int[0];
            // Clusters of more than 100 peaks are split into the first half and the rest with
            // charge 0, without computing any correlation.
            if (len > 100)
            {
                // Too big clusters must not be dealt with in order to save runtime
                resultCharge = 0;
                maxInd = new int[len / 2];
                for (int i = 0; i < maxInd.Length; i++)
                {
                    maxInd[i] = i; // Legacy for resulting in 2 sub clusters
                }
            }
            else
            {
                float[][] cors = new float[len][];
                RealTimePeak[] ps = new RealTimePeak[len];
                for (int i = 0; i < len; i++)
                {
                    ps[i] = peaks[m[i]];
                }
                for (int i = 0; i < len; i++)
                {
                    // Only the lower triangle is filled: cors[i][k] exists for k < i.
                    cors[i] = new float[i];
                    for (int k = 0; k < i; k++)
                    {
                        cors[i][k] = (float)CalcCorrelation(ps[i], ps[k]);
                    }
                }
                double[] mz1 = ArrayUtils.SubArray(mz, m);
                float[] mzErr1 = ArrayUtils.SubArray(mzErr, m);
                float[] int1 = ArrayUtils.SubArray(intens, m);
                int maxCharge1 = 0;
                for (int charge = maxCharge; charge >= minCharge; charge--)
                {
                    for (int i = 0; i < len; i++)
                    {
                        int[] ind = DeIsotoping.GetMatches(charge, i, correlationThreshold, cors, mz1, int1, isotopeValleyFactor, ppmTol);
                        if (ind.Length > maxInd.Length)
                        {
                            maxInd = ind;
                            maxCharge1 = charge;
                        }
                    }
                }
                resultCharge = maxCharge1;
                for (int i = 0; i < len; i++)
                {
                    cors[i] = null;
                }
            }
            maxInd = ArrayUtils.UniqueValues(maxInd);
            if (maxInd.Length < len)
            {
                // Split off indices not in maxInd, their indices are at start
                int[] comp = ArrayUtils.Complement(maxInd, len);
                int[][] result = new int[2][];
                result[0] = ArrayUtils.SubArray(m, maxInd);
                result[1] = ArrayUtils.SubArray(m, comp);
                return result;
            }
            else
            {
                int[][] result = new int[1][];
                result[0] = m;
                return result;
            }
        }

        /// <summary>
        /// One refinement round. A charged cluster is kept if its charge is in range and dropped
        /// otherwise, and an uncharged cluster is split. Parts of a single peak are dropped; the
        /// first part takes the found charge, and the second gets 0 so the next round splits it
        /// again. hasChanged is set by a split or a drop.
        /// </summary>
        private int[][] ImproveIsotopeClusterIndices(int[][] clusterInd, ref byte[] clusterCharges, out bool hasChanged)
        {
            hasChanged = false;
            resultClusters.Clear();
            resultClusterCharges.Clear();
            for (int i = 0; i < clusterInd.Length; i++)
            {
                byte c1 = clusterCharges[i];
                if (c1 > 0)
                {
                    // Check if it fits the mass restraints (probably can only become better by splitting)
                    if (c1 < minCharge || c1 > maxCharge)
                    {
                        hasChanged = true;
                        continue; // remove isotope triangle entirely
                    }
                    resultClusters.Add(clusterInd[i]);
                    resultClusterCharges.Add(c1);
                }
                else
                {
                    int newCharge;
                    int[][] sc = SplitIsotopeCluster(clusterInd[i], out newCharge);
                    if (sc.Length > 1)
                    {
                        // Actually splitted
                        hasChanged = true;
                    }
                    for (int j = 0; j < sc.Length; j++)
                    {
                        if (sc[j].Length == 1)
                        {
                            continue;
                        }
                        if (sc[j].Length > 1)
                        {
                            resultClusters.Add(sc[j]);
                            if (j == 0)
                            {
                                resultClusterCharges.Add((byte)newCharge);
                            }
                            else
                            {
                                resultClusterCharges.Add(0); // Do not have a charge yet
                            }
                        }
                        sc[j] = null;
                    }
                }
                clusterInd[i] = null;
            }
            for (int i = 0; i < clusterInd.Length; i++)
            {
                clusterInd[i] = null;
            }
            clusterCharges = resultClusterCharges.ToArray();
            return resultClusters.ToArray();
        }

        // Remember: centroiding and centration must be synchronized !
        private static RealTimeCentroidList DetectPeaks(Spectrum spectrum)
        {
            // Centroids the scan with npoints and centroidPosition; the square-root intensities
            // are not kept.
            double[] mz;
            float[] intens;
            float[] mzErr;
            float[] rts;
            float[] sqrtIntens;
            PeakDetection.DetectPeaksNormal(spectrum, out mz, out intens, out mzErr, out rts, out sqrtIntens, npoints, centroidPosition, null);
            return new RealTimeCentroidList(mz, intens, mzErr, rts);
        }

        /// <summary>
        /// MS/MS numbers of the peaks, in the same order.
        /// </summary>
        protected static int[] GetSn(RealTimePeak[] ps)
        {
            int[] res = new int[ps.Length];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = ps[i].MsmsScanNumber;
            }
            return res;
        }
        /// <summary>
        /// Last m/z of each peak, in the same order.
        /// </summary>
        protected static double[] GetMz(RealTimePeak[] ps)
        {
            double[] res = new double[ps.Length];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = ps[i].LastMz;
            }
            return res;
        }

        /// <summary>
        /// Reorders candidates and ps together by descending LastIntensity, with NaN counted as 0;
        /// both arrays must have the same length.
        /// </summary>
        protected static void SortCandidates<T>(ref T[] candidates, ref RealTimePeak[] ps)
        {
            var lasts = new float[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                lasts[i] = !float.IsNaN(ps[i].LastIntensity) ? -ps[i].LastIntensity : 0;
            }
            var ind = ArrayUtils.Order(lasts);
            candidates = ArrayUtils.SubArray(candidates, ind);
            ps = ArrayUtils.SubArray(ps, ind);
        }



    }
}
