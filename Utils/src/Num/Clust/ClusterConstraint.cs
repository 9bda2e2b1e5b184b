/*
 * Lists the ways clustering can be constrained: none, order, periodic order or grouping.
 */
namespace Utils.Num.Clust
{
	public enum ClusterConstraint
	{
		None,
		Order,
		OrderPeriodic,
		Grouping
	}
}
