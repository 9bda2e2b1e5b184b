/*
 * Writes the output tables in blocks of Ncores tables. GetArguments gives each task the combined
 * folder, parameter file, block start, info folder, table total, cluster flag and Ncores, and
 * Calculation parses these by position for TableUtils.WriteTablesMain.
 */
using MaxQuant2.Basic;
using MaxQuant2.Table;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Writes the ntables tables; each task covers a block of Ncores tables starting at taskIndex * Ncores.
    /// </summary>
    internal class WriteTable : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly int ntables;

        /// <summary>
        /// The task count rounds up: with ntables 10 and Ncores 4, (10 + 3) / 4 gives 3 tasks.
        /// Ncores 0 throws DivideByZeroException.
        /// </summary>
        internal WriteTable(ExecutionParams epar, int ntables)
            : base(epar.Nthreads, (ntables + epar.Ncores - 1) / epar.Ncores, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
            this.ntables = ntables;
        }

        internal WriteTable()
        {
        }

        protected override int Id { get { return 101; } }

        protected override string MessagePrefix { get { return "Writing tables"; } }

        internal override void Calculation(string[] args)
        {
            TableUtils.WriteTablesMain(args[0], args[1], int.Parse(args[2]), args[3], int.Parse(args[4]), bool.Parse(args[5]), int.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // ntables goes along with each block start of 0, 4 and 8, so the last block, which
            // would reach 11, can be held to 10 tables.
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex * epar.Ncores, infoFolder, ntables, epar.RunOnCluster, epar.Ncores };
        }
    }
}
