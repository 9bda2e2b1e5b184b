/*
 * Assembles second-peptide MS/MS with one task per file. Each task carries only the parameter file
 * and the file index index + taskIndex, which Calculation parses back for
 * SecondPeptide.AssembleSecondPeptideMsms.
 */
using MaxQuant2.Basic;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Assembles the second-peptide MS/MS of the n files from index on, one task per file.
    /// </summary>
    internal class SecPepMsmsGenerator2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        internal SecPepMsmsGenerator2(string mqparFile, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation can use such an instance.
        /// </summary>
        internal SecPepMsmsGenerator2()
        {
        }

        protected override int Id { get { return 108; } }

        protected override string MessagePrefix { get { return "Assembling second peptide MS/MS"; } }

        internal override void Calculation(string[] args)
        {
            // The callee takes the file index first, so args[1] is parsed and passed ahead of
            // args[0].
            SecondPeptide.AssembleSecondPeptideMsms(int.Parse(args[1]), args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
