/*
 * Runs reporter ion quantification in blocks of files. Each task's arguments name the parameter
 * file, block start, info folder, cluster flag, Ncores and Nfiles, and Calculation hands them by
 * position to ReporterQuantification.QuantifyMain.
 */
using MaxQuant2.Basic;
using MaxQuant2.Reporter;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Quantifies the reporter ions of each file. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class ReporterIon : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ReporterIon(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation can use such an instance.
        /// </summary>
        internal ReporterIon()
        {
        }

        protected override int Id { get { return 88; } }

        protected override string MessagePrefix { get { return "Reporter ion quantification"; } }

        internal override void Calculation(string[] args)
        {
            ReporterQuantification.QuantifyMain(args[0], int.Parse(args[1]), args[2], bool.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The block start is taskIndex * Ncores. With Ncores 8, task 2 begins at file 16.
            return new object[] { epar.ParameterFile, taskIndex * epar.Ncores, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
