/*
 * Dispatches a single task whose arguments are the parameter file path and the single-node thread
 * count; on the worker side Calculation parses them back and hands them to DependentSearch.
 */
using MaxQuant2.Basic;
using MaxQuant2.Dependent;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Scores the dependent peptides over all files and filters them by FDR, as one task.
    /// </summary>
    internal class DependentCalculator : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DependentCalculator(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// This form leaves epar unset, which only Calculation tolerates, since it takes everything
        /// from args.
        /// </summary>
        internal DependentCalculator()
        {
        }

        protected override int Id { get { return 73; } }

        protected override string MessagePrefix { get { return "Calculating dependent peptides"; } }

        internal override void Calculation(string[] args)
        {
            DependentSearch.DependentCalculation(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Listed in the order Calculation reads them: args[0] the parameter file, args[1] the
            // thread count.
            return new object[] { epar.ParameterFile, epar.SingleNodeThreads };
        }
    }
}
