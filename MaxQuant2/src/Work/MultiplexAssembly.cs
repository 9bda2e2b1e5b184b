/*
 * Spreads multiplex-peptide MS/MS assembly over MainTasks tasks with Nthreads threads. Each task's
 * start index, parameter file, info folder, cluster flag, Ncores and Nfiles reach
 * AssembleMultiplexPeptideMsmsMain as text.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Assembles the multiplexed-peptide MS/MS of each file. Each task covers a block of Ncores files starting at taskIndex * Ncores.
    /// </summary>
    internal class MultiplexAssembly : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Only epar is kept, so everything Calculation uses has to come from epar through
        /// GetArguments.
        /// </summary>
        internal MultiplexAssembly(ExecutionParams epar, MaxQuantParams mqpar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal MultiplexAssembly()
        {
        }

        protected override int Id { get { return 85; } }

        protected override string MessagePrefix { get { return "Assembling multiplex peptide MS/MS"; } }

        internal override void Calculation(string[] args)
        {
            MultiplexPeptide.AssembleMultiplexPeptideMsmsMain(int.Parse(args[0]), args[1], args[2], bool.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The start index is first, as in MassDifferenceFinder. For example, Ncores 5 and task
            // 1 give start 5.
            return new object[] { taskIndex * epar.Ncores, epar.ParameterFile, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles };
        }
    }
}
