using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Calculates the calibrated masses of the multiplets of each file, one task per file, and
    /// writes them back.
    /// </summary>
    internal class MassCalculator : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MassCalculator(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal MassCalculator()
        {
        }

        protected override int Id { get { return 102; } }

        protected override string MessagePrefix { get { return "Calculating masses"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(args[0]);
            RunLayer run = new Run(mqpar.FilePaths[int.Parse(args[1])]).GetPosLayer();
            PeakListLayer peakList = run.PeakListLayer;
            peakList.ReadMultiplets();
            MassCalculations.PrecalcMasses(peakList, maxPeaks);
            peakList.WriteMultiplets();
            run.Dispose();
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        /// <summary>
        /// The most peaks held in memory at once.
        /// </summary>
        private const int maxPeaks = 1000000;
    }
}
