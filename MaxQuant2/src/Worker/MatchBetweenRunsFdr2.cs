/*
 * Computes the between-runs matching FDR for n consecutive files as n tasks, task t taking file
 * index + t, by passing the parameter file and that index to BetweenRunsMatchingFdr.CalcFdr.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;
using MaxQuant2.Work;

namespace MaxQuant2.Worker
{
    /// <summary>
    /// Calculates the false match rate of the n files from index on, one task per file.
    /// </summary>
    internal class MatchBetweenRunsFdr2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        internal MatchBetweenRunsFdr2(string mqparFile, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        /// <summary>
        /// Fields stay unset; Calculation reads only its args.
        /// </summary>
        internal MatchBetweenRunsFdr2()
        {
        }

        protected override int Id { get { return 122; } }

        protected override string MessagePrefix { get { return "Matching FDR"; } }

        internal override void Calculation(string[] args)
        {
            BetweenRunsMatchingFdr.CalcFdr(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index is the absolute file index, so with index 4 task 0 handles file 4.
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
