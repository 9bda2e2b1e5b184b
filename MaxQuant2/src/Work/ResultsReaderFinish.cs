/*
 * Finishes search engine results in blocks of files. Each task's arguments carry the parameter
 * file, combined folder, block start, info folder, cluster flag, Ncores and Nfiles, which
 * Calculation parses by position for ReadAndromedaResults.FinishSearchEngineResultsNormalMain.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Collects the search results read for each file. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class ResultsReaderFinish : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReaderFinish(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation can use such an instance.
        /// </summary>
        internal ResultsReaderFinish()
        {
        }

        protected override int Id { get { return 80; } }

        protected override string MessagePrefix { get { return "Finishing search engine results"; } }

        internal override void Calculation(string[] args)
        {
            ReadAndromedaResults.FinishSearchEngineResultsNormalMain(args[0], args[1], int.Parse(args[2]), args[3], bool.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The block start is third, after both files and folders. With Ncores 4, task 2 starts
            // at file 8.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex * epar.Ncores, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
