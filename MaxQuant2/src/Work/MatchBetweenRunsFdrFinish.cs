/*
 * Fits the false match rate as a single task. GetArguments sends the combined folder, the
 * parameter file and epar.SingleNodeThreads, and Calculation parses the last one back to an int
 * for FinishFdr.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Fits the false match rate from the per-file results, as one task.
    /// </summary>
    internal class MatchBetweenRunsFdrFinish : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MatchBetweenRunsFdrFinish(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Run reaches Calculation through this constructor, so the text arguments alone must carry
        /// everything FinishFdr needs.
        /// </summary>
        internal MatchBetweenRunsFdrFinish()
        {
        }

        protected override int Id { get { return 68; } }

        protected override string MessagePrefix { get { return "Matching FDR (finish)"; } }

        internal override void Calculation(string[] args)
        {
            BetweenRunsMatchingFdr.FinishFdr(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.SingleNodeThreads };
        }
    }
}
