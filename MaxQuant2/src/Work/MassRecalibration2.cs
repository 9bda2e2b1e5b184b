/*
 * Recalibrates masses from the first search with one task and one thread per file over n
 * consecutive files. GetArguments sends the parameter file, the absolute file index and the
 * combined folder, and Calculation reorders them for FirstSearchRecalibration.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Recalibrates the masses of the n files from index on, one task per file.
    /// </summary>
    internal class MassRecalibration2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;
        private readonly string combinedFolder;

        internal MassRecalibration2(string mqparFile, int index, int n, string infoFolder, string combinedFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
            this.combinedFolder = combinedFolder;
        }

        internal MassRecalibration2()
        {
        }

        protected override int Id { get { return 106; } }

        protected override string MessagePrefix { get { return "Mass recalibration"; } }

        internal override void Calculation(string[] args)
        {
            // The call order differs from GetArguments: file index args[1], combined folder
            // args[2], then parameter file args[0]. Reordering GetArguments means updating these
            // indices too.
            Recalibration.FirstSearchRecalibration(int.Parse(args[1]), args[2], args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // For example, index 6 and task 1 address file 7.
            return new object[] { mqparFile, index + taskIndex, combinedFolder };
        }
    }
}
