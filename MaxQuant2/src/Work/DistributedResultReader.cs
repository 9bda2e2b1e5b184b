/*
 * Dispatches a single task carrying the combined folder and the parameter file path, which
 * Calculation passes on to ReadAndromedaResults in the same order.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Reads the first search's results into the recalibration files beside each raw file, as one task.
    /// </summary>
    internal class DistributedResultReader : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DistributedResultReader(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// This form leaves epar unset, which only Calculation tolerates, since it takes its inputs
        /// from args.
        /// </summary>
        internal DistributedResultReader()
        {
        }

        protected override int Id { get { return 64; } }

        protected override string MessagePrefix { get { return "Reading first search results"; } }

        internal override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadResults(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Order matters: Calculation reads args[0] as the combined folder and args[1] as the
            // parameter file.
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }
    }
}
