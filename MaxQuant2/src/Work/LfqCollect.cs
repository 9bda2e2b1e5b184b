/*
 * Gathers the label-free results of one LFQ group as a single task. GetArguments passes the
 * parameter file, the combined folder, the number of jobs that wrote results and the group index,
 * and Calculation parses these back for LabelFreeQuantification.Collect.
 */
using MaxQuant2.Basic;
using MaxQuant2.Lfq;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Collects the LFQ results of group lfqInd written by the MainTasks * Ncores jobs of LfqQuant, as
    /// one task.
    /// </summary>
    internal class LfqCollect : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly int lfqInd;

        internal LfqCollect(ExecutionParams epar, int lfqInd)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
        }

        internal LfqCollect()
        {
        }

        protected override int Id { get { return 100; } }

        protected override string MessagePrefix { get { return "LFQ (collect)"; } }

        internal override void Calculation(string[] args)
        {
            LabelFreeQuantification.Collect(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The job count is MainTasks * Ncores, for example 3 tasks of 4 cores give 12. This
            // follows LfqQuant, which splits each of its MainTasks tasks over Ncores jobs.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.MainTasks * epar.Ncores, lfqInd };
        }
    }
}
