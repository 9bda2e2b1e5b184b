/*
 * Finalizes the matching FDR as a single task. GetArguments sends the combined folder and then the
 * parameter file, and Calculation passes them in that order to FinalizeFdr.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Writes the matching FDR collected over the files, as one task.
    /// </summary>
    internal class MatchBetweenRunsFdrFinalize : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MatchBetweenRunsFdrFinalize(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal MatchBetweenRunsFdrFinalize()
        {
        }

        protected override int Id { get { return 69; } }

        protected override string MessagePrefix { get { return "Matching FDR (finalize)"; } }

        internal override void Calculation(string[] args)
        {
            // args[0] is the combined folder and args[1] the parameter file, the opposite of the
            // order used by IbaqWorker.
            BetweenRunsMatchingFdr.FinalizeFdr(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }
    }
}
