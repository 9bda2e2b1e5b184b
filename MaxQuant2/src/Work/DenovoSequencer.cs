using MaxQuant2.Basic;
using MaxQuant2.Denovo;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Sequences the MS/MS spectra of each file de novo; files one after another, each on the
    /// single-node threads.
    /// </summary>
    internal class DenovoSequencer : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal DenovoSequencer(ExecutionParams epar)
            : base(1, epar.Nfiles, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal DenovoSequencer()
        {
        }

        protected override int Id { get { return 96; } }

        protected override string MessagePrefix { get { return "De novo sequencing"; } }

        internal override void Calculation(string[] args)
        {
            new DenovoSequencing().Go(int.Parse(args[0]), int.Parse(args[1]), args[2]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.SingleNodeThreads, epar.ParameterFile };
        }
    }
}
