/*
 * Dispatches the quality-control preparation for one output folder. It supplies both a command
 * line for QcPrepare.exe and an in-process call to QcControl.Prepare, and ExternalCalculation
 * returns the BuildType flag.
 */
using BasicLib.Util;
using Utils;

namespace MaxQuant2.QcModel
{
    public class PrepareQc : WorkDispatcher
    {
        private readonly string outputPath;

        public PrepareQc(string outputPath, string infoFolder, bool runOnCluster)
            : base(1, 1, infoFolder, runOnCluster)
        {
            this.outputPath = outputPath;
        }

        protected override string GetCommandFilename()
        {
            // The path and the argument are quoted so that folder names with spaces stay one
            // token.
            return "\"" + FileUtils.executablePath + "\\QcPrepare.exe\"";
        }

        protected override string GetCommandArguments(int taskIndex)
        {
            return string.Format("\"{0}\"", outputPath);
        }

        protected override void InternalCalculation(int taskIndex)
        {
            QcControl.Prepare(outputPath);
        }

        public override string GetMessagePrefix()
        {
            return "Prepare Quality control ";
        }

        protected override bool ExternalCalculation()
        {
            return BuildType.externalCalculations;
        }
    }
}
