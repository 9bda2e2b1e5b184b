/*
 * Spreads the collection of expected false matches over MainTasks tasks with Nthreads threads.
 * GetArguments builds seven values per task, and Calculation parses them back in the same order
 * for CollectMbrFdrMain.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Collects the expected false matches of each file. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class MatchBetweenRunsFdrCollect : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MatchBetweenRunsFdrCollect(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal MatchBetweenRunsFdrCollect()
        {
        }

        protected override int Id { get { return 90; } }

        protected override string MessagePrefix { get { return "Matching FDR (collect)"; } }

        internal override void Calculation(string[] args)
        {
            // The start index sits third, after the parameter file and the combined folder. The
            // cluster flag goes through bool.Parse, and Ncores and Nfiles through int.Parse.
            BetweenRunsMatchingFdr.CollectMbrFdrMain(args[0], args[1], int.Parse(args[2]), args[3], bool.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // For example, with Ncores 4 and 9 files, task 2 starts at file 8, the last one.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex * epar.Ncores, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
