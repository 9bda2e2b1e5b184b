/*
 * For each group, trains weights and an offset that separate its items (label +1) from all others
 * (label −1) by 200·N random single-row updates; the fixed seed makes training repeatable.
 */
using System;
using BasicLib.Param;

namespace Utils.Num.Classification
{
	/// <summary>
	/// Linear support vector machines, one group against the rest, trained by stochastic
	/// sub-gradient descent on the hinge loss with penalty C.
	/// </summary>
	public class SvmClassification : ClassificationMethod
	{
		public override ClassificationModel Train(double[][] x, int[][] y, int ngroups, Parameters param)
		{
			double c = ((DoubleParam)param.GetParam("C")).Value;
			// C = 10 with 100 rows gives λ = 0.001.
			double lambda = 1.0 / (c * x.Length);
			int n = x[0].Length;
			double[][] w = new double[ngroups][];
			double[] b = new double[ngroups];
			Random random = new Random(0);
			for (int g = 0; g < ngroups; g++)
			{
				w[g] = new double[n];
				for (int t = 1; t <= 200 * x.Length; t++)
				{
					int i = random.Next(x.Length);
					double label = Array.IndexOf(y[i], g) >= 0 ? 1 : -1;
					double eta = 1.0 / (lambda * t);
					double margin = b[g];
					for (int j = 0; j < n; j++) margin += w[g][j] * x[i][j];
					// At t = 1 the factor 1 − ηλ is 0, so the weights restart from the first
					// update; later steps shrink them less.
					for (int j = 0; j < n; j++) w[g][j] *= 1 - eta * lambda;
					// Only rows inside the margin move w and b, and b is never shrunk.
					if (label * margin < 1)
					{
						for (int j = 0; j < n; j++) w[g][j] += eta * label * x[i][j];
						b[g] += eta * label;
					}
				}
			}
			return new LinearClassificationModel(w, b);
		}

		public override Parameters GetParameters()
		{
			return new Parameters(new Parameter[] { new DoubleParam("C", 10) });
		}

		public override string GetName()
		{
			return "Support vector machine";
		}
	}
}
