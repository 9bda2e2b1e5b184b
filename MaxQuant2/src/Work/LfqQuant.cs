using MaxQuant2.Basic;
using MaxQuant2.Lfq;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Quantifies the protein groups of LFQ group lfqInd. Each of the MainTasks tasks is a node that
    /// splits its share of the protein groups over Ncores jobs.
    /// </summary>
    internal class LfqQuant : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly int lfqInd;

        internal LfqQuant(ExecutionParams epar, int lfqInd)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
        }

        internal LfqQuant()
        {
        }

        protected override int Id { get { return 99; } }

        protected override string MessagePrefix { get { return "LFQ"; } }

        internal override void Calculation(string[] args)
        {
            LabelFreeQuantification.Quantify(args[0], args[1], args[2], int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]), bool.Parse(args[6]), int.Parse(args[7]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { infoFolder, epar.ParameterFile, epar.CombinedFolder, taskIndex, nTasks, lfqInd, epar.RunOnCluster, epar.Ncores };
        }
    }
}
