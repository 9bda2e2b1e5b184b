/*
 * Writes the tables of n consecutive files as n tasks, task t handling file index + t.
 * GetArguments packs the parameter file, that file index, the combined folder and the cluster
 * flag, and Calculation reads them back by position, passing the combined folder first to
 * TableUtils.WriteTables.
 */
using MaxQuant2.Basic;
using MaxQuant2.Table;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Writes the tables of the n files from index on, one task per file.
    /// </summary>
    internal class WriteTable2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;
        private readonly string combinedFolder;

        internal WriteTable2(string mqparFile, int index, int n, string infoFolder, string combinedFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
            this.combinedFolder = combinedFolder;
        }

        /// <summary>
        /// Leaves every field unset; Calculation needs none of them, as it works from its args
        /// alone.
        /// </summary>
        internal WriteTable2()
        {
        }

        protected override int Id { get { return 119; } }

        protected override string MessagePrefix { get { return "Writing tables"; } }

        internal override void Calculation(string[] args)
        {
            TableUtils.WriteTables(args[2], args[0], int.Parse(args[1]), bool.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex, combinedFolder, runOnCluster };
        }
    }
}
