/*
 * Runs second-peptide search jobs with one task each. GetArguments packs the search folder,
 * combined folder, job index, job total and a start delay, and Calculation parses them by position
 * for MaxQuantTasks.SecpepSearchFile.
 */
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Runs the second-peptide search jobs index to index + n - 1 of jobCount, one task per job; task i
    /// starts 100 * i ms late.
    /// </summary>
    internal class SecpepSearcher2 : MaxQuantWorkDispatcher
    {
        private readonly int index;
        private readonly string searchFolder;
        private readonly string combinedFolder;
        private readonly int jobCount;

        internal SecpepSearcher2(int index, int n, string infoFolder, string searchFolder, string combinedFolder, int jobCount, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.index = index;
            this.searchFolder = searchFolder;
            this.combinedFolder = combinedFolder;
            this.jobCount = jobCount;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation, which reads args alone, can use such
        /// an instance.
        /// </summary>
        internal SecpepSearcher2()
        {
        }

        protected override int Id { get { return 124; } }

        protected override string MessagePrefix { get { return "MS/MS second peptide search"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantTasks.SecpepSearchFile(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The positions are 0 search folder, 1 combined folder, 2 job index, 3 job count and 4
            // delay. With index 4, task 3 gets job 7 and delay 300, so the task starts grow later
            // by 100 each.
            return new object[] { searchFolder, combinedFolder, index + taskIndex, jobCount, 100 * taskIndex };
        }
    }
}
