using BasicLib.Param;

namespace Utils.Num.Classification
{
	/// <summary>
	/// k nearest neighbours: an item gets, for each group, the share of its k nearest training
	/// items (by Euclidean distance) that belong to the group.
	/// </summary>
	public class KnnClassification : ClassificationMethod
	{
		public override ClassificationModel Train(double[][] x, int[][] y, int ngroups, Parameters param)
		{
			int k = ((IntParam)param.GetParam("Number of neighbours")).Value;
			return new KnnClassificationModel(x, y, ngroups, k);
		}

		public override Parameters GetParameters()
		{
			return new Parameters(new Parameter[] { new IntParam("Number of neighbours", 5) });
		}

		public override string GetName()
		{
			return "KNN";
		}
	}
}
