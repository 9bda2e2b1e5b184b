/*
 * Gathers parallel lists of correctness flags, scores and sequence lengths for one group of
 * spectra, then passes them to a BayesianInversion2D. The three lists grow together, so index i in
 * each describes the same entry.
 */
using System;
using System.Collections.Generic;
using Utils.Num;


namespace MaxQuant2.Search
{
    public class Ms2Value
    {
        public int Count
        {
            get { return correct.Count; }
        }

        private readonly List<bool> correct = new List<bool>();
        private readonly List<double> scores = new List<double>();
        private readonly List<double> seqLen = new List<double>();

        public void Add(bool c, double s, double l)
        {
            // Once 10,000,000 entries are held, further calls are dropped without notice; all
            // three lists keep the same length.
            if (correct.Count < 10000000)
            {
                correct.Add(c);
                scores.Add(s);
                seqLen.Add(l);
            }
        }

        public void GetCounts(out int ntrue, out int nfalse)
        {
            var n = correct.Count;
            ntrue = 0;
            for (var ti = 0; ti < n; ti++)
            {
                if (correct[ti])
                {
                    ntrue = ntrue + 1;
                }
            }
            // Every entry not flagged true counts as false, so ntrue plus nfalse always equals
            // Count.
            nfalse = n - ntrue;
        
        }

        public BayesianInversion2D GetResult(int nthreads, int ndata, double[,] cov)
        {
            return new BayesianInversion2D(scores, seqLen, correct, nthreads, ndata, cov);
        }
    }
}
