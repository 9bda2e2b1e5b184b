/*
 * Prepares the multi-modification search as a single task. GetArguments sends the parameter file
 * and then the combined folder, and Calculation passes both unchanged to
 * PrepareMultiModificationSearch.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Writes the spectra and parameters of the multi-modification search, as one task.
    /// </summary>
    internal class PrepareMultiModificationSearch : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal PrepareMultiModificationSearch(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal PrepareMultiModificationSearch()
        {
        }

        protected override int Id { get { return 72; } }

        protected override string MessagePrefix { get { return "Preparing multi-modification search"; } }

        internal override void Calculation(string[] args)
        {
            // The order, parameter file then combined folder, must match GetArguments. Swapping
            // only one side would pass the folder where the parameter file is read.
            MultiModificationSearch.PrepareMultiModificationSearch(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }
    }
}
