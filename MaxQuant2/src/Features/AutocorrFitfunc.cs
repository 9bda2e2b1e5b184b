/*
 * Holds a piecewise-linear curve and evaluates it at any point; the curve is read from a stream,
 * built from samples turned into running sums of squares, or set to a constant.
 */
using System.Collections.Generic;
using System.IO;
using BasicLib.Num;

namespace MaxQuant2.Features
{
    public class AutocorrFitfunc
    {
        readonly LinearInterpolator li;

        public AutocorrFitfunc(BinaryReader reader)
        {
            li = new LinearInterpolator(reader);
        }

        public void Write(BinaryWriter writer)
        {
            li.Write(writer);
        }

        public AutocorrFitfunc(double[] x, IList<double> z)
        {
            int len = x.Length;

            // cumulative sum of squares, accumulated from the end
            double[] ad = new double[len];
            // The last point starts at one plus its own square and each earlier point adds its
            // square, so values never fall towards the start: z = {1, 2, 3} gives ad = {15, 14,
            // 10}. x needs at least one entry.
            ad[len - 1] = 1 + z[len - 1] * z[len - 1];
            for (int i = len - 2; i >= 0; i--)
            {
                ad[i] = ad[i + 1] + z[i] * z[i];
            }

            li = new LinearInterpolator(x, ad);
            li.FlattenEnds();
        }

        public AutocorrFitfunc(double constant)
        {
            li = new LinearInterpolator(new[] { 0, 1.0 }, new[] { constant, constant });
        }

        public double Interpolate(double d)
        {
            return li.Get(d);
        }
    }
}
