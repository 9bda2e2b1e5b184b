/*
 * Runs iBAQ quantification as a single task. Here the parameter file comes first and the combined
 * folder second, the reverse of FinishTable, and Calculation reads them in that order.
 */
using MaxQuant2.Basic;
using MaxQuant2.Lfq;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Calculates the iBAQ intensities of the protein groups, as one task.
    /// </summary>
    internal class IbaqWorker : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IbaqWorker(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal IbaqWorker()
        {
        }

        protected override int Id { get { return 74; } }

        protected override string MessagePrefix { get { return "iBAQ"; } }

        internal override void Calculation(string[] args)
        {
            // args[0] is the parameter file and args[1] the combined folder, as GetArguments
            // orders them. Changing the order on only one side would swap the two paths.
            Ibaq.Quantify(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }
    }
}
