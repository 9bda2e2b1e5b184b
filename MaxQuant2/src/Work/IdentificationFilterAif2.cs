/*
 * Runs all-ion-fragmentation identification filtering with one task and one thread per file over n
 * consecutive files. GetArguments sends the parameter file and the absolute file index index + k
 * for task k, which Calculation hands to FilterIdentificationsAif.
 */
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Filters the all-ion-fragmentation identifications of the n files from index on, one task per file.
    /// </summary>
    internal class IdentificationFilterAif2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        internal IdentificationFilterAif2(string mqparFile, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        internal IdentificationFilterAif2()
        {
        }

        protected override int Id { get { return 104; } }

        protected override string MessagePrefix { get { return "Filter identifications (AIF)"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantTasks.FilterIdentificationsAif(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The offset makes the file index absolute. For example, index 5 and task 2 address
            // file 7, not file 2.
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
