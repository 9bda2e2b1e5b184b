using MaxQuant2.Basic;
using MaxQuant2.Work;

namespace MaxQuant2.QcModel
{
    /// <summary>
    /// Runs the quality control of each raw file. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class QcThread : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal QcThread(ExecutionParams epar, MaxQuantParams mqpar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal QcThread()
        {
        }

        protected override int Id { get { return 94; } }

        protected override string MessagePrefix { get { return "Quality control"; } }

        internal override void Calculation(string[] args)
        {
            QcControl.RunQc(args[0], int.Parse(args[1]), int.Parse(args[2]), bool.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex * epar.Ncores, epar.Ncores, epar.RunOnCluster };
        }
    }
}
