/*
 * Spreads the mass-difference search over MainTasks tasks with Nthreads threads. Each task's start
 * index, parameter file, info folder, cluster flag, Ncores and Nfiles pass through text to
 * FindDifferencesMain.
 */
using MaxQuant2.Basic;
using MaxQuant2.Misc;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Searches the mass differences of each file. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class MassDifferenceFinder : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MassDifferenceFinder(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal MassDifferenceFinder()
        {
        }

        protected override int Id { get { return 93; } }

        protected override string MessagePrefix { get { return "Mass difference search"; } }

        internal override void Calculation(string[] args)
        {
            // Here the start index comes first and the parameter file second, unlike the
            // identification filters. Any change must keep this order in step with GetArguments.
            MassDifferenceSearch.FindDifferencesMain(int.Parse(args[0]), args[1], args[2], bool.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // For example, with Ncores 2, tasks 0, 1 and 2 start at files 0, 2 and 4.
            return new object[] { taskIndex * epar.Ncores, epar.ParameterFile, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
