/*
 * Completes the written tables as a single task. GetArguments sends the combined folder and then
 * the parameter file, and Calculation passes them to TableUtils.FinishTables in that same order.
 */
using MaxQuant2.Basic;
using MaxQuant2.Table;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Completes the written tables, as one task.
    /// </summary>
    internal class FinishTable : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FinishTable(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Used by Run, which creates the stage this way and calls Calculation with the
        /// command-line arguments; epar is null on such an instance.
        /// </summary>
        internal FinishTable()
        {
        }

        protected override int Id { get { return 76; } }

        protected override string MessagePrefix { get { return "Finishing tables"; } }

        internal override void Calculation(string[] args)
        {
            TableUtils.FinishTables(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }
    }
}
