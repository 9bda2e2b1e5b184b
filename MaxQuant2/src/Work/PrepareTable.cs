/*
 * Creates the table output folders as a single task. GetArguments passes only the combined folder,
 * which Calculation hands to TableUtils.PrepareTables.
 */
using MaxQuant2.Basic;
using MaxQuant2.Table;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Creates the output folders of the tables, as one task.
    /// </summary>
    internal class PrepareTable : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal PrepareTable(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal PrepareTable()
        {
        }

        protected override int Id { get { return 75; } }

        protected override string MessagePrefix { get { return "Preparing tables"; } }

        internal override void Calculation(string[] args)
        {
            // A single argument means args[0] is the only index used, and the parameter file is
            // not needed here.
            TableUtils.PrepareTables(args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder };
        }
    }
}
