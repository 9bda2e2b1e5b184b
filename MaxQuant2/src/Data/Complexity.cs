/*
 * Builds per-run density profiles of detected features across retention time and m/z, and saves
 * and reloads them. Each profile is a LinearInterpolator over bin centers. The constructor that
 * takes a file index and a parameter file opens the run and bins its features into 0.3-wide time
 * bins and 20-wide m/z bins. The features are peaks, isotope clusters, multiplets, and either
 * all-ion-fragmentation features or MS/MS precursors. It smooths each histogram with Smooth and
 * wraps it in an interpolator. Write saves the interpolators to the run's .compl path in a fixed
 * sequence, and the filename constructor reloads them through Read in that same sequence, so the
 * two methods must list the fields identically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Features;
using MsLib.Data;
using Rawfiles;

namespace MaxQuant2.Data
{
    /// <summary>
    /// Holds profiles that are either freshly computed from a run's peak lists or reloaded from a
    /// .compl file, depending on which constructor is used.
    /// </summary>
    public class ComplexityData
    {
        #region Fields

        /// <summary>
        /// Profiles over retention time; they stay null until Read or the computing constructor
        /// assigns them, and Write treats a null peakHistTInt as nothing to save.
        /// </summary>
        public LinearInterpolator peakHistTInt;
        public LinearInterpolator peakNoIsoHistTInt;
        public LinearInterpolator isoHistTInt;
        public LinearInterpolator isoNoSilHistTInt;
        public LinearInterpolator silHistTInt;
        /// <summary>
        /// The matching profiles over m/z, filled by the same loops as the time profiles above.
        /// </summary>
        public LinearInterpolator peakHistMInt;
        public LinearInterpolator peakNoIsoHistMInt;
        public LinearInterpolator isoHistMInt;
        public LinearInterpolator isoNoSilHistMInt;
        public LinearInterpolator silHistMInt;
        /// <summary>
        /// Path used by both Read and Write; the computing constructor sets it to the run's base
        /// path plus .compl before any of its early returns.
        /// </summary>
        public readonly string filename;
        
        /// <summary>
        /// These start as empty interpolators rather than null, so Write can serialize every one of
        /// them even when the branch that would fill them (all-ion or MS/MS) did not run.
        /// </summary>
        public LinearInterpolator silHistIdenMInt = new LinearInterpolator(0);
        public LinearInterpolator silHistIdenTInt = new LinearInterpolator(0);

        /// <summary>
        /// Profiles of the all-ion-fragmentation peak list, filled only when the run type is
        /// AllIonFragmentation.
        /// </summary>
        public LinearInterpolator peakHistFrfTInt = new LinearInterpolator(0);
        public LinearInterpolator peakNoIsoHistFrfTInt = new LinearInterpolator(0);
        public LinearInterpolator isoHistFrfTInt = new LinearInterpolator(0);
        public LinearInterpolator isoNoSilHistFrfTInt = new LinearInterpolator(0);
        public LinearInterpolator silHistFrfTInt = new LinearInterpolator(0);
        public LinearInterpolator peakHistFrfMInt = new LinearInterpolator(0);
        public LinearInterpolator peakNoIsoHistFrfMInt = new LinearInterpolator(0);
        public LinearInterpolator isoHistFrfMInt = new LinearInterpolator(0);
        public LinearInterpolator isoNoSilHistFrfMInt = new LinearInterpolator(0);
        public LinearInterpolator silHistFrfMInt = new LinearInterpolator(0);
        /// <summary>
        /// MS/MS precursor profiles, all and identified, filled only when the run is not all-ion
        /// fragmentation.
        /// </summary>
        public LinearInterpolator msmsHistTInt = new LinearInterpolator(0);
        public LinearInterpolator msmsIdenHistTInt = new LinearInterpolator(0);
        public LinearInterpolator msmsHistMInt = new LinearInterpolator(0);
        public LinearInterpolator msmsIdenHistMInt = new LinearInterpolator(0);

        /// <summary>
        /// Per-time-bin mean feature length, scaled as described in the computing constructor.
        /// </summary>
        public LinearInterpolator peakLengthTInt = new LinearInterpolator(0);
        public LinearInterpolator isoLengthTInt = new LinearInterpolator(0);
        public LinearInterpolator silLengthTInt = new LinearInterpolator(0);

        #endregion

        #region Constructors

        /// <summary>
        /// Loads the stored profiles at once; a missing or unreadable file leaves fields at their
        /// initial values because Read swallows the error.
        /// </summary>
        public ComplexityData(string filename)
        {
            this.filename = filename;
            Read();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Deserializes the interpolators in exactly the sequence Write emits them; if reading
        /// fails partway, fields already replaced keep their new values and the rest keep their
        /// previous ones, since every exception is caught and ignored.
        /// </summary>
        public void Read()
        {
            try
            {
                BinaryReader r = FileUtils.GetBinaryReader(filename);
                peakHistTInt = new LinearInterpolator(r);
                peakNoIsoHistTInt = new LinearInterpolator(r);
                isoHistTInt = new LinearInterpolator(r);
                isoNoSilHistTInt = new LinearInterpolator(r);
                silHistTInt = new LinearInterpolator(r);

                peakHistMInt = new LinearInterpolator(r);
                peakNoIsoHistMInt = new LinearInterpolator(r);
                isoHistMInt = new LinearInterpolator(r);
                isoNoSilHistMInt = new LinearInterpolator(r);
                silHistMInt = new LinearInterpolator(r);

                peakHistFrfTInt = new LinearInterpolator(r);
                peakNoIsoHistFrfTInt = new LinearInterpolator(r);
                isoHistFrfTInt = new LinearInterpolator(r);
                isoNoSilHistFrfTInt = new LinearInterpolator(r);
                silHistFrfTInt = new LinearInterpolator(r);

                peakHistFrfMInt = new LinearInterpolator(r);
                peakNoIsoHistFrfMInt = new LinearInterpolator(r);
                isoHistFrfMInt = new LinearInterpolator(r);
                isoNoSilHistFrfMInt = new LinearInterpolator(r);
                silHistFrfMInt = new LinearInterpolator(r);

                msmsHistTInt = new LinearInterpolator(r);
                msmsIdenHistTInt = new LinearInterpolator(r);
                msmsHistMInt = new LinearInterpolator(r);
                msmsIdenHistMInt = new LinearInterpolator(r);

                silHistIdenMInt = new LinearInterpolator(r);
                silHistIdenTInt = new LinearInterpolator(r);

                peakLengthTInt = new LinearInterpolator(r);
                isoLengthTInt = new LinearInterpolator(r);
                silLengthTInt = new LinearInterpolator(r);
                r.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Saves nothing when peakHistTInt is null, which is the state after the computing
        /// constructor returns early or after a Read that failed before its first interpolator.
        /// </summary>
        public void Write()
        {
            if (peakHistTInt == null) return;
            BinaryWriter w = FileUtils.GetBinaryWriter(filename);

            // This sequence must mirror Read field for field; reordering either side would load
            // profiles into the wrong fields.
            peakHistTInt.Write(w);
            peakNoIsoHistTInt.Write(w);
            isoHistTInt.Write(w);
            isoNoSilHistTInt.Write(w);
            silHistTInt.Write(w);

            peakHistMInt.Write(w);
            peakNoIsoHistMInt.Write(w);
            isoHistMInt.Write(w);
            isoNoSilHistMInt.Write(w);
            silHistMInt.Write(w);

            peakHistFrfTInt.Write(w);
            peakNoIsoHistFrfTInt.Write(w);
            isoHistFrfTInt.Write(w);
            isoNoSilHistFrfTInt.Write(w);
            silHistFrfTInt.Write(w);

            peakHistFrfMInt.Write(w);
            peakNoIsoHistFrfMInt.Write(w);
            isoHistFrfMInt.Write(w);
            isoNoSilHistFrfMInt.Write(w);
            silHistFrfMInt.Write(w);

            msmsHistTInt.Write(w);
            msmsIdenHistTInt.Write(w);
            msmsHistMInt.Write(w);
            msmsIdenHistMInt.Write(w);

            silHistIdenMInt.Write(w);
            silHistIdenTInt.Write(w);

            peakLengthTInt.Write(w);
            isoLengthTInt.Write(w);
            silLengthTInt.Write(w);
            w.Close();
        } 
        #endregion

        /// <summary>
        /// Computes all profiles for one raw file listed in the parameter file; fileIndex selects
        /// both that file's path and its group parameters.
        /// </summary>
        public ComplexityData(int fileIndex, string mqparFile)
        {
            MaxQuantParams par = MaxQuantParams.Read(mqparFile);
            RunLayer layer = new Run(par.FilePaths[fileIndex]).GetPosLayer();
            GroupParams gp = par.GetGroupParamsForFile(fileIndex);
            ProteinSet proteins = par.GetProteinSet();
            // Set before the early returns so the object still has a path, even though Write will
            // then save nothing.
            filename = layer.BasePath + ".compl";
            
            PeakListLayer pk = layer.PeakListLayer;
            RawFileLayer raw = layer.RawFileLayer;

            // Runs lacking MS1 or MS2 scans get no profiles; peakHistTInt stays null, so a later
            // Write skips saving.
            if (raw.Ms1Count == 0 || raw.Ms2Count == 0) return;

            bool aif = gp.lcmsRunType == LcmsRunType.AllIonFragmentation;

            // A NaN or infinite start or end time would make the bin count meaningless, so such
            // runs are skipped as well.
            if (float.IsNaN(raw.EndTime) || float.IsInfinity(raw.EndTime)) return;
            if (float.IsNaN(raw.StartTime) || float.IsInfinity(raw.StartTime)) return;
            // Time bins are 0.3 wide, start at zero and extend 0.6 past the end time; for example,
            // an end time of 100 gives rtMax 100.6 and ceil(335.33) = 336 bins. rtSpan is the
            // cut-off above which a feature counts as too long.
            double rtMax = raw.EndTime + 0.6;
            double rtSpan = raw.EndTime - raw.StartTime;
            int rtBins = (int)Math.Ceiling(rtMax / 0.3);
            
            // m/z bins are 20 wide with 40 of headroom; in all-ion mode the range also covers the
            // MS2 maximum, because those peaks are binned on the same axis. For example, a maximum
            // of 1650 gives 1690/20 = 84.5, so 85 bins.
            double mzMax = raw.Ms1MassMax + 40;
            if (aif) mzMax = Math.Max(raw.Ms2MassMax + 40, mzMax);
            int mzBins = (int)Math.Ceiling(mzMax / 20);

            // Bin centers are rt = 0.15, 0.45, 0.75, ... and mz = 10, 30, 50, ...; these are the x
            // values of every interpolator built below.
            double[] rt = new double[rtBins];
            for (int i = 0; i < rtBins; i++)
                rt[i] = 0.3 * (0.5 + i);
            double[] mz = new double[mzBins];
            for (int i = 0; i < mzBins; i++)
                mz[i] = 20 * (0.5 + i);

            double[] peakHistT = new double[rtBins];
            double[] peakNoIsoHistT = new double[rtBins];
            double[] isoHistT = new double[rtBins];
            double[] isoNoSilHistT = new double[rtBins];
            double[] silHistT = new double[rtBins];
            double[] silHistIdenT = new double[rtBins];

            double[] peakHistM = new double[mzBins];
            double[] peakNoIsoHistM = new double[mzBins];
            double[] isoHistM = new double[mzBins];
            double[] isoNoSilHistM = new double[mzBins];
            double[] silHistM = new double[mzBins];
            double[] silHistIdenM = new double[mzBins];

            double[] peakLengthT = new double[rtBins];
            double[] isoLengthT = new double[rtBins];
            double[] silLengthT = new double[rtBins];

            // Loads the peak arrays only if they are not already in memory; the loops below index
            // them directly.
            if (pk.CenterMz == null) pk.ReadCenterMz();
            if (pk.MinTimes == null) pk.ReadMinTimes();
            if (pk.MaxTimes == null) pk.ReadMaxTimes();
            if (pk.IsotopeClusterIndices == null) pk.ReadIsotopeClusterIndices();

            // Each peak is placed by the midpoint of its time extent and by its center m/z. It
            // adds 1/18 to its time bin and 0.05, one over the 20-wide bin, to its m/z bin, so the
            // m/z profiles read as counts per unit m/z.
            for (int i = 0; i < pk.PeakCount; i++)
            {
                double curMz = pk.CenterMz[i];
                double curRt = 0.5f * (pk.MaxTimes[i] + pk.MinTimes[i]);
                double len = pk.MaxTimes[i] - pk.MinTimes[i];
                // Peaks spanning longer than the whole run are dropped from every histogram,
                // including the length one.
                if (len > rtSpan) continue;
                int curMzBin = (int)Math.Floor(curMz / 20);
                int curRtBin = (int)Math.Floor(curRt / 0.3);
                // An isotope-cluster index of -1 marks a peak that belongs to no cluster; such
                // peaks are also counted in the NoIso histograms.
                bool isNoIso = pk.IsotopeClusterIndices[i] == -1;

                peakLengthT[curRtBin] += len;
                
                peakHistT[curRtBin] += 1.0 / 18.0;
                peakHistM[curMzBin] += 0.05;
                if (isNoIso)
                {
                    peakNoIsoHistT[curRtBin] += 1.0 / 18.0;
                    peakNoIsoHistM[curMzBin] += 0.05;
                }
            }

            // Turns summed lengths into scaled mean lengths while peakHistT still holds raw
            // counts, so this must run before smoothing. peakHistT[i]*0.3 equals count/60, so
            // three peaks of lengths 0.2, 0.3 and 0.4 give 0.9/(3/18*0.3) = 0.9/0.05 = 18, the
            // mean 0.3 times 60. Empty bins are skipped to avoid dividing by zero.
            for (int i = 0; i < rtBins; i++)
                if (peakLengthT[i] > 0) peakLengthT[i] /= (peakHistT[i] * 0.3);

            // Isotope clusters are placed at their own retention time and at the m/z of their
            // first member peak; their length runs from the earliest start to the latest end over
            // all member peaks.
            for (int i = 0; i < pk.IsotopeClusterCount; i++)
            {
                IsotopeCluster sc = pk.GetIsotopeCluster(i);
                double curRt = sc.RetentionTime;
                double curMz = pk.CenterMz[sc.Members[0]];

                double minRt = ArrayUtils.Min(ArrayUtils.SubArray(pk.MinTimes, sc.Members));
                double maxRt = ArrayUtils.Max(ArrayUtils.SubArray(pk.MaxTimes, sc.Members));
                double len = maxRt - minRt;

                if (len > rtSpan) continue;

                int curMzBin = (int)Math.Floor(curMz / 20);
                int curRtBin = (int)Math.Floor(curRt / 0.3);
                // A multiplet index of -1 marks a cluster not assigned to any multiplet; such
                // clusters are also counted in the NoSil histograms.
                bool isNoSil = sc.MultipletIndex == -1;

                isoLengthT[curRtBin] += len;

                isoHistT[curRtBin] += 1.0 / 18.0;
                isoHistM[curMzBin] += 0.05;
                if (isNoSil)
                {
                    isoNoSilHistT[curRtBin] += 1.0 / 18.0;
                    isoNoSilHistM[curMzBin] += 0.05;
                }
            }

            // Same mean-length scaling as for peaks, using the unsmoothed cluster counts.
            for (int i = 0; i < rtBins; i++)
                if (isoLengthT[i] > 0) isoLengthT[i] /= (isoHistT[i] * 0.3);

            // Multiplets are placed at their own retention time and at the m/z of the first peak
            // of their first isotope cluster. Their length spans all peaks of all their clusters,
            // as gathered by GetPeakMembers.
            for (int i = 0; i < pk.MultipletCount; i++)
            {
                Multiplet sm = pk.GetMultiplet(i);
                double curRt = sm.RetentionTime;
                double curMz = pk.CenterMz[pk.GetIsotopeCluster(sm.IsotopeClusterIndices[0]).Members[0]];

                double minRt = ArrayUtils.Min(ArrayUtils.SubArray(pk.MinTimes, GetPeakMembers(sm, pk)));
                double maxRt = ArrayUtils.Max(ArrayUtils.SubArray(pk.MaxTimes, GetPeakMembers(sm, pk)));
                double len = maxRt - minRt;

                if (len > rtSpan) continue;

                int curMzBin = (int)Math.Floor(curMz / 20);
                int curRtBin = (int)Math.Floor(curRt / 0.3);

                silLengthT[curRtBin] += len;

                silHistT[curRtBin] += 1.0 / 18.0;
                silHistM[curMzBin] += 0.05;

                // Identification is asked of the run layer by multiplet index; identified
                // multiplets are also counted in the Iden histograms.
                bool identified = layer.MultipletIsIdentified(i, proteins, par);
                if (identified)
                {
                    silHistIdenT[curRtBin] += 1.0 / 18.0;
                    silHistIdenM[curMzBin] += 0.05;
                }
            }

            // Same scaling for multiplet lengths, again before smoothing.
            for (int i = 0; i < rtBins; i++)
                if (silLengthT[i] > 0) silLengthT[i] /= (silHistT[i] * 0.3);

            // Every histogram is smoothed with a window of three bins on each side before it is
            // wrapped; the length profiles are smoothed only after their division above.
            peakHistT = Smooth(peakHistT, 3);
            peakNoIsoHistT = Smooth(peakNoIsoHistT, 3);
            isoHistT = Smooth(isoHistT, 3);
            isoNoSilHistT = Smooth(isoNoSilHistT, 3);
            silHistT = Smooth(silHistT, 3);
            silHistIdenT = Smooth(silHistIdenT, 3);

            peakHistM = Smooth(peakHistM, 3);
            peakNoIsoHistM = Smooth(peakNoIsoHistM, 3);
            isoHistM = Smooth(isoHistM, 3);
            isoNoSilHistM = Smooth(isoNoSilHistM, 3);
            silHistM = Smooth(silHistM, 3);
            silHistIdenM = Smooth(silHistIdenM, 3);

            peakLengthT = Smooth(peakLengthT, 3);
            isoLengthT = Smooth(isoLengthT, 3);
            silLengthT = Smooth(silLengthT, 3);
            
            // Time profiles take the rt centers and m/z profiles the mz centers as their x values.
            peakHistTInt = new LinearInterpolator(rt, peakHistT);
            peakNoIsoHistTInt = new LinearInterpolator(rt, peakNoIsoHistT);
            isoHistTInt = new LinearInterpolator(rt, isoHistT);
            isoNoSilHistTInt = new LinearInterpolator(rt, isoNoSilHistT);
            silHistTInt = new LinearInterpolator(rt, silHistT);
            silHistIdenTInt = new LinearInterpolator(rt, silHistIdenT);

            peakHistMInt = new LinearInterpolator(mz, peakHistM);
            peakNoIsoHistMInt = new LinearInterpolator(mz, peakNoIsoHistM);
            isoHistMInt = new LinearInterpolator(mz, isoHistM);
            isoNoSilHistMInt = new LinearInterpolator(mz, isoNoSilHistM);
            silHistMInt = new LinearInterpolator(mz, silHistM);
            silHistIdenMInt = new LinearInterpolator(mz, silHistIdenM);

            peakLengthTInt = new LinearInterpolator(rt, peakLengthT);
            isoLengthTInt = new LinearInterpolator(rt, isoLengthT);
            silLengthTInt = new LinearInterpolator(rt, silLengthT);

            // Only one of the two branches fills its fields; the other group keeps its empty
            // interpolators, which Write still saves.
            if (aif)
            {
                double[] peakHistFrfTArr = new double[rtBins];
                double[] peakNoIsoHistFrfTArr = new double[rtBins];
                double[] isoHistFrfTArr = new double[rtBins];
                double[] isoNoSilHistFrfTArr = new double[rtBins];
                double[] silHistFrfTArr = new double[rtBins];

                double[] peakHistFrfMArr = new double[mzBins];
                double[] peakNoIsoHistFrfMArr = new double[mzBins];
                double[] isoHistFrfMArr = new double[mzBins];
                double[] isoNoSilHistFrfMArr = new double[mzBins];
                double[] silHistFrfMArr = new double[mzBins];
                                
                // The all-ion arrays are loaded lazily, like the main ones.
                if (pk.CenterMzAif == null) pk.ReadCenterMzAif();
                if (pk.MinTimesAif == null) pk.ReadMinTimesAif();
                if (pk.MaxTimesAif == null) pk.ReadMaxTimesAif();
                if (pk.IsotopeClusterIndicesAif == null) pk.ReadIsotopeClusterIndicesAif();

                // Same binning as the main peak loop but without length profiles; here the bins
                // are computed before the length test, which only decides whether anything is
                // added.
                for (int i = 0; i < pk.PeakCountAif; i++)
                {
                    double curMz = pk.CenterMzAif[i];
                    double curRt = 0.5f * (pk.MaxTimesAif[i] + pk.MinTimesAif[i]);
                    int curMzBin = (int)Math.Floor(curMz / 20);
                    int curRtBin = (int)Math.Floor(curRt / 0.3);

                    double len = pk.MaxTimesAif[i] - pk.MinTimesAif[i];
                    if (len > rtSpan) continue;
                    bool isNoIso = pk.IsotopeClusterIndicesAif[i] == -1;

                    peakHistFrfTArr[curRtBin] += 1.0 / 18.0;
                    peakHistFrfMArr[curMzBin] += 0.05;
                    if (isNoIso)
                    {
                        peakNoIsoHistFrfTArr[curRtBin] += 1.0 / 18.0;
                        peakNoIsoHistFrfMArr[curMzBin] += 0.05;
                    }
                }

                for (int i = 0; i < pk.IsotopeClusterCountAif; i++)
                {
                    IsotopeCluster sc = pk.GetIsotopeClusterAif(i);
                    double curRt = sc.RetentionTime;
                    double curMz = pk.CenterMzAif[sc.Members[0]];
                    int curMzBin = (int)Math.Floor(curMz / 20);
                    int curRtBin = (int)Math.Floor(curRt / 0.3);

                    double minRt = ArrayUtils.Min(ArrayUtils.SubArray(pk.MinTimesAif, sc.Members));
                    double maxRt = ArrayUtils.Max(ArrayUtils.SubArray(pk.MaxTimesAif, sc.Members));
                    double len = maxRt - minRt;

                    if (len > rtSpan) continue;

                    bool isNoSil = sc.MultipletIndex == -1;

                    isoHistFrfTArr[curRtBin] += 1.0 / 18.0;
                    isoHistFrfMArr[curMzBin] += 0.05;
                    if (isNoSil)
                    {
                        isoNoSilHistFrfTArr[curRtBin] += 1.0 / 18.0;
                        isoNoSilHistFrfMArr[curMzBin] += 0.05;
                    }
                }

                // All-ion multiplets are counted without an identification split.
                for (int i = 0; i < pk.MultipletCountAif; i++)
                {
                    Multiplet sm = pk.GetMultipletAif(i);
                    double curRt = sm.RetentionTime;
                    double curMz = pk.CenterMzAif[pk.GetIsotopeClusterAif(sm.IsotopeClusterIndices[0]).Members[0]];
                    int curMzBin = (int)Math.Floor(curMz / 20);
                    int curRtBin = (int)Math.Floor(curRt / 0.3);

                    double minRt = ArrayUtils.Min(ArrayUtils.SubArray(pk.MinTimesAif, GetPeakMembersAif(sm, pk)));
                    double maxRt = ArrayUtils.Max(ArrayUtils.SubArray(pk.MaxTimesAif, GetPeakMembersAif(sm, pk)));
                    double len = maxRt - minRt;

                    if (len > rtSpan) continue;

                    silHistFrfTArr[curRtBin] += 1.0 / 18.0;
                    silHistFrfMArr[curMzBin] += 0.05;
                }

                peakHistFrfTArr = Smooth(peakHistFrfTArr, 3);
                peakNoIsoHistFrfTArr = Smooth(peakNoIsoHistFrfTArr, 3);
                isoHistFrfTArr = Smooth(isoHistFrfTArr, 3);
                isoNoSilHistFrfTArr = Smooth(isoNoSilHistFrfTArr, 3);
                silHistFrfTArr = Smooth(silHistFrfTArr, 3);

                peakHistFrfMArr = Smooth(peakHistFrfMArr, 3);
                peakNoIsoHistFrfMArr = Smooth(peakNoIsoHistFrfMArr, 3);
                isoHistFrfMArr = Smooth(isoHistFrfMArr, 3);
                isoNoSilHistFrfMArr = Smooth(isoNoSilHistFrfMArr, 3);
                silHistFrfMArr = Smooth(silHistFrfMArr, 3);

                peakHistFrfTInt = new LinearInterpolator(rt, peakHistFrfTArr);
                peakNoIsoHistFrfTInt = new LinearInterpolator(rt, peakNoIsoHistFrfTArr);
                isoHistFrfTInt = new LinearInterpolator(rt, isoHistFrfTArr);
                isoNoSilHistFrfTInt = new LinearInterpolator(rt, isoNoSilHistFrfTArr);
                silHistFrfTInt = new LinearInterpolator(rt, silHistFrfTArr);

                peakHistFrfMInt = new LinearInterpolator(mz, peakHistFrfMArr);
                peakNoIsoHistFrfMInt = new LinearInterpolator(mz, peakNoIsoHistFrfMArr);
                isoHistFrfMInt = new LinearInterpolator(mz, isoHistFrfMArr);
                isoNoSilHistFrfMInt = new LinearInterpolator(mz, isoNoSilHistFrfMArr);
                silHistFrfMInt = new LinearInterpolator(mz, silHistFrfMArr);
            }
            else
            {
                // Each precursor of each MS2 scan is binned by the scan's retention time and the
                // precursor's m/z.
                double[] msmsHistTArr = new double[rtBins];
                double[] msmsIdenHistTArr = new double[rtBins];
                double[] msmsHistMArr = new double[mzBins];
                double[] msmsIdenHistMArr = new double[mzBins];

                for (int i = 0; i < raw.Ms2Count; i++)
                {
                    for (int j = 0; j < raw.GetPrecursorCount(i); j++)
                    {
                        double curMz = raw.Ms2Mz[i][j];
                        double curRt = raw.Ms2Rt[i];
                        int curMzBin = (int)Math.Floor(curMz / 20);
                        int curRtBin = (int)Math.Floor(curRt / 0.3);

                        msmsHistTArr[curRtBin] += 1.0 / 18.0;
                        msmsHistMArr[curMzBin] += 0.05;

                        // Identification is looked up by scan number and by the precursor's
                        // position j, cast to byte for that call.
                        int num = raw.Ms2ScanNumbers[i];
                        bool identified = layer.IsIdentified(num, (byte)j, proteins);

                        if (identified)
                        {
                            msmsIdenHistTArr[curRtBin] += 1.0 / 18.0;
                            msmsIdenHistMArr[curMzBin] += 0.05;
                        }
                    }
                }
                msmsHistTArr = Smooth(msmsHistTArr, 3);
                msmsIdenHistTArr = Smooth(msmsIdenHistTArr, 3);
                msmsHistMArr = Smooth(msmsHistMArr, 3);
                msmsIdenHistMArr = Smooth(msmsIdenHistMArr, 3);

                msmsHistTInt = new LinearInterpolator(rt, msmsHistTArr);
                msmsIdenHistTInt = new LinearInterpolator(rt, msmsIdenHistTArr);
                msmsHistMInt = new LinearInterpolator(mz, msmsHistMArr);
                msmsIdenHistMInt = new LinearInterpolator(mz, msmsIdenHistMArr);
            }
            // Releases the run layer once every array it supplied has been consumed.
            layer.Dispose();
        }

        /// <summary>
        /// Concatenates the peak indices of every all-ion isotope cluster in the multiplet, in
        /// cluster order. The result is only used to select MinTimesAif and MaxTimesAif entries for
        /// a min and a max, so order and repeats do not matter.
        /// </summary>
        private static IList<int> GetPeakMembersAif(Multiplet sc, PeakListLayer peakList)
        {
            List<int> members = new List<int>();
            foreach (int index in sc.IsotopeClusterIndices)
            {
                members.AddRange(peakList.GetIsotopeClusterAif(index).Members);
            }
            return members;
        }

        /// <summary>
        /// Same as GetPeakMembersAif but over the main isotope clusters, for use with MinTimes and
        /// MaxTimes.
        /// </summary>
        private static IList<int> GetPeakMembers(Multiplet sc, PeakListLayer peakList)
        {
            List<int> members = new List<int>();
            foreach (int index in sc.IsotopeClusterIndices)
            {
                members.AddRange(peakList.GetIsotopeCluster(index).Members);
            }
            return members;
        }

        /// <summary>
        /// Centered moving average with len bins on each side, clipped at the ends and divided by
        /// the number of bins actually used. With len 3 and x = [0,0,6,0,0,0,0,0], y[0] = 6/4 =
        /// 1.5, y[2] = 6/6 = 1 and y[6] = 0, so edge bins average over fewer values. An empty list
        /// yields an empty array.
        /// </summary>
        private static double[] Smooth(IList<double> x, int len)
        {
            int n = x.Count;
            double[] y = new double[n];
            for (int start = 0; start < n; start++)
            {
                int subStart = Math.Max(0, start - len);
                int subEnd = Math.Min(start + len, n - 1);
                double sum = 0;
                for (int k = subStart; k <= subEnd; k++)
                    sum += x[k];
                sum /= (subEnd - subStart + 1);
                y[start] = sum;
            }
            return y;
        }
    }

    public class MassDiffIdentifications
    {

    }
}
