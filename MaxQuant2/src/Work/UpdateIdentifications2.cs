/*
 * Updates identifications with one task per file. Each task gets the parameter file, file index
 * and combined folder, and Calculation parses them back for ProteinAssembly.UpdateIdentifications.
 */
using MaxQuant2.Basic;
using MaxQuant2.ProteinTasks;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Updates the identifications of the n files from index on, one task per file.
    /// </summary>
    internal class UpdateIdentifications2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;
        private readonly string combinedFolder;

        /// <summary>
        /// The combined folder comes before index and n here, unlike the other per-file
        /// dispatchers, so callers must pass arguments in this order.
        /// </summary>
        internal UpdateIdentifications2(string mqparFile, string combinedFolder, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
            this.combinedFolder = combinedFolder;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation can use such an instance.
        /// </summary>
        internal UpdateIdentifications2()
        {
        }

        protected override int Id { get { return 118; } }

        protected override string MessagePrefix { get { return "Updating identifications"; } }

        internal override void Calculation(string[] args)
        {
            // The combined folder (args[2]) is passed first, then the parameter file (args[0]),
            // then the parsed file index (args[1]).
            ProteinAssembly.UpdateIdentifications(args[2], args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex, combinedFolder };
        }
    }
}
