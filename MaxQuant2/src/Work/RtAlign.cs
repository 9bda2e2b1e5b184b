/*
 * Aligns retention times as a single task, since both base counts are 1. The task gets the
 * parameter file and the single-node thread count, which Calculation passes to
 * RetentionTimeAlignment.Align.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Aligns the retention times of the runs, as one task on the single-node threads.
    /// </summary>
    internal class RtAlign : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal RtAlign(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal RtAlign()
        {
        }

        protected override int Id { get { return 67; } }

        protected override string MessagePrefix { get { return "Retention time alignment"; } }

        internal override void Calculation(string[] args)
        {
            RetentionTimeAlignment.Align(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // taskIndex is not used; with one task the arguments never vary.
            return new object[] { epar.ParameterFile, epar.SingleNodeThreads };
        }
    }
}
