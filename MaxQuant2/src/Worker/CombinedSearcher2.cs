/*
 * Runs a search as nloop tasks, passing nloop for both counts that CombinedSearcher takes from
 * Nthreads and MainTasks. Each task runs either as a separate MqSearch2.exe process or in-process
 * via MaxQuantTasks.SearchFile, as chosen by BuildType.externalCalculations. Both paths pass the
 * same six values, so the argument string and the in-process call must stay in step.
 */
using BasicLib.Util;
using MaxQuant2.Basic;
using Utils;
using MsLib.Enums;

namespace MaxQuant2.Worker
{
    public class CombinedSearcher2 : WorkDispatcher
    {
        readonly string searchFolder;
        readonly string combinedFolder;
        readonly int startIndex;
        readonly int jobCount;
        readonly SearchType searchType;

        public CombinedSearcher2(string searchFolder, string combinedFolder, int startIndex, int nloop, int jobCount, SearchType searchType, string infoFolder, bool runOnCluster)
            : base(nloop, nloop, infoFolder, runOnCluster)
        {
            this.searchFolder = searchFolder;
            this.combinedFolder = combinedFolder;
            this.startIndex = startIndex;
            this.jobCount = jobCount;
            this.searchType = searchType;
        }

        protected override string GetCommandFilename()
        {
            return '"' + FileUtils.executablePath + @"\MqSearch2.exe" + '"';
        }

        protected override string GetCommandArguments(int taskIndex)
        {
            // Task indices are offset by startIndex, and the fifth value is 100 times taskIndex
            // without a modulo, e.g. startIndex 10 and task 2 give 12 and 200.
            return string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\"", searchFolder, combinedFolder,
                startIndex + taskIndex, jobCount, 100 * taskIndex, (int)searchType);
        }

        protected override void InternalCalculation(int taskIndex)
        {
            MaxQuantTasks.SearchFile(searchFolder, combinedFolder, startIndex + taskIndex, jobCount, 100 * taskIndex, searchType);
        }

        public override string GetMessagePrefix()
        {
            return "MSMS " + (searchType == SearchType.First ? "First search " : "Main search ");
        }

        protected override bool ExternalCalculation()
        {
            return BuildType.externalCalculations;
        }


    }
}
