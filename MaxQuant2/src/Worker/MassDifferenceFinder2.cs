/*
 * Runs the mass difference search on n consecutive files as n tasks, task t taking file index + t.
 */
using MaxQuant2.Basic;
using MaxQuant2.Misc;
using MaxQuant2.Work;

namespace MaxQuant2.Worker
{
    /// <summary>
    /// Searches the mass differences of the n files from index on, one task per file.
    /// </summary>
    internal class MassDifferenceFinder2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        internal MassDifferenceFinder2(string mqparFile, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        /// <summary>
        /// Fields stay unset; Calculation reads only its args.
        /// </summary>
        internal MassDifferenceFinder2()
        {
        }

        protected override int Id { get { return 121; } }

        protected override string MessagePrefix { get { return "Mass difference search"; } }

        internal override void Calculation(string[] args)
        {
            // The order is swapped here: the file index, args[1], comes first and the parameter
            // file, args[0], second, as MassDifferenceSearch.FindDifferences takes them.
            MassDifferenceSearch.FindDifferences(int.Parse(args[1]), args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
