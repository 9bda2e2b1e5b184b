/*
 * Dispatches the MS/MS search as parallel tasks. Each task runs either as a separate MqSearch.exe
 * process or in-process through MaxQuantTasks.SearchFileMain, as ExternalCalculation chooses from
 * BuildType.externalCalculations. Both paths receive the same ten values built from the execution
 * parameters, so GetCommandArguments and InternalCalculation must be changed together.
 */
using BasicLib.Util;
using MaxQuant2.Basic;
using Utils;
using MsLib.Enums;

namespace MaxQuant2.Worker
{
    public class CombinedSearcher : WorkDispatcher
    {
        readonly string searchFolder;
        readonly SearchType searchType;

        readonly ExecutionParams epar;

        public CombinedSearcher(ExecutionParams epar, string searchFolder, SearchType searchType)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.searchFolder = searchFolder;
            this.searchType = searchType;
            this.epar = epar;
        }

        protected override string GetCommandFilename()
        {
            return '"' + FileUtils.executablePath + @"\MqSearch.exe" + '"';
        }

        protected override string GetCommandArguments(int taskIndex)
        {
            // Each task starts at index taskIndex * Ncores and gets a fifth value of 100 times
            // (taskIndex modulo nThreads), e.g. task 5 with Ncores 2 and nThreads 4 gives 10 and
            // 100.
            return string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\" \"{7}\" \"{8}\" \"{9}\"", searchFolder, epar.CombinedFolder,
                taskIndex * epar.Ncores, epar.Filenames.Length, 100 * (taskIndex % nThreads), (int)searchType, epar.ParameterFile, epar.InfoFolder, epar.RunOnCluster, epar.Ncores);
        }

        protected override void InternalCalculation(int taskIndex)
        {
            MaxQuantTasks.SearchFileMain(searchFolder, epar.CombinedFolder, taskIndex * epar.Ncores, epar.Filenames.Length, 100 * (taskIndex % nThreads), searchType, epar.ParameterFile, epar.InfoFolder, epar.RunOnCluster, epar.Ncores);
        }

        public override string GetMessagePrefix()
        {
            return "MS/MS " + (searchType == SearchType.First ? "first search " : "main search ");
        }

        protected override bool ExternalCalculation()
        {
            return BuildType.externalCalculations;
        }


    }
}
