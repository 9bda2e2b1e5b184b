/*
 * Dispatches a single task with the parameter file, the single-node thread count and the combined
 * folder; Calculation parses the count back and passes all three to SearchEngineEnhancement.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Applies the FDR thresholds to the identifications, as one task on the single-node threads.
    /// </summary>
    internal class FdrThresholder : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FdrThresholder(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// This form leaves epar unset, which only Calculation tolerates, since it takes its inputs
        /// from args.
        /// </summary>
        internal FdrThresholder()
        {
        }

        protected override int Id { get { return 65; } }

        protected override string MessagePrefix { get { return "Applying FDR"; } }

        internal override void Calculation(string[] args)
        {
            SearchEngineEnhancement.FdrThresholding(args[0], int.Parse(args[1]), args[2]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Calculation reads these by position, with the thread count at args[1] parsed as an
            // integer.
            return new object[] { epar.ParameterFile, epar.SingleNodeThreads, epar.CombinedFolder };
        }
    }
}
