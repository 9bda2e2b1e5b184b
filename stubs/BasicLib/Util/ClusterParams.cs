// Stand-in for BasicLib.Util.ClusterParams of the maker's library, which can't be had: where and
// how a job is submitted to the cluster scheduler.
using Microsoft.Hpc.Scheduler.Properties;

namespace BasicLib.Util
{
	public class ClusterParams
	{
		public string Cluster { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string JobTemplate { get; set; }
		public string NodeGroup { get; set; }
		public bool AutoCalcMax { get; set; } = true;
		public int MaximumNumberOfNodes { get; set; }
		public int MaximumNumberOfCores { get; set; }
		public JobPriority Priority { get; set; } = JobPriority.Normal;
		public string EmailAddress { get; set; }
		public bool NotifyOnStart { get; set; }
		public bool NotifyOnCompletion { get; set; }
	}
}
