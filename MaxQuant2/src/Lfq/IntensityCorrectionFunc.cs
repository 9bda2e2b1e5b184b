/*
 * Evaluates an intensity correction curve held as a piecewise-linear interpolator. The curve is
 * built from sampled points or a constant, or read back from the binary form that Write produces.
 */
using System.Collections.Generic;
using System.IO;
using BasicLib.Num;

namespace MaxQuant2.Lfq
{
    public class IntensityCorrectionFunc
    {
        private readonly LinearInterpolator li;

        public IntensityCorrectionFunc(BinaryReader reader)
        {
            li = new LinearInterpolator(reader);
        }

        public void Write(BinaryWriter writer)
        {
            li.Write(writer);
        }

        public IntensityCorrectionFunc(double[] x, IList<double> z)
        {
            int n = x.Length;
            var t = new double[n];
            // The last knot is forced to 0 whatever z holds, so z needs only n-1 entries, and an
            // empty x makes this index -1. For example, x={1,2,3} with z={5,7} gives t={5,7,0}.
            t[n - 1] = 0;
            for (int i = n - 2; i >= 0; i--)
            {
                t[i] = z[i];
            }
            li = new LinearInterpolator(x, t);
            li.FlattenEnds();
        }

        public IntensityCorrectionFunc(double constant)
        {
            // Two equal knots at 0 and 1 give the constant value across that span.
            li = new LinearInterpolator(new[] { 0.0, 1.0 }, new[] { constant, constant });
        }

        public double Interpolate(double d)
        {
            return li.Get(d);
        }
    }
}
