/*
 * Dispatches raw-file testing tasks. GetArguments packs each task's start file index (taskIndex
 * times Ncores), parameter file, info folder, cluster flag, core count and file count. Calculation
 * parses those six strings back in the same order and passes them to MaxQuantTasks.TestFileMain.
 */
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
    internal class RawFileTester : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal RawFileTester(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal RawFileTester()
        {
        }

        protected override int Id
        {
            get
            {
                return 56;
            }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Testing files";
            }
        }

        internal override void Calculation(string[] args)
        {
            var ti = int.Parse(args[0]);
            string pf = args[1];
            string inff = args[2];
            bool roc = bool.Parse(args[3]);
            var ncores = int.Parse(args[4]);
            var nf = int.Parse(args[5]);
            MaxQuantTasks.TestFileMain(ti, pf, inff, roc, ncores, nf);
        }

        /// <summary>
        /// Order must match the parsing in Calculation; with Ncores 4, task 2 starts at file 8.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]
            {
                taskIndex*epar.Ncores,//fileIndex
                epar.ParameterFile,
                epar.InfoFolder,
                epar.RunOnCluster,
                epar.Ncores,
                epar.Nfiles
            };
        }
    }
}
