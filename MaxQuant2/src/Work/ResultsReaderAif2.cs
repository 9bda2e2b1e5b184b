/*
 * Reads all-ion-fragmentation search engine results with one task per file. GetArguments packs the
 * parameter file, file index, combined folder and cluster flag, and Calculation parses them back
 * for ReadAndromedaResults.ReadSearchEngineResultsAifTask.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Reads the all-ion-fragmentation search engine results of the n files from index on, one task per file.
    /// </summary>
    internal class ResultsReaderAif2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;
        private readonly string combinedFolder;

        internal ResultsReaderAif2(string mqparFile, int index, int n, string infoFolder, string combinedFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
            this.combinedFolder = combinedFolder;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation, which reads args alone, can use such
        /// an instance.
        /// </summary>
        internal ResultsReaderAif2()
        {
        }

        protected override int Id { get { return 112; } }

        protected override string MessagePrefix { get { return "Reading search engine results (AIF)"; } }

        internal override void Calculation(string[] args)
        {
            // The combined folder (args[2]) is passed before the parsed file index (args[1]). Keep
            // these positions in step with GetArguments.
            ReadAndromedaResults.ReadSearchEngineResultsAifTask(args[0], args[2], int.Parse(args[1]), bool.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex, combinedFolder, runOnCluster };
        }
    }
}
