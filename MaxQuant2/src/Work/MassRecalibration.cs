using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Recalibrates the masses of each file from the first search. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class MassRecalibration : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MassRecalibration(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal MassRecalibration()
        {
        }

        protected override int Id { get { return 77; } }

        protected override string MessagePrefix { get { return "Mass recalibration"; } }

        internal override void Calculation(string[] args)
        {
            Recalibration.FirstSearchRecalibrationMain(int.Parse(args[0]), args[1], args[2], args[3], bool.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex * epar.Ncores, epar.CombinedFolder, epar.ParameterFile, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
