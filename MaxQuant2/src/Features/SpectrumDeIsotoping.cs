using System.Collections.Generic;

namespace MaxQuant2.Features
{
    /// <summary>
    /// Finds isotope clusters among the centroids of one spectrum, where no elution profiles
    /// are available: neighbours lie one isotope spacing apart for the charge, within the width
    /// of the centroids.
    /// </summary>
    public class SpectrumDeIsotoping
    {
        /// <summary>
        /// The clusters, as indices into the centroids sorted by m/z, and their charges. Each
        /// centroid goes to at most one cluster; the longest chain from the lowest m/z up wins.
        /// </summary>
        /// <param name="widths">The m/z width of each centroid, used as the tolerance.</param>
        public List<int[]> FindIsotopeClusters(byte minCharge, byte maxCharge, double correlationThreshold,
            double valleyFactor, out byte[] charges, double[] mzs, float[] widths, float[] intensities)
        {
            var result = new List<int[]>();
            var chargeList = new List<byte>();
            var taken = new bool[mzs.Length];
            for (int i = 0; i < mzs.Length; i++)
            {
                if (taken[i])
                {
                    continue;
                }
                int[] best = null;
                byte bestCharge = 0;
                for (int charge = maxCharge; charge >= minCharge; charge--)
                {
                    var chain = new List<int> { i };
                    int current = i;
                    bool falling = false;
                    for (int j = i + 1; j < mzs.Length; j++)
                    {
                        double target = mzs[current] + DeIsotoping.isotopeSpacing / charge;
                        double tol = widths[current];
                        if (mzs[j] > target + tol)
                        {
                            break;
                        }
                        if (taken[j] || mzs[j] < target - tol)
                        {
                            continue;
                        }
                        if (intensities[j] < intensities[current])
                        {
                            falling = true;
                        }
                        else if (falling && intensities[j] > valleyFactor * intensities[current])
                        {
                            break;
                        }
                        chain.Add(j);
                        current = j;
                    }
                    if (chain.Count > 1 && (best == null || chain.Count > best.Length))
                    {
                        best = chain.ToArray();
                        bestCharge = (byte)charge;
                    }
                }
                if (best == null)
                {
                    continue;
                }
                foreach (int j in best)
                {
                    taken[j] = true;
                }
                result.Add(best);
                chargeList.Add(bestCharge);
            }
            charges = chargeList.ToArray();
            return result;
        }
    }
}
