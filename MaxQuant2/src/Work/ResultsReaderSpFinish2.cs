/*
 * Finishes second-peptide search engine results with one task per file. Each task gets the
 * parameter file, file index and combined folder, with no cluster flag, and Calculation parses
 * them back for ReadAndromedaResults.FinishSearchEngineResultsSp.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Collects the second-peptide search engine results of the n files from index on, one task per file.
    /// </summary>
    internal class ResultsReaderSpFinish2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;
        private readonly string combinedFolder;

        internal ResultsReaderSpFinish2(string mqparFile, int index, int n, string infoFolder, string combinedFolder, bool runOnCluster)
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
        internal ResultsReaderSpFinish2()
        {
        }

        protected override int Id { get { return 116; } }

        protected override string MessagePrefix { get { return "Finishing search engine results (second peptides)"; } }

        internal override void Calculation(string[] args)
        {
            // The combined folder, args[2], goes before args[1], the parsed file index.
            ReadAndromedaResults.FinishSearchEngineResultsSp(args[0], args[2], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex, combinedFolder };
        }
    }
}
