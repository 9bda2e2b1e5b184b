// Stand-in for SvmLib.Svm.SvmMain of the support vector machine library, which can't be had:
// trains an epsilon-insensitive support vector regression by sequential minimal optimization of
// its dual problem, and predicts with the trained model.
using System;
using System.Collections.Generic;

namespace SvmLib.Svm
{
	/// <summary>
	/// Keeps alpha and alpha* per sample, with gradients starting at p − y and p + y. Each pass
	/// moves the selected pair, clips it to [0, c] and updates all gradients from two cached kernel
	/// rows; the cache is emptied once it holds more than 2000 rows. Training stops when no pair
	/// qualifies, when the violation falls below eps, or after max(10^7, 100·l) passes. Prediction
	/// places each node at index − 1 of a dense vector, and the kernel pads the shorter vector with
	/// zeros.
	/// </summary>
	public static class SvmMain
	{
		public static SvmModel SvmTrain(SvmProblem problem, SvmParameter param)
		{
			int l = problem.Y.Length, n = 2 * l;
			double[][] x = problem.X;
			double cost = param.c;
			// Variables 0..l-1 are alpha, l..2l-1 alpha*; sign[t] is +1 for alpha and -1 for alpha*.
			double[] alpha = new double[n], grad = new double[n];
			sbyte[] sign = new sbyte[n];
			for (int i = 0; i < l; i++)
			{
				sign[i] = 1;
				sign[i + l] = -1;
				grad[i] = param.p - problem.Y[i];
				grad[i + l] = param.p + problem.Y[i];
			}
			var cache = new Dictionary<int, double[]>();
			Func<int, double[]> kernelRow = i =>
			{
				if (cache.TryGetValue(i, out double[] row)) return row;
				if (cache.Count > 2000) cache.Clear();
				row = new double[l];
				for (int j = 0; j < l; j++) row[j] = Kernel(x[i], x[j], param.gamma);
				cache[i] = row;
				return row;
			};
			for (int iter = 0; iter < Math.Max(10000000, 100 * l); iter++)
			{
				// The pair that violates the optimality conditions most.
				int a = -1, b = -1;
				double gmax = double.NegativeInfinity, gmax2 = double.NegativeInfinity;
				for (int t = 0; t < n; t++)
				{
					if (sign[t] == 1)
					{
						if (alpha[t] < cost && -grad[t] >= gmax) { gmax = -grad[t]; a = t; }
						if (alpha[t] > 0 && grad[t] >= gmax2) { gmax2 = grad[t]; b = t; }
					}
					else
					{
						if (alpha[t] > 0 && grad[t] >= gmax) { gmax = grad[t]; a = t; }
						if (alpha[t] < cost && -grad[t] >= gmax2) { gmax2 = -grad[t]; b = t; }
					}
				}
				if (a < 0 || b < 0 || gmax + gmax2 < param.eps) break;
				double[] ka = kernelRow(a % l), kb = kernelRow(b % l);
				double qab = sign[a] * sign[b] * ka[b % l];
				double oldA = alpha[a], oldB = alpha[b];
				if (sign[a] != sign[b])
				{
					double quad = Math.Max(ka[a % l] + kb[b % l] + 2 * qab, 1e-12);
					double delta = (-grad[a] - grad[b]) / quad, diff = alpha[a] - alpha[b];
					alpha[a] += delta;
					alpha[b] += delta;
					if (diff > 0) { if (alpha[b] < 0) { alpha[b] = 0; alpha[a] = diff; } }
					else if (alpha[a] < 0) { alpha[a] = 0; alpha[b] = -diff; }
					if (diff > 0) { if (alpha[a] > cost) { alpha[a] = cost; alpha[b] = cost - diff; } }
					else if (alpha[b] > cost) { alpha[b] = cost; alpha[a] = cost + diff; }
				}
				else
				{
					double quad = Math.Max(ka[a % l] + kb[b % l] - 2 * qab, 1e-12);
					double delta = (grad[a] - grad[b]) / quad, sum = alpha[a] + alpha[b];
					alpha[a] -= delta;
					alpha[b] += delta;
					if (sum > cost) { if (alpha[a] > cost) { alpha[a] = cost; alpha[b] = sum - cost; } }
					else if (alpha[b] < 0) { alpha[b] = 0; alpha[a] = sum; }
					if (sum > cost) { if (alpha[b] > cost) { alpha[b] = cost; alpha[a] = sum - cost; } }
					else if (alpha[a] < 0) { alpha[a] = 0; alpha[b] = sum; }
				}
				double dA = alpha[a] - oldA, dB = alpha[b] - oldB;
				for (int t = 0; t < n; t++)
					grad[t] += sign[t] * (sign[a] * ka[t % l] * dA + sign[b] * kb[t % l] * dB);
			}
			// rho: the mean over free variables of sign * gradient, else the middle of its bounds.
			double ub = double.PositiveInfinity, lb = double.NegativeInfinity, sumFree = 0;
			int nFree = 0;
			for (int t = 0; t < n; t++)
			{
				double yg = sign[t] * grad[t];
				bool upper = alpha[t] >= cost, lower = alpha[t] <= 0;
				if (upper) { if (sign[t] == -1) ub = Math.Min(ub, yg); else lb = Math.Max(lb, yg); }
				else if (lower) { if (sign[t] == 1) ub = Math.Min(ub, yg); else lb = Math.Max(lb, yg); }
				else { nFree++; sumFree += yg; }
			}
			double rho = nFree > 0 ? sumFree / nFree : (ub + lb) / 2;
			var sv = new List<double[]>();
			var coef = new List<double>();
			for (int i = 0; i < l; i++)
			{
				double c = alpha[i] - alpha[i + l];
				if (c == 0) continue;
				sv.Add(x[i]);
				coef.Add(c);
			}
			return new SvmModel(param, sv.ToArray(), coef.ToArray(), rho);
		}

		public static double SvmPredict(SvmModel model, SvmNode[] x)
		{
			int dim = 0;
			foreach (SvmNode node in x) dim = Math.Max(dim, node.Index);
			double[] dense = new double[dim];
			foreach (SvmNode node in x) dense[node.Index - 1] = node.Value;
			double sum = -model.Rho;
			for (int i = 0; i < model.SupportVectors.Length; i++)
				sum += model.Coefficients[i] * Kernel(model.SupportVectors[i], dense, model.Parameter.gamma);
			return sum;
		}

		private static double Kernel(double[] a, double[] b, double gamma)
		{
			double d = 0;
			int n = Math.Max(a.Length, b.Length);
			for (int i = 0; i < n; i++)
			{
				double u = (i < a.Length ? a[i] : 0) - (i < b.Length ? b[i] : 0);
				d += u * u;
			}
			return Math.Exp(-gamma * d);
		}
	}
}
