using System;
using System.Collections.Generic;
using System.Linq;
using Utils.Num;
using MaxQuant2.Basic;
using MaxQuant2.Features;
using BasicLib.Num;
using BasicLib.Util;
using MsLib.Mol;
using System.IO;
using Rawfiles;
using Utils;

namespace MaxQuant2.Data
{
    /// <summary>
    /// Container for all algorithm results derived from a set of peaks.
    /// </summary>
    public partial class PeakListLayer
    {
        /// <summary>
        /// Gets all AIF MS/MS peaks visible in a mass/time rectangle that's given in physical
        /// coordinates without applying a retention time calibration
        /// </summary>
        /// <param name="xMin">Left border of rectangle with m/z in Dalton.</param>
        /// <param name="xMax">Right border of rectangle with m/z in Dalton.</param>
        /// <param name="yMin">Bottom border of rectangle with time in min.</param>
        /// <param name="yMax">Top border of rectangle with time in min.</param>
        /// <param name="recalTimes">True: recalculate peak times using RT fit functions. False: use original peak times</param>
        /// <param name="rfl">Raw file object</param>
        /// <returns>Set of peak indices.</returns>
        public int[] GetPeaksInRectangleAif(double xMin, double xMax, double yMin, double yMax, bool recalTimes, RawFileLayer rfl)
        {
            // Column arrays are loaded lazily on first use, so this query works whether or not the
            // AIF peak data was already in memory.
            if (MinTimesAif == null) ReadMinTimesAif();
            if (MaxTimesAif == null) ReadMaxTimesAif();
            if (CenterMzAif == null) ReadCenterMzAif();

            // The result lists indices into the AIF peak arrays in ascending order. It is empty
            // when nothing overlaps.
            List<int> result = new List<int>();
            for (int i = 0; i < PeakCountAif; i++)
            {
                float minTime = MinTimesAif[i];
                // Start and end times are calibrated separately, so the span is compared in the
                // same time frame as the rectangle when recalTimes is set.
                if (recalTimes) minTime = GetCalibratedRtFromRt(minTime);
                float maxTime = MaxTimesAif[i];
                if (recalTimes) maxTime = GetCalibratedRtFromRt(maxTime);
                // Keeps a peak only if its time span overlaps the rectangle. The comparisons are
                // strict, so a peak that only touches the border (minTime == yMax or maxTime ==
                // yMin) is dropped.
                if (minTime >= yMax || maxTime <= yMin) continue;
                // Widens each centre m/z by ±50 ppm before the overlap test. A peak at 1000 m/z
                // counts as spanning 999.95 to 1000.05, so it is still found when it lies just
                // outside xMin..xMax.
                if (CenterMzAif[i] * 0.99995 >= xMax || CenterMzAif[i] * 1.00005 <= xMin) continue;
                result.Add(i);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Gets all SIM peaks visible in a mass/time rectangle that's given in physical coordinates without applying a retention time calibration
        /// </summary>
        /// <param name="xMin">Left border of rectangle with m/z in Dalton.</param>
        /// <param name="xMax">Right border of rectangle with m/z in Dalton.</param>
        /// <param name="yMin">Bottom border of rectangle with time in min.</param>
        /// <param name="yMax">Top border of rectangle with time in min.</param>
        /// <param name="recalTimes">True: recalculate peak times using RT fit functions. False: use original peak times</param>
        /// <param name="rfl">Raw file object</param>
        /// <returns>Set of peak indices.</returns>
        public int[] GetPeaksInRectangleSim(double xMin, double xMax, double yMin, double yMax, bool recalTimes, RawFileLayer rfl)
        {
            // Lazy loading as in the AIF query. The loop below reads the SIM columns.
            if (MinTimesSim == null) ReadMinTimesSim();
            if (MaxTimesSim == null) ReadMaxTimesSim();
            if (CenterMzSim == null) ReadCenterMzSim();

            List<int> result = new List<int>();
            for (int i = 0; i < PeakCountSim; i++)
            {
                float minTime = MinTimesSim[i];
                if (recalTimes) minTime = GetCalibratedRtFromRt(minTime);
                float maxTime = MaxTimesSim[i];
                if (recalTimes) maxTime = GetCalibratedRtFromRt(maxTime);
                // Same strict time-overlap rule as for AIF peaks: touching the border is not
                // overlap.
                if (minTime >= yMax || maxTime <= yMin) continue;
                // Same ±50 ppm widening of the centre m/z as for AIF peaks.
                if (CenterMzSim[i] * 0.99995 >= xMax || CenterMzSim[i] * 1.00005 <= xMin) continue;
                result.Add(i);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Finds all isotope clusters on which a given instrument can presently perform reliable
        /// mass estimation.
        /// </summary>
        /// <param name="lcmsRunType">Type of LCMS run</param>
        /// <param name="param1">The parameters for the current run.</param>
        /// <param name="rawFile">The raw measurements corresponding to the peak list, together wiht algorithm results.</param>
        /// <param name="minTime">Lower time limit for computation.</param>
        /// <param name="maxTime">Upper time limit for computation</param>
        public void FindIsotopeClusters(LcmsRunType lcmsRunType, BasicGroupParams param1, RawFileLayer rawFile, double minTime, double maxTime)
        {
            if (CenterMz == null) ReadCenterMz();

            // All passes share the instrument's time correlation, ppm tolerance and theoretical
            // isotope correlation, and all start at charge 1 with the same 1.2 factor.
            var th = param1.msInstrument;
            // Each pass gets its own peak list, raw-file view, data path, reader and temporary
            // position/time buffers. A pass must never receive another list's buffers.
            DeIsotoping.FindIsotopeClusters(MaxQuantConstants.minCharge, (byte)param1.maxCharge, th.IsotopeTimeCorrelation, MaxQuantConstants.isotopeValleyFactor, new PeakListMsms3D(this, rawFile), msms3D.dataPath, ref msms3D.dataReader, new RawFileMsms3D(rawFile), tmpFilePosArrayMsms3D, tmpTimesMsms3D, th.IsotopePpmTol, minTime, maxTime, th.TheorIsotopeCorrelation);
            DeIsotoping.FindIsotopeClusters(MaxQuantConstants.minCharge, (byte)param1.maxCharge, th.IsotopeTimeCorrelation, MaxQuantConstants.isotopeValleyFactor, new PeakListPseudoMs3Full(this, rawFile), pseudoMs3Full.dataPath, ref pseudoMs3Full.dataReader, new RawFilePseudoMs3Full(rawFile), tmpFilePosArrayPseudoMs3Full, tmpTimesPseudoMs3Full, th.IsotopePpmTol, minTime, maxTime, th.TheorIsotopeCorrelation);
            DeIsotoping.FindIsotopeClusters(MaxQuantConstants.minCharge, (byte)param1.maxCharge, th.IsotopeTimeCorrelation, MaxQuantConstants.isotopeValleyFactor, new PeakListFullScan(this, rawFile), dataPath, ref dataReader, new RawFileFullScan(rawFile), tmpFilePosArray, tmpTimes, th.IsotopePpmTol, minTime, maxTime, th.TheorIsotopeCorrelation);
            // The SIM pass uses a fixed tolerance of 2 where the other passes use the instrument's
            // IsotopePpmTol.
            if (MaxQuantConstants.SimNone || rawFile.SimCount == 0)
                DeIsotoping.FindIsotopeClusters(MaxQuantConstants.minCharge, (byte)param1.maxCharge, th.IsotopeTimeCorrelation, MaxQuantConstants.isotopeValleyFactor, new PeakListSim(this, rawFile), dataPathSim, ref dataReaderSim, new RawFileSim(rawFile), tmpFilePosArraySim, tmpTimesSim, MaxQuantConstants.simPpm, minTime, maxTime, th.TheorIsotopeCorrelation);
            // The AIF pass runs only for all-ion-fragmentation runs. For other run types the AIF
            // cluster data is never produced here.
            if (lcmsRunType == LcmsRunType.AllIonFragmentation)
                DeIsotoping.FindIsotopeClusters(MaxQuantConstants.minCharge, (byte)param1.maxCharge, th.IsotopeTimeCorrelation, MaxQuantConstants.isotopeValleyFactor, new PeakListAif(this, rawFile), dataPathAif, ref dataReaderAif, new RawFileAif(rawFile), tmpFilePosArrayAif, tmpTimesAif, th.IsotopePpmTol, minTime, maxTime, th.TheorIsotopeCorrelation);
        }

        /// <summary>
        /// Writes the isotope cluster information after it has been read from file.
        /// </summary>
        public void WriteIsotopeClusters()
        {
            // File layout: an Int32 count followed by that many records. ReadIsotopeClusters reads
            // exactly this, so the two must change together.
            var bw = FileUtils.GetBinaryWriter(isotopeClusterPath);
            // A null array is stored as an empty one, so the file always has a count and a later
            // read never fails on a missing header.
            if (IsotopeClusters == null)
            {
                IsotopeClusters = new IsotopeCluster[0];
            }
            bw.Write(IsotopeClusters.Length);
            foreach (IsotopeCluster isoCluster in IsotopeClusters)
                isoCluster.Write(bw);
            bw.Close();
        }

        /// <summary>
        /// Writes the isotope cluster information after it has been read from file.
        /// </summary>
        public void WriteIsotopeClustersSim()
        {
            // Same count-then-records layout as the full-scan clusters, read back by
            // ReadIsotopeClustersSim.
            var bw = FileUtils.GetBinaryWriter(isotopeClusterPathSim);
            if (IsotopeClustersSim == null)
            {
                IsotopeClustersSim = new IsotopeCluster[0];
            }
            bw.Write(IsotopeClustersSim.Length);
            foreach (IsotopeCluster isoCluster in IsotopeClustersSim)
                isoCluster.Write(bw);
            bw.Close();
        }

        /// <summary>
        /// Writes the isotope cluster information after it has been read from file.
        /// </summary>
        public void WriteIsotopeClustersAif()
        {
            // Writes to isotopeClusterPathFull, the same path ReadIsotopeClustersAif reads from.
            var bw = FileUtils.GetBinaryWriter(isotopeClusterPathFull);
            if (IsotopeClustersAif == null)
            {
                IsotopeClustersAif = new IsotopeCluster[0];
            }
            bw.Write(IsotopeClustersAif.Length);
            foreach (IsotopeCluster isoCluster in IsotopeClustersAif)
                isoCluster.Write(bw);
            bw.Close();
        }


        /// <summary>
        /// Writes the multiplets after they have been computed.
        /// </summary>
        public void WriteMultiplets()
        {
            // Count-then-records layout mirrored by ReadMultiplets. A null array is written as
            // count 0.
            var bw = FileUtils.GetBinaryWriter(multipletPath);
            if (Multiplets == null)
            {
                Multiplets = new Multiplet[0];
            }
            bw.Write(Multiplets.Length);
            foreach (Multiplet multiplet in Multiplets)
            {
                multiplet.Write(bw);
            }
            bw.Close();
        }

        /// <summary>
        /// Writes the multiplets after they have been computed.
        /// </summary>
        public void WriteMultipletsAif()
        {
            // Uses multipletPathFull, the path ReadMultipletsAif reads.
            var bw = FileUtils.GetBinaryWriter(multipletPathFull);
            if (MultipletsAif == null)
            {
                MultipletsAif = new Multiplet[0];
            }
            bw.Write(MultipletsAif.Length);
            foreach (Multiplet multiplet in MultipletsAif)
            {
                multiplet.Write(bw);
            }
            bw.Close();
        }

        /// <summary>
        /// Writes the multiplets after they have been computed.
        /// </summary>
        public void WriteMultipletsSim()
        {
            // Layout mirrored by ReadMultipletsSim.
            var bw = FileUtils.GetBinaryWriter(multipletPathSim);
            if (multipletsSim == null)
            {
                multipletsSim = new Multiplet[0];
            }
            bw.Write(multipletsSim.Length);
            foreach (Multiplet multiplet in multipletsSim)
            {
                multiplet.Write(bw);
            }
            bw.Close();
        }

        /// <summary>
        /// Writes the m/z normalization function to file.
        /// </summary>
        internal void WriteNormParams()
        { // normParams only needed to write correct m/z-masses immediately after analysis, before 2. mass correction
            // Count, then one spline per entry. ReadNormParams rebuilds the CubicSpline array in
            // the same order, so the index of each spline must stay the same.
            var bw = FileUtils.GetBinaryWriter(normParamsPath);
            bw.Write(mzCalibrationParams.Length);
            for (int i = 0; i < mzCalibrationParams.GetLength(0); i++)
            {
                mzCalibrationParams[i].Write(bw);
            }
            bw.Close();
        }

        internal void WriteMassErrorNorm()
        {
            // Exactly one fit-function record is written.
            var bw = FileUtils.GetBinaryWriter(massErrorNormPath);
            if (massErrorNormalization == null)
            {
                // When no normalization exists, a fresh AutocorrFitfunc(5) is stored instead, so
                // ReadMassErrorNorm always finds a record in the file.
                new AutocorrFitfunc(5).Write(bw);
            }
            else
            {
                this.massErrorNormalization.Write(bw);
            }
            bw.Close();
        }

        /// <summary>
        /// Writes the charge pairs to file.
        /// </summary>
        public void WriteChargePairs()
        {
            // Layout: an Int32 pair count, then two Int32 values per pair, first element before
            // second. ReadChargePairs expects exactly this.
            var bw = FileUtils.GetBinaryWriter(chargePairsPath);
            bw.Write(this.chargePairs.Length);
            foreach (var q in chargePairs)
            {
                // Only the first two entries of each pair are stored.
                bw.Write(q[0]);
                bw.Write(q[1]);
            }
            bw.Close();
        }

        /// <summary>
        /// Writes the correction functions for the continuum fits.
        /// </summary>
        public void WriteIntensityCorrection()
        {
            var bw = FileUtils.GetBinaryWriter(intensityCorrectionsPath);
            // The m/z interpolator is written before the RT one. ReadIntensityCorrection reads
            // them back in that order.
            intensityCorrectionMz.Write(bw);
            intensityCorrectionRt.Write(bw);
            bw.Close();
        }

        /// <summary>
        /// Writes the scan-dependent calibration to file.
        /// </summary>
        public void WriteCalibration()
        {
            // Count followed by one double per scan entry. ReadCalibration rebuilds the array from
            // this.
            var bw = FileUtils.GetBinaryWriter(calibrationPath);
            bw.Write(this.scanDependentCalibration.Length);
            foreach (var q in scanDependentCalibration)
                bw.Write((double)q);
            bw.Close();
        }

        /// <summary>
        /// Reads the stored scan-dependent calibration.
        /// </summary>
        private void ReadCalibration()
        {
            // A missing file is not an error. The field keeps whatever value it had, possibly
            // null, so callers must handle that.
            if (!File.Exists(calibrationPath))
            {
                return;
            }
            var br = FileUtils.GetBinaryReader(calibrationPath);
            var ncount = br.ReadInt32();
            // The array length comes from the stored count, so an empty file body yields an empty
            // array.
            scanDependentCalibration = new double[ncount];
            for (int i = 0; i < ncount; i++)
            {
                scanDependentCalibration[i] = br.ReadDouble();
            }
            br.Close();
        }

        /// <summary>
        /// Reads the isotope cluster information after it has been written to file and needs to
        /// be read in again.
        /// </summary>
        public void ReadIsotopeClusters()
        {
            // Throws if the file is missing. Unlike the calibration readers there is no existence
            // check.
            var br = FileUtils.GetBinaryReader(isotopeClusterPath);
            var count = br.ReadInt32();
            IsotopeClusters = new IsotopeCluster[count];
            for (int i = 0; i < count; i++)
                IsotopeClusters[i] = new IsotopeCluster(br);
            br.Close();
        }

        /// <summary>
        /// Reads the isotope cluster information after it has been written to file and needs to
        /// be read in again.
        /// </summary>
        public void ReadIsotopeClustersSim()
        {
            var br = FileUtils.GetBinaryReader(isotopeClusterPathSim);
            var count = br.ReadInt32();
            IsotopeClustersSim = new IsotopeCluster[count];
            for (int i = 0; i < count; i++)
                IsotopeClustersSim[i] = new IsotopeCluster(br);
            br.Close();
        }

        /// <summary>
        /// Reads the isotope cluster information after it has been written to file and needs to
        /// be read in again.
        /// </summary>
        public void ReadIsotopeClustersAif()
        {
            var br = FileUtils.GetBinaryReader(isotopeClusterPathFull);
            var count = br.ReadInt32();
            IsotopeClustersAif = new IsotopeCluster[count];
            for (int i = 0; i < count; i++)
                IsotopeClustersAif[i] = new IsotopeCluster(br);
            br.Close();
        }

        /// <summary>
        /// Reads the multiplet information after it has been written to file and needs to be read
        /// in again.
        /// </summary>
        internal void ReadMultiplets()
        {
            var br = FileUtils.GetBinaryReader(multipletPath);
            var count = br.ReadInt32();
            Multiplets = new Multiplet[count];
            for (int i = 0; i < count; i++)
                Multiplets[i] = new Multiplet(br);
            br.Close();
        }

        /// <summary>
        /// Reads the multiplet information after it has been written to file and needs to be read
        /// in again.
        /// </summary>
        private void ReadMultipletsAif()
        {
            var br = FileUtils.GetBinaryReader(multipletPathFull);
            var count = br.ReadInt32();
            MultipletsAif = new Multiplet[count];
            for (int i = 0; i < count; i++)
                MultipletsAif[i] = new Multiplet(br);
            br.Close();
        }

        /// <summary>
        /// Reads the multiplet information after it has been written to file and needs to be read
        /// in again.
        /// </summary>
        private void ReadMultipletsSim()
        {
            var br = FileUtils.GetBinaryReader(multipletPathSim);
            var count = br.ReadInt32();
            multipletsSim = new Multiplet[count];
            for (int i = 0; i < count; i++)
                multipletsSim[i] = new Multiplet(br);
            br.Close();
        }

        /// <summary>
        /// Reads the m/z normalization function from file.
        /// </summary>
        public void ReadNormParams()
        { // normParams only needed to for 2. mass correction
            // When the file is absent, mzCalibrationParams stays null and mass estimates get a
            // null spline array.
            if (!File.Exists(normParamsPath))
            {
                return;
            }
            var br = FileUtils.GetBinaryReader(normParamsPath);
            var count = br.ReadInt32();
            mzCalibrationParams = new CubicSpline[count];
            for (int i = 0; i < count; i++)
                mzCalibrationParams[i] = new CubicSpline(br);
            br.Close();
        }

        /// <summary>
        /// Reads the m/z normalization function from file.
        /// </summary>
        internal void ReadMassErrorNorm()
        { //  only needed to for 2. mass correction
            // When absent, massErrorNormalization keeps its previous value.
            if (!File.Exists(massErrorNormPath))
            {
                return;
            }
            var br = FileUtils.GetBinaryReader(massErrorNormPath);
            this.massErrorNormalization = new AutocorrFitfunc(br);
            br.Close();
        }

        /// <summary>
        /// Reads the charge pairs from file.
        /// </summary>
        internal void ReadChargePairs()
        {
            if (!File.Exists(chargePairsPath))
            {
                return;
            }
            var br = FileUtils.GetBinaryReader(chargePairsPath);
            var nel = br.ReadInt32();
            // Each entry is rebuilt as a fresh two-element array in the order it was written.
            chargePairs = new int[nel][];
            for (int i = 0; i < chargePairs.Length; i++)
            {
                chargePairs[i] = new int[2];
                chargePairs[i][0] = br.ReadInt32();
                chargePairs[i][1] = br.ReadInt32();
            }
            br.Close();
        }

        /// <summary>
        /// Reads the correction functions for the continuum fits.
        /// </summary>
        internal void ReadIntensityCorrection()
        {
            if (!File.Exists(intensityCorrectionsPath))
            {
                return;
            }
            var br = FileUtils.GetBinaryReader(intensityCorrectionsPath);
            // The order must match WriteIntensityCorrection: m/z first, then RT.
            intensityCorrectionMz = new LinearInterpolator(br);
            intensityCorrectionRt = new LinearInterpolator(br);
            br.Close();
        }

        /// <summary>
        /// Finds all label partners in the stored peaks.
        /// </summary>
        /// <param name="param">Run parameters.</param>
        /// <param name="basePath1">Base path, to compute names of auxiliary stored results</param>
        public void FindLabelPartners(LcmsRunType lcmsRunType, BasicParams mqpar, BasicGroupParams param, int maxTolerance, RawFileLayer rawFile, string basePath1)
        {
            // Each peak list writes its intermediate results under its own suffix on basePath1, so
            // the passes do not overwrite each other.
            LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawFileMsms3D(rawFile), new PeakListMsms3D(this, rawFile), false, basePath1 + ".peaksmsms3d_t2");
            LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawFilePseudoMs3Full(rawFile), new PeakListPseudoMs3Full(this, rawFile), false, basePath1 + ".peakspseudoms3full_t2");
            LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawFileFullScan(rawFile), new PeakListFullScan(this, rawFile), false, basePath1 + ".peaks_t2");
            if (MaxQuantConstants.SimNone || rawFile.SimCount == 0)
                LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawFileSim(rawFile), new PeakListSim(this, rawFile), true, basePath1 + ".peakssim_t2");
            if (lcmsRunType == LcmsRunType.AllIonFragmentation)
                LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawFileAif(rawFile), new PeakListAif(this, rawFile), false, basePath1 + ".peaksfull_t2");
        }

        /// <summary>
        /// Gets an estimate of the peptide's mass including internal
        /// recalibration functions which are empirically derived.
        /// </summary>
        /// <returns>The mass of the isotope cluster (with number of measurements and averaged number of scans).</returns>
        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            int npoints, nscans, niso;
            // Discards the point, scan and isotope counts and keeps only the mass.
            return GetMassEstimate(isoClusterIndices, isoPatternStart, massShifts, out npoints, out nscans, out niso);
        }

        /// <summary>
        /// Gets an estimate of the peptide's mass including internal
        /// recalibration functions which are empirically derived.
        /// </summary>
        /// <returns>The mass of the isotope cluster (with number of measurements and averaged number of scans).</returns>
        public double GetMassEstimateSim(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            int npoints;
            return GetMassEstimateSim(isoClusterIndices, isoPatternStart, massShifts, out npoints);
        }

        /// <summary>
        /// Gets an estimate of the peptide's mass including internal
        /// recalibration functions which are empirically derived.
        /// </summary>
        /// <returns>The mass of the isotope cluster (with number of measurements and averaged number of scans).</returns>
        public double GetMassEstimateAif(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            int npoints;
            return GetMassEstimateAif(isoClusterIndices, isoPatternStart, massShifts, out npoints);
        }

        /// <summary>
        /// Gets an estimate of the peptide's mass including internal
        /// recalibration functions which are empirically derived.
        /// </summary>
        /// <returns>The mass of the isotope cluster</returns>
        public double GetMassEstimate(int isotopeIndex)
        {
            var isoCluster = GetIsotopeCluster(isotopeIndex);
            // Single-cluster case: the cluster's own pattern start is used and there is no mass
            // shift, so the result is its calibrated monoisotopic mass.
            return GetMassEstimate(new[] { isotopeIndex }, new[] { isoCluster.IsotopePatternStart }, new[] { 0d });
        }

        /// <summary>
        /// Gets an estimate of the peptide's mass including internal
        /// recalibration functions which are empirically derived.
        /// </summary>
        /// <returns>The mass of the isotope cluster</returns>
        public double GetMassEstimateSim(int isotopeIndex)
        {
            var isoCluster = GetIsotopeClusterSim(isotopeIndex);
            return GetMassEstimateSim(new[] { isotopeIndex }, new[] { isoCluster.IsotopePatternStart }, new[] { 0d });
        }

        /// <summary>
        /// Gets an estimate of the peptide's mass including internal
        /// recalibration functions which are empirically derived.
        /// </summary>
        /// <returns>The mass of the isotope cluster</returns>
        public double GetMassEstimateAif(int isotopeIndex)
        {
            var isoCluster = GetIsotopeClusterAif(isotopeIndex);
            return GetMassEstimateAif(new[] { isotopeIndex }, new[] { isoCluster.IsotopePatternStart }, new[] { 0d });
        }

        /// <summary>
        /// Gets an estimate of the peptide's mass including internal
        /// recalibration functions which are empirically derived.
        /// </summary>
        /// <param name="isotopeIndex">Array of indices of the isotope pattern.</param>
        /// <param name="npoints">Number of data points on which the estimate is based. The higher this number the more reliable the estimate.</param>
        /// <returns>The mass of the isotope index</returns>
        internal double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts, out int npoints, out int nscans, out int niso)
        {
            // Spline parameters are loaded on demand. If the file does not exist, null is passed
            // through to the estimate.
            if (mzCalibrationParams == null)
                ReadNormParams();
            return GetFullIsotopePatternMassEstimateNoBootstrap(isoClusterIndices, isoPatternStart, massShifts, mzCalibrationParams, out npoints, out nscans, out niso);
        }

        /// <summary>
        /// Gets an estimate of the peptide's mass including internal
        /// recalibration functions which are empirically derived.
        /// </summary>
        /// <param name="isotopeIndex">Array of indices of the isotope pattern.</param>
        /// <param name="npoints">Number of data points on which the estimate is based. The higher this number the more reliable the estimate.</param>
        /// <returns>The mass of the isotope index</returns>
        internal double GetMassEstimateSim(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts, out int npoints)
        {
            if (mzCalibrationParams == null)
                ReadNormParams();
            return GetFullIsotopePatternMassEstimateNoBootstrapSim(isoClusterIndices, isoPatternStart, massShifts, mzCalibrationParams, out npoints);
        }

        /// <summary>
        /// Gets an estimate of the peptide's mass including internal
        /// recalibration functions which are empirically derived.
        /// </summary>
        /// <param name="isotopeIndex">Array of indices of the isotope pattern.</param>
        /// <param name="npoints">Number of data points on which the estimate is based. The higher this number the more reliable the estimate.</param>
        /// <returns>The mass of the isotope index</returns>
        internal double GetMassEstimateAif(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts, out int npoints)
        {
            if (mzCalibrationParams == null)
                ReadNormParams();
            return GetFullIsotopePatternMassEstimateNoBootstrapAif(isoClusterIndices, isoPatternStart, massShifts, mzCalibrationParams, out npoints);
        }

        public double[] MassTrace
        {
            get
            {
                if (massTrace == null)
                    ReadMassTrace();
                return massTrace;
            }
        }

        public double[] MassTraceFull
        {
            get
            {
                if (massTraceFull == null)
                    ReadMassTraceFull();
                return massTraceFull;
            }
        }

        /// <summary>
        /// Combines several clusters, for example the members of a label multiplet, into one
        /// intensity-weighted mass.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrap(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts,
            CubicSpline[] mzCalibrationPar, out int npoints, out int nscans, out int niso)
        {
            npoints = 0;
            niso = 0;
            double massSum = 0;
            double intSum = 0;
            int minScanIndex = int.MaxValue, maxScanIndex = int.MinValue;
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                // A negative index marks an absent cluster. It is skipped, and its shift and
                // pattern start are ignored.
                if (isoClusterIndices[i] < 0) continue;
                int curNpoints, firstScanInd, lastScanInd, individualNiso;
                double intensity;
                var curMass = GetFullIsotopePatternMassEstimateNoBootstrap(isoClusterIndices[i], isotopePatternStart[i], out intensity, mzCalibrationPar, out curNpoints, out firstScanInd, out lastScanInd, out individualNiso);
                minScanIndex = Math.Min(minScanIndex, firstScanInd);
                maxScanIndex = Math.Max(maxScanIndex, lastScanInd);
                // Each cluster's mass has its label shift subtracted before weighting. Example:
                // 1000.0 with weight 3, and 1008.0 with shift 8.0 and weight 1, gives 1000.0.
                massSum += (curMass - massShifts[i]) * intensity;
                intSum += intensity;
                npoints += curNpoints;
                niso += individualNiso;
            }
            // Scan span across all included clusters. Example: first scan 10 and last scan 14 give
            // 5.
            nscans = maxScanIndex - minScanIndex + 1;
            // The result is the intensity-weighted mean of the shifted masses.
            return massSum / intSum;
        }

        private double GetFullIsotopePatternMassEstimateNoBootstrapSim(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, CubicSpline[] mzCalibrationPar, out int npoints)
        {
            npoints = 0;
            double massSum = 0;
            double intSum = 0;
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0) continue;
                int curNpoints;
                double intensity;
                var curMass = GetFullIsotopePatternMassEstimateNoBootstrapSim(isoClusterIndices[i], isotopePatternStart[i], out intensity, mzCalibrationPar, out curNpoints);
                // Same shift and intensity weighting as the full-scan overload. No scan range is
                // tracked here.
                massSum += (curMass - massShifts[i]) * intensity;
                intSum += intensity;
                npoints += curNpoints;
            }
            return massSum / intSum;
        }

        private double GetFullIsotopePatternMassEstimateNoBootstrapAif(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts, CubicSpline[] mzCalibrationPar, out int npoints)
        {
            npoints = 0;
            double massSum = 0;
            double intSum = 0;
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0) continue;
                int curNpoints;
                double intensity;
                var curMass = GetFullIsotopePatternMassEstimateNoBootstrapAif(isoClusterIndices[i], isotopePatternStart[i], out intensity, mzCalibrationPar, out curNpoints);
                // Same weighting scheme as the SIM overload.
                massSum += (curMass - massShifts[i]) * intensity;
                intSum += intensity;
                npoints += curNpoints;
            }
            return massSum / intSum;
        }

        /// <summary>
        /// Intensity-weighted neutral monoisotopic mass of one cluster. Each member is corrected by
        /// the average offset for its isotope position (j + isotopePatternStart).
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrap(int isotopeClusterIndex, int isotopePatternStart,
                                                                    out double intensity, CubicSpline[] mzCalibrationPar, out int npoints, out int firstScanInd, out int lastScanInd, out int niso)
        {
            if (Intensities == null)
                ReadIntensities();
            var isoCluster = GetIsotopeCluster(isotopeClusterIndex);
            double massSum = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            var charge = isoCluster.Charge;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (int j = 0; j < isoCluster.Count; j++)
            {
                // Members that would sit before the monoisotopic peak (negative position) are left
                // out of the first pass.
                if (j + isotopePatternStart < 0) continue;
                var memberIndex = isoCluster.Members[j];
                int np, sc, lc;
                var curIntensity = GetMz(memberIndex, mzCalibrationPar, out np, out sc, out lc);
                // Converts m/z to neutral mass. Example: 500.5 at charge 2 gives (500.5 − 1.00728)
                // × 2 ≈ 998.99.
                var mass = (curIntensity - MolUtil.MassProton) * charge;
                //Correction for average mass!!
                massSum += Intensities[memberIndex] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, j + isotopePatternStart));
                intensity += Intensities[memberIndex];
                // Scan extent of the cluster, used by the caller to compute nscans.
                firstScanInd = Math.Min(sc, firstScanInd);
                lastScanInd = Math.Max(lc, lastScanInd);
                npoints += np;
                niso++;
            }
            // The fallback runs when no member contributed intensity. It scales the one-step
            // average offset by the position, and it includes members at negative positions.
            if (intensity == 0) // Use monoistopic offset when isotope envelope position is unknown
            {
                for (int j = 0; j < isoCluster.Count; j++)
                {
                    var memberIndex = isoCluster.Members[j];
                    int np, sc, lc;
                    var curIntensity = GetMz(memberIndex, mzCalibrationPar, out np, out sc, out lc);
                    var mass = (curIntensity - MolUtil.MassProton) * charge;
                    //Correction for average mass!!
                    massSum += Intensities[memberIndex] * (mass - (j + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += Intensities[memberIndex];
                }
            }
            // With correction for average
            return massSum / intensity;
        }

        /// <summary>
        /// SIM variant of the per-cluster estimate. Unlike the full-scan version it also counts
        /// points in the fallback pass.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrapSim(int isotopeClusterIndex, int isotopePatternStart,
                                                                    out double intensity, CubicSpline[] mzCalibrationPar, out int npoints)
        {
            if (IntensitiesSim == null)
                ReadIntensitiesSim();
            var isoCluster = GetIsotopeClusterSim(isotopeClusterIndex);
            double massSum = 0;
            intensity = 0;
            npoints = 0;
            var charge = isoCluster.Charge;
            for (int j = 0; j < isoCluster.Count; j++)
            {
                // Members at negative isotope positions are skipped in the first pass, as in the
                // full-scan version.
                if (j + isotopePatternStart < 0) continue;
                var memberIndex = isoCluster.Members[j];
                int np;
                var curIntensity = GetMzSim(memberIndex, mzCalibrationPar, out np);
                var mass = (curIntensity - MolUtil.MassProton) * charge;
                //Correction for average mass!!
                massSum += IntensitiesSim[memberIndex] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, j + isotopePatternStart));
                intensity += IntensitiesSim[memberIndex];
                npoints += np;
            }
            // Fallback with the linear one-step offset when the first pass collected zero
            // intensity.
            if (intensity == 0)
            {
                for (int j = 0; j < isoCluster.Count; j++)
                {
                    var memberIndex = isoCluster.Members[j];
                    int np;
                    var curIntensity = GetMzSim(memberIndex, mzCalibrationPar, out np);
                    var mass = (curIntensity - MolUtil.MassProton) * charge;
                    //Correction for average mass!!
                    massSum += IntensitiesSim[memberIndex] * (mass - (j + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += IntensitiesSim[memberIndex];
                    npoints += np;
                }
            }
            return massSum / intensity;
        }

        /// <summary>
        /// AIF variant using the AIF intensities, clusters and m/z calibration.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrapAif(int isotopeClusterIndex, int isotopePatternStart,
                                                                    out double intensity, CubicSpline[] mzCalibrationPar, out int npoints)
        {
            if (IntensitiesAif == null)
                ReadIntensitiesAif();
            var isoCluster = GetIsotopeClusterAif(isotopeClusterIndex);
            double massSum = 0;
            intensity = 0;
            npoints = 0;
            var charge = isoCluster.Charge;
            for (int j = 0; j < isoCluster.Count; j++)
            {
                if (j + isotopePatternStart < 0) continue;
                var memberIndex = isoCluster.Members[j];
                int np;
                var curIntensity = GetMzAif(memberIndex, mzCalibrationPar, out np);
                var mass = (curIntensity - MolUtil.MassProton) * charge;
                //Correction for average mass!!
                massSum += IntensitiesAif[memberIndex] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, j + isotopePatternStart));
                intensity += IntensitiesAif[memberIndex];
                npoints += np;
            }
            // Same zero-intensity fallback as the other variants.
            if (intensity == 0)
            {
                for (int j = 0; j < isoCluster.Count; j++)
                {
                    var memberIndex = isoCluster.Members[j];
                    int np;
                    var curIntensity = GetMzAif(memberIndex, mzCalibrationPar, out np);
                    var mass = (curIntensity - MolUtil.MassProton) * charge;
                    //Correction for average mass!!
                    massSum += IntensitiesAif[memberIndex] * (mass - (j + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += IntensitiesAif[memberIndex];
                    npoints += np;
                }
            }
            return massSum / intensity;
        }


        /// <summary>
        /// Builds ratio features between this cluster (slot 0) and a partner given as precomputed
        /// masses, intensity profiles and scan indices (slot 1).
        /// </summary>
        public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster ic1, double[][] diffDistr1, double[] masses2, float[][] intens2, int[][] scanIndices2, double[][] diffDistr2, double approxMass)
        {
            if (mzCalibrationParams == null)
                ReadNormParams();
            double[][] masses1 = new double[2][];
            float[][][] intensityCurves1 = new float[2][][];
            int[][][] scanIndices1 = new int[2][][];
            var charge = ic1.Charge;
            // Only the standard members selected for approxMass enter the comparison.
            var standardMembers = ic1.GetStandardMembers(approxMass);
            masses1[0] = new double[standardMembers.Length];
            intensityCurves1[0] = new float[standardMembers.Length][];
            scanIndices1[0] = new int[standardMembers.Length][];
            for (int i = 0; i < standardMembers.Length; i++)
            {
                // Calibrated m/z is turned into neutral mass with the cluster's charge, so both
                // slots are compared as masses.
                masses1[0][i] = charge * (GetMz(standardMembers[i], mzCalibrationParams) - MolUtil.MassProton);
                var tmpPeak = GetPeak(standardMembers[i]);
                intensityCurves1[0][i] = tmpPeak.OrigIntensityProfile;
                scanIndices1[0][i] = tmpPeak.ScanIndex;
            }
            masses1[1] = masses2;
            intensityCurves1[1] = intens2;
            scanIndices1[1] = scanIndices2;
            // Both algorithm numbers start at 0.
            var algNum = new int[2];
            // Slot order of the masses, profiles, scan indices and difference distributions must
            // match: index 0 is this cluster, index 1 is the partner.
            return RatioCalculation.Vectorize(masses1, intensityCurves1, scanIndices1, charge, new[] { diffDistr1, diffDistr2 }, algNum);
        }

        /// <summary>
        /// AIF counterpart of Vectorize. It reads m/z and peaks from the AIF data.
        /// </summary>
        public Dictionary<Tuple<int, int>, double>[] VectorizeAif(IsotopeCluster ic1, double[][] diffDistr1, double[] masses2, float[][] intens2, int[][] scanIndices2, double[][] diffDistr2, double approxMass)
        {
            if (mzCalibrationParams == null)
                ReadNormParams();
            double[][] masses1 = new double[2][];
            float[][][] intensityCurves1 = new float[2][][];
            int[][][] scanIndices1 = new int[2][][];
            var charge = ic1.Charge;
            var standardMembers = ic1.GetStandardMembers(approxMass);
            masses1[0] = new double[standardMembers.Length];
            intensityCurves1[0] = new float[standardMembers.Length][];
            scanIndices1[0] = new int[standardMembers.Length][];
            for (int i = 0; i < standardMembers.Length; i++)
            {
                // Same neutral-mass conversion as in Vectorize, using the AIF m/z calibration.
                masses1[0][i] = charge * (GetMzAif(standardMembers[i], mzCalibrationParams) - MolUtil.MassProton);
                var tmpPeak = GetPeakAif(standardMembers[i]);
                intensityCurves1[0][i] = tmpPeak.OrigIntensityProfile;
                scanIndices1[0][i] = tmpPeak.ScanIndex;
            }
            masses1[1] = masses2;
            intensityCurves1[1] = intens2;
            scanIndices1[1] = scanIndices2;
            var algNum = new int[2];
            return RatioCalculation.Vectorize(masses1, intensityCurves1, scanIndices1, charge, new[] { diffDistr1, diffDistr2 }, algNum);
        }
    }
}
