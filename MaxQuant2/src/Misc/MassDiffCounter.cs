using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Features;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using Rawfiles;

namespace MaxQuant2.Misc
{
    /// <summary>
    /// Builds a two-dimensional histogram of the mass and retention-time differences between
    /// evidences of the same raw file. It writes the histogram as a binary table and as spectra.
    /// </summary>
    public class MassDiffCounter
    {
        /// <summary>
        /// Number of numerical integration bootstrap samples for error calculation.
        /// </summary>
        private const int nboots = 150;

        /// <summary>
        /// Maximum difference in mass of two peptides within a SILAC triple. If it is bigger than this limit, the data points are discarded.
        /// </summary>
        private const double maxMass = 500;

        /// <summary>
        /// Minimum difference in time for two peptides in a SILAC triple.
        /// </summary>
        private const float minTime = -60;

        /// <summary>
        /// Maximum difference in time for two peptides in a SILAC triple.
        /// </summary>
        private const float maxTime = 60;

        /// <summary>
        /// Number of mass differences samples to calculate on the full 500 Da range before smoothing.
        /// </summary>
        private const int nmass = 1000000;

        /// <summary>
        /// Number of time difference samples to calculate on the full 120 minute range before smoothing.
        /// </summary>
        private const int ntime = 240;

        /// <summary>
        /// Width factor of mass direction smoothing kernel.
        /// </summary>
        private const int smoothMass = 2;

        /// <summary>
        /// Width factor of time direction smoothing kernel.
        /// </summary>
        private const int smoothTime = 2;
        
        /// <summary>
        /// Evidence text files used to calculate the mass differences.
        /// </summary>
        private readonly string[] inFiles;

        /// <summary>
        /// The mass difference frequency table.
        /// </summary>
        private ushort[,] counts;

        /// <summary>
        /// Bits indicating detection of the presence of well above background (computed via determinant of Hessian) of the features in the mass difference frequency table.
        /// </summary>
        private bool[,] bits;

        /// <summary>
        /// Random number generator for bootstrap sampling.
        /// </summary>
        private static readonly Random2 r = new Random2();

        /// <summary>
        /// Binary file holding the mass difference frequency table.
        /// </summary>
        private readonly string countsFile;

        /// <summary>
        /// Raw file output holding the frequency table as spectra.
        /// </summary>
        private readonly string mrfFile;

        /// <summary>
        /// Written output file listing the detected features in the mass difference frequency table.
        /// </summary>
        private readonly string clusterFile;

        /// <summary>
        /// The constructor taking the input evidence files and the output folder for writing all the results.
        /// </summary>
        /// <param name="inFiles">Evidence text files</param>
        /// <param name="outFolder">Output folder</param>
        public MassDiffCounter(string[] inFiles, string outFolder)
        {
            this.inFiles = inFiles;
            countsFile = outFolder + "\\counts";
            mrfFile = outFolder + "\\counts.mrf";
            clusterFile = outFolder + "\\cluster.txt";
            // The table is 240 by 1,000,000 ushort cells, which is about 480 MB. A mass bin is
            // 500/1e6 = 5e-4 Da wide and a time bin is 120/240 = 0.5 min wide.
            counts = new ushort[ntime, nmass];
        }

        /// <summary>
        /// Quadratic basis function to be supplied to <code>NumUtils.LinFit2</code>.
        /// </summary>
        private static System.Action<double, double[]> kl = (x, a) =>
        {
            a[0] = 1;
            a[1] = x;
            a[2] = x * x;
        };

        /// <summary>
        /// Reconstructs the mass difference frequency table from the evidence data.
        /// </summary>
        public void Calculate()
        {
            foreach (var inFile in inFiles)
            {
                Parse(inFile);
            }
            // Counts are written before the spectra. Both outputs hold the raw, unsmoothed table.
            WriteCounts();
            WriteMs();
        }

        /// <summary>
        /// smoothens the frequency table with a kernel with the given width factors.
        /// </summary>
        private void Smooth()
        {
            var temp = new ushort[ntime, nmass];
            for (int i = 0; i < ntime; i++)
            {
                // The window is clipped at the table edges, so edge cells average over fewer
                // cells.
                int imin = Math.Max(i - smoothTime, 0);
                int imax = Math.Min(i + smoothTime, ntime - 1);
                for (int j = 0; j < nmass; j++)
                {
                    int jmin = Math.Max(j - smoothMass, 0);
                    int jmax = Math.Min(j + smoothMass, nmass - 1);
                    temp[i, j] = Smooth(imin, imax, jmin, jmax);
                }
            }
            counts = temp;
        }

        /// <summary>
        /// Gets a smoothed value by averaging the surroundings within the given bounds.
        /// </summary>
        private ushort Smooth(int imin, int imax, int jmin, int jmax)
        {
            double sum = 0;
            double count = 0;
            for (int i = imin; i <= imax; i++)
            {
                for (int j = jmin; j <= jmax; j++)
                {
                    sum += counts[i, j];
                    count++;
                }
            }
            // The box average is rounded back to a count. Isolated single counts spread over 25
            // cells, so 1/25 rounds to 0.
            return (ushort)Math.Round(sum / count);
        }

        /// <summary>
        /// Detects all connected set of pixels that contain above background clusters in the frequency matrix and processes each reporting centers and widths while writing details to a text file.
        /// </summary>
        private void DetectPeaks()
        {
            var writer = new StreamWriter(clusterFile);
            writer.WriteLine("Mass\tMass error\tMass FWHM\tMass profile\tTime\tTime FWHM\tTime profile\tCounts\tPixels");
            // Border rows and columns are skipped because CalcBits never sets them.
            for (int i = 1; i < ntime - 1; i++)
            {
                for (int j = 1; j < nmass - 1; j++)
                {
                    if (!bits[i, j])
                    {
                        continue;
                    }
                    var cluster = new List<Tuple<int, int>>();
                    // Add clears every bit it visits, so each pixel ends up in exactly one
                    // cluster. The recursion is as deep as the cluster is large.
                    Add(i, j, cluster);
                    ProcessCluster(cluster.ToArray(), writer);
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Writes details of pixel set 'cluster'.
        /// </summary>
        private void ProcessCluster(IList<Tuple<int, int>> cluster, TextWriter writer)
        {
            int count = cluster.Count;

            //discard small clusters
            if (count < 10)
            {
                return;
            }

            //find bounds
            int min1 = int.MaxValue;
            int max1 = int.MinValue;
            int min2 = int.MaxValue;
            int max2 = int.MinValue;
            var cs = new int[count];
            int totalCounts = 0;
            for (int i = 0; i < count; i++)
            {
                var i1 = cluster[i].Item1;
                var i2 = cluster[i].Item2;
                if (i1 < min1)
                {
                    min1 = i1;
                }
                if (i1 > max1)
                {
                    max1 = i1;
                }
                if (i2 < min2)
                {
                    min2 = i2;
                }
                if (i2 > max2)
                {
                    max2 = i2;
                }
                cs[i] = counts[i1, i2];
                totalCounts += cs[i];
            }

            //eliminate clusters touching the edges of the table
            if (min1 <= 1)
            {
                return;
            }
            if (max1 >= ntime - 1)
            {
                return;
            }
            if (min2 <= 1)
            {
                return;
            }
            if (max2 >= nmass - 1)
            {
                return;
            }

            //find projections to each axis
            int n1 = max1 - min1 + 1;
            int n2 = max2 - min2 + 1;
            var temp1 = new int[n1];
            var temp2 = new int[n2];
            for (int i = 0; i < count; i++)
            {
                int i1 = cluster[i].Item1;
                int i2 = cluster[i].Item2;
                temp1[i1 - min1] += cs[i];
                temp2[i2 - min2] += cs[i];
            }

            //center, width estimation
            double av1 = CalcAv(temp2, MassFromInd(min2), 5e-4);
            double err1 = CalcError(av1, temp2, MassFromInd(min2), 5e-4);
            double fwhm1 = CalcFwhm(temp2, MassFromInd(min2), 5e-4);
            double av2 = CalcAv(temp1, TimeFromInd(min1), 0.5);
            double fwhm2 = CalcFwhm(temp1, TimeFromInd(min1), 0.5);

            //write cluster to file
            string ts1 = StringUtils.Concat(";", temp1);
            string ts2 = StringUtils.Concat(";", temp2);
            var line = av1 + "\t" + err1 + "\t" + fwhm1 + "\t" + ts2 + "\t" + av2 + "\t" + fwhm2 + "\t" + ts1 + "\t" +
                       totalCounts + "\t" + count;
            writer.WriteLine(line);
        }
        //confidence limits
        private static double CalcError(double av, int[] counts, double minval, double a)
        {
            int sum = ArrayUtils.Sum(counts);
            var draws = ArrayUtils.ToDoubles(counts);
            double error = 0;

            // Bootstrap: the profile is redrawn multinomially with the same total count. The
            // spread of the recomputed centers, divided by nboots-1, gives the standard error.
            for (int j = 0; j < nboots; j++)
            {
                var newCounts = r.NextMultinomial(draws, sum);
                double av1 = CalcAv(newCounts, minval, a);
                error += (av1 - av) * (av1 - av);
            }
            error /= (nboots - 1);
            return Math.Sqrt(error);
        }

        //calculate FWHM
        private static double CalcFwhm(IList<int> counts, double minval, double a)
        {
            int n = counts.Count;
            var centerInd = ArrayUtils.MaxInd(counts);
            var masses = new double[n];
            var tempCounts = new double[n];
            for (int i = 0; i < n; i++)
            {
                masses[i] = minval + i * a;
                tempCounts[i] = counts[i];
            }
            return CalcFwhm(centerInd, masses, tempCounts);
        }

        private static float CalcFwhm(int centerInd, IList<double> x, IList<double> y)
        {
            // NaN is returned when the maximum is at an end of the profile or an end value is
            // still at or above half the maximum. This also guarantees that both walks below stop
            // inside the array.
            if (x.Count < 3)
            {
                return float.NaN;
            }
            if (centerInd == 0)
            {
                return float.NaN;
            }
            if (centerInd == x.Count - 1)
            {
                return float.NaN;
            }
            double v1 = y[0];
            double v2 = y[centerInd];
            double v3 = y[y.Count - 1];
            if (v1 >= v2 / 2)
            {
                return float.NaN;
            }
            if (v3 >= v2 / 2)
            {
                return float.NaN;
            }

            int ind3 = centerInd;
            while (y[ind3] > v2 / 2)
            {
                ind3--;
            }
            // Each walk stops at the first point at or below half maximum. The crossing is
            // interpolated between that point and its neighbour toward the center.
            double m1 = Interpol(x[ind3], y[ind3] / v2, x[ind3 + 1], y[ind3 + 1] / v2);

            int ind4 = centerInd;
            while (y[ind4] > v2 / 2)
            {
                ind4++;
            }
            double m2 = Interpol(x[ind4 - 1], y[ind4 - 1] / v2, x[ind4], y[ind4] / v2);
            return (float)(m2 - m1);
        }

        private static double Interpol(double m1, double i1, double m2, double i2)
        {
            // Linear interpolation of the x where normalized intensity is 0.5. Example: 0.2 at x=0
            // and 0.8 at x=1 give 1 - 0.3/0.6 = 0.5.
            return m2 - (i2 - 0.5) / (i2 - i1) * (m2 - m1);
        }

        //find center of a combined peak above background
        private static double CalcAv(IList<int> counts, double minval, double a)
        {
            int n = counts.Count;
            int centerInd = ArrayUtils.MaxInd(counts);
            int ind1 = centerInd;
            // The range grows outward while the neighbour is at least half the maximum and does
            // not rise again, so a second nearby peak is not included.
            while (ind1 > 0 && 2 * counts[ind1 - 1] >= counts[centerInd] && counts[ind1 - 1] <= counts[ind1])
            {
                ind1--;
            }
            // When no step was taken, one nonzero neighbour is added so the estimate uses at least
            // two points.
            if (ind1 == centerInd && ind1 > 0 && counts[ind1 - 1] > 0)
            {
                ind1--;
            }
            int ind2 = centerInd;
            while (ind2 < n - 1 && 2 * counts[ind2 + 1] >= counts[centerInd] && counts[ind2 + 1] <= counts[ind2])
            {
                ind2++;
            }
            if (ind2 == centerInd && ind2 < n - 1 && counts[ind2 + 1] > 0)
            {
                ind2++;
            }
            return EstimateCenter(ArrayUtils.SubArray(counts, ind1, ind2 + 1), minval + a * ind1, a);
        }

        /// <summary>
        /// Estimates the center of the given counts, which start at minval with spacing a.
        /// </summary>
        private static double EstimateCenter(IList<int> counts, double minval, double a)
        {
            if (counts.Count == 0)
            {
                return double.NaN;
            }
            if (counts.Count == 1)
            {
                return minval;
            }
            if (counts.Count == 2)
            {
                // With two bins the center is the count-weighted mean of their positions.
                return (counts[0] * minval + counts[1] * (minval + a)) / (counts[0] + counts[1]);
            }
            var x = new double[counts.Count];
            var y = new double[counts.Count];
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = minval + i * a;
                y[i] = counts[i];
            }
            return EstimateN(x, y);
        }

        /// <summary>
        /// Estimates the center as the vertex of a parabola fitted to the logarithm of the counts.
        /// </summary>
        private static double EstimateN(double[] x, double[] y)
        {
            // Shifting x to start at 0 keeps the fit well conditioned. Fitting a parabola to log
            // counts treats the peak as Gaussian, and the vertex is at -a1/(2 a2).
            double x0 = x[0];
            for (int i = 0; i < y.Length; i++)
            {
                x[i] -= x0;
                y[i] = Math.Log(y[i]);
            }
            var a = new double[3];
            NumUtils.LinFit2(x, y, a, kl);
            return x0 - 0.5 * a[1] / a[2];
        }
        //recursive flood fill collecting the connected set of pixels
        private void Add(int i, int j, ICollection<Tuple<int, int>> cluster)
        {
            cluster.Add(new Tuple<int, int>(i, j));
            // The bit is cleared before recursing so the neighbours do not walk back into this
            // pixel.
            bits[i, j] = false;
            if (i > 1)
            {
                if (bits[i - 1, j])
                {
                    Add(i - 1, j, cluster);
                }
            }
            if (i < ntime - 1)
            {
                if (bits[i + 1, j])
                {
                    Add(i + 1, j, cluster);
                }
            }
            if (j > 1)
            {
                if (bits[i, j - 1])
                {
                    Add(i, j - 1, cluster);
                }
            }
            if (j < nmass - 1)
            {
                if (bits[i, j + 1])
                {
                    Add(i, j + 1, cluster);
                }
            }
        }

        private void CalcBits()
        {
            bits = new bool[ntime, nmass];
            for (int i = 1; i < ntime - 1; i++)
            {
                for (int j = 1; j < nmass - 1; j++)
                {
                    double n;
                    double d = CalcDet(
                        L(counts[i - 1, j - 1]),
                        L(counts[i - 1, j]),
                        L(counts[i - 1, j + 1]),
                        L(counts[i, j - 1]),
                        L(counts[i, j]),
                        L(counts[i, j + 1]),
                        L(counts[i + 1, j - 1]),
                        L(counts[i + 1, j]),
                        L(counts[i + 1, j + 1]),
                        out n);
                    // L is minus the log count, so n > 0 means counts peak in the time direction.
                    // d > 0 then means the curvature has the same sign in mass, so the cell is a
                    // local maximum of the counts.
                    if (n > 0 && d > 0)
                    {
                        bits[i, j] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Converts count to a log likelihood function component; a zero count is treated as 0.5.
        /// </summary>
        private static double L(ushort c)
        {
            // Zero counts become 0.5 so the logarithm stays finite.
            return c > 0 ? -Math.Log(c) : -Math.Log(0.5);
        }

        ///<summary>
        /// Computes the determinant of the Hessian of the log likelihood components of a 3x3 neighbourhood by finite differences. d1 receives the second derivative in the time direction.
        /// </summary>
        private static double CalcDet(double imjm, double im, double imjp, double jm, double x, double jp, double ipjm, double ip, double ipjp, out double d1)
        {
            // These are central second differences along time and mass, plus the mixed difference
            // from the four diagonal cells.
            double d = ip + im - 2 * x;
            double e = jp + jm - 2 * x;
            double f = 0.25 * (ipjp + imjm - ipjm - imjp);
            d1 = d;
            return d * e - f * f;
        }

        /// <summary>
        /// Writes the mass difference frequency matrix to a binary file.
        /// </summary>
        public void WriteCounts()
        {
            var writer = FileUtils.GetBinaryWriter(countsFile);
            for (int i = 0; i < ntime; i++)
            {
                for (int j = 0; j < nmass; j++)
                {
                    writer.Write(counts[i, j]);
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Writes the mass difference frequency matrix as spectra to a raw file.
        /// </summary>
        public void WriteMs()
        {
            var writer = new MaxQuantRawFileWriter();
            writer.InitWriter(mrfFile);
            var mzs = new double[nmass];
            for (int i = 0; i < nmass; i++)
            {
                mzs[i] = MassFromInd(i);
            }
            for (int i = 0; i < ntime; i++)
            {
                var intensities = new float[nmass];
                float time = TimeFromInd(i);
                for (int j = 0; j < nmass; j++)
                {
                    intensities[j] = counts[i, j];
                }
                writer.AddSpectrum(i, 0, mzs, intensities, mzs[0], mzs[mzs.Length - 1],
                    time, 0, new double[0], 0, false, true, FragmentationTypeEnum.MS, MassAnalyzerEnum.FTICRMS);
            }
            writer.FinishWriting();
        }

        /// <summary>
        /// Reads the mass difference frequency matrix from a binary file.
        /// </summary>
        public void ReadCounts()
        {
            var reader = FileUtils.GetBinaryReader(countsFile);
            for (int i = 0; i < ntime; i++)
            {
                for (int j = 0; j < nmass; j++)
                {
                    counts[i, j] = reader.ReadUInt16();
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Parses an evidence text file storing the retention time and masses, calculates all mass differences of all pairs of evidences within the parameter bounds and increments the corresponding cells in the mass difference frequency table.
        /// </summary>
        /// <param name="inFile"></param>
        private void Parse(string inFile)
        {
            int fileInd = -1;
            int massInd = -1;
            int timeInd = -1;
            var reader = new StreamReader(inFile);

            //indices of relevant data columns
            var temp = GetLine(reader);
            for (int i = 0; i < temp.Length; i++)
            {
                if (temp[i].Equals("Raw file"))
                {
                    fileInd = i;
                }
                if (temp[i].Equals("Mass"))
                {
                    massInd = i;
                }
                if (temp[i].Equals("Retention time"))
                {
                    timeInd = i;
                }
            }
            //error checking
            Check(inFile, fileInd, massInd, timeInd);

            var masses = new List<double>();
            var times = new List<float>();
            string lastFileName = null;

            string[] strings;
            while ((strings = GetLine(reader)) != null)
            {
                string fileName = strings[fileInd];
                // A non-numeric mass or time makes Parse throw, so such rows are not skipped the
                // way NaN rows are.
                double mass = double.Parse(strings[massInd]);
                float time = float.Parse(strings[timeInd]);

                if (double.IsNaN(mass))
                {
                    continue;
                }
                if (float.IsNaN(time))
                {
                    continue;
                }

                // Rows are grouped by runs of the same raw file name. A file whose rows are not
                // contiguous is split into groups, and pairs across those groups are not counted.
                if (lastFileName != null && !fileName.Equals(lastFileName))
                {
                    Process(masses.ToArray(), times.ToArray());
                    masses.Clear();
                    times.Clear();
                }
                lastFileName = fileName;
                masses.Add(mass);
                times.Add(time);
            }
            if (masses.Count > 0)
            {
                Process(masses.ToArray(), times.ToArray());
            }
            reader.Close();
        }

        private void Process(double[] masses, float[] times)
        {
            // Sorting by mass makes every difference non-negative and lets the inner loop stop
            // once it exceeds 500 Da.
            int[] ord = ArrayUtils.Order(masses);
            masses = ArrayUtils.SubArray(masses, ord);
            times = ArrayUtils.SubArray(times, ord);
            for (int i = 0; i < masses.Length; i++)
            {
                var m1 = masses[i];
                var t1 = times[i];
                for (int j = i + 1; j < masses.Length; j++)
                {
                    var m2 = masses[j];
                    if (m2 > m1 + maxMass)
                    {
                        break;
                    }
                    var t2 = times[j];
                    // The mass difference is always at least 0, while the time difference can have
                    // either sign.
                    Process(m2 - m1, t2 - t1);
                }
            }
        }

        private void Process(double dm, float dt)
        {
            int mi = MassInd(dm);
            int ti = TimeInd(dt);
            if (ti < 0 || ti >= ntime)
            {
                return;
            }
            if (mi < 0 || mi >= nmass)
            {
                return;
            }
            // The count throws at 65535 instead of wrapping around to zero.
            if (counts[ti, mi] == ushort.MaxValue)
            {
                throw new Exception("Number range has been exceeded.");
            }
            counts[ti, mi]++;
        }

        private static int TimeInd(float dt)
        {
            // Example: dt=0 gives (60/120)*240 = bin 120, and dt=60 gives 240, which is rejected.
            // The cast truncates toward zero, so dt slightly below -60 still lands in bin 0.
            return (int)((dt - minTime) / (maxTime - minTime) * ntime);
        }

        private static float TimeFromInd(int ind)
        {
            // This returns the bin center. Bin 120 gives 0.25 min.
            return (float)((0.5 + ind) * (maxTime - minTime) / ntime + minTime);
        }
        private static int MassInd(double dm)
        {
            // Example: dm=1.0 Da gives bin 2000, whose center from MassFromInd is 1.00025 Da.
            return (int)(dm / maxMass * nmass);
        }

        private static double MassFromInd(int ind)
        {
            return (0.5 + ind) * maxMass / nmass;
        }

        private static void Check(string inFile, int fileInd, int massInd, int timeInd)
        {
            if (fileInd == -1)
            {
                Throw(inFile, "Raw file");
            }
            if (massInd == -1)
            {
                Throw(inFile, "Mass");
            }
            if (timeInd == -1)
            {
                Throw(inFile, "Retention time");
            }
        }

        private static string[] GetLine(TextReader reader)
        {
            string line = reader.ReadLine();
            if (line == null)
            {
                return null;
            }
            return line.Split('\t');
        }

        private static void Throw(string inFile, string name)
        {
            throw new Exception("File '" + inFile + "' does not have a column called '" + name + "'.");
        }
    }
}
