/*
 * Dispatches one task per file of a consecutive range, each carrying the parameter file and its
 * own file index; Calculation parses the index back and hands both to DependentSearch.
 */
using MaxQuant2.Basic;
using MaxQuant2.Dependent;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Finds the dependent peptides of the n files from index on, one task per file.
    /// </summary>
    internal class DependentPeptide2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        internal DependentPeptide2(string mqparFile, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        /// <summary>
        /// This form leaves the fields unset, which only Calculation tolerates, since it reads
        /// everything from args.
        /// </summary>
        internal DependentPeptide2()
        {
        }

        protected override int Id { get { return 109; } }

        protected override string MessagePrefix { get { return "Finding Dependent Peptides"; } }

        internal override void Calculation(string[] args)
        {
            // args[1] holds the file index and args[0] the parameter file, the reverse of the
            // order the call takes them in.
            DependentSearch.FindDependentPeptides(int.Parse(args[1]), args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Task taskIndex works on file index + taskIndex; index 4 with n 3 gives files 4, 5
            // and 6.
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
