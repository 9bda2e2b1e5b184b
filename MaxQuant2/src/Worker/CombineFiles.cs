/*
 * Writes combined files for the first or main search as one task. ExternalCalculation decides
 * between launching CombineFiles.exe with the parameter file, combined folder and firstSearch flag
 * as quoted arguments, and calling WriteCombinedFiles in-process with the same values. The message
 * prefix names which search is being combined.
 */
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Search;
using System.Windows.Forms;
using MsLib.Mol;
using Utils;

namespace MaxQuant2.Worker
{
    public class CombineFiles : WorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly bool firstSearch;

        public CombineFiles(ExecutionParams epar, bool firstSearch)
            : base(1, 1, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
            this.firstSearch = firstSearch;
        }

        protected override string GetCommandFilename()
        {
            return "\"" + FileUtils.executablePath + "\\CombineFiles.exe\"";
        }

        protected override string GetCommandArguments(int taskIndex)
        {
            // firstSearch is formatted as "True" or "False", so the external program receives the
            // same flag the in-process call gets.
            return string.Format("\"{0}\" \"{1}\" \"{2}\"", epar.ParameterFile, epar.CombinedFolder, firstSearch);
        }

        protected override void InternalCalculation(int taskIndex)
        {
            MsmsFileWriting.WriteCombinedFiles(epar.ParameterFile, epar.CombinedFolder, firstSearch);            
        }

        public override string GetMessagePrefix()
        {
            return "Combining apl files for " + (firstSearch ? "first search " : "main search ");
        }

        protected override bool ExternalCalculation()
        {
            return BuildType.externalCalculations;
        }
    }
}
