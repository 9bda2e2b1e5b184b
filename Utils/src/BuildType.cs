namespace Utils
{
	/// <summary>
	/// How this build of the program runs its work: in its own process or as external programs,
	/// and on a desktop or on a cluster.
	/// </summary>
	public static class BuildType
	{
		/// <summary>
		/// Set for the build that runs on a cluster, where no message box can be shown.
		/// </summary>
		public static bool clusterVersion = false;

		/// <summary>
		/// Whether each task is run by a program of its own instead of in this process.
		/// </summary>
		public static bool externalCalculations = false;

		public static bool debug = false;

		/// <summary>
		/// The product this build is; parts of the program are shown only in some of them.
		/// </summary>
		public static VersionType versionType = VersionType.MaxQuant;
	}
}
