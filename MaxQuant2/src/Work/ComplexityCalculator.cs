using MaxQuant2.Basic;
using MaxQuant2.Data;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Class for the estimation of protein complexity.
    /// </summary>
    internal class ComplexityCalculator : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="epar">MaxQuant's execution parameters.</param>
        internal ComplexityCalculator(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        internal ComplexityCalculator()
        {
        }

        /// <summary>
        /// Performs the calculation.
        /// </summary>
        /// <param name="args">Task-specific arguments.</param>
        internal override void Calculation(string[] args)
        {
            // The argument order must match GetArguments. Each value arrives as a string, so it
            // must round-trip through ToString and Parse, and the bool arrives as "True" or
            // "False".
            PeakListLayer.CalcComplexityDataMain(int.Parse(args[0]), args[1], args[2], bool.Parse(args[3]),
                int.Parse(args[4]), int.Parse(args[5]));
        }

        /// <summary>
        /// Gets the task-specific arguments for the given task.
        /// </summary>
        /// <param name="taskIndex">The index of the task.</param>
        /// <returns>An array of task-specific arguments to be used in the calculation.</returns>
        protected override object[] GetArguments(int taskIndex)
        {
            // Task offsets are Ncores apart. For example, task 2 with 4 cores passes 8.
            return new object[]
            {
                taskIndex*epar.Ncores, epar.ParameterFile, epar.InfoFolder, epar.RunOnCluster, epar.Ncores,
                epar.Nfiles
            };
        }

        /// <summary>
        /// Gets the task id.
        /// </summary>
        protected override int Id { get { return 6; } }

        /// <summary>
        /// Gets the message prefix.
        /// </summary>
        protected override string MessagePrefix { get { return "Estimating complexity"; } }
    }
}
