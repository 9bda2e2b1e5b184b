/*
 * Runs BetweenRunsMatching.Match once, on one thread, with the parameter file and the combined
 * folder.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Matching between runs: writes the matches that ProteinAssembly reads from "matchesFilePos", as
    /// one task on one thread.
    /// </summary>
    internal class MatchBetweenRunsWorker : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MatchBetweenRunsWorker(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// MaxQuantWorkDispatcher.Run creates stages through this constructor. Here epar stays
        /// null, so such an instance can run Calculation but not GetArguments.
        /// </summary>
        internal MatchBetweenRunsWorker()
        {
        }

        protected override int Id { get { return 127; } }

        protected override string MessagePrefix { get { return "Matching between runs"; } }

        internal override void Calculation(string[] args)
        {
            BetweenRunsMatching.Match(args[0], args[1]);
        }

        /// <summary>
        /// taskIndex goes unused because the base is built with a single task.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }
    }
}
