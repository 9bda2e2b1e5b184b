/*
 * Runs BetweenRunsMatchingFdr.CalcFdrMain as MainTasks tasks on Nthreads threads, either in this
 * process or in a worker process that MaxQuantWorkDispatcher.Run picks by Id 89. GetArguments
 * builds seven arguments per task, and Calculation parses them back by position.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Calculates the false match rate of each file. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class MatchBetweenRunsFdr : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MatchBetweenRunsFdr(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal MatchBetweenRunsFdr()
        {
        }

        protected override int Id { get { return 89; } }

        protected override string MessagePrefix { get { return "Matching FDR"; } }

        internal override void Calculation(string[] args)
        {
            // Positions must match GetArguments: args[2] is the first file index, args[5] the
            // block size and args[6] the file count.
            BetweenRunsMatchingFdr.CalcFdrMain(args[0], args[1], int.Parse(args[2]), args[3], bool.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // For example, task 3 with Ncores 4 starts at file 12.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex * epar.Ncores, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
