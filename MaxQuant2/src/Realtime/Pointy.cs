/*
 * Computes weighted means over a double array and float weights using pinned pointers. The
 * bootstrap variant first builds resampled copies of values and weights from an index array, then
 * passes them to WeightedMean.
 */
using MsLib.Data;

namespace MaxQuant2.Realtime
{
    public class Pointy
    {
        /// <summary>
        /// indices must hold at least x.Length entries, each a valid position in both x and
        /// weights. Example: x={1,2,3}, weights={1,1,2}, indices={2,2,0} gives xx={3,3,1},
        /// ww={2,2,1} and a mean of (6+6+1)/5 = 2.6.
        /// </summary>
        public static unsafe double BootstrapWeightedMean(double[] x, float[] weights, int[] indices)
        {
            var len = x.Length;
            var xx = new double[len];
            var ww = new float[len];

            fixed (double* px = xx, py = x)
            {
                fixed (float* pw = ww, pv = weights)
                {
                    for (int i = 0; i < len; i++)
                    {
                        var ind = indices[i];
                        px[i] = py[ind];
                        pw[i] = pv[ind];
                    }
                }
            }

            return WeightedMean(xx, ww);
        }

        /// <summary>
        /// Returns sum(x*w)/sum(w); weights must be at least as long as x. For x={2,4}, w={1,3}:
        /// (2+12)/4 = 3.5. Empty input or zero total weight divides by zero, giving NaN or an
        /// infinity.
        /// </summary>
        public static unsafe double WeightedMean(double[] x, float[] weights)
        {
            double sum = 0;
            double sumOfWeignts = 0;

            fixed (double* px = x)
            {
                fixed (float* pw = weights)
                {
                    for (int i = 0; i < x.Length; i++)
                    {
                        sum += px[i] * pw[i];
                        sumOfWeignts += pw[i];
                    }
                }
            }

            return sum / sumOfWeignts;
        }
    }
}
