/*
 * Dispatches MS/MS connection as MainTasks tasks on Nthreads threads. Each task's six arguments
 * from GetArguments reach MsmsConnection.ConnectMsmsMain, either in this process or in a worker
 * process that picks this stage by Id 79.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Connects the MS/MS scans of each file. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class MsmsConnector : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MsmsConnector(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal MsmsConnector()
        {
        }

        protected override int Id { get { return 79; } }

        protected override string MessagePrefix { get { return "Connecting MS/MS"; } }

        internal override void Calculation(string[] args)
        {
            // args[1] is the block's first file, and args[4] and args[5] are Ncores and Nfiles.
            // This order must stay in step with GetArguments.
            MsmsConnection.ConnectMsmsMain(args[0], int.Parse(args[1]), args[2], bool.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex * epar.Ncores, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
