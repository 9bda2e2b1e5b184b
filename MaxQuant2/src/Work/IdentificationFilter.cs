/*
 * Spreads MS/MS identification filtering over MainTasks tasks with Nthreads threads. GetArguments
 * builds six values per task, they pass through text, and Calculation parses each back to its type
 * for FilterIdentificationsMain.
 */
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Filters the identifications of each file. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class IdentificationFilter : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IdentificationFilter(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal IdentificationFilter()
        {
        }

        protected override int Id { get { return 86; } }

        protected override string MessagePrefix { get { return "Filter identifications (MS/MS)"; } }

        internal override void Calculation(string[] args)
        {
            // RunOnCluster arrives as the "True" or "False" that Convert.ToString writes, which
            // bool.Parse accepts. The start index, Ncores and Nfiles are plain integers that
            // int.Parse reads back.
            MaxQuantTasks.FilterIdentificationsMain(args[0], int.Parse(args[1]), args[2], bool.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // For example, Ncores 4 and task 2 give start 8. Nfiles goes along as well, so with 10
            // files that block holds only files 8 and 9.
            return new object[] { epar.ParameterFile, taskIndex * epar.Ncores, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
