/*
 * Dispatches complexity estimation as nThreads tasks. Task k passes k + startIndex and the
 * parameter file path, which Calculation parses and hands to CalcComplexityData. For example, with
 * startIndex 4, task 2 processes index 6. The parameterless constructor leaves both fields unset,
 * so such an instance can only run Calculation.
 */
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Search;

namespace MaxQuant2.Work
{
    class ComplexityCalculator2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int startIndex;

        internal ComplexityCalculator2(string mqparFile, int startIndex, int nThreads,
            string infoFolder, bool runOnCluster)
            : base(nThreads, nThreads, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.startIndex = startIndex;
        }
        internal ComplexityCalculator2()
        {
        }

        internal override void Calculation(string[] args)
        {
            MaxQuant2.Data.PeakListLayer.CalcComplexityData(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex + startIndex, mqparFile };
        }

        protected override int Id
        {
            get { return 7; }
        }

        protected override string MessagePrefix
        {
            get { return "Estimating complexity"; }
        }
    }
}
