using System;
using BasicLib.Num;

namespace MaxQuant2.Matching
{
    /// <summary>
    /// Smooth mass-error curves for recalibration: piecewise linear functions through knots, fitted
    /// to the mass errors by least squares. The models are linear in the knot values, so the fit is
    /// exact and needs no start values; the initial parameters only give the number of knot values.
    /// </summary>
    public static class RecalibrationFit
    {
        /// <summary>
        /// Fits dm = f(rt) + g(mz) with f through the knots xvals and g through the knots yvals, g
        /// being 0 at its first knot. relDm gets f and relMz gets g at each point; interRt is f and
        /// interMz is g.
        /// </summary>
        public static void SmoothCurves2D(double[] rt, double[] mz, double[] dm, out double[] relDm, out double[] relMz,
            out LinearInterpolator interRt, out LinearInterpolator interMz, double[] xvals, double[] yvals, double[] initParams)
        {
            int nx = xvals.Length, ny = yvals.Length;
            int p = nx + ny - 1;
            var rows = new double[dm.Length][];
            for (int i = 0; i < dm.Length; i++)
            {
                rows[i] = new double[p];
                AddHat(rows[i], 0, xvals, rt[i]);
                var g = new double[ny];
                AddHat(g, 0, yvals, mz[i]);
                Array.Copy(g, 1, rows[i], nx, ny - 1);
            }
            double[] w = LeastSquares(rows, dm, p);
            var fx = new double[nx];
            Array.Copy(w, fx, nx);
            var gy = new double[ny];
            Array.Copy(w, nx, gy, 1, ny - 1);
            interRt = new LinearInterpolator(xvals, fx);
            interMz = new LinearInterpolator(yvals, gy);
            relDm = new double[dm.Length];
            relMz = new double[dm.Length];
            for (int i = 0; i < dm.Length; i++)
            {
                relDm[i] = interRt.Get(rt[i]);
                relMz[i] = interMz.Get(mz[i]);
            }
        }

        /// <summary>
        /// Fits dm = f(rt) with f through the knots xvals; relDm gets f at each point.
        /// </summary>
        public static void SmoothCurves1D(double[] rt, double[] dm, out double[] relDm, out LinearInterpolator interRt,
            double[] xvals, double[] initParams)
        {
            var rows = new double[dm.Length][];
            for (int i = 0; i < dm.Length; i++)
            {
                rows[i] = new double[xvals.Length];
                AddHat(rows[i], 0, xvals, rt[i]);
            }
            double[] w = LeastSquares(rows, dm, xvals.Length);
            interRt = new LinearInterpolator(xvals, w);
            relDm = new double[dm.Length];
            for (int i = 0; i < dm.Length; i++)
            {
                relDm[i] = interRt.Get(rt[i]);
            }
        }

        /// <summary>
        /// The weights of the knots at x: linear between the two knots around it, the end knot
        /// outside them.
        /// </summary>
        private static void AddHat(double[] row, int offset, double[] knots, double x)
        {
            int n = knots.Length;
            if (n == 1 || x <= knots[0])
            {
                row[offset] += 1;
                return;
            }
            if (x >= knots[n - 1])
            {
                row[offset + n - 1] += 1;
                return;
            }
            int k = Array.BinarySearch(knots, x);
            if (k >= 0)
            {
                row[offset + k] += 1;
                return;
            }
            k = ~k;
            double t = (x - knots[k - 1]) / (knots[k] - knots[k - 1]);
            row[offset + k - 1] += 1 - t;
            row[offset + k] += t;
        }

        /// <summary>
        /// The least-squares weights of the rows for the values, from the normal equations with a
        /// small ridge so that knots without data get 0.
        /// </summary>
        private static double[] LeastSquares(double[][] rows, double[] y, int p)
        {
            var a = new double[p, p + 1];
            for (int i = 0; i < rows.Length; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    if (rows[i][j] == 0) continue;
                    for (int k = 0; k < p; k++) a[j, k] += rows[i][j] * rows[i][k];
                    a[j, p] += rows[i][j] * y[i];
                }
            }
            for (int j = 0; j < p; j++) a[j, j] += 1e-9;
            for (int c = 0; c < p; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < p; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
                for (int k = 0; k <= p; k++)
                {
                    double t = a[c, k];
                    a[c, k] = a[pivot, k];
                    a[pivot, k] = t;
                }
                for (int r = 0; r < p; r++)
                {
                    if (r == c || a[c, c] == 0) continue;
                    double f = a[r, c] / a[c, c];
                    for (int k = c; k <= p; k++) a[r, k] -= f * a[c, k];
                }
            }
            var w = new double[p];
            for (int j = 0; j < p; j++) w[j] = a[j, j] == 0 ? 0 : a[j, p] / a[j, j];
            return w;
        }
    }
}
