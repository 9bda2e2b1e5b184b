/*
 * Runs second-peptide identification filtering with one task and one thread per file over n
 * consecutive files. Task k gets the parameter file and file index index + k, which Calculation
 * passes to FilterIdentificationsSp.
 */
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Filters the second-peptide identifications of the n files from index on, one task per file.
    /// </summary>
    internal class IdentificationFilterSp2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        internal IdentificationFilterSp2(string mqparFile, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        internal IdentificationFilterSp2()
        {
        }

        protected override int Id { get { return 105; } }

        protected override string MessagePrefix { get { return "Filter identifications (second peptides)"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantTasks.FilterIdentificationsSp(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // For example, index 0 and n 3 give files 0, 1 and 2. The parameter file is the same
            // for every task.
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
