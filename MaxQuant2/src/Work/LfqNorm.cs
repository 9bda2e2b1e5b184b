/*
 * Computes the LFQ normalization coefficients of group lfqInd as a single task. GetArguments sends
 * the parameter file, the combined folder, epar.SingleNodeThreads and the group index, which
 * Calculation parses for CalcNormCoeffs.
 */
using MaxQuant2.Basic;
using MaxQuant2.Lfq;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Calculates the normalization coefficients of LFQ group lfqInd, as one task.
    /// </summary>
    internal class LfqNorm : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly int lfqInd;

        internal LfqNorm(ExecutionParams epar, int lfqInd)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
        }

        internal LfqNorm()
        {
        }

        protected override int Id { get { return 98; } }

        protected override string MessagePrefix { get { return "LFQ normalization"; } }

        internal override void Calculation(string[] args)
        {
            LabelFreeQuantification.CalcNormCoeffs(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The stage itself is built with one thread and one task. SingleNodeThreads goes to
            // CalcNormCoeffs as its third argument, and lfqInd goes last and selects the group.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.SingleNodeThreads, lfqInd };
        }
    }
}
