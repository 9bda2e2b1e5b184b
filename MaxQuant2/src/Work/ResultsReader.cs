/*
 * Runs the reading of search-engine results as a work dispatcher. GetArguments packs each task's
 * arguments from the execution parameters, and Calculation parses them back by position and passes
 * them to ReadAndromedaResults.ReadSearchEngineResultsNormalMain.
 */
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    internal class ResultsReader : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReader(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }
        
        /// <summary>
        /// Leaves epar null; Calculation reads only its args, but GetArguments needs the other
        /// constructor.
        /// </summary>
        internal ResultsReader()
        { }

        internal override void Calculation(string[] args)
        {
            ReadAndromedaResults.ReadSearchEngineResultsNormalMain(
                args[0], args[1], int.Parse(args[2]), args[3], bool.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order must match the parsing in Calculation; item 2 is the task's start offset,
            // taskIndex times Ncores, so task 2 with 4 cores gives 8.
            return new object[]
            {
                epar.ParameterFile, epar.CombinedFolder, taskIndex * epar.Ncores, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles
            };
        }

        protected override int Id
        {
            get
            {
                return 25;
            }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Reading search engine results";
            }
        }
    }
}
