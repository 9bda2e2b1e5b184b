/*
 * Runs the final quality control step as a single task for one MaxQuant parameter set. Depending
 * on BuildType.externalCalculations, the task either starts QcFinish.exe with the combined folder
 * and the parameter file path, or calls QcControl.Finish in-process with the already loaded
 * parameters.
 */
using BasicLib.Util;
using Utils;
using Utils.Util;

using MaxQuant2.Basic;

namespace MaxQuant2.QcModel
{
    public class FinishQc : WorkDispatcher
    {
        private readonly MaxQuantParams mqpar;
        private readonly string mqparFile;

        private readonly string outpath;

        public FinishQc(string mqparFile, MaxQuantParams mqpar, string processFolder, bool runOnCluster)
            : base(1, 1, processFolder, runOnCluster)
        {
            // Taken from the parameters once at construction; later changes to
            // mqpar.CombinedFolder are not seen.
            outpath = mqpar.CombinedFolder;
            this.mqparFile = mqparFile;
            this.mqpar = mqpar;
        }

        protected override string GetCommandFilename()
        {
            // Expects QcFinish.exe in the executable folder; the full path is quoted so that paths
            // with spaces stay one command.
            return "\"" + FileUtils.executablePath + @"\QcFinish.exe" + "\"";
        }

        protected override string GetCommandArguments(int taskIndex)
        {
            return string.Format("\"{0}\" \"{1}\"", outpath, mqparFile);
        }

        protected override void InternalCalculation(int taskIndex)
        {
            QcControl.Finish(outpath, mqpar.FilePaths, mqpar);
        }

        public override string GetMessagePrefix()
        {
            return "Finish Quality control ";
        }

        protected override bool ExternalCalculation()
        {
            return BuildType.externalCalculations;
        }
    }
}
