/*
 * Dispatches re-quantification tasks. GetArguments supplies the parameter file, start file index
 * (taskIndex times Ncores), info folder, cluster flag, core count and file count. Calculation
 * parses them in that order for ReQuantification.ReQuantifyMain.
 */
using MaxQuant2.Basic;
using MaxQuant2.Features;

namespace MaxQuant2.Work
{
    internal class ReQuantifier : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ReQuantifier(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal ReQuantifier()
        {
        }

        protected override int Id
        {
            get
            {
                return 15;
            }
        }

        internal override void Calculation(string[] args)
        {
            ReQuantification.ReQuantifyMain(args[0], int.Parse(args[1]), args[2], bool.Parse(args[3]),
                int.Parse(args[4]), int.Parse(args[5]));
        }

        /// <summary>
        /// The parameter file comes first here, unlike the raw-file tester, and the start index
        /// second; Calculation parses args[1] as that index.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]
            {
                epar.ParameterFile,
                taskIndex*epar.Ncores,
                infoFolder,
                epar.RunOnCluster,
                epar.Ncores,
                epar.Nfiles
            };
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Re-quantification";
            }
        }

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
