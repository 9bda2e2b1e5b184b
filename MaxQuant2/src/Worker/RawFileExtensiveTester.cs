using MaxQuant2.Basic;
using MaxQuant2.Work;

namespace MaxQuant2.Worker
{
    /// <summary>
    /// Reads every spectrum of each raw file of the parameters, one task per file, logging the scans
    /// read so that a test that crashed goes on past the scan it crashed at.
    /// </summary>
    internal class RawFileExtensiveTester : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;

        internal RawFileExtensiveTester(string mqparFile, BasicParams mqpar, string infoFolder, int nThreads, bool runOnCluster)
            : base(nThreads, mqpar.FilePaths.Length, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
        }

        internal RawFileExtensiveTester()
        {
        }

        protected override int Id { get { return 129; } }

        protected override string MessagePrefix { get { return "Testing files extensively"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantTasks.TestExtensiveFileMain(int.Parse(args[0]), args[1], args[2], bool.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, mqparFile, infoFolder, runOnCluster };
        }
    }
}
