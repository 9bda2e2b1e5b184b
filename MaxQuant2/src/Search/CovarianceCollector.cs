/*
 * Collects paired score and sequence-length samples and hands them to NumUtils.CalcCovariance as a
 * two-column matrix, one row per sample.
 */
using System;
using System.Collections.Generic;
using BasicLib.Num;

namespace MaxQuant2.Search
{
    public class CovarianceCollector
    {
        readonly List<double> scores = new List<double>();
        readonly List<double> seqLen = new List<double>();

        public int Count
        {
            get { return scores.Count; }
        }

        public void Add(double s, double l)
        {
            // Samples past ten million are dropped; both lists grow together, so rows always stay
            // paired.
            if (scores.Count < 10000000)
            {
                scores.Add(s);
                seqLen.Add(l);
            }
        }

        public double[,] GetCovariance()
        {
            // Column 0 holds the score, column 1 the length.
            var result = new double[scores.Count, 2];

            for (int i = 0; i < scores.Count; i++)
            {
                result[i, 0] = scores[i];
                result[i, 1] = seqLen[i];
            }

            return NumUtils.CalcCovariance(result);
        }
    }
}
