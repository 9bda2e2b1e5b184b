/*
 * Initializes the workflow as a single task. GetArguments sends the combined folder and the
 * parameter file, and Calculation passes them to InitWorkflow in that order.
 */
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Checks the search folder and creates the combined folder, as one task.
    /// </summary>
    internal class InitializeWorkflow : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal InitializeWorkflow(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal InitializeWorkflow()
        {
        }

        /// <summary>
        /// Run compares this with the worker process's first argument and uses the first type that
        /// matches. Any other stage sharing 60 could therefore take this stage's tasks.
        /// </summary>
        protected override int Id { get { return 60; } }

        protected override string MessagePrefix { get { return "Initializing workflow"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantTasks.InitWorkflow(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }
    }
}
