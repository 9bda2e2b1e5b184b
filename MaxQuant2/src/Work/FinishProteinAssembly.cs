/*
 * Dispatches a single task carrying the combined folder and the parameter file path, which
 * Calculation passes on to ProteinAssembly in the same order.
 */
using MaxQuant2.Basic;
using MaxQuant2.ProteinTasks;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Assembles the protein groups from the processed peptides, as one task.
    /// </summary>
    internal class FinishProteinAssembly : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FinishProteinAssembly(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// This form leaves epar unset, which only Calculation tolerates, since it takes its inputs
        /// from args.
        /// </summary>
        internal FinishProteinAssembly()
        {
        }

        protected override int Id { get { return 71; } }

        protected override string MessagePrefix { get { return "Finishing protein assembly"; } }

        internal override void Calculation(string[] args)
        {
            ProteinAssembly.FinishProteinAssembly(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Order matters: Calculation reads args[0] as the combined folder and args[1] as the
            // parameter file.
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }
    }
}
