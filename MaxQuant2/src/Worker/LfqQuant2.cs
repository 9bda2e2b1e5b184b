/*
 * Runs label-free quantification of one LFQ group on one node, split into one task per core. Every
 * task gets the same parameter file, combined folder, node index, node count and group index, plus
 * its own task index and the task count, which LabelFreeQuantification.Quantify receives in that
 * order after parsing.
 */
using MaxQuant2.Basic;
using MaxQuant2.Lfq;
using MaxQuant2.Work;

namespace MaxQuant2.Worker
{
    /// <summary>
    /// Quantifies the protein groups of LFQ group lfqInd on node nodeIndex of nNodes, one task per core.
    /// </summary>
    internal class LfqQuant2 : MaxQuantWorkDispatcher
    {
        private readonly string combinedFolder;
        private readonly string mqparFile;
        private readonly int nodeIndex;
        private readonly int nNodes;
        private readonly int lfqInd;

        internal LfqQuant2(string infoFolder, string combinedFolder, string mqparFile, int nodeIndex, int ncores, int nNodes, bool runOnCluster, int lfqInd)
            : base(ncores, ncores, infoFolder, runOnCluster)
        {
            this.combinedFolder = combinedFolder;
            this.mqparFile = mqparFile;
            this.nodeIndex = nodeIndex;
            this.nNodes = nNodes;
            this.lfqInd = lfqInd;
        }

        /// <summary>
        /// Fields stay unset; Calculation reads only its args.
        /// </summary>
        internal LfqQuant2()
        {
        }

        protected override int Id { get { return 125; } }

        protected override string MessagePrefix { get { return "LFQ"; } }

        internal override void Calculation(string[] args)
        {
            // args[2] is the node index and args[3] the task index, matching the positions
            // GetArguments gives them.
            LabelFreeQuantification.Quantify(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, combinedFolder, nodeIndex, taskIndex, nNodes, lfqInd, nTasks };
        }
    }
}
