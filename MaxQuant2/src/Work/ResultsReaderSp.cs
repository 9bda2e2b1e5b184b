/*
 * Reads second-peptide search results in blocks of files. Each task's arguments carry the
 * parameter file, combined folder, block start, info folder, cluster flag, Ncores and Nfiles,
 * parsed by position for ReadAndromedaResults.ReadSearchEngineResultsSpMain.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Reads the second-peptide search results. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class ResultsReaderSp : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReaderSp(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation can use such an instance.
        /// </summary>
        internal ResultsReaderSp()
        {
        }

        protected override int Id { get { return 83; } }

        protected override string MessagePrefix { get { return "Reading search engine results (second peptides)"; } }

        internal override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadSearchEngineResultsSpMain(args[0], args[1], int.Parse(args[2]), args[3], bool.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The block start is third. With Ncores 5, task 2 starts at file 10.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex * epar.Ncores, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
