using System;

namespace Utils.Num.Classification
{
	/// <summary>
	/// One linear function per group: the strength of group g is w[g]·x + b[g].
	/// </summary>
	[Serializable]
	public class LinearClassificationModel : ClassificationModel
	{
		private readonly double[][] w;
		private readonly double[] b;

		public LinearClassificationModel(double[][] w, double[] b)
		{
			this.w = w;
			this.b = b;
		}

		public override double[] PredictStrength(double[] x)
		{
			double[] result = new double[w.Length];
			for (int g = 0; g < w.Length; g++)
			{
				result[g] = b[g];
				for (int j = 0; j < x.Length; j++) result[g] += w[g][j] * x[j];
			}
			return result;
		}
	}
}
