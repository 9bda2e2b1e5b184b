using MaxQuant2.Basic;
using MsLib.Enums;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Runs the second-peptide search. Each task covers a block of Ncores files starting at taskIndex * Ncores. Tasks on the same thread slot are
    /// started 100 ms apart per slot, as in the main search.
    /// </summary>
    internal class SecpepSearcher : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly string searchFolder;

        internal SecpepSearcher(ExecutionParams epar, string searchFolder)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
            this.searchFolder = searchFolder;
        }

        internal SecpepSearcher()
        {
        }

        protected override int Id { get { return 95; } }

        protected override string MessagePrefix { get { return "MS/MS second peptide search"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantTasks.SecpepSearchFileMain(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), args[5], args[6], bool.Parse(args[7]), int.Parse(args[8]), int.Parse(args[9]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { searchFolder, epar.CombinedFolder, taskIndex * epar.Ncores, epar.Filenames.Length, 100 * (taskIndex % nThreads), epar.ParameterFile, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
