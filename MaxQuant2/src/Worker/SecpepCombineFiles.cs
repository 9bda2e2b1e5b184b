/*
 * Runs the second-peptide combine step for the combined folder and parameter file, either in this
 * process through MaxQuantTasks.SecpepWriteCombinedFiles or as the command SecpepCombineFiles.exe
 * with the same two paths. ExternalCalculation reports BuildType.externalCalculations.
 */
using BasicLib.Util;
using Utils;
using MaxQuant2.Basic;

namespace MaxQuant2.Worker
{
    public class SecpepCombineFiles : WorkDispatcher
    {
        private readonly ExecutionParams epar;

        public SecpepCombineFiles(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        protected override string GetCommandFilename()
        {
            // The quotes wrap the whole path, so a space in FileUtils.executablePath does not
            // split the command.
            return "\"" + FileUtils.executablePath + "\\SecpepCombineFiles.exe\"";
        }

        protected override string GetCommandArguments(int taskIndex)
        {
            // taskIndex is not used; each path is quoted and passed as its own argument, the same
            // two inputs the in-process call takes.
            return string.Format("\"{0}\" \"{1}\"", epar.CombinedFolder, epar.ParameterFile);
        }

        protected override void InternalCalculation(int taskIndex)
        {
            MaxQuantTasks.SecpepWriteCombinedFiles(epar.CombinedFolder, epar.ParameterFile);
        }

        public override string GetMessagePrefix()
        {
            return "Combining second peptide files ";
        }

        protected override bool ExternalCalculation()
        {
            return BuildType.externalCalculations;
        }
    }
}
