/*
 * Runs MS/MS identification filtering with one task and one thread per file over n consecutive
 * files. GetArguments maps task k to file index + k, and Calculation passes that index with the
 * parameter file to FilterIdentifications.
 */
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Filters the identifications of the n files from index on, one task per file.
    /// </summary>
    internal class IdentificationFilter2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        /// <summary>
        /// n is both the thread count and the task count. With index 8 and n 4, tasks 0 to 3 cover
        /// files 8 to 11.
        /// </summary>
        internal IdentificationFilter2(string mqparFile, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        internal IdentificationFilter2()
        {
        }

        protected override int Id { get { return 103; } }

        protected override string MessagePrefix { get { return "Filter identifications (MS/MS)"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantTasks.FilterIdentifications(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
