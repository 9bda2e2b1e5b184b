/*
 * Reads search engine results with one task per file. GetArguments packs the parameter file, file
 * index, combined folder and cluster flag, and Calculation parses them back for
 * ReadAndromedaResults.ReadSearchEngineResultsNormalTask.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Reads the search engine results of the n files from index on, one task per file.
    /// </summary>
    internal class ResultsReader2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;
        private readonly string combinedFolder;

        internal ResultsReader2(string mqparFile, int index, int n, string infoFolder, string combinedFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
            this.combinedFolder = combinedFolder;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation can use such an instance.
        /// </summary>
        internal ResultsReader2()
        {
        }

        protected override int Id { get { return 111; } }

        protected override string MessagePrefix { get { return "Reading search engine results"; } }

        internal override void Calculation(string[] args)
        {
            // The callee takes the combined folder (args[2]) before the file index (args[1]), so
            // the positions read here must track the array built below.
            ReadAndromedaResults.ReadSearchEngineResultsNormalTask(args[0], args[2], int.Parse(args[1]), bool.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex, combinedFolder, runOnCluster };
        }
    }
}
