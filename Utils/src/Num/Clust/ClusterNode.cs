namespace Utils.Num.Clust
{
	/// <summary>
	/// One merge of a hierarchical clustering: the two joined clusters (an index of 0 or more is an
	/// item, -k the cluster made by merge k - 1) and the distance at which they were joined.
	/// </summary>
	public class ClusterNode
	{
		public int left;
		public int right;
		public float distance;

		public ClusterNode(int left, int right, float distance)
		{
			this.left = left;
			this.right = right;
			this.distance = distance;
		}
	}
}
