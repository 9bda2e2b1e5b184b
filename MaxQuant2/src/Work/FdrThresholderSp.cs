/*
 * Dispatches a single task with the combined folder, the parameter file and the single-node thread
 * count; Calculation parses the count and passes all three to SearchEngineEnhancement.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Applies the FDR thresholds to the second-peptide identifications, as one task.
    /// </summary>
    internal class FdrThresholderSp : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FdrThresholderSp(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// This form leaves epar unset, which only Calculation tolerates, since it takes its inputs
        /// from args.
        /// </summary>
        internal FdrThresholderSp()
        {
        }

        protected override int Id { get { return 66; } }

        protected override string MessagePrefix { get { return "Applying FDR (second peptides)"; } }

        internal override void Calculation(string[] args)
        {
            SearchEngineEnhancement.FdrThresholdingSp(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Unlike FdrThresholder, the combined folder comes first and the thread count last,
            // matching how Calculation reads args here.
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.SingleNodeThreads };
        }
    }
}
