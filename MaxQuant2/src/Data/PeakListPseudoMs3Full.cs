/*
 * Exposes pseudo-MS3 peak data through IPeakListLayer by forwarding almost every member to the
 * PeakListLayerLcmsRunType read from peakList.pseudoMs3Full at construction. The other two objects
 * are used only in a few places: peakList for retention time calibration, and rfl.PseudoMs3Full
 * for converting retention times to scan indices. CenterMz, Intensities, MinTimes and MaxTimes
 * load their arrays on first access. Some members return fixed results (an empty dictionary, -1,
 * null) instead of forwarding. The static LinkDependentToOriginalPrecursor matches dependent scans
 * to survey peaks and stores the matches in the survey layer.
 */
using System;
using System.Collections.Generic;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Features;
using MsLib.Data;
using Rawfiles;

namespace MaxQuant2.Data
{
    /// <summary>
    /// This class defines an interface for accessing pseudo MS3 data
    /// </summary>
    public class PeakListPseudoMs3Full : IPeakListLayer
    {
        /// <summary>
        /// Raw file layer passed to GetPeaksInRectangle and used to turn retention times into
        /// pseudo-MS3 scan indices.
        /// </summary>
        private readonly RawFileLayer rfl;

        /// <summary>
        /// Owning peak list, kept for GetPeakList and for retention time calibration.
        /// </summary>
        private readonly PeakListLayer peakList;

        /// <summary>
        /// Target of nearly all forwarding calls, so setters on this wrapper change the state that
        /// its getters later return.
        /// </summary>
        private readonly PeakListLayerLcmsRunType lcmsRunType;

        /// <summary>
        /// Constructor
        /// </summary>
        public PeakListPseudoMs3Full(PeakListLayer peakList, RawFileLayer rfl)
        {
            // Read once here, so a later reassignment of peakList.pseudoMs3Full is not seen by
            // this object.
            lcmsRunType = peakList.pseudoMs3Full;
            this.peakList = peakList;
            this.rfl = rfl;
        }

        /// <summary>
        /// Gets back the peaklist layer
        /// </summary>
        public PeakListLayer GetPeakList()
        {
            return peakList;
        }

        public int Count
        {
            get
            {
                return lcmsRunType.Count;
            }
        }

        public int[] IsotopeClusterIndices
        {
            get { return lcmsRunType.IsotopeClusterIndices; }
            set
            {
                lcmsRunType.IsotopeClusterIndices = value;
            }
        }

        public long[] FilePos
        {
            get { return lcmsRunType.FilePos; }
        }

        public IsotopeCluster[] IsotopeClusters
        {
            get { return lcmsRunType.IsotopeClusters; }
            set
            {
                lcmsRunType.IsotopeClusters = value;
            }
        }

        public int[][] IsoClusterIdsByCharge
        {
            get { return lcmsRunType.IsotopeClusterIdsByCharge; }
            set
            {
                lcmsRunType.IsotopeClusterIdsByCharge = value;
            }
        }

        public Dictionary<int, List<Tuple<int, byte>>> IsotopeClusterIndexToMsmsScanNumbers
        {
            get { return lcmsRunType.IsotopeClusterIndexToMsmsScanNumbers; }
        }

        /// <summary>
        /// Gets the peak with index i
        /// </summary>
        /// <param name="i">The peak index</param>
        /// <returns>Peak</returns>
        public Peak GetPeak(int i)
        {
            return lcmsRunType.GetPeak(i);
        }

        /// <summary>
        /// Gets the intensity of the isotope cluster
        /// </summary>
        /// <param name="i">The index of the isotope cluster</param>
        /// <returns>The intensity of the isotope cluster</returns>
        public float GetIsotopeClusterIntensity(int i)
        {
            // Passes this layer along with the index, so the run type computes the intensity
            // through this wrapper.
            return lcmsRunType.GetIsotopeClusterIntensity(i, this);
        }

        /// <summary>
        /// Gets the isotope cluster count
        /// </summary>
        public int IsotopeClusterCount
        {
            get {return lcmsRunType.IsotopeClusterCount; }
        }

        public double[] CenterMz
        {
            get
            {
                // The array is read from storage on the first get and cached in the run type.
                // Setting it to null causes a fresh read on the next get.
                if (lcmsRunType.CenterMz == null)
                {
                    lcmsRunType.ReadCenterMz();
                }
                return lcmsRunType.CenterMz; 
            }
            set { lcmsRunType.CenterMz = value; }
        }

        public float[] Intensities
        {
            get
            {
                // Same lazy loading as CenterMz, using ReadIntensities.
                if (lcmsRunType.Intensities == null)
                {
                    lcmsRunType.ReadIntensities();
                }
                return lcmsRunType.Intensities;
            }
            set { lcmsRunType.Intensities = value; }
        }

        public Multiplet[] Multiplets
        {
            get { return lcmsRunType.Multiplets; }
            set
            {
                lcmsRunType.Multiplets = value;
            }
        }

        public float[] MinTimes
        {
            get
            {
                // Same lazy loading as CenterMz, using ReadMinTimes.
                if (lcmsRunType.MinTimes == null)
                {
                    lcmsRunType.ReadMinTimes();
                }
                return lcmsRunType.MinTimes; 
            }
            set { lcmsRunType.MinTimes = value; }
        }

        public float[] MaxTimes
        {
            get
            {
                // Same lazy loading as CenterMz, using ReadMaxTimes.
                if (lcmsRunType.MaxTimes == null)
                {
                    lcmsRunType.ReadMaxTimes();
                }
                return lcmsRunType.MaxTimes;
            }
            set { lcmsRunType.MaxTimes = value; }
        }

        public int MultipletCount
        {
             get {return lcmsRunType.MultipletCount; }
        }

        public Dictionary<int, LinearInterpolator> Medians10
        {
            get { return lcmsRunType.Medians10; }
            set
            {
                lcmsRunType.Medians10 = value;
            }
        }

        public Dictionary<int, LinearInterpolator> Medians20
        {
            get { return lcmsRunType.Medians20; }
            set
            {
                lcmsRunType.Medians20 = value;
            }
        }

        public Dictionary<int, LinearInterpolator> Medians21
        {
            get { return lcmsRunType.Medians21; }
            set
            {
                lcmsRunType.Medians21 = value;
            }
        }

        /// <summary>
        /// Gets the isotope cluster with index i
        /// </summary>
        /// <param name="i">The index of the isotope cluster starting at 0</param>
        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return lcmsRunType.GetIsotopeCluster(i);
        }

        public Multiplet GetMultiplet(int i)
        {
            return lcmsRunType.GetMultiplet(i);
        }

        public double GetMultipletIntensity(int i)
        {
            // Forwards to GetMultipletClusterIntensity, passing this layer as with
            // GetIsotopeClusterIntensity.
            return lcmsRunType.GetMultipletClusterIntensity(i, this);
        }

        public void WriteQuartiles()
        {
            lcmsRunType.WriteQuartiles();
        }

        public void ReadIsotopeClusters()
        {
            lcmsRunType.ReadIsotopeClusters();
        }

        public void SetMsmsPeakMatches(int[][] matches, byte[][] matchesPrecursors, IRawFileLayer file)
        {
            lcmsRunType.SetMsmsPeakMatches(matches, matchesPrecursors, file);
        }

        public void GetRatioNorm10(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            lcmsRunType.GetRatioNorm10(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public void GetRatioNorm20(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            lcmsRunType.GetRatioNorm20(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public void GetRatioNorm21(float r, float intens1, out float rnorm, int[] counts, int maxLabeledAa)
        {
            lcmsRunType.GetRatioNorm21(r, intens1, out rnorm, counts, maxLabeledAa);
        }

        public double GetMz(int i)
        {
            return lcmsRunType.GetMz(i);
        }

        public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster c, double[][] d1, double[] masses, float[][] intens,
            int[][] indices, double[][] d2, double approxMass)
        {
            return lcmsRunType.Vectorize(c, d1, masses, intens, indices, d2, approxMass);
        }

        /// <summary>
        /// Gets those peaks with a certain index that overlay with a rectangle on m/z/time space
        /// </summary>
        /// <param name="xMin">Minimum x-coordinate</param>
        /// <param name="xMax">Maximum x-coordinate</param>
        /// <param name="yMin">Minimum y-coordinate</param>
        /// <param name="yMax">Maximum y-coordinate</param>
        /// <param name="recalTimes">If set to true the time dimension is in calibrated retention times instead of milliseconds after injection</param>
        /// <returns>Indices of all peaks with overlap</returns>
        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
            // Adds the raw file layer held here to the caller's arguments.
            return lcmsRunType.GetPeaksInRectangle(xMin, xMax, yMin, yMax, recalTimes, rfl);
        }

        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            // Returns a new empty dictionary on every call, so this layer never reports
            // multiplet-to-charge pairs.
            return new Dictionary<int, int>();
        }

        /// <summary>
        /// Finds the most intense peak of an isotope cluster
        /// </summary>
        /// <param name="ic">The isotope cluster index</param>
        /// <returns>Most intense peak index of a cluster</returns>
        public int GetMostIntensePeakIndexOfIsotopeCluster(int ic)
        {
            return lcmsRunType.GetMostIntensePeakIndexOfIsotopeCluster(ic);
        }

        public float GetCalibratedRtFromRt(float t)
        {
            // Calibration comes from the owning peak list, not from the run type.
            return peakList.GetCalibratedRtFromRt(t);
        }

        public float GetBMixtureFromRt(float t)
        {
            // GetIndexFromRt returns -1 when it finds no index; that case yields NaN instead of an
            // array access.
            int index = rfl.PseudoMs3Full.GetIndexFromRt(t);
            if (index == -1)
            {
                return float.NaN;
            }
            return rfl.PseudoMs3Full.MixtureB[index];
        }

        public int GetScanNumberFromRt(float t)
        {
            // A -1 index is passed straight back to the caller as -1.
            int index = rfl.PseudoMs3Full.GetIndexFromRt(t);
            if (index == -1)
            {
                return -1;
            }
            return rfl.PseudoMs3Full.ScanNumbers[index];
        }

        public int GetAifParentIndex(int i)
        {
            // Always -1 for this layer, whatever the index.
            return -1;
        }

        public void ReadIsotopeClusterIndices()
        {
            lcmsRunType.ReadIsotopeClusterIndices();
        }

        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber, int precursor)
        {
            return lcmsRunType.GetMultipletInfoForMsmsScanNumber(scanNumber, precursor);
        }

        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            return lcmsRunType.GetIsotopeIndexForMsmsScanNumber(scanNumber, precursor);
        }

        public int GetMultipletCharge(int index)
        {
            Multiplet m = lcmsRunType.GetMultiplet(index);
            // The charge is that of the multiplet's first isotope cluster, so the multiplet needs
            // at least one cluster index.
            return lcmsRunType.GetIsotopeCluster(m.IsotopeClusterIndices[0]).Charge;
        }

        public double GetMultipletMass(int id, int index)
        {
            // Result is the calibrated multiplet mass plus the offset for member index. For
            // example, 1000.0 plus MassDiffs[1] = 8.0142 gives 1008.0142.
            double mass = lcmsRunType.GetCalibratedMultipletMass(id);
            Multiplet multiplet = lcmsRunType.GetMultiplet(id);
            return mass + multiplet.MassDiffs[index];
        }

        public double GetMultipletMassError(int id)
        {
            return lcmsRunType.GetMultipletMassError(id);
        }

        public double GetMultipletMassError(int id, double mass)
        {
            return lcmsRunType.GetMultipletMassError(id, mass);
        }

        public double GetMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts)
        {
            return lcmsRunType.GetMassEstimate(isoClusterIndices, isoPatternStart,
                massShifts);
        }

        public double GetMassEstimate(int isoClusterIndex)
        {
            // Treats one cluster as a one-element pattern that starts at its own isotope pattern
            // start and has no mass shift.
            return GetMassEstimate(new[] { isoClusterIndex }, new[] { GetIsotopeCluster(isoClusterIndex).IsotopePatternStart }, new[] { 0d });
        }

        public double GetCalibratedMultipletMass(int i)
        {
            return lcmsRunType.GetCalibratedMultipletMass(i);
        }

        public int GetPeakIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            return lcmsRunType.GetPeakIndexForMsmsScanNumber(scanNumber, precursor);
        }

        /// <summary>
        /// For every dependent scan, picks the survey peak that best explains its precursor. The
        /// peak must be near the parent m/z and must span the MS1 scan preceding it. Each survey
        /// peak then gets the list of dependent scan indices it matched.
        /// </summary>
        public static void LinkDependentToOriginalPrecursor(IRawFileLayer survey,
            IPeakListLayer surveyPeaks, DependentLayer dependent)
        {
            // The tolerance separates close matches (row 1) from looser matches that only fall in
            // the isolation window (row 2). At m/z 500, 10 ppm corresponds to 0.005 Da.
            Tolerance tol;
            if (survey.HasAccuratePrecursorMzs)
            {
                tol = new Tolerance(10.0, MsLib.Enums.Unit.Ppm);
            }
            else
            {
                tol = new Tolerance(0.03, MsLib.Enums.Unit.Da);
            }

            // Isotope cluster indices are needed below to prefer peaks that belong to a cluster,
            // so they are loaded if absent.
            if (surveyPeaks.IsotopeClusterIndices == null)
            {
                surveyPeaks.ReadIsotopeClusterIndices();
            }

            // Only the first parent m/z of each dependent scan is used. The largest isolation
            // width sets the search window for every peak.
            int nd = dependent.GetScanCount();
            double[] parentMasses = new double[nd];
            double[] isoWidths = new double[nd];
            double maxIsoWidth = double.MinValue;
            for (int i = 0; i < nd; i++)
            {
                parentMasses[i] = dependent.GetParentMz(i)[0];
                isoWidths[i] = dependent.GetIsolationWidth(i);
                maxIsoWidth = Math.Max(maxIsoWidth, dependent.GetIsolationWidth(i));
            }
            // Sorting the parent m/z values lets CeilIndex and FloorIndex find the range of
            // candidate scans for each peak.
            int[] order = ArrayUtils.Order(parentMasses);
            double[] orderedMasses = ArrayUtils.SubArray(parentMasses, order);
            // Row 0 holds the scan numbers. Rows 1 and 2 hold the best survey peak index inside
            // and outside the tolerance, with -1 meaning no peak yet.
            int[,] bestIndices = new int[3, nd];
            for (int i = 0; i < nd; i++)
            {
                bestIndices[0, i] = dependent.GetScanNumber(i);
                bestIndices[1, i] = -1;
                bestIndices[2, i] = -1;
            }
            for (int i = 0; i < surveyPeaks.Count; i++)
            {
                // Candidates have a parent m/z within half the largest isolation width of the
                // peak. For a peak at 600.0 with a largest width of 2, that is [599, 601].
                int lowerMassBound = ArrayUtils.CeilIndex(orderedMasses, surveyPeaks.CenterMz[i] - maxIsoWidth / 2.0);
                int upperMassBound = ArrayUtils.FloorIndex(orderedMasses, surveyPeaks.CenterMz[i] + maxIsoWidth / 2.0);
                // No candidate scans in the window, or an empty range, so this peak is skipped.
                if (lowerMassBound == -1 || upperMassBound == -1 || lowerMassBound > upperMassBound)
                {
                    continue;
                }
                Peak peak = surveyPeaks.GetPeak(i);
                for (int j = lowerMassBound; j <= upperMassBound; j++)
                {
                    int ind = order[j];
                    double w = isoWidths[ind];
                    // Each candidate scan further requires the peak to lie within its own width w
                    // on either side of its parent m/z.
                    if (surveyPeaks.CenterMz[i] < parentMasses[ind] - w || surveyPeaks.CenterMz[i] > parentMasses[ind] + w)
                    {
                        continue;
                    }
                    // The peak qualifies only if its scan range covers the MS1 scan preceding this
                    // dependent scan.
                    int scanInd = survey.GetPreviousMs1IndForMs2Ind(ind);
                    double tol1 = tol.Delta(parentMasses[ind]);
                    // Row 1 if the m/z difference is within the tolerance, otherwise row 2.
                    int ki = Math.Abs(surveyPeaks.CenterMz[i] - parentMasses[ind]) <= tol1 ? 1 : 2;
                    if (peak.FirstScanIndex <= scanInd && peak.LastScanIndex >= scanInd)
                    {
                        // Replacement rules: a peak in an isotope cluster replaces one without.
                        // Otherwise, when the new peak has a cluster or neither peak has one, the
                        // more intense peak wins. A new peak without a cluster never replaces an
                        // old one that has a cluster. Ties keep the earlier peak.
                        if (bestIndices[ki, ind] != -1)
                        {
                            int oldIsoInd = surveyPeaks.IsotopeClusterIndices[bestIndices[ki, ind]];
                            int newIsoInd = surveyPeaks.IsotopeClusterIndices[i];
                            if (oldIsoInd == -1 && newIsoInd != -1)
                            {
                                bestIndices[ki, ind] = i;
                            }
                            else if (newIsoInd != -1 || (newIsoInd == -1 && oldIsoInd == -1))
                            {
                                float oldIntens = surveyPeaks.Intensities[bestIndices[ki, ind]];
                                float newIntens = surveyPeaks.Intensities[i];
                                if (newIntens > oldIntens)
                                {
                                    bestIndices[ki, ind] = i;
                                }
                            }
                        }
                        else
                        {
                            // The first qualifying peak fills the empty slot.
                            bestIndices[ki, ind] = i;
                        }
                    }
                }
            }
            // Inverts row 1 only: for each survey peak, lists the dependent scan indices whose
            // in-tolerance best peak it is. This scans all nd entries for every survey peak.
            List<int> temp = new List<int>();
            int[][] indexList = new int[surveyPeaks.Count][];
            for (int i = 0; i < surveyPeaks.Count; i++)
            {
                temp.Clear();
                for (int j = 0; j < nd; j++)
                {
                    if (bestIndices[1, j] == i)
                    {
                        temp.Add(j);
                    }
                }
                indexList[i] = temp.ToArray();
            }
            // Every entry of precList is left null, and the array has the same length as
            // indexList.
            byte[][] precList = new byte[indexList.Length][];
            surveyPeaks.SetMsmsPeakMatches(indexList, precList, survey);
            // After the matches are stored, Multiplets and IsotopeClusters return null until they
            // are set or read again. A garbage collection is then forced.
            surveyPeaks.Multiplets = null;
            surveyPeaks.IsotopeClusters = null;
            GC.Collect();
        }

        public LinearInterpolator IntensityCorrectionMz
        {
            // This layer applies no m/z intensity correction, so null is returned.
            get { return null; }
        }

        public LinearInterpolator IntensityCorrectionRt
        {
            // This layer applies no retention time intensity correction, so null is returned.
            get { return null; }
        }
    }
}
