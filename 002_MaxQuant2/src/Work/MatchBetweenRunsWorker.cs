using MaxQuant2.Basic;
using System;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Matching between runs: no code of the program does this work (it would write the matches that
    /// ProteinAssembly reads from "matchesFilePos"), so the stage fails with a message.
    /// </summary>
    internal class MatchBetweenRunsWorker : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MatchBetweenRunsWorker(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal MatchBetweenRunsWorker()
        {
        }

        protected override int Id { get { return 127; } }

        protected override string MessagePrefix { get { return "Matching between runs"; } }

        internal override void Calculation(string[] args)
        {
            throw new NotSupportedException("Matching between runs is not part of this program (parameter file " + args[0] + ").");
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile };
        }
    }
}
