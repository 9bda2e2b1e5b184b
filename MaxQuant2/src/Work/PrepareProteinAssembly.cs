/*
 * Prepares the peptides for protein assembly as a single task. The combined folder and the
 * parameter file go through GetArguments and reach ProteinAssembly.PrepareProteinAssembly in that
 * order.
 */
using MaxQuant2.Basic;
using MaxQuant2.ProteinTasks;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Prepares the peptides for protein assembly, as one task.
    /// </summary>
    internal class PrepareProteinAssembly : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal PrepareProteinAssembly(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Needed by Run's reflection lookup, which asks for a parameterless instance constructor,
        /// public or not.
        /// </summary>
        internal PrepareProteinAssembly()
        {
        }

        protected override int Id { get { return 70; } }

        protected override string MessagePrefix { get { return "Preparing protein assembly"; } }

        internal override void Calculation(string[] args)
        {
            ProteinAssembly.PrepareProteinAssembly(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }
    }
}
