/*
 * Turns identification evidence into quantitative values. Reporter intensities are summed per
 * channel over MS/MS evidence that passes a PIF cutoff. A ratio between two channels is estimated
 * from the log ratios of multiplet and isotope evidence, using either their median or, when log
 * ratio trends with log intensity, a linear or plateau fit read at the high-intensity end. The
 * remaining methods sum channel or total intensities and derive a per-peptide intensity mapped
 * through a linear transform. The class is stateless, and the helpers only feed GetRatio.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Evidence;
using Utils.Num;
using Utils.Num.Test;

namespace MaxQuant2.ProteinTasks
{
    public static class ProteinRatiosAndSignificance
    {
		/// <summary>
		/// Two passes run over evidence with ReporterPif at least mqpar.reporterPif: one over
		/// corrected and one over uncorrected intensities, each skipping null arrays and zero
		/// entries. Each array needs at least mult entries. For example, with mult 2, corrected
		/// [5,0] and [3,4] give intens [8,4] and counts [2,1]. counts reflects corrected values
		/// only.
		/// </summary>
		public static void GetReporterIntensities(MaxQuantParams mqpar, int mult, IMsmsEvidence[] msmsEvidence,
			out double[] intens, out double[] intensNotCorrected, out int[] counts)
		{
			List<double>[] intenss = new List<double>[mult];
			List<double>[] intenssNotCorrected = new List<double>[mult];
			for (int multInd = 0; multInd < mult; multInd++) intenss[multInd] = new List<double>();
			for (int multInd = 0; multInd < mult; multInd++) intenssNotCorrected[multInd] = new List<double>();
			foreach (var me in msmsEvidence.Where(me => me.ReporterPif >= mqpar.reporterPif).Where(me=>me.ReporterIntensities!=null))
			{
				var evidence = me;
				for (int multInd = 0; multInd < mult; multInd++)
				{
					if (evidence.ReporterIntensities[multInd] == 0) continue;
					intenss[multInd].Add(evidence.ReporterIntensities[multInd]);
				}
			}
			foreach (var me in msmsEvidence.Where(me => me.ReporterPif >= mqpar.reporterPif).
				Where(me => me.ReporterIntensitiesNoCorrection != null))
			{
				var evidence = me;
				for (int multInd = 0; multInd < mult; multInd++)
				{
					if (evidence.ReporterIntensitiesNoCorrection[multInd] == 0) continue;
					intenssNotCorrected[multInd].Add(evidence.ReporterIntensitiesNoCorrection[multInd]);
				}
			}
			intens = new double[mult];
			intensNotCorrected = new double[mult];
			counts = new int[mult];
			for (int multInd = 0; multInd < mult; multInd++)
			{
				counts[multInd] = intenss[multInd].Count;
				if(counts[multInd]>0) intens[multInd] = intenss[multInd].Sum();
				else intens[multInd] = 0;
				if (intenssNotCorrected[multInd].Count > 0)
					intensNotCorrected[multInd] = intenssNotCorrected[multInd].Sum();
				else intensNotCorrected[multInd] = 0;
			}
		}

        /// <summary>
        /// Same as the overload below, but it discards which estimation method was used.
        /// </summary>
        public static void GetRatio(int ind1, int ind2, MultipletEvidence[] multiEvidence,
            IsotopeMsmsEvidence[] isoEvidence, int minRatioCount,
            out double ratio, out double normalizedRatio, out int count, out double dev, bool advancedRatio)
        {
            RatioEstimation estimation;
            GetRatio(ind1, ind2, multiEvidence, isoEvidence,
                 minRatioCount, out ratio, out normalizedRatio, out count, out dev, advancedRatio,
                 out estimation);
        }

        /// <summary>
        /// Drops evidence whose raw ratio is not a finite positive number, then takes logs of the
        /// ratio, normalized ratio and intensity, with multiplet values first and isotope values
        /// after. Below minRatioCount all outputs are NaN, while count still reports how many were
        /// usable.
        /// </summary>
        public static void GetRatio(int ind1, int ind2, MultipletEvidence[] multiEvidence,
            IsotopeMsmsEvidence[] isoEvidence, int minRatioCount,
            out double ratio, out double normalizedRatio, out int count, out double dev, bool advancedRatio,
            out RatioEstimation ratioEstimation)
        {
            ratioEstimation = RatioEstimation.Normal;
            multiEvidence = FilterValid(multiEvidence, ind1, ind2);
            isoEvidence = FilterValid(isoEvidence, ind1, ind2);
            var lrArr = new double[multiEvidence.Length];
            var lrArrNorm = new double[multiEvidence.Length];
            var lrArrI = new double[multiEvidence.Length];
            for (int i = 0; i < lrArr.Length; i++)
            {
                var me = multiEvidence[i];
                lrArr[i] = Math.Log(me.GetRatio(ind1, ind2));
                lrArrNorm[i] = Math.Log(me.GetNormalizedRatio(ind1, ind2));
                lrArrI[i] = Math.Log(me.GetIntensitySum());
            }
            var lrArr1 = new double[isoEvidence.Length];
            var lrArr1Norm = new double[isoEvidence.Length];
            var lrArrI1 = new double[isoEvidence.Length];
            for (int i = 0; i < lrArr1.Length; i++)
            {
                var me = isoEvidence[i];
                lrArr1[i] = Math.Log(me.GetRatio(ind1, ind2));
                lrArr1Norm[i] = Math.Log(me.GetNormalizedRatio(ind1, ind2));
                lrArrI1[i] = Math.Log(me.Intensity);
            }
            var lrArrAll = ArrayUtils.Concat(lrArr, lrArr1);
            var lrArrAllNorm = ArrayUtils.Concat(lrArrNorm, lrArr1Norm);
            var lrArrIAll = ArrayUtils.Concat(lrArrI, lrArrI1);

            count = lrArrAll.Length;
            if (count < minRatioCount)
            {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
                dev = double.NaN;
            }
            else
            {
                // Both estimates share ratioEstimation. The normalized estimate overwrites it when
                // it chooses a fit, otherwise the value set by the raw estimate remains.
                ratio = Math.Exp(EstimateLogRatio(lrArrAll, lrArrIAll, advancedRatio, 0.05, ref ratioEstimation));
                normalizedRatio = Math.Exp(EstimateLogRatio(lrArrAllNorm, lrArrIAll, advancedRatio, 0.05, ref ratioEstimation));
                // dev is 100 times the standard deviation of the normalized log ratios, and it
                // needs at least two values.
                dev = count>1 ? 100 * Math.Sqrt(ArrayUtils.Variance(lrArrAllNorm)) : double.NaN;
            }
        }

        /// <summary>
        /// Without advancedRatio this is the median log ratio. Otherwise a Spearman test on the
        /// ranks of log ratio against log intensity decides: with a significance of 0.05 or more
        /// the median is still used. Only a significant trend leads to the fits.
        /// </summary>
        private static double EstimateLogRatio(double[] lr, double[] lIntens, bool advancedRatio,
            double pvalThres, ref RatioEstimation ratioEstimation)
        {
            if (!advancedRatio)
            {
                return ArrayUtils.Median(lr);
            }
            var rank1 = ArrayUtils.Rank(lr);
            var rank2 = ArrayUtils.Rank(lIntens);
            double corr = ArrayUtils.Correlation(rank1, rank2);
            double z, sig, df;
            SpearmanCorrelationTest.Test(corr, rank1.Length, out sig, out z, out df);
            if (sig >= pvalThres)
            {
                return ArrayUtils.Median(lr);
            }
            var x = lIntens;
            var y = lr;
            // All sigmas are 1, so both fits weight points equally.
            var sigmas = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
                sigmas[i] = 1;
            double minIntens = ArrayUtils.Min(lIntens);
            double maxIntens = ArrayUtils.Max(lIntens);
            double[] a1, a2;
            // The linear fit runs first because its result seeds the plateau fit's slope and
            // intercept.
            double chiSq1 = FitLinear(x, y, sigmas, 0.5 / 10000, out a1);
            double chiSq2 = FitPlateau(x, y, sigmas, minIntens, maxIntens, 0.5 / 10000, a1, out a2);
            // Each chi-square is divided by its residual degrees of freedom. With three or fewer
            // points a divisor is zero or negative, which distorts the comparison between the two
            // fits.
            chiSq1 /= x.Length - 2;
            chiSq2 /= x.Length - 3;

            // The linear fit wins when only the plateau fit failed, or when its reduced chi-square
            // is not larger. A NaN linear chi-square makes the comparison false, so the plateau is
            // used if it succeeded.
            if ((double.IsNaN(chiSq2) && !double.IsNaN(chiSq1)) || chiSq1 <= chiSq2)
            {
                ratioEstimation = RatioEstimation.Linear;
                // Evaluates the line at the highest log intensity. For example, slope 0.2,
                // intercept -1 and max 20 give 3.
                return a1[0] * maxIntens + a1[1];
            }
            else
            {
                if (!double.IsNaN(chiSq2))
                {
                    ratioEstimation = RatioEstimation.Plateau;
                    // a2[2] is the fitted breakpoint, and the line's value there is the plateau
                    // level.
                    return a2[0] * a2[2] + a2[1];
                }
            }
            // Reached only when both chi-squares are NaN, so neither fit gives a usable ratio.
            return double.NaN;
        }

        /// <summary>
        /// Fits y = slope·x + intercept starting from slope 1 and intercept 0, with no bounds. Any
        /// exception from NumUtil.FitNonlin becomes a NaN chi-square. After the call, a1 is passed
        /// to FitPlateau as its start.
        /// </summary>
        private static double FitLinear(double[] x, double[] y, double[] sig, double epsilon, out double[] a1)
        {
            Func<double, double[], double> f =
                delegate(double x1, double[] aa) { return aa[0] * x1 + aa[1]; };

            a1 = new double[] { 1, 0};
            try
            {
                double chiSq1;
                NumUtil.FitNonlin(x, y, sig, a1, null, null, out chiSq1, f, epsilon, 1);
                return chiSq1;
            }
            catch (Exception )
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// The model rises linearly up to breakpoint aa[2] and stays flat at or beyond it. The
        /// breakpoint starts at the midpoint of the intensity range and is bounded to that range.
        /// For example, min 10 and max 20 start it at 15 within [10,20]. Failures give NaN.
        /// </summary>
        private static double FitPlateau(double[] x, double[] y, double[] sig, double minIntens, double maxIntens,
            double epsilon, IList<double> a1, out double[] a2)
        {
            Func<double, double[], double> f =
                delegate(double x1, double[] aa) { return x1 >= aa[2] ? aa[0] * aa[2] + aa[1] : aa[0] * x1 + aa[1]; };

            a2 = new double[] { a1[0], a1[1], (minIntens + maxIntens) * 0.5 };
            double[] lB = new[] { double.MinValue, double.MinValue, minIntens };
            double[] hB = new[] { double.MaxValue, double.MaxValue, maxIntens };
            try
            {
                double chiSq2;
                NumUtil.FitNonlin(x, y, sig, a2, lB, hB, out chiSq2, f, epsilon, 1);
                return chiSq2;
            }
            catch (Exception )
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Keeps only evidence whose ratio is finite and positive, so the log taken later is
        /// finite. The two overloads apply the same rule to the two evidence types.
        /// </summary>
        private static IsotopeMsmsEvidence[] FilterValid(IEnumerable<IsotopeMsmsEvidence> multiEvidence, int ind1, int ind2)
        {
            var res = new List<IsotopeMsmsEvidence>();
            foreach (var evidence in multiEvidence)
            {
                double ratio = evidence.GetRatio(ind1, ind2);
                if (ratio <= 0 || double.IsInfinity(ratio) || double.IsNaN(ratio)) continue;
                res.Add(evidence);
            }
            return res.ToArray();
        }
        private static MultipletEvidence[] FilterValid(IEnumerable<MultipletEvidence> multiEvidence, int ind1, int ind2)
        {
            var res = new List<MultipletEvidence>();
            foreach (var evidence in multiEvidence)
            {
                double ratio = evidence.GetRatio(ind1, ind2);
                if (ratio <= 0 || double.IsInfinity(ratio) || double.IsNaN(ratio)) continue;
                res.Add(evidence);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Sums channel which over multiplet evidence. Requantified isotope evidence adds its
        /// channel value. Other isotope evidence adds its whole intensity only when the best PEP
        /// hit's first multiplet index equals which.
        /// </summary>
        public static double GetIntensity(MultipletEvidence[] multiEvidences, IsotopeMsmsEvidence[] isoEvidences,
            int which)
        {
            double res = 0;
            foreach (var evidence in multiEvidences)
            {
                res+=evidence.GetIntensity(which);
            }
            foreach (var evidence in isoEvidences)
            {
                if (evidence.IsRequantified)
                {
                    res+=evidence.GetIntensity(which);
                }
                else
                {
                    if (evidence.GetBestPepMsmsHit().MultipletIndexArray[0] == which) res+=evidence.Intensity;
                }
            }
            return res;
        }

        /// <summary>
        /// Isotope evidence counts its channel sum only when requantified and positive, and
        /// otherwise its single Intensity.
        /// </summary>
        public static double GetIntensity(MultipletEvidence[] multiEvidences, IsotopeMsmsEvidence[] isoEvidences)
        {
            double res = 0;
            foreach (var evidence in multiEvidences)
            {
                res += evidence.GetIntensitySum();
            }
            foreach (var evidence in isoEvidences)
            {
                double intensSum = evidence.GetIntensitySum();
                if (intensSum > 0 && evidence.IsRequantified)
                {
                    res += intensSum;
                }
                else
                {
                    res+=evidence.Intensity;
                }
            }
            return res;
        }

        /// <summary>
        /// Gathers channel intensities the way GetIntensity(which) does, optionally times
        /// IntensityCorrection, then divides by pepCount (NaN when pepCount is 0 or less). A
        /// positive result goes through a·x+b, in log space when logFit is set. For example, a sum
        /// of 1000 over 10 peptides gives 100, and with a 2, b 5 and no logFit the result is 205.
        /// Non-positive values are returned unchanged.
        /// </summary>
        public static double GetIbaq(MultipletEvidence[] multiEvidences, IsotopeMsmsEvidence[] isoEvidences, int which, int pepCount,
    double a, double b, bool logFit, bool enhanced)
        {
            if (pepCount <= 0)
            {
                return double.NaN;
            }
            double sum = 0;
            foreach (var evidence in multiEvidences)
            {
                double intens = evidence.GetIntensity(which);
                if (enhanced)
                    intens *= evidence.IntensityCorrection;
                sum += intens;
            }
            foreach (var isoEvidence in isoEvidences)
            {
                double intens = 0;
                if (isoEvidence.IsRequantified)
                {
                    intens = isoEvidence.GetIntensity(which);
                }
                else if (isoEvidence.GetBestPepMsmsHit().MultipletIndexArray[0] == which)
                {
                    intens = isoEvidence.Intensity;
                }
                if (enhanced)
                    intens *= isoEvidence.IntensityCorrection;
                sum += intens;
            }
            sum /= pepCount;
            if (sum > 0)
            {
                if (logFit)
                    sum = Math.Log((sum));
                sum = a * sum + b;
                if(logFit)
                    sum=Math.Exp(sum);
            }
            return sum;
        }
    }
}
