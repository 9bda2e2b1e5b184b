/*
 * Prepares the searches as a single task, since both base counts are 1. The task gets the
 * parameter file, the single-node thread count, the info folder and the cluster flag, which
 * Calculation parses for Recalibration.PrepareSearches.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Creates the protein and peptide files that the searches read, as one task on the single-node threads.
    /// </summary>
    internal class SearchPreparation : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal SearchPreparation(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal SearchPreparation()
        {
        }

        protected override int Id { get { return 63; } }

        protected override string MessagePrefix { get { return "Preparing searches"; } }

        internal override void Calculation(string[] args)
        {
            Recalibration.PrepareSearches(args[0], int.Parse(args[1]), args[2], bool.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // taskIndex is not used, so every call builds the same arguments.
            return new object[] { epar.ParameterFile, epar.SingleNodeThreads, infoFolder, epar.RunOnCluster };
        }
    }
}
