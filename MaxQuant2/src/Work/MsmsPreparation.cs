using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Writes the MS/MS spectra of each file for the main search, with the recalibrated masses, one task
    /// per file; all-ion-fragmentation files are prepared during feature detection only.
    /// </summary>
    internal class MsmsPreparation : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal MsmsPreparation(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal MsmsPreparation()
        {
        }

        protected override int Id { get { return 62; } }

        protected override string MessagePrefix { get { return "Preparing MS/MS"; } }

        internal override void Calculation(string[] args)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(args[0]);
            int fileIndex = int.Parse(args[1]);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            if (param.lcmsRunType == LcmsRunType.AllIonFragmentation) return;
            RunLayer run = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            MsmsFileWriting.PrepareMsms(run, run.RawFileLayer, run.PeakListLayer, param, false, mqpar);
            run.Dispose();
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }
    }
}
