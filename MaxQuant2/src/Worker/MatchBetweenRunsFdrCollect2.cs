/*
 * Collects matching FDR results for n consecutive files as n tasks, task t taking file index + t;
 * each task passes the parameter file, the combined folder and that index to
 * BetweenRunsMatchingFdr.CollectMbrFdr.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;
using MaxQuant2.Work;

namespace MaxQuant2.Worker
{
    /// <summary>
    /// Collects the expected false matches of the n files from index on, one task per file.
    /// </summary>
    internal class MatchBetweenRunsFdrCollect2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;
        private readonly string combinedFolder;

        internal MatchBetweenRunsFdrCollect2(string mqparFile, string combinedFolder, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
            this.combinedFolder = combinedFolder;
        }

        /// <summary>
        /// Fields stay unset; Calculation reads only its args.
        /// </summary>
        internal MatchBetweenRunsFdrCollect2()
        {
        }

        protected override int Id { get { return 123; } }

        protected override string MessagePrefix { get { return "Matching FDR (collect)"; } }

        internal override void Calculation(string[] args)
        {
            // The combined folder sits last in the argument list, args[2], but is the second
            // parameter of CollectMbrFdr.
            BetweenRunsMatchingFdr.CollectMbrFdr(args[0], args[2], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex, combinedFolder };
        }
    }
}
