/*
 * Tests raw files with one task per file. GetArguments packs the parameter file, the file index
 * and the extensive flag, and Calculation parses them back by position for MaxQuantTasks.TestFile.
 */
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Tests the raw files of the n files from index on, one task per file.
    /// </summary>
    internal class RawFileTester2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;
        private readonly bool extensive;

        internal RawFileTester2(string mqparFile, int index, int n, string infoFolder, bool extensive, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
            this.extensive = extensive;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation can use such an instance.
        /// </summary>
        internal RawFileTester2()
        {
        }

        protected override int Id { get { return 57; } }

        protected override string MessagePrefix { get { return "Testing files"; } }

        internal override void Calculation(string[] args)
        {
            // TestFile takes the file index and the flag before the parameter file, so the
            // positions read here differ from the order packed below.
            MaxQuantTasks.TestFile(int.Parse(args[1]), bool.Parse(args[2]), args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex, extensive };
        }
    }
}
