/*
 * Runs QuantificationOnly.QuantOnly once per file. Each task gets only the parameter file and its
 * file index, which Calculation parses back by position.
 */
using MaxQuant2.Basic;
using MaxQuant2.Matching;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Recalibrates the quantification-only runs of the n files from index on, one task per file.
    /// </summary>
    internal class ReQuantifier2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        internal ReQuantifier2(string mqparFile, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation, which reads args alone, can use such
        /// an instance.
        /// </summary>
        internal ReQuantifier2()
        {
        }

        protected override int Id { get { return 107; } }

        protected override string MessagePrefix { get { return "Quantification-only recalibration"; } }

        internal override void Calculation(string[] args)
        {
            QuantificationOnly.QuantOnly(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Task i handles file index + i. For example, index 10 and task 2 give file 12.
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
