/*
 * Runs protein assembly from peptide splits as one dispatcher task per file. GetArguments packs
 * each task's inputs, and Calculation gets them back as strings, parses them by position and calls
 * ProteinAssembly.ProcessPeptidesX.
 */
using MaxQuant2.Basic;
using MaxQuant2.ProteinTasks;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Processes the peptide splits for protein assembly of the n files from index on, one task per file.
    /// </summary>
    internal class ProteinAssembler2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;
        private readonly string combinedFolder;

        internal ProteinAssembler2(string mqparFile, int index, int n, string infoFolder, string combinedFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
            this.combinedFolder = combinedFolder;
        }

        /// <summary>
        /// Leaves every field at its default, so an instance made this way can serve Calculation,
        /// which reads only args, but not GetArguments.
        /// </summary>
        internal ProteinAssembler2()
        {
        }

        protected override int Id { get { return 117; } }

        protected override string MessagePrefix { get { return "Assembling proteins"; } }

        internal override void Calculation(string[] args)
        {
            ProteinAssembly.ProcessPeptidesX(args[2], args[0], int.Parse(args[1]), bool.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Positions must match Calculation: 0 is the parameter file, 1 the file index, 2 the
            // combined folder and 3 the cluster flag. With index 5, task 2 handles file 7.
            return new object[] { mqparFile, index + taskIndex, combinedFolder, runOnCluster };
        }
    }
}
