/*
 * Presents the SIM-scan peaks held in a PeakListLayer through IPeakListLayer, mostly by forwarding
 * to the layer's Sim-suffixed members, while the layer keeps the data and its reading and writing.
 * It also builds SIM isotope clusters in two ways. ProcessDependentSim deisotopes, for each MS2
 * scan linked to a full-scan isotope cluster, the SIM peaks inside that scan's matched SIM scan
 * range. ProcessSimRegions deisotopes the peaks of each SIM region inside that region's m/z
 * window. Both paths collect clusters as arrays of SIM peak indices plus charges, register them
 * through DeIsotoping, write cluster indices, search label partners through LabelAssembly, and
 * then write clusters and multiplets. ProcessDependentSim reads MsmsMatchesSim, so those matches
 * must be in place before it runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Features;
using MaxQuant2.Instrument;
using MsLib.Data;
using Rawfiles;

namespace MaxQuant2.Data
{
    /// <summary>
    /// class for accessing sim-scans, if sim-scans are available, a PeakListSim object is
    /// generated as a member of the PeakListLayer object. There is still the issue that the
    /// PeakListLayer is the owner of all read/write menthods, even if they belong to PeakListSim.
    /// Another issue is that some methods might refer to sim-scans, even if there are none.
    /// (note: the access to the sim-scans is more straightforward, simply use the "-Sim" counter-parts
    /// for all properties in PeakListLayer)
    /// </summary>
    public class PeakListSim : IPeakListLayer
    {
        /// <summary>
        /// Layer that owns both full-scan and SIM data; this view mostly reads and writes its
        /// Sim-suffixed members.
        /// </summary>
        private readonly PeakListLayer peakList;
        private readonly RawFileLayer rfl;

        public PeakListSim(PeakListLayer peakList, RawFileLayer rfl)
        {
            this.peakList = peakList;
            this.rfl = rfl;
        }

        public int Count
        {
	        // Number of SIM peaks in the layer.
	        get { return peakList.PeakCountSim; }
        }

        public int[] IsotopeClusterIndices
        {
	        get { return peakList.IsotopeClusterIndicesSim; }
	        set { peakList.IsotopeClusterIndicesSim = value; }
        }

        public long[] FilePos { get { return peakList.FilePosSim; } }
        public IsotopeCluster[] IsotopeClusters
        {
	        get { return peakList.IsotopeClustersSim; }
	        set { peakList.IsotopeClustersSim = value; }
        }

        public int[][] IsoClusterIdsByCharge
        {
	        get { return peakList.IsotopeClusterIdsByChargeSim; }
	        set { peakList.IsotopeClusterIdsByChargeSim = value; }
        }

        /// <summary>
        /// Maps IsotopeCluster index to its scan number and its precursor (0 for fragmentation
        /// scan, 1,2,3 for chromatographic region index)
        /// </summary>
        public Dictionary<int, List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbers =>
            peakList.IsotopeClusterIndexToMsmsScanNumbersSim;

        public Peak GetPeak(int i)
        {
	        return peakList.GetPeakSim(i);
        }

        public float GetIsotopeClusterIntensity(int i)
        {
	        return peakList.GetIsotopeClusterIntensitySim(i, this);
        }

        public int IsotopeClusterCount
        {
            get { return peakList.IsotopeClusterCountSim; }
        }

        public double[] CenterMz
        {
	        get
	        {
		        // Loaded on first use like the full-scan CenterMz; ProcessMsMs2 and
		        // ProcessSimRegions rely on this getter to fill CenterMzSim before they index it.
		        if (peakList.CenterMzSim == null)
		        {
			        peakList.ReadCenterMzSim();
		        }
		        return peakList.CenterMzSim;
	        }
	        set { peakList.CenterMzSim = value; }
        }

        public float[] Intensities
        {
	        // Unlike CenterMz and the time arrays, this getter has no lazy read; it returns
	        // whatever IntensitiesSim currently holds.
	        get { return peakList.IntensitiesSim; }
	        set { peakList.IntensitiesSim = value; }
        }

        public Multiplet[] Multiplets
        {
	        get { return peakList.MultipletsSim; }
	        set { peakList.MultipletsSim = value; }
        }

        public float[] MinTimes
        {
	        get
	        {
		        // Lazy load of SIM minimum times; MaxTimes below loads separately.
		        if (peakList.MinTimesSim == null)
		        {
			        peakList.ReadMinTimesSim();
		        }
		        return peakList.MinTimesSim;
	        }
	        set { peakList.MinTimesSim = value; }
        }

        public float[] MaxTimes
        {
	        get
	        {
		        if (peakList.MaxTimesSim == null)
		        {
			        peakList.ReadMaxTimesSim();
		        }
		        return peakList.MaxTimesSim;
	        }
	        set { peakList.MaxTimesSim = value; }
        }

        public int MultipletCount
        {
	        get { return peakList.MultipletCountSim; }
        }

        public Dictionary<int, LinearInterpolator> Medians10
        {
	        get { return peakList.Medians10Sim; }
	        set { peakList.Medians10Sim = value; }
        }

        public Dictionary<int, LinearInterpolator> Medians20
        {
	        get { return peakList.Medians20Sim; }
	        set { peakList.Medians20Sim = value; }
        }

        public Dictionary<int, LinearInterpolator> Medians21
        {
	        get { return peakList.Medians21Sim; }
	        set { peakList.Medians21Sim = value; }
        }



        public IsotopeCluster GetIsotopeCluster(int i)
        {
	        return peakList.GetIsotopeClusterSim(i);
        }

        public Multiplet GetMultiplet(int i)
        {
	        return peakList.GetMultipletSim(i);
        }

        public double GetMultipletIntensity(int i)
        {
	        return peakList.GetMultipletClusterIntensitySim(i, this);
        }

        public void WriteQuartiles()
        {
	        peakList.WriteQuartilesSim();
        }

        public void ReadIsotopeClusters()
        {
	        peakList.ReadIsotopeClustersSim();
        }

        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file)
        {
	        peakList.SetMsmsPeakMatchesSim(matches, matchesPrecursors, file);
        }
        public void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
	        peakList.GetRatioNorm10(r, intens1, out rnorm, counts, maxLabeledAa);
        }
        public void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
	        peakList.GetRatioNorm20(r, intens1, out rnorm, counts, maxLabeledAa);
        }
        public void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
	        peakList.GetRatioNorm21(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public double GetMz(int i)
        {
	        return peakList.GetMzSim(i);
        }

        public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster c,
            double[][] d1, double[] masses, float[][] intens, int[][] indices, double[][] d2, double approxMass)
        {
	        return peakList.VectorizeSim(c, d1, masses, intens, indices, d2, approxMass);
        }

        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
	        return peakList.GetPeaksInRectangleSim(xMin, xMax, yMin, yMax, recalTimes, rfl);
        }

        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            // No multiplet-to-charge-pair map is built for SIM data here; each call returns a new
            // empty dictionary.
            return new Dictionary<int, int>();
        }

        public int GetMostIntensePeakIndexOfIsotopeCluster(int ic)
        {
	        return peakList.GetMostIntensePeakIndexOfIsotopeClusterSim(ic);
        }

        public float GetCalibratedRtFromRt(float t)
        {
	        // Retention-time calibration goes through the same layer method as the full-scan view.
	        return peakList.GetCalibratedRtFromRt(t);
        }

        public float GetBMixtureFromRt(float t)
        {
            // Maps the time to a SIM scan index and reads SimMixtureB at that index.
            int index = rfl.GetSimIndexFromRt(t);
            return rfl.SimMixtureB[index];
        }

        public int GetScanNumberFromRt(float t)
        {
            var index = rfl.GetSimIndexFromRt(t);
            return rfl.SimScanNumbers[index];
        }

        public int GetAifParentIndex(int i)
        {
            // Returns -1 for every index; SIM peaks report no parent here.
            return -1;
        }

        public void ReadIsotopeClusterIndices()
        {
            peakList.ReadIsotopeClusterIndicesSim();
        }

        /// <summary>
        /// Builds SIM isotope clusters tied to MS/MS scans. For each MS2 scan whose fragmented
        /// full-scan isotope cluster is known, the SIM peaks lying in that scan's matched SIM scan
        /// range are deisotoped. All clusters are then registered, label partners are searched, and
        /// SIM clusters and multiplets are written. The rfl argument, not the field, is used here
        /// and handed to ProcessMsMs2.
        /// </summary>
        public void ProcessDependentSim(BasicParams mqpar, RawFileLayer rfl, BasicGroupParams param, int maxTolerance, string basePath1)
        {
            // Wraps the raw file layer; its MS2 and SIM counts and its MS2 index lookups drive the
            // steps below.
            var rawFileSim = new RawFileSim(rfl);
            int ms2Count = rawFileSim.Ms2Count;
            int simCount = rawFileSim.SimCount;
            // With no SIM scans nothing is deisotoped: empty SIM matches, cluster indices,
            // clusters and multiplets are assigned, the last three are each written, and the
            // method returns.
            if (simCount == 0)
            {
                peakList.MsmsMatchesSim = new int[0][];
                peakList.IsotopeClusterIndicesSim = new int[0];
                peakList.WriteIsotopeClusterIndicesSim();
                peakList.IsotopeClustersSim = new IsotopeCluster[0];
                peakList.WriteIsotopeClustersSim();
                peakList.MultipletsSim = new Multiplet[0];
                peakList.WriteMultipletsSim();
                return;
            }

            // Parallel lists: entry k of allIsotopeClusters holds SIM peak indices and entry k of
            // allIsotopeClusterCharges its charge. ProcessMsMs2 keeps them in step by appending
            // both from the same FindIsotopeClusters call.
            var allIsotopeClusters = new List<int[]>();
            var allIsotopeClusterCharges = new List<byte>();
            // One deisotoper instance is reused for every MS2 scan.
            var si = new SpectrumDeIsotoping();

            for (int j = 0; j < ms2Count; j++)
            {
                int scanNr = rawFileSim.GetScanNumberFromMs2Index(j);
                // Full-scan isotope cluster linked to this MS2 scan number with precursor 0; -1
                // means none is linked, and the scan is skipped.
                int isoIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNr, precursor: 0);
                if (isoIndex == -1) continue;
                var theIc = peakList.GetIsotopeCluster(isoIndex);
                byte minCharge; byte maxCharge;
                // A non-positive charge on the full-scan cluster widens the search to
                // 1..param.maxCharge; otherwise the search is pinned to that charge. Example:
                // charge 3 gives min = max = 3, while charge 0 with maxCharge 4 gives 1 to 4.
                if (theIc.Charge <= 0)
                {
                    minCharge = 1;
                    maxCharge = (byte)param.maxCharge;
                }
                else minCharge = maxCharge = (byte)theIc.Charge;
                // j is passed as the MS2 index, which ProcessMsMs2 uses to pick MsmsMatchesSim[j].
                ProcessMsMs2(si, j, minCharge, maxCharge, peakList, rfl,
                    allIsotopeClusters, allIsotopeClusterCharges, param);
            }

            // Registers every collected cluster with charges limited to 1..param.maxCharge,
            // passing this view and the layer's tmpTimesSim; the cluster indices are written right
            // after.
            DeIsotoping.RegisterIsotopeClusters(rawFileSim, 1, (byte) param.maxCharge, this,
                allIsotopeClusters, allIsotopeClusterCharges.ToArray(), peakList.tmpTimesSim);
            peakList.WriteIsotopeClusterIndicesSim();

            // The label-partner search runs on the registered SIM clusters, with basePath1 plus
            // ".peakssim_t2" passed as a path. Clusters and multiplets are written only after it
            // returns.
            LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, rawFileSim, this, true, basePath1 + ".peakssim_t2");

            peakList.WriteIsotopeClustersSim();
            peakList.WriteMultipletsSim();
        }


        /// <summary>
        /// Deisotopes the SIM peaks belonging to one MS2 scan. The clusters found, remapped to SIM
        /// peak-list indices, and their charges are appended to the shared lists. Nothing is added
        /// when the scan has no SIM matches.
        /// </summary>
        private static void ProcessMsMs2(SpectrumDeIsotoping si, int ms2Id, byte minCharge, byte maxCharge,
            PeakListLayer peakList, RawFileLayer rfl,
            List<int[]> allIsotopeClusters, List<byte> allIsotopeClusterCharges,
            BasicGroupParams param)
        {
            // A new view over the same layer, which plays the role of the calling instance since
            // this method is static.
            var plSim = new PeakListSim(peakList, rfl);
            var mesimMatches = peakList.MsmsMatchesSim[ms2Id];
            if (mesimMatches == null) return;
            // The matched SIM scan indices define a window, and only peaks whose first and last
            // scans both lie inside [min, max] are kept. Example: matches {40, 42, 45} give
            // 40..45, so a peak spanning scans 39-44 is dropped and one spanning 41-45 is kept.
            int scanIndexCutoffMin = ArrayUtils.Min(mesimMatches);
            int scanIndexCutoffMax = ArrayUtils.Max(mesimMatches);

            // validPeakSims holds each kept peak's index in the SIM peak list, in step with
            // validPeaksSim.
            List<int> validPeakSims = new List<int>();
            List<Peak> validPeaksSim = new List<Peak>();
            for (int i = 0; i < plSim.Count; i++)
            {
                var psim = plSim.GetPeak(i);
                if (psim.FirstScanIndex < scanIndexCutoffMin ||
                    psim.LastScanIndex > scanIndexCutoffMax) continue;
                validPeaksSim.Add(psim);
                validPeakSims.Add(i);
            }

            var mzsSim = new double[validPeaksSim.Count];
            var resolutionsSim = new float[validPeaksSim.Count];
            var intensitiesSim = new float[validPeaksSim.Count];
            for (int i = 0; i < validPeaksSim.Count; i++)
            {
                mzsSim[i] = plSim.CenterMz[validPeakSims[i]];
                // Resolution is derived from m/z and param.tofMsFwhm. Example: m/z 600 with
                // tofMsFwhm 0.04 gives 2*600/0.04 = 30000.
                resolutionsSim[i] = (float)(2 * mzsSim[i] / param.tofMsFwhm);
                intensitiesSim[i] = validPeaksSim[i].Intensity;
            }

            // Sorts by m/z and applies the same permutation to every parallel array, including the
            // peak indices, so position k refers to one peak everywhere and FindIsotopeClusters
            // gets ascending m/z.
            var order = ArrayUtils.Order(mzsSim);
            mzsSim = ArrayUtils.SubArray(mzsSim, order);
            resolutionsSim = ArrayUtils.SubArray(resolutionsSim, order);
            intensitiesSim = ArrayUtils.SubArray(intensitiesSim, order);
            var peakIndices = ArrayUtils.SubArray(validPeakSims, order);


            byte[] charges;
            // Clusters come back as positions into the sorted arrays; the out array charges is
            // appended alongside them.
            var newIsoClusters = si.FindIsotopeClusters(minCharge, maxCharge,
                param.msInstrument.IsotopeTimeCorrelation, MaxQuantConstants.isotopeValleyFactor, out charges,
                mzsSim, resolutionsSim, intensitiesSim);

            // Rewrites each cluster in place from sorted positions to SIM peak-list indices.
            // Example: if sorted positions 0 and 1 hold SIM peaks 17 and 23, cluster {0, 1}
            // becomes {17, 23}.
            foreach (int[] newIsoc in newIsoClusters)
            {
                for (int i = 0; i < newIsoc.Length; i++)
                    newIsoc[i] = peakIndices[newIsoc[i]];
            }

            allIsotopeClusters.AddRange(newIsoClusters);
            allIsotopeClusterCharges.AddRange(charges);
        }

        /// <summary>
        /// If sim-scans were performed: Process each sim-scan region indpendently.
        /// </summary>
        public void ProcessSimRegions(BasicParams mqpar, RawFileLayer rfl, BasicGroupParams param, int maxTolerance, string basePath1)
        {
            // Wraps the raw file for per-scan region index, m/z range and precursor charge
            // lookups; the rfl argument is used, not the field.
            var rawFileSim = new RawFileSim(rfl);
            var mss = param.msInstrument;

            // Groups SIM scans by region index, and each region's window is the union of its
            // scans' m/z ranges. MinMz starts at double.MaxValue and MaxMz at double.MinValue, so
            // the first scan sets both. Example: scans covering 400-410 and 402-412 give 400..412.
            var regions = new Dictionary<int, Region>();
            for (int i = 0; i < rawFileSim.Count; i++)
            {
                var regionIndex = rawFileSim.GetRegionIndex(i);
                if (!regions.ContainsKey(regionIndex))
                    regions.Add(regionIndex, new Region { RegionId = regionIndex });
                regions[regionIndex].ScanIndices.Add(i);
                regions[regionIndex].MinMz = Math.Min(regions[regionIndex].MinMz, rawFileSim.GetMinMz(i));
                regions[regionIndex].MaxMz = Math.Max(regions[regionIndex].MaxMz, rawFileSim.GetMaxMz(i));
            }
            var allIsotopeClusters = new List<int[]>();
            var allIsotopeClusterCharges = new List<byte>();
            var si = new SpectrumDeIsotoping();
            foreach (int regionIndex in regions.Keys)
            {
                var validPeaks = new List<Peak>();
                var validPeakIndices = new List<int>();
                // A peak belongs to the region when its first scan index is one of the region's
                // scans and its centre mass lies strictly inside the window; peaks exactly at
                // MinMz or MaxMz are excluded.
                for (int i = 0; i < Count; i++)
                {
                    var p = GetPeak(i);
                    if (!regions[regionIndex].ScanIndices.Contains(p.ScanIndex[0])) continue;
                    if (p.CenterMass <= regions[regionIndex].MinMz ||
                        p.CenterMass >= regions[regionIndex].MaxMz) continue;
                    validPeaks.Add(p);
                    validPeakIndices.Add(i);
                }
                var mzs = new double[validPeaks.Count];
                var resolutions = new float[validPeaks.Count];
                var intensities = new float[validPeaks.Count];
                for (int i = 0; i < validPeaks.Count; i++)
                {
                    // Same resolution formula and m/z sort as in ProcessMsMs2.
                    mzs[i] = CenterMz[validPeakIndices[i]];
                    resolutions[i] = (float)(2 * mzs[i] / param.tofMsFwhm);
                    intensities[i] = validPeaks[i].Intensity;
                }
                var order = ArrayUtils.Order(mzs);
                mzs = ArrayUtils.SubArray(mzs, order);
                resolutions = ArrayUtils.SubArray(resolutions, order);
                intensities = ArrayUtils.SubArray(intensities, order);
                var peakIndices = ArrayUtils.SubArray(validPeakIndices, order);


                // The charge comes from the region's first scan's precursor. -1 searches
                // 1..param.maxCharge, and any other value fixes the charge. Example: charge 2
                // gives min = max = 2.
                int charge = rawFileSim.GetPrecursorCharge(regions[regionIndex].ScanIndices[0]);
                byte minCharge = (byte)((charge == -1) ? 1 : charge);
                byte maxCharge = (byte)((charge == -1) ? param.maxCharge : charge);
                byte[] charges;
                var newIsoClusters = si.FindIsotopeClusters(minCharge, maxCharge,
                    mss.IsotopeTimeCorrelation, MaxQuantConstants.isotopeValleyFactor, out charges,
                    mzs, resolutions, intensities);

                // Maps positions in this region's sorted arrays back to SIM peak-list indices
                // before appending, as in ProcessMsMs2.
                foreach (int[] newIsoc in newIsoClusters)
                {
                    for (int i = 0; i < newIsoc.Length; i++)
                        newIsoc[i] = peakIndices[newIsoc[i]];
                }

                allIsotopeClusters.AddRange(newIsoClusters);
                allIsotopeClusterCharges.AddRange(charges);
            }


            // After all regions are processed, every cluster is registered at once. The same write
            // and label-partner sequence as in ProcessDependentSim follows.
            DeIsotoping.RegisterIsotopeClusters(rawFileSim, 1, (byte)param.maxCharge, this,
                allIsotopeClusters, allIsotopeClusterCharges.ToArray(), peakList.tmpTimesSim);
            peakList.WriteIsotopeClusterIndicesSim();

            Debug.WriteLine("=============================================");
            foreach (var ic in peakList.IsotopeClustersSim)
            {
                var peak1 = peakList.GetPeakSim(ic.Members[0]);
                int reg = rawFileSim.GetRegionIndex(peak1.ScanIndex[0]);
                if (reg != 18) continue;
                foreach (int id in ic.Members)
                {
                    var p = peakList.GetPeakSim(id);
                    Debug.WriteLine(p.CenterMass + "\t" + p.Intensity + "\t" + StringUtils.Concat("\t", p.OrigIntensityProfile));
                }
                Debug.WriteLine("");
            }
            Debug.WriteLine("=============================================");

            LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, rawFileSim, this, true, basePath1 + ".peakssim_t2");

            peakList.WriteIsotopeClustersSim();
            peakList.WriteMultipletsSim();

        }

        /// <summary>
        /// Per-region accumulator holding the scan indices assigned to the region and their
        /// combined m/z bounds.
        /// </summary>
        private class Region
        {
            public int RegionId = -1;
            public List<int> ScanIndices = new List<int>();
            public double MinMz = double.MaxValue;
            public double MaxMz = double.MinValue;
        }

        public PeakListLayer GetPeakList()
        {
            // Returns the backing layer, which owns the SIM reads and writes; its Sim arrays are
            // not lazily loaded when reached this way.
            return peakList;
        }

        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber, int precursor)
        {
            return peakList.GetMultipletInfoForMsmsScanNumberSim(scanNumber, precursor);
        }

        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            return peakList.GetIsotopeIndexForMsmsScanNumberSim(scanNumber, precursor);
        }
        public int GetMultipletCharge(int index)
        {
            return peakList.GetMultipletChargeSim(index);
        }
        public double GetMultipletMass(int id, int index)
        {
            return peakList.GetMultipletMassSim(id, index);
        }
        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            return peakList.GetMassEstimateSim(isoClusterIndices, isoPatternStart, massShifts);
        }
        public int GetPeakIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            return peakList.GetPeakIndexForMsmsScanNumberSim(scanNumber, precursor);
        }
        public double GetMultipletMassError(int id)
        {
            return peakList.GetMultipletMassError(id);
        }
        public double GetMultipletMassError(int id, double mass)
        {
            return peakList.GetMultipletMassError(id, mass);
        }
        public LinearInterpolator IntensityCorrectionMz => peakList.IntensityCorrectionMz;
        public LinearInterpolator IntensityCorrectionRt => peakList.IntensityCorrectionRt;
        public double GetCalibratedMultipletMass(int i)
        {
            return peakList.GetCalibratedMultipletMassSim(i);
        }
        public double GetMassEstimate(int isoClusterIndices)
        {
            return peakList.GetMassEstimate(isoClusterIndices);
        }
    }
}
