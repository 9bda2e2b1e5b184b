/*
 * Runs quantification-only recalibration in blocks of files. Each task gets the parameter file,
 * its block start, the info folder, the cluster flag, Ncores and Nfiles, and Calculation parses
 * these back by position for QuantificationOnly.QuantOnlyMain.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Recalibrates the files of quantification-only groups. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class QuantOnlyRecalibration : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal QuantOnlyRecalibration(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation, which reads everything from args,
        /// can use such an instance.
        /// </summary>
        internal QuantOnlyRecalibration()
        {
        }

        protected override int Id { get { return 78; } }

        protected override string MessagePrefix { get { return "Quantification-only recalibration"; } }

        internal override void Calculation(string[] args)
        {
            QuantificationOnly.QuantOnlyMain(args[0], int.Parse(args[1]), args[2], bool.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // With Ncores 4, task 3 starts at file 12. Ncores and Nfiles go along as the block
            // size and the file total.
            return new object[] { epar.ParameterFile, taskIndex * epar.Ncores, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
