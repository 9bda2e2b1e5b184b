namespace Utils
{
	/// <summary>
	/// Where a task of a work stage runs.
	/// </summary>
	public enum WorkType
	{
		local,
		External,
		Cluster
	}
}
