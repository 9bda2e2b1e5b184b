/*
 * Runs second-peptide MS/MS assembly as dispatched parallel tasks. GetArguments gives each task
 * the start of a block of Ncores files, and Calculation parses those arguments back in the same
 * order before calling AssembleSecondPeptideMsmsMain.
 */
using MaxQuant2.Search;
using MaxQuant2.Basic;

namespace MaxQuant2.Work
{
    class SecPepMsmsGenerator : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal SecPepMsmsGenerator(ExecutionParams epar)
            : base(epar.Nthreads, epar.MainTasks, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        internal SecPepMsmsGenerator()
        {
        }

        internal override void Calculation(string[] args)
        {
            SecondPeptide.AssembleSecondPeptideMsmsMain(int.Parse(args[0]), args[1], args[2],
                bool.Parse(args[3]), int.Parse(args[4]), int.Parse(args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Task 3 with Ncores 4 starts at file 12.
            return new object[]{taskIndex * epar.Ncores, epar.ParameterFile, infoFolder, epar.RunOnCluster, epar.Ncores, epar.Nfiles};
        }

        protected override int Id
        {
            get { return 19; }
        }

        protected override string MessagePrefix
        {
            get { return "Assembling second peptide MS/MS"; }
        }
    }
}
