using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Util;
using MaxQuant2.Data;
using MaxQuant2.Instrument;
using MsLib.Data;
using MsLib.Enums;
using Rawfiles;

namespace MaxQuant2.Features
{
    /// <summary>
    /// Finds the centroids of spectra and joins the centroids of one ion in consecutive scans
    /// into peaks.
    /// </summary>
    public static class PeakDetection
    {
        /// <summary>
        /// Detects the peaks of the full scans, the SIM scans, the all-ion scans (for all-ion
        /// fragmentation runs) and the MS/MS 3D and pseudo-MS3 scans of a run layer, writes them
        /// to the peak files of its peak list and sets the peak list's index data. Centroids of
        /// consecutive scans join one peak when their m/z differ by at most matchPpm; with
        /// slicePeaks a peak is cut at every valley deeper than the valley factor.
        /// </summary>
        public static PeakListLayer DetectPeaks(RunLayer run, LcmsRunType lcmsRunType, RawFileLayer rawFile, string basePath,
            string baseFolder, bool slicePeaks, double matchPpm, double valleyFactor, MsInstrument instrument, double minTime,
            double maxTime, bool debug)
        {
            PeakListLayer pl = run.PeakListLayer;
            Directory.CreateDirectory(baseFolder);
            string dataPath = pl.basePath + ".peaks";
            Detect(new RawFileFullScan(rawFile), dataPath, slicePeaks, matchPpm, valleyFactor, instrument, minTime, maxTime,
                out double[] cmz, out float[] ints, out float[] minT, out float[] maxT, out long[] pos, out pl.tmpTimes);
            pl.SetIndexData(cmz, ints, minT, maxT, pos);
            Detect(new RawFileSim(rawFile), dataPath + "sim", slicePeaks, matchPpm, valleyFactor, instrument, minTime, maxTime,
                out cmz, out ints, out minT, out maxT, out pos, out pl.tmpTimesSim);
            pl.SetIndexDataSim(cmz, ints, minT, maxT, pos);
            if (lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                Detect(new RawFileAif(rawFile), dataPath + "full", slicePeaks, matchPpm, valleyFactor, instrument, minTime,
                    maxTime, out cmz, out ints, out minT, out maxT, out pos, out pl.tmpTimesAif);
                pl.SetIndexDataAif(cmz, ints, minT, maxT, pos);
            }
            Detect(new RawFileMsms3D(rawFile), pl.msms3D.dataPath, slicePeaks, matchPpm, valleyFactor, instrument, minTime,
                maxTime, out cmz, out ints, out minT, out maxT, out pos, out pl.tmpTimesMsms3D);
            pl.msms3D.SetIndexData(cmz, ints, minT, maxT, pos);
            Detect(new RawFilePseudoMs3Full(rawFile), pl.pseudoMs3Full.dataPath, slicePeaks, matchPpm, valleyFactor, instrument,
                minTime, maxTime, out cmz, out ints, out minT, out maxT, out pos, out pl.tmpTimesPseudoMs3Full);
            pl.pseudoMs3Full.SetIndexData(cmz, ints, minT, maxT, pos);
            if (debug)
            {
                Logger.Debug(typeof(PeakDetection).Name, pl.PeakCount + " peaks in " + basePath);
            }
            return pl;
        }

        private class OpenPeak
        {
            public readonly List<int> scans = new List<int>();
            public readonly List<double> mzs = new List<double>();
            public readonly List<double> widths = new List<double>();
            public readonly List<float> intensities = new List<float>();
        }

        /// <summary>
        /// Detects the peaks of one kind of scans, writes them one after the other to the data
        /// file (and its copy for label assembly) and returns, for each peak, its m/z, intensity, time range, file position and
        /// apex time.
        /// </summary>
        private static void Detect(IRawFileLayer scans, string dataPath, bool slicePeaks, double matchPpm,
            double valleyFactor, MsInstrument instrument, double minTime, double maxTime, out double[] centerMz,
            out float[] intensities, out float[] minTimes, out float[] maxTimes, out long[] filePos, out float[] apexTimes)
        {
            var finished = new List<OpenPeak>();
            var open = new List<OpenPeak>();
            int count = scans.Count;
            for (int s = 0; s < count; s++)
            {
                float time = scans.GetTime(s);
                if ((!double.IsNaN(minTime) && time < minTime) || (!double.IsNaN(maxTime) && time > maxTime))
                {
                    continue;
                }
                Spectrum spectrum = scans.GetSpectrum(s);
                double[] mz;
                float[] ints;
                var widths = new List<float>();
                if (scans.GetSignalType(s) == SignalType.Profile)
                {
                    DetectPeaks(instrument, spectrum, 3, CentroidPosition.gaussian, out mz, out ints, widths);
                }
                else
                {
                    mz = Enumerable.Range(0, spectrum.Count).Select(spectrum.GetMass).ToArray();
                    ints = Enumerable.Range(0, spectrum.Count).Select(spectrum.GetIntensity).ToArray();
                    widths.AddRange(mz.Select(m => (float)(2 * m * matchPpm * 1e-6)));
                }
                var extended = new HashSet<OpenPeak>();
                // The open peaks ordered by their last m/z, so that the candidates of a centroid
                // are found by binary search.
                OpenPeak[] sorted = open.OrderBy(p => p.mzs[p.mzs.Count - 1]).ToArray();
                double[] lastMz = sorted.Select(p => p.mzs[p.mzs.Count - 1]).ToArray();
                for (int i = 0; i < mz.Length; i++)
                {
                    if (!(ints[i] > 0))
                    {
                        continue;
                    }
                    OpenPeak best = null;
                    double bestDiff = double.MaxValue;
                    double tol = mz[i] * matchPpm * 1e-6;
                    int k = Array.BinarySearch(lastMz, mz[i] - tol);
                    for (k = k < 0 ? ~k : k; k < lastMz.Length && lastMz[k] <= mz[i] + tol; k++)
                    {
                        double diff = Math.Abs(mz[i] - lastMz[k]);
                        if (!extended.Contains(sorted[k]) && diff < bestDiff)
                        {
                            best = sorted[k];
                            bestDiff = diff;
                        }
                    }
                    if (best == null)
                    {
                        best = new OpenPeak();
                        open.Add(best);
                    }
                    best.scans.Add(s);
                    best.mzs.Add(mz[i]);
                    best.widths.Add(widths[i]);
                    best.intensities.Add(ints[i]);
                    extended.Add(best);
                }
                // Peaks not continued within the allowed number of missing scans are finished.
                foreach (OpenPeak p in open.Where(p => s - p.scans[p.scans.Count - 1] > scans.MissingScans).ToArray())
                {
                    open.Remove(p);
                    finished.Add(p);
                }
            }
            finished.AddRange(open);
            var peaks = new List<Peak>();
            foreach (OpenPeak p in finished)
            {
                foreach (int[] part in slicePeaks ? Slice(p.intensities, valleyFactor, instrument) : new[] { Enumerable.Range(0, p.scans.Count).ToArray() })
                {
                    if (part.Length < Math.Max(scans.MinPeaks, 1))
                    {
                        continue;
                    }
                    peaks.Add(new Peak(part.Select(j => p.scans[j]).ToArray(), part.Select(j => p.mzs[j]).ToArray(),
                        part.Select(j => p.mzs[j] - p.widths[j] / 2).ToArray(), part.Select(j => p.mzs[j] + p.widths[j] / 2).ToArray(),
                        part.Select(j => p.intensities[j]).ToArray(), (float)part.Select(j => p.widths[j]).Average()));
                }
            }
            peaks = peaks.OrderBy(p => p.CenterMass).ToList();
            int n = peaks.Count;
            centerMz = new double[n];
            intensities = new float[n];
            minTimes = new float[n];
            maxTimes = new float[n];
            filePos = new long[n];
            apexTimes = new float[n];
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(dataPath))
            {
                for (int i = 0; i < n; i++)
                {
                    Peak p = peaks[i];
                    centerMz[i] = p.CenterMass;
                    intensities[i] = p.Intensity;
                    minTimes[i] = scans.GetTime(p.FirstScanIndex);
                    maxTimes[i] = scans.GetTime(p.LastScanIndex);
                    apexTimes[i] = scans.GetTime(p.GetMaxIntensityScanIndex());
                    filePos[i] = writer.BaseStream.Position;
                    p.Write(writer);
                }
            }
            // Label assembly reads the records, in peak order, from a copy of its own (the data
            // path with "_t2" appended), beside the file the peak list keeps open.
            File.Copy(dataPath, dataPath + "_t2", true);
        }

        /// <summary>
        /// The parts of an intensity profile between its valleys: a local minimum of the smoothed
        /// profile is a valley where the smaller of the maxima on both sides exceeds it by more than
        /// the valley factor.
        /// </summary>
        private static int[][] Slice(IList<float> profile, double valleyFactor, MsInstrument instrument)
        {
            float[] smooth = profile.Count > 2 ? instrument.SmoothIntensityProfile(profile.ToArray()) : profile.ToArray();
            var cuts = new List<int> { 0 };
            for (int i = 1; i < smooth.Length - 1; i++)
            {
                if (!(smooth[i] <= smooth[i - 1] && smooth[i] <= smooth[i + 1]))
                {
                    continue;
                }
                float left = smooth.Skip(cuts[cuts.Count - 1]).Take(i - cuts[cuts.Count - 1]).Max();
                float right = smooth.Skip(i + 1).Max();
                if (Math.Min(left, right) > valleyFactor * smooth[i])
                {
                    cuts.Add(i + 1);
                }
            }
            cuts.Add(smooth.Length);
            var parts = new List<int[]>();
            for (int i = 0; i < cuts.Count - 1; i++)
            {
                parts.Add(Enumerable.Range(cuts[i], cuts[i + 1] - cuts[i]).ToArray());
            }
            return parts.ToArray();
        }

        /// <summary>
        /// The centroids of a profile spectrum: one for each local maximum, spanning the points
        /// down to the minima on both sides. Its intensity is the sum over those points; its m/z
        /// is the top of a Gaussian through the maximum and its two neighbours, or the
        /// intensity-weighted mean of up to npoints points on each side of the maximum. The m/z
        /// width of each centroid is added to widths where given.
        /// </summary>
        public static void DetectPeaks(MsInstrument instrument, Spectrum spectrum, int npoints, CentroidPosition position,
            out double[] masses, out float[] intensities, List<float> widths)
        {
            var mzList = new List<double>();
            var intList = new List<float>();
            int n = spectrum.Count;
            for (int i = 0; i < n; i++)
            {
                float y = spectrum.GetIntensity(i);
                if (!(y > 0) || (i > 0 && spectrum.GetIntensity(i - 1) > y) || (i < n - 1 && spectrum.GetIntensity(i + 1) >= y))
                {
                    continue;
                }
                int l = i;
                while (l > 0 && spectrum.GetIntensity(l - 1) > 0 && spectrum.GetIntensity(l - 1) < spectrum.GetIntensity(l))
                {
                    l--;
                }
                int r = i;
                while (r < n - 1 && spectrum.GetIntensity(r + 1) > 0 && spectrum.GetIntensity(r + 1) < spectrum.GetIntensity(r))
                {
                    r++;
                }
                double sum = 0;
                for (int j = l; j <= r; j++)
                {
                    sum += spectrum.GetIntensity(j);
                }
                mzList.Add(position == CentroidPosition.gaussian && i > l && i < r
                    ? GaussianTop(spectrum, i)
                    : WeightedMean(spectrum, Math.Max(l, i - npoints), Math.Min(r, i + npoints)));
                intList.Add((float)sum);
                if (widths != null)
                {
                    widths.Add((float)(spectrum.GetMass(r) - spectrum.GetMass(l)));
                }
            }
            masses = mzList.ToArray();
            intensities = intList.ToArray();
        }

        /// <summary>
        /// The centroids of a profile spectrum as DetectPeaks gives them, with the m/z error of
        /// each (its width divided by the square root of its intensity), its width and the square
        /// root of its intensity.
        /// </summary>
        public static void DetectPeaksNormal(Spectrum spectrum, out double[] mz, out float[] intensities, out float[] mzErr,
            out float[] widths, out float[] sqrtIntensities, int npoints, CentroidPosition position, MsInstrument instrument)
        {
            var w = new List<float>();
            DetectPeaks(instrument, spectrum, npoints, position, out mz, out intensities, w);
            widths = w.ToArray();
            sqrtIntensities = intensities.Select(x => (float)Math.Sqrt(x)).ToArray();
            mzErr = new float[mz.Length];
            for (int i = 0; i < mz.Length; i++)
            {
                mzErr[i] = sqrtIntensities[i] > 0 ? widths[i] / sqrtIntensities[i] : widths[i];
            }
        }

        /// <summary>The top of the parabola through the logarithms of the intensities at i - 1, i and i + 1.</summary>
        public static double GaussianTop(Spectrum s, int i)
        {
            double x0 = s.GetMass(i - 1), x1 = s.GetMass(i), x2 = s.GetMass(i + 1);
            double y0 = Math.Log(s.GetIntensity(i - 1)), y1 = Math.Log(s.GetIntensity(i)), y2 = Math.Log(s.GetIntensity(i + 1));
            double d = (x0 - x1) * (x0 - x2) * (x1 - x2);
            double a = (x2 * (y1 - y0) + x1 * (y0 - y2) + x0 * (y2 - y1)) / d;
            double b = (x2 * x2 * (y0 - y1) + x1 * x1 * (y2 - y0) + x0 * x0 * (y1 - y2)) / d;
            return a < 0 ? -b / (2 * a) : x1;
        }

        private static double WeightedMean(Spectrum s, int from, int to)
        {
            double sum = 0, norm = 0;
            for (int j = from; j <= to; j++)
            {
                sum += s.GetMass(j) * s.GetIntensity(j);
                norm += s.GetIntensity(j);
            }
            return sum / norm;
        }
    }
}
