/*
 * Connects the MS/MS scans of n consecutive files as n tasks, task t passing the parameter file
 * and file index + t to MsmsConnection.ConnectMsms.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;
using MaxQuant2.Work;

namespace MaxQuant2.Worker
{
    /// <summary>
    /// Connects the MS/MS scans of the n files from index on, one task per file.
    /// </summary>
    internal class MsmsConnector2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        internal MsmsConnector2(string mqparFile, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        /// <summary>
        /// Fields stay unset; Calculation reads only its args.
        /// </summary>
        internal MsmsConnector2()
        {
        }

        protected override int Id { get { return 120; } }

        protected override string MessagePrefix { get { return "Connecting MS/MS"; } }

        internal override void Calculation(string[] args)
        {
            MsmsConnection.ConnectMsms(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // With index 3, task 0 handles file 3 and task 1 file 4.
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
