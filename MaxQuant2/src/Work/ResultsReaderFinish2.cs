/*
 * Finishes search engine results with one task per file. Each task gets the parameter file, file
 * index and combined folder, with no cluster flag, and Calculation parses them back for
 * ReadAndromedaResults.FinishSearchEngineResultsNormal.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Collects the search engine results of the n files from index on, one task per file.
    /// </summary>
    internal class ResultsReaderFinish2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;
        private readonly string combinedFolder;

        internal ResultsReaderFinish2(string mqparFile, int index, int n, string infoFolder, string combinedFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
            this.combinedFolder = combinedFolder;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation can use such an instance.
        /// </summary>
        internal ResultsReaderFinish2()
        {
        }

        protected override int Id { get { return 114; } }

        protected override string MessagePrefix { get { return "Finishing search engine results"; } }

        internal override void Calculation(string[] args)
        {
            // The combined folder, args[2], is passed before args[1], the parsed file index.
            ReadAndromedaResults.FinishSearchEngineResultsNormal(args[0], args[2], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Index 3 and task 1 give file 4.
            return new object[] { mqparFile, index + taskIndex, combinedFolder };
        }
    }
}
