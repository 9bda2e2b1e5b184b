using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Utils.Num
{
	/// <summary>
	/// The posterior probability that an observation at (x, y) is false, from observations at known
	/// points that are either correct or false: each class's density is a Gaussian kernel estimate
	/// over its points (bandwidth matrix cov, or from each coordinate's spread by Scott's rule), and
	/// the probability is the false density times the false share over the sum of both.
	/// </summary>
	public class BayesianInversion2D
	{
		private readonly double[][] truePoints;
		private readonly double[][] falsePoints;
		private readonly double[,] inverseBandwidth;
		private readonly int nthreads;

		public BayesianInversion2D(IList<double> x, IList<double> y, IList<bool> correct, int nthreads)
			: this(x, y, correct, nthreads, int.MaxValue, null)
		{
		}

		/// <param name="ndata">At most this many points of each class are used, evenly spaced; all where negative.</param>
		/// <param name="cov">The kernel's covariance; null for Scott's rule.</param>
		public BayesianInversion2D(IList<double> x, IList<double> y, IList<bool> correct, int nthreads, int ndata, double[,] cov)
		{
			this.nthreads = Math.Max(1, nthreads);
			var t = new List<double[]>();
			var f = new List<double[]>();
			for (int i = 0; i < x.Count; i++)
			{
				(correct[i] ? t : f).Add(new[] { x[i], y[i] });
			}
			truePoints = Thin(t, ndata);
			falsePoints = Thin(f, ndata);
			if (cov == null)
			{
				cov = new double[2, 2];
				double factor = Math.Pow(Math.Max(1, x.Count), -1.0 / 3);
				cov[0, 0] = Math.Pow(Math.Max(Spread(x), 1e-6) * factor, 2);
				cov[1, 1] = Math.Pow(Math.Max(Spread(y), 1e-6) * factor, 2);
			}
			double det = cov[0, 0] * cov[1, 1] - cov[0, 1] * cov[1, 0];
			inverseBandwidth = new[,] { { cov[1, 1] / det, -cov[0, 1] / det }, { -cov[1, 0] / det, cov[0, 0] / det } };
		}

		private static double[][] Thin(List<double[]> points, int max)
		{
			if (points.Count <= max || max < 0) return points.ToArray();
			var result = new double[max][];
			for (int i = 0; i < max; i++) result[i] = points[(int) ((long) i * points.Count / max)];
			return result;
		}

		private static double Spread(IList<double> v)
		{
			double mean = 0, sq = 0;
			foreach (double d in v) mean += d;
			mean /= Math.Max(1, v.Count);
			foreach (double d in v) sq += (d - mean) * (d - mean);
			return Math.Sqrt(sq / Math.Max(1, v.Count - 1));
		}

		/// <summary>Whether both classes have points, so that the probability is defined.</summary>
		public bool IsValid()
		{
			return truePoints.Length > 0 && falsePoints.Length > 0 && !double.IsNaN(inverseBandwidth[0, 0]);
		}

		private double Density(double[][] points, double x, double y)
		{
			double[] sums = new double[nthreads];
			Parallel.For(0, nthreads, k =>
			{
				for (int i = k; i < points.Length; i += nthreads)
				{
					double dx = x - points[i][0], dy = y - points[i][1];
					double q = dx * (inverseBandwidth[0, 0] * dx + inverseBandwidth[0, 1] * dy) + dy * (inverseBandwidth[1, 0] * dx + inverseBandwidth[1, 1] * dy);
					sums[k] += Math.Exp(-0.5 * q);
				}
			});
			double sum = 0;
			foreach (double s in sums) sum += s;
			return points.Length == 0 ? 0 : sum / points.Length;
		}

		/// <summary>
		/// The posterior error probability at (x, y); 1 where it is not defined (IsValid), as for a
		/// search without a model (DependentSearch), or where neither class has density.
		/// </summary>
		public double GetValue(double x, double y)
		{
			double n = truePoints.Length + falsePoints.Length;
			double f = Density(falsePoints, x, y) * falsePoints.Length / n;
			double t = Density(truePoints, x, y) * truePoints.Length / n;
			return !IsValid() || f + t <= 0 ? 1 : f / (f + t);
		}
	}
}
