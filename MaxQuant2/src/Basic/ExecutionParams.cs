namespace MaxQuant2.Basic
{
    /// <summary>
    /// Container for parameters related to the calculation cluster execution.
    /// </summary>
    public class ExecutionParams
    {
        bool runOnCluster;
        int ncores;
        int nthreads;
        string[] filenames;
        string infoFolder;
        string combinedFolder;
        string parameterFile;

        /// <summary>
        /// Whether to run the calculations on the cluster.
        /// </summary>
        public bool RunOnCluster { get => runOnCluster; set => runOnCluster = value; }

        /// <summary>
        /// Number of processors at which main computations should be run.
        /// </summary>
        public int Ncores { get => ncores; set => ncores = value; }

        /// <summary>
        /// Number of threads or processors to run the raw file preparation at.
        /// </summary>
        public int Nthreads { get => nthreads; set => nthreads = value; }

        /// <summary>
        /// Filenames of the files to be analyzed.
        /// </summary>
        public string[] Filenames { get => filenames; set => filenames = value; }

        /// <summary>
        /// The path of the folder in which meta-information about the calculations is stored.
        /// </summary>
        public string InfoFolder { get => infoFolder; set => infoFolder = value; }

        /// <summary>
        /// The path to the folder in which the combined data are stored.
        /// </summary>
        public string CombinedFolder { get => combinedFolder; set => combinedFolder = value; }

        /// <summary>
        /// The path of the parameter file to be used in the calculations.
        /// </summary>
        public string ParameterFile { get => parameterFile; set => parameterFile = value; }

        /// <summary>
        /// Number of files to be analyzed.
        /// </summary>
        public int Nfiles
        {
            // Throws if Filenames was never set.
            get { return Filenames.Length; }
        }

        /// <summary>
        /// Number of consecutive main tasks to be submitted to the cluster.
        /// </summary>
        public int MainTasks
        {
            // Ceiling division: 10 files on 4 cores gives 3 tasks. Ncores of zero throws.
            get { return (Nfiles + Ncores - 1) / Ncores; }
        }

        /// <summary>
        /// Number of threads at which the calculation will be run on a single node.
        /// </summary>
        public int SingleNodeThreads
        {
            // On the cluster a node runs Ncores threads; locally Nthreads is used instead.
            get { return RunOnCluster ? Ncores : Nthreads; }
        }
    }
}
