/*
 * Runs the quality control of a range of raw files, one file per task. GetArguments gives each
 * task the parameter file and the file position index + taskIndex. Calculation reads the
 * parameters from its first argument, parses the position from its second, and runs the QC of the
 * raw file at that position. For example, index 3 with n = 4 gives tasks 0 to 3 the files 3 to 6.
 */
using MaxQuant2.Basic;
using MaxQuant2.Work;

namespace MaxQuant2.QcModel
{
    /// <summary>
    /// Runs the quality control of the n raw files from index on, one task per file.
    /// </summary>
    internal class QcThread2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        /// <summary>
        /// The base gets n as its first two arguments, so the task count matches the number of
        /// files.
        /// </summary>
        internal QcThread2(MaxQuantParams mqpar, string mqparFile, int index, int n, bool runOnCluster)
            : base(n, n, null, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        internal QcThread2()
        {
        }

        protected override int Id { get { return 126; } }

        protected override string MessagePrefix { get { return "Quality control"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(args[0]);
            int fileIndex = int.Parse(args[1]);
            QcControl.RunQc(mqpar.FilePaths[fileIndex], mqpar, fileIndex);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
