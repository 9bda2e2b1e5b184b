/*
 * Finishes the raw-file tests as a single task. GetArguments hands over only the parameter file
 * path, which reaches Calculation as its one text argument, either in this process or in a worker
 * process.
 */
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Collects the precursor counts that the raw-file tests wrote, as one task.
    /// </summary>
    internal class FinishRawFileTester : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FinishRawFileTester(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// MaxQuantWorkDispatcher.Run builds the stage through this constructor and uses only Id
        /// and Calculation, so epar staying null does no harm there.
        /// </summary>
        internal FinishRawFileTester()
        {
        }

        protected override int Id { get { return 61; } }

        protected override string MessagePrefix { get { return "Finishing file tests"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantTasks.FinishTestFile(args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile };
        }
    }
}
