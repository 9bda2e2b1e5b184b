using MaxQuant2.Basic;
using MaxQuant2.ProteinTasks;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Restricts the identifications of each file to the accepted peptides. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class UpdateIdentifications : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal UpdateIdentifications(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal UpdateIdentifications()
        {
        }

        protected override int Id { get { return 92; } }

        protected override string MessagePrefix { get { return "Updating identifications"; } }

        internal override void Calculation(string[] args)
        {
            ProteinAssembly.UpdateIdentificationsMain(args[0], args[1], int.Parse(args[2]), args[3], bool.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex * epar.Ncores, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
