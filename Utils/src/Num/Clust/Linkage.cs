/*
 * Lists the clustering linkage rules: average, maximum or single.
 */
namespace Utils.Num.Clust
{
	public enum Linkage
	{
		Average,
		Maximum,
		Single
	}
}
