/*
 * Prepares the combined folder as one task, either by launching ConfigureIdentify.exe with the
 * quoted parameter file and combined folder, or by calling MaxQuantTasks.Configure in-process with
 * the same two values. BuildType.externalCalculations chooses between the two paths.
 */
using System.Windows.Forms;
using BasicLib.Util;
using MaxQuant2.Basic;
using Utils;

namespace MaxQuant2.Worker
{
    public class ConfigureCombinedFolder : WorkDispatcher
    {
        private readonly ExecutionParams epar;

        public ConfigureCombinedFolder(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        protected override string GetCommandFilename()
        {
            return "\"" + FileUtils.executablePath + "\\ConfigureIdentify.exe\"";
        }

        protected override string GetCommandArguments(int taskIndex)
        {
            return string.Format("\"{0}\" \"{1}\"", epar.ParameterFile, epar.CombinedFolder);
        }

        protected override void InternalCalculation(int taskIndex)
        {
            MaxQuantTasks.Configure(epar.ParameterFile, epar.CombinedFolder);
        }

        public override string GetMessagePrefix()
        {
            return "Preparing combined folder ";
        }

        protected override bool ExternalCalculation()
        {
            return BuildType.externalCalculations;
        }
    }
}
