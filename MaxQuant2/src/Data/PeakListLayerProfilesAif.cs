/*
 * Exports per-scan peak shapes and peak profiles of MS1 multiplets to tab-separated text files,
 * and builds Aif spectra by linking features of the Aif layer to MS1 multiplets. ProcessAifMsms
 * first builds candidate lists of Aif multiplets, isotope clusters and peaks (GetParentMultiplets,
 * GetParentIsotopeClusters, GetParentPeaks), which match an MS1 feature in mass within a ppm
 * window and in elution profile above a correlation threshold. For each MS1 multiplet it then
 * gathers matched Aif features through IterativeAif, assembles them with GetSpectrum and writes
 * text and binary outputs. Arrays such as calibration parameters, intensities, centers and times
 * are loaded lazily when still null. The GetPeakProfiles overloads chain from a multiplet to its
 * clusters to single centroids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Data;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Aif;
using MaxQuant2.Basic;
using MaxQuant2.Features;
using MaxQuant2.Search;
using Utils.Num;
using Rawfiles;
using MsLib.Data;
using MsLib.Mol;
using MsLib.Search;

namespace MaxQuant2.Data
{
    public partial class PeakListLayer
    {
        /// <summary>
        /// For every multiplet, isotope cluster, member peak and scan of that peak, finds the most
        /// intense MS1 centroid in the peak's m/z range for that scan and fits a Gaussian in log
        /// space to up to five points around it. It writes one row per scan; scans with too few
        /// centroids are skipped.
        /// </summary>
        public void WritePeakTemplateData(RawFileLayer rawFile)
        {
            // Holds up to 100 MS1 spectra keyed by scan index; neighbouring peaks share scans, so
            // a spectrum is read from the raw file only on a cache miss.
            Cache<int, Spectrum> ms1Spectra = new Cache<int, Spectrum> {MaxEntries = 100};
            StreamWriter f = new StreamWriter(basePath + ".peakTemplates.txt");
            for (int i = 0; i < MultipletCount; i++)
            {
                Multiplet multiplet = Multiplets[i];
                int[] aaComp = multiplet.AaCounts;
                int[] isoIndices = multiplet.IsotopeClusterIndices;
                int[] isoPatternStarts = multiplet.IsotopePatternStarts;
                for (int j = 0; j < isoIndices.Length; j++)
                {
                    IsotopeCluster isotopeCluster = IsotopeClusters[isoIndices[j]];
                    int[] peaks = isotopeCluster.Members;
                    for (int k = 0; k < peaks.Length; k++)
                    {
                        Peak peak = GetPeak(peaks[k]);
                        double monoisotopicMass = peak.CenterMass;
                        // Index l walks this peak's scans, and GetMinMz(l)/GetMaxMz(l) give the
                        // m/z bounds of the peak in that same scan.
                        int[] scanIndices = peak.ScanIndex;
                        for (int l = 0; l < scanIndices.Length; l++)
                        {
                            int scanIndex = scanIndices[l];
                            Spectrum ms1Scan;
                            if (!ms1Spectra.ContainsKey(scanIndex))
                            {
                                ms1Scan = rawFile.GetMs1Spectrum(scanIndex);
                                ms1Spectra.Add(scanIndex, ms1Scan);
                            }
                            else
                            {
                                ms1Scan = ms1Spectra[scanIndex];
                            }
                            double minMz = peak.GetMinMz(l);
                            double maxMz = peak.GetMaxMz(l);
                            int minPeakInd = ms1Scan.GetClosestIndex(minMz, false);
                            int maxPeakInd = ms1Scan.GetClosestIndex(maxMz, false);
                            // Index range minPeakInd..maxPeakInd holds diff+1 centroids, so a
                            // difference below 2 means at most two points, too few for the
                            // three-parameter shape below.
                            if (maxPeakInd - minPeakInd < 2)
                            {
                                continue;
                            }
                            // Linear scan for the position of the highest intensity within the
                            // range; ties keep the first, lower index.
                            int imax = minPeakInd;
                            float intmax = ms1Scan.GetIntensity(minPeakInd);
                            for (int m = minPeakInd + 1; m <= maxPeakInd; m++)
                            {
                                float inti = ms1Scan.GetIntensity(m);
                                if (inti > intmax)
                                {
                                    intmax = inti;
                                    imax = m;
                                }
                            }
                            // Window of two centroids on each side of the apex, clipped to the
                            // range; e.g. imax 10 with range 9..20 gives 9..12, four points.
                            const int windowWidth = 2;
                            int peakStart = Math.Max(imax - windowWidth, minPeakInd);
                            int peakEnd = Math.Min(imax + windowWidth, maxPeakInd);
                            // Clipping at a range edge can shrink the window, so the three-point
                            // minimum is checked again.
                            if (peakEnd - peakStart < 2)
                            {
                                continue;
                            }
                            double[] x = new double[peakEnd - peakStart + 1];
                            double[] y = new double[peakEnd - peakStart + 1];
                            for (int m = 0; m < x.Length; m++)
                            {
                                // x is the offset from the peak's CenterMass (despite the variable
                                // name) and y the natural log of intensity, so a Gaussian becomes
                                // a parabola.
                                x[m] = ms1Scan.GetMass(peakStart + m) - monoisotopicMass;
                                y[m] = Math.Log(ms1Scan.GetIntensity(peakStart + m));
                            }
                            double[] fitParam = {10.0, 20000};
                            // The delegate supplies basis functions 1 and x², so the fit models
                            // log intensity as c + b·x² with no linear term, i.e. a Gaussian
                            // centered on the peak's center mass; fitParam is read afterwards as
                            // [c, b].
                            NumUtils.LinFit2(x, y, fitParam, delegate(double x1, double[] a1)
                                {
                                    a1[0] = 1;
                                    a1[1] = x1*x1;
                                });
                            // For exp(-x²/(2σ²)) the x² coefficient is b = -1/(2σ²), hence σ =
                            // 1/√(2|b|); e.g. b = -20000 gives σ = 1/√40000 = 0.005.
                            double sigma = 1/Math.Sqrt(2*Math.Abs(fitParam[1]));
                            // Normalizes the points: x in units of σ and y relative to the fitted
                            // apex c, so an ideal Gaussian gives y = -x²/2 whatever the peak's
                            // width or height.
                            for (int m = 0; m < x.Length; m++)
                            {
                                x[m] = x[m]/sigma;
                                y[m] = y[m] - fitParam[0];
                            }
                            // The cluster's isotope pattern start plus the peak's position k in
                            // the cluster gives its isotope index; e.g. start -1 and k = 2 give 1.
                            int windowMin = isoPatternStarts[j] + k;
                            // Row layout: cluster position j in the multiplet, isotope index, peak
                            // intensity, center mass, intercept, sigma, then one column per amino
                            // acid count, the point count, and x/y pairs, so row length varies
                            // with the number of points.
                            f.Write(j + "\t" + windowMin + "\t" + peak.Intensity + "\t" + monoisotopicMass + "\t" + fitParam[0] + "\t" + sigma);
                            foreach (int aa in aaComp)
                                f.Write("\t" + aa);
                            f.Write("\t" + x.Length);
                            for (int m = 0; m < x.Length; m++)
                            {
                                f.Write("\t" + x[m] + "\t" + y[m]);
                            }
                            f.WriteLine();
                        }
                    }
                }
            }
            f.Close();
        }

        /// <summary>
        /// Forwards to the cluster-array overload, passing the spline calibration together with the
        /// multiplet's cluster indices, pattern starts and mass differences.
        /// </summary>
        public void GetPeakProfiles(Multiplet sc, double[,] mzCalibrationPar, CubicSpline[] mzCalibrationParSpline, RawFileLayer rawFile, out double[] mzs, out double[] masses, out double[] intensitis, out int[] isoInds, out int[] silInds, out double[] times, out int[] scanIndices)
        {
            GetPeakProfiles(sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, mzCalibrationParSpline, rawFile, out mzs, out masses, out intensitis, out isoInds, out silInds, out times, out scanIndices);
        }

        /// <summary>
        /// Writes a header and then one row per centroid of every multiplet, giving that centroid's
        /// monoisotope-equivalent mass and its deviation from the multiplet's calibrated mass.
        /// </summary>
        public void WritePeakProfiles(RawFileLayer rawFile)
        {
            // Loads calibration lazily so the later calls have parameters to work with.
            if (mzCalibrationParams == null)
            {
                ReadNormParams();
            }
            StreamWriter f = new StreamWriter(basePath + ".peakprofiles.txt");
            string s = "Cluster Index\tCluster Mass\tCharge\tCluster Retention Time\tm/z\tMass\tAbsolute Mass Deviation\tMass Deviation [ppm]\tIntensity\tiso index\tsil index\tScan Index\tRetention time";
            f.WriteLine(s);
            for (int i = 0; i < MultipletCount; i++)
            {
                Multiplet multiplet = GetMultiplet(i);
                double mmass = GetCalibratedMultipletMass(multiplet, mzCalibrationParams);
                int charge = GetMultipletCharge(multiplet);
                double ccRt = multiplet.RetentionTime;
                double[] mzs;
                double[] masses;
                double[] intensitis;
                int[] isoInds;
                int[] silInds;
                double[] times;
                int[] scanIndices;
                GetPeakProfiles(multiplet, rawFile, out mzs, out masses, out intensitis, out isoInds, out silInds, out times, out scanIndices);
                for (int j = 0; j < mzs.Length; j++)
                {
                    // Deviation in Da and ppm; e.g. mmass 1000 and a centroid mass of 1000.002
                    // give dm 0.002 and 2 ppm.
                    double dm = masses[j] - mmass;
                    double dmppm = (dm / mmass) * 1e6;
                    s = i + "\t" + mmass + "\t" + charge + "\t" + ccRt + "\t" + mzs[j] + "\t" + masses[j] + "\t" + dm + "\t" + dmppm + "\t" + intensitis[j] + "\t" + isoInds[j] + "\t" + silInds[j] + "\t" + scanIndices[j] + "\t" + times[j];
                    f.WriteLine(s);
                }
            }
            f.Close();
        }

        /// <summary>
        /// Loads calibration lazily if needed, then flattens the multiplet's clusters into parallel
        /// per-centroid arrays.
        /// </summary>
        public void GetPeakProfiles(Multiplet sc, RawFileLayer rawFile, out double[] mzs, out double[] masses, out double[] intensitis, out int[] isoInds, out int[] silInds, out double[] times, out int[] scanIndices)
        {
            if (mzCalibrationParams == null)
            {
                ReadNormParams();
            }
            GetPeakProfiles(sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, mzCalibrationParams, rawFile, out mzs, out masses, out intensitis, out isoInds, out silInds, out times, out scanIndices);
        }

        /// <summary>
        /// Concatenates the per-cluster profiles into parallel arrays whose index j refers to the
        /// same centroid in every output. isotopePatternStarts and massShifts are indexed by
        /// cluster position, so they need at least as many entries as isotopeClusterInds.
        /// </summary>
        public void GetPeakProfiles(int[] isotopeClusterInds, int[] isotopePatternStarts, double[] massShifts, CubicSpline[] mzCalibrationParSpline, RawFileLayer rawFile, out double[] mzs, out double[] masses, out double[] intensitis, out int[] isoInds, out int[] silInds, out double[] times, out int[] scanIndices)
        {
            List<double> mzsList = new List<double>();
            List<double> massesList = new List<double>();
            List<double> intensitiesList = new List<double>();
            List<int> isoIndsList = new List<int>();
            List<int> silIndsList = new List<int>();
            List<int> scanIndicesList = new List<int>();
            List<double> timesList = new List<double>();
            for (int i = 0; i < isotopeClusterInds.Length; i++)
            {
                double[] mzsTemp;
                double[] massesTemp;
                double[] intensitiesTemp;
                int[] isoIndsTemp;
                int[] scanIndicesTemp;
                double[] timesTemp;
                GetPeakProfiles(isotopeClusterInds[i], isotopePatternStarts[i], mzCalibrationParSpline, rawFile, out mzsTemp, out massesTemp, out intensitiesTemp, out isoIndsTemp, out timesTemp, out scanIndicesTemp);
                for (int j = 0; j < mzsTemp.Length; j++)
                {
                    mzsList.Add(mzsTemp[j]);
                    // Subtracting the cluster's mass shift maps every label state onto a common
                    // base mass.
                    massesList.Add(massesTemp[j] - massShifts[i]);
                    intensitiesList.Add(intensitiesTemp[j]);
                    isoIndsList.Add(isoIndsTemp[j]);
                    // The sil index is the position of the cluster within the multiplet, which
                    // tells the label states apart.
                    silIndsList.Add(i);
                    scanIndicesList.Add(scanIndicesTemp[j]);
                    timesList.Add(timesTemp[j]);
                }
            }
            mzs = mzsList.ToArray();
            masses = massesList.ToArray();
            intensitis = intensitiesList.ToArray();
            isoInds = isoIndsList.ToArray();
            silInds = silIndsList.ToArray();
            scanIndices = scanIndicesList.ToArray();
            times = timesList.ToArray();
        }

        /// <summary>
        /// Takes every centroid of every member peak in one isotope cluster and converts its
        /// recalibrated m/z into a neutral mass. That mass is then corrected to a
        /// monoisotope-equivalent value using the peak's isotope index.
        /// </summary>
        public void GetPeakProfiles(int isotopeClusterIndex, int isotopePatternStart, CubicSpline[] mzCalibrationParSpline, RawFileLayer rawFile, out double[] mzs, out double[] masses, out double[] intensitis, out int[] isoInds, out double[] times, out int[] scanIndices)
        {
            IsotopeCluster ic = GetIsotopeCluster(isotopeClusterIndex);
            int[] peaks = ic.Members;
            List<double> mzsList = new List<double>();
            List<double> massesList = new List<double>();
            List<double> intensitiesList = new List<double>();
            List<int> isoIndsList = new List<int>();
            List<int> scanIndicesList = new List<int>();
            List<double> timesList = new List<double>();
            int charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                // A negative isotope index marks peaks before the monoisotope, which are left out.
                if (i + isotopePatternStart < 0)
                    continue;
                int peak = peaks[i];
                Peak peak1 = GetPeak(peak);
                for (int j = 0; j < peak1.Count; j++)
                {
                    double inti;
                    double mz = peak1.GetRecalibratedMzAt(mzCalibrationParSpline, j, out inti);
                    // Neutral mass from m/z and charge; e.g. m/z 500.5 at charge 2 gives (500.5 -
                    // 1.00728)·2 ≈ 998.985.
                    double mmass = (mz - MolUtil.MassProton) * charge;
                    // Removes the average mass offset of isotope i + isotopePatternStart, so peaks
                    // of all isotopes can be compared at monoisotopic mass.
                    double dmmass = mmass - MolUtil.GetAverageDifferenceToMonoisotope(mmass, i + isotopePatternStart);
                    mzsList.Add(mz);
                    massesList.Add(dmmass);
                    intensitiesList.Add(inti);
                    isoIndsList.Add(i + isotopePatternStart);
                    int scanInd = peak1.GetScanIndex(j);
                    scanIndicesList.Add(scanInd);
                    timesList.Add(rawFile.GetMs1Time(scanInd));
                }
            }
            mzs = mzsList.ToArray();
            masses = massesList.ToArray();
            intensitis = intensitiesList.ToArray();
            isoInds = isoIndsList.ToArray();
            scanIndices = scanIndicesList.ToArray();
            times = timesList.ToArray();
        }

        /// <summary>
        /// Loads intensities lazily if needed. Returns the position within the cluster's Members
        /// array of its most intense peak, not a global peak index.
        /// </summary>
        public int GetMostIntensePeakIndexOfIsotopeCluster(int ind)
        {
            if (Intensities == null)
            {
                ReadIntensities();
            }
            IsotopeCluster ic = GetIsotopeCluster(ind);
            float[] intens = ArrayUtils.SubArray(Intensities, ic.Members);
            return ArrayUtils.MaxInd(intens);
        }

        /// <summary>
        /// Same as the MS1 version, but reads the Aif intensities and clusters; the result is again
        /// a position within Members.
        /// </summary>
        public int GetMostIntensePeakIndexOfIsotopeClusterAif(int ind)
        {
            if (IntensitiesAif == null)
            {
                ReadIntensitiesAif();
            }
            IsotopeCluster ic = GetIsotopeClusterAif(ind);
            float[] intens = ArrayUtils.SubArray(IntensitiesAif, ic.Members);
            return ArrayUtils.MaxInd(intens);
        }

        /// <summary>
        /// Same as the MS1 version, but reads the Sim intensities and clusters.
        /// </summary>
        public int GetMostIntensePeakIndexOfIsotopeClusterSim(int ind)
        {
            if (IntensitiesSim == null)
            {
                ReadIntensitiesSim();
            }
            IsotopeCluster ic = GetIsotopeClusterSim(ind);
            float[] intens = ArrayUtils.SubArray(IntensitiesSim, ic.Members);
            return ArrayUtils.MaxInd(intens);
        }

        /// <summary>
        /// Builds one Aif spectrum per MS1 multiplet and writes it to a text peak list sorted by
        /// mass and to a binary file with offsets. Along the way it records, for each Aif peak, the
        /// multiplet it was assigned to. corr is the correlation threshold handed to IterativeAif,
        /// while the candidate searches use a fixed 0.55.
        /// </summary>
        public void ProcessAifMsms(bool firstSearch, RawFileLayer rawFile, RunLayer run, MaxQuantParams mqpar, GroupParams param1, double corr, int tx)
        {
            char[] aas = AminoAcid.GetSingleLetters(param1.GetAllAas());
            // Maps MS2 scan indices to MS1 scan indices, so Aif elution profiles can be placed on
            // the MS1 scan axis before correlating.
            int[] correspondingMs1Ind = rawFile.GetMs2IndToMs1Ind(0);
            IPeakListLayer plFirst = new PeakListFullScan(this, rawFile);
            IPeakListLayer plSec = new PeakListAif(this, rawFile);
            int[] parMultInds = GetParentMultiplets(plFirst, plSec, correspondingMs1Ind, 0.55, param1.msInstrument.CentroidMatchPpm);
            int[] parIcInds = GetParentIsotopeClusters(plFirst, plSec, correspondingMs1Ind, 0.55, param1.msInstrument.CentroidMatchPpm);
            int[] parPeakInds = GetParentPeaks(correspondingMs1Ind, 0.55, param1.msInstrument.CentroidMatchPpm);
            // Per Aif isotope cluster retention time range, taken from its member peaks and passed
            // to GetIsoInds.
            float[] minTimes = new float[IsotopeClusterCountAif];
            float[] maxTimes = new float[IsotopeClusterCountAif];
            for (int i = 0; i < IsotopeClusterCountAif; i++)
            {
                CalcIsoFullRtMinMax(i, out minTimes[i], out maxTimes[i]);
            }

            // Output paths: a text peak list, search parameters, and a binary spectrum file.
            // indPath is passed to MsmsDataAif along with the offsets collected in memory.
            string aplPath = basePath + ".full.apl";
            string aparPath = basePath + ".full.apar";
            string alpPath = basePath + ".full.aplbin";
            string indPath = basePath + ".full.aplind";
            SearchEngineParams param = param1.GetAifSearchEngineParams(firstSearch, mqpar);
            param.SetForAllIonFragmentation(mqpar.aifMsmsTol, "ppm", tx);
            param.Write(aparPath);
            StreamWriter apl = new StreamWriter(aplPath);
            BinaryWriter br = FileUtils.GetBinaryWriter(alpPath);
            List<long> indice = new List<long>();
            // -1 marks Aif peaks without a parent multiplet. A later multiplet that claims the
            // same peak overwrites the earlier assignment.
            aifParentMultipletInds = new int[PeakCountAif];
            for (int i = 0; i < aifParentMultipletInds.Length; i++)
            {
                aifParentMultipletInds[i] = -1;
            }
            for (int n = 0; n < Multiplets.Length; n++)
            {
                double mmass = GetCalibratedMultipletMass(n);
                int charge = GetMultipletCharge(n);
                Multiplet sc = GetMultiplet(n);
                int[] aaCounts = sc.AaCounts;
                // Builds a formula string from one-letter codes and counts joined by ";"; e.g.
                // letters K, R with counts 1, 0 give "K1;R0".
                string[] formu = new string[aaCounts.Length];
                for (int m = 0; m < formu.Length; m++)
                {
                    formu[m] = aas[m].ToString() + aaCounts[m];
                }
                string formula = StringUtils.Concat(";", formu);
                int labelItem;
                // The multiplet's MS1 elution profile and its label item are the reference that
                // Aif features are correlated against.
                float[] profs = ChargePairDetection.CalcMultipletProfile(sc, out labelItem, IsotopeClusters, plFirst, Intensities);
                int[][] dummy;
                float[] dummy2;
                float[] isoCorrs;
                float[] peakCorrs;
                // Matched Aif multiplets; their correlations come back in dummy2 and are later
                // passed to GetSpectrum as silCorrs.
                int[] silInds = IterativeAif.GetSilInds(plSec, parMultInds, charge, sc, aaCounts, mmass, plSec, correspondingMs1Ind, profs, labelItem, corr, out dummy, out dummy2, mqpar.aifMinMass, null, float.NaN, ms1Rt, true);
                foreach (int silInd in silInds)
                {
                    foreach (int isotopeClusterInd in GetMultipletAif(silInd).IsotopeClusterIndices)
                    {
                        foreach (int isotopePeakInd in GetIsotopeClusterAif(isotopeClusterInd).Members)
                        {
                            aifParentMultipletInds[isotopePeakInd] = n;
                        }
                    }
                }
                // Aif isotope clusters matched to this multiplet, with their correlations in
                // isoCorrs; their member peaks are then assigned to multiplet n.
                int[] isoInds = IterativeAif.GetIsoInds(plSec, parIcInds, charge, sc, mmass, plSec, correspondingMs1Ind, profs, labelItem, corr, minTimes, maxTimes, out isoCorrs, mqpar.aifMinMass, null, float.NaN, ms1Rt, true);
                foreach (int isotopeClusterInd in isoInds)
                {
                    foreach (int isotopePeakInd in GetIsotopeClusterAif(isotopeClusterInd).Members)
                    {
                        aifParentMultipletInds[isotopePeakInd] = n;
                    }
                }
                // Single Aif peaks matched to this multiplet, with correlations in peakCorrs.
                int[] peakInds = IterativeAif.GetPeakInds(plSec, parPeakInds, sc, mmass, correspondingMs1Ind, profs, labelItem, corr, out peakCorrs, mqpar.aifMinMass, null, float.NaN, ms1Rt, true);
                foreach (int peakInd in peakInds)
                {
                    aifParentMultipletInds[peakInd] = n;
                }
                AifSpectrum spec = GetSpectrum(mqpar, silInds, isoInds, peakInds, dummy2, isoCorrs, peakCorrs, aas, param1.multiplicity);
                // Singly charged m/z of the precursor; e.g. mass 2000 at charge 2 gives 1000 +
                // 1.00728.
                double singlyPepMass = mmass / charge + MolUtil.MassProton;
                string title1 = "RawFile: " + run.RawFileName + " Index: " + n + " _multi_";
                AifMs1Multi.WriteBlockAif(apl, singlyPepMass, charge, title1, spec, formula, mqpar.aifMinMass);
                // The offset is taken before writing, so entry n in the index points at the start
                // of multiplet n's binary block.
                indice.Add(br.BaseStream.Position);
                // Block layout: entry count, then for each entry mass, intensity, multiplet state,
                // weight, amino acid string (empty when null, as BinaryWriter cannot write a null
                // string) and correlation.
                br.Write(spec.Count);
                for (int m = 0; m < spec.Count; m++)
                {
                    br.Write(spec.GetMass(m));
                    br.Write(spec.GetIntensity(m));
                    br.Write(spec.GetMultipletState(m));
                    br.Write(spec.GetWeight(m));
                    br.Write(spec.GetAacounts(m) ?? "");
                    br.Write(spec.GetCorrelation(m));
                }
            }
            br.Close();
            apl.Close();
            // Both writers are closed before the parent assignments are written, the binary data
            // is registered and the peak list is sorted.
            WriteAifParent();
            run.MsmsDataAif = new MsmsDataAif(alpPath, indPath, indice.ToArray());
            // Sorts the peak list into a temporary file, then replaces the original with it.
            AplParser.SortByMass(aplPath, aplPath + "_");
            File.Delete(aplPath);
            File.Move(aplPath + "_", aplPath);
        }

        /// <summary>
        /// Merges three kinds of Aif entries into one spectrum: multiplets, isotope clusters and
        /// single peaks. Each gets its own weight and classification. The entries are sorted by
        /// mass, made non-redundant within the Aif MS/MS tolerance and trimmed with TopX. silCorrs,
        /// isoCorrs and peakCorrs must match their index lists position by position.
        /// </summary>
        private AifSpectrum GetSpectrum(MaxQuantParams ap, IList<int> silInds, IList<int> isoInds, IList<int> peakInds, IList<float> silCorrs, IList<float> isoCorrs, IList<float> peakCorrs, IList<char> aas, byte multiplicity)
        {
            List<double> masses = new List<double>();
            List<float> intensities = new List<float>();
            List<int> classification = new List<int>();
            List<int> weights = new List<int>();
            List<string> aaCounts = new List<string>();
            List<float> correlations = new List<float>();
            List<bool> isMs1 = new List<bool>();
            List<int> isoState = new List<int>();

            for (int i = 0; i < silInds.Count; i++)
            {
                int ind = silInds[i];
                Multiplet multiplet = GetMultipletAif(ind);
                // With multiplicity 1 a multiplet has a single label state, so it yields one entry
                // carrying the isotope weight and classification -1.
                if (multiplicity == 1)
                {
                    // Adding a proton to the neutral calibrated mass gives the singly charged m/z.
                    double mass = GetCalibratedMultipletMassAif(ind) + MolUtil.MassProton;
                    float intensity = multiplet.Intensities[0];
                    masses.Add(mass);
                    intensities.Add(intensity);
                    weights.Add(ap.aifIsoWeight);
                    classification.Add(-1);
                    aaCounts.Add(null);
                    correlations.Add(silCorrs[i]);
                    isMs1.Add(true);
                    isoState.Add(0);
                }
                else
                {
                    int[] aaCount = multiplet.AaCounts;
                    double mass = GetCalibratedMultipletMassAif(ind) + MolUtil.MassProton;
                    float[] inti = multiplet.Intensities;
                    double[] massDiff = multiplet.MassDiffs;
                    string[] combinedForm = new string[aaCount.Length];
                    for (int k = 0; k < combinedForm.Length; k++)
                    {
                        combinedForm[k] = aas[k] + aaCount[k].ToString();
                    }
                    string form = StringUtils.Concat(";", combinedForm);
                    // One entry per label state, shifted by that state's mass difference and
                    // tagged with k as its classification; e.g. mass 500 with differences [0,
                    // 8.014] gives 500 and 508.014.
                    for (int k = 0; k < massDiff.Length; k++)
                    {
                        masses.Add(mass + massDiff[k]);
                        intensities.Add(inti[k]);
                        weights.Add(ap.aifSilWeight);
                        classification.Add(k);
                        aaCounts.Add(form);
                        correlations.Add(silCorrs[i]);
                        isMs1.Add(true);
                        isoState.Add(0);
                    }
                }
            }
            for (int i = 0; i < isoInds.Count; i++)
            {
                int ind = isoInds[i];
                IsotopeCluster isotopeCluster = GetIsotopeClusterAif(ind);
                // The cluster's mass estimate plus a proton, again as a singly charged value.
                double mass = GetMassEstimateAif(ind) + MolUtil.MassProton;
                float intensity = isotopeCluster.Intensity;
                masses.Add(mass);
                intensities.Add(intensity);
                weights.Add(ap.aifIsoWeight);
                classification.Add(-1);
                aaCounts.Add(null);
                correlations.Add(isoCorrs[i]);
                isMs1.Add(true);
                isoState.Add(0);
            }
            for (int i = 0; i < peakInds.Count; i++)
            {
                int ind = peakInds[i];
                int minInd;
                // Loads calibration lazily; it is needed only when single peaks are present.
                if (mzCalibrationParams == null)
                {
                    ReadNormParams();
                }
                // The peak's calibrated m/z is used unchanged, and isMs1 is false for these
                // entries, unlike multiplet and cluster entries.
                double mz = GetMzAif(ind, mzCalibrationParams, out minInd);
                float intensity = IntensitiesAif[ind];
                masses.Add(mz);
                intensities.Add(intensity);
                weights.Add(1);
                classification.Add(-1);
                aaCounts.Add(null);
                correlations.Add(peakCorrs[i]);
                isMs1.Add(false);
                isoState.Add(0);
            }

            // One ordering permutation is applied to every parallel list, so that entries stay
            // aligned after sorting by mass.
            double[] masses2 = masses.ToArray(); //sorting by masses
            int[] inds = ArrayUtils.Order(masses2);
            masses2 = ArrayUtils.SubArray(masses2, inds);
            float[] intensities2 = ArrayUtils.SubArray(intensities.ToArray(), inds);
            int[] classification2 = ArrayUtils.SubArray(classification.ToArray(), inds);
            int[] weights2 = ArrayUtils.SubArray(weights.ToArray(), inds);
            string[] aaCounts2 = ArrayUtils.SubArray(aaCounts.ToArray(), inds);
            float[] correlations2 = ArrayUtils.SubArray(correlations.ToArray(), inds);
            bool[] isMs12 = ArrayUtils.SubArray(isMs1.ToArray(), inds);
            int[] isoStates2 = ArrayUtils.SubArray(isoState.ToArray(), inds);

            AifSpectrum sp = new AifSpectrum(masses2, intensities2, classification2, weights2, aaCounts2, correlations2, isMs12, isoStates2);
            sp.RemoveRedundancies(ap.aifMsmsTol);
            sp = sp.TopX(ap.aifTopx, 100);
            return sp;
        }

        /// <summary>
        /// Retention time span of an Aif isotope cluster, from its member peaks' min and max times;
        /// with no members it returns float.MaxValue and float.MinValue.
        /// </summary>
        internal void CalcIsoFullRtMinMax(int i, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            IsotopeCluster ic = GetIsotopeClusterAif(i);
            int[] peaks = ic.Members;
            for (int j = 0; j < peaks.Length; j++)
            {
                int peak = peaks[j];
                if (MinTimesAif[peak] < min)
                    min = MinTimesAif[peak];
                if (MaxTimesAif[peak] > max)
                    max = MaxTimesAif[peak];
            }
        }

        /// <summary>
        /// Returns Aif isotope cluster indices that have at least one MS1 cluster of equal charge
        /// within ±matchPpm of their mass whose elution profile correlates above corrThresh. The
        /// first such match is enough.
        /// </summary>
        internal int[] GetParentIsotopeClusters(IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] ms2IndToMs1Ind, double corrThresh, double matchPpm)
        {
            if (IsotopeClusters == null)
            {
                ReadIsotopeClusters();
            }
            if (IsotopeClustersAif == null)
            {
                ReadIsotopeClustersAif();
            }
            // MS1 cluster masses are sorted so the ppm window can be found by bracketing; inds
            // maps sorted positions back to cluster indices.
            double[] masses = new double[IsotopeClusters.Length];
            for (int i = 0; i < IsotopeClusters.Length; i++)
            {
                masses[i] = GetMassEstimate(i);
            }
            int[] inds = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, inds);
            List<int> selected = new List<int>();
            for (int i = 0; i < IsotopeClustersAif.Length; i++)
            {
                IsotopeCluster ic = GetIsotopeClusterAif(i);
                double mass = GetMassEstimateAif(i);
                int charge = ic.Charge;
                // Window of ±matchPpm·1e-6·mass, e.g. ±0.01 at mass 1000 and 10 ppm. If either
                // bracketing index is -1, the cluster is skipped.
                int minInd = ArrayUtils.CeilIndex(masses, mass - matchPpm*1e-6*mass);
                int maxInd = ArrayUtils.FloorIndex(masses, mass + matchPpm*1e-6*mass);
                if (minInd == -1 || maxInd == -1)
                    continue;
                for (int j = minInd; j <= maxInd; j++)
                {
                    IsotopeCluster parIc = GetIsotopeCluster(inds[j]);
                    int charge2 = parIc.Charge;
                    if (charge != charge2)
                        continue;
                    int labelItem;
                    float[] profile = LabelAssembly.CalcIsotopeClusterProfile(ic, out labelItem, peakListFrag, true);
                    // The Aif profile's label item is an MS2 scan index; it is converted to the
                    // MS1 axis so both profiles line up when correlated.
                    labelItem = Convert(ms2IndToMs1Ind, labelItem);
                    int labelItem2;
                    float[] profile2 = LabelAssembly.CalcIsotopeClusterProfile(parIc, out labelItem2, peakList, true);
                    double corr = LabelAssembly.Correlate(profile, labelItem, profile2, labelItem2);
                    if (corr > corrThresh)
                    {
                        selected.Add(i);
                        break;
                    }
                }
            }
            return selected.ToArray();
        }

        /// <summary>
        /// Converts an MS2 scan index to an MS1 index. Negative values pass through unchanged, and
        /// indices past the end map one beyond the last entry; e.g. map [0,2,4] gives 2 for 1 and 5
        /// for 5.
        /// </summary>
        public static int Convert(int[] ms2IndToMs1Ind, int ms2Ind)
        {
            if (ms2Ind < 0)
                return ms2Ind;
            if (ms2Ind >= ms2IndToMs1Ind.Length)
                return ms2IndToMs1Ind[ms2IndToMs1Ind.Length-1]+1;
            return ms2IndToMs1Ind[ms2Ind];
        }

        /// <summary>
        /// Returns Aif peak indices whose m/z lies within ±matchPpm of an MS1 peak that overlaps in
        /// time and whose elution profile correlates above corrThresh. CenterMz is bracketed
        /// without sorting and j is used directly as a peak index, so it must already be in
        /// ascending order.
        /// </summary>
        internal int[] GetParentPeaks(int[] ms2IndToMs1Ind, double corrThresh, double matchPpm)
        {
            if (CenterMz == null)
            {
                ReadCenterMz();
            }
            if (CenterMzAif == null)
            {
                ReadCenterMzAif();
            }
            if (MinTimes == null)
            {
                ReadMinTimes();
            }
            if (MaxTimes == null)
            {
                ReadMaxTimes();
            }

            if (MinTimesAif == null)
            {
                ReadMinTimesAif();
            }
            if (MaxTimesAif == null)
            {
                ReadMaxTimesAif();
            }
            double[] masses = CenterMz;
            List<int> selected = new List<int>();
            for (int i = 0; i < CenterMzAif.Length; i++)
            {
                Peak peak = GetPeakAif(i);
                double mass = CenterMzAif[i];
                int minInd = ArrayUtils.CeilIndex(masses, mass - matchPpm * 1e-6 * mass);
                int maxInd = ArrayUtils.FloorIndex(masses, mass + matchPpm * 1e-6 * mass);
                if (minInd == -1 || maxInd == -1)
                    continue;
                for (int j = minInd; j <= maxInd; j++)
                {
                    // MS1 peaks whose time range does not overlap the Aif peak's range are skipped
                    // before the costlier profile correlation.
                    if (MinTimesAif[i] > MaxTimes[j])
                        continue;
                    if (MaxTimesAif[i] < MinTimes[j])
                        continue;
                    Peak peak2 = GetPeak(j);
                    int labelItem;
                    float[] profile = LabelAssembly.CalcPeakProfile(peak, out labelItem, true);
                    labelItem = Convert(ms2IndToMs1Ind, labelItem);
                    int labelItem2;
                    float[] profile2 = LabelAssembly.CalcPeakProfile(peak2, out labelItem2, true);
                    double corr = LabelAssembly.Correlate(profile, labelItem, profile2, labelItem2);
                    if (corr > corrThresh)
                    {
                        selected.Add(i);
                        break;
                    }
                }
            }
            return selected.ToArray();
        }

        /// <summary>
        /// Returns Aif multiplet indices matched by calibrated mass within ±matchPpm and by profile
        /// correlation above corrThresh to some MS1 multiplet. An MS1 multiplet whose charge is
        /// lower than the Aif charge is skipped, so equal or higher MS1 charge is accepted.
        /// </summary>
        internal int[] GetParentMultiplets(IPeakListLayer peakList, IPeakListLayer peakListFrag, int[] ms2IndToMs1Ind, double corrThresh, double matchPpm)
        {
            double[] masses = new double[Multiplets.Length];
            for (int i = 0; i < Multiplets.Length; i++)
            {
                masses[i] = GetCalibratedMultipletMass(i);
            }
            int[] inds = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, inds);
            List<int> selected = new List<int>();
            for (int i = 0; i < MultipletsAif.Length; i++)
            {
                Multiplet multiplet = GetMultipletAif(i);
                double mass = GetCalibratedMultipletMassAif(i);
                int charge = GetMultipletChargeAif(i);
                int minInd = ArrayUtils.CeilIndex(masses, mass - matchPpm * 1e-6 * mass);
                int maxInd = ArrayUtils.FloorIndex(masses, mass + matchPpm * 1e-6 * mass);
                if (minInd == -1 || maxInd == -1)
                    continue;
                for (int j = minInd; j <= maxInd; j++)
                {
                    Multiplet multiplet2 = GetMultiplet(inds[j]);
                    int charge2 = GetMultipletCharge(inds[j]);
                    if (charge > charge2)
                        continue;
                    int labelItem;
                    // Profiles are built from each layer's own clusters, peak list and
                    // intensities; only the Aif label item is converted to the MS1 axis.
                    float[] profile = ChargePairDetection.CalcMultipletProfile(multiplet, out labelItem, IsotopeClustersAif, peakListFrag, IntensitiesAif);
                    labelItem = Convert(ms2IndToMs1Ind, labelItem);
                    int labelItem2;
                    float[] profile2 = ChargePairDetection.CalcMultipletProfile(multiplet2, out labelItem2, IsotopeClusters, peakList, Intensities);
                    double corr = LabelAssembly.Correlate(profile, labelItem, profile2, labelItem2);
                    if (corr > corrThresh)
                    {
                        selected.Add(i);
                        break;
                    }
                }
            }
            return selected.ToArray();
        }
    }
}
