/*
 * Runs ReporterQuantification.Quantify once per file. Each task carries the parameter file and the
 * file index index + taskIndex, and Calculation parses them back by position.
 */
using MaxQuant2.Basic;
using MaxQuant2.Reporter;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Quantifies the reporter ions of the n files from index on, one task per file.
    /// </summary>
    internal class ReporterIon2 : MaxQuantWorkDispatcher
    {
        private readonly string mqparFile;
        private readonly int index;

        internal ReporterIon2(string mqparFile, int index, int n, string infoFolder, bool runOnCluster)
            : base(n, n, infoFolder, runOnCluster)
        {
            this.mqparFile = mqparFile;
            this.index = index;
        }

        /// <summary>
        /// Fields stay at their defaults, so only Calculation, which reads args alone, can use such
        /// an instance.
        /// </summary>
        internal ReporterIon2()
        {
        }

        protected override int Id { get { return 110; } }

        protected override string MessagePrefix { get { return "Reporter ion quantification"; } }

        internal override void Calculation(string[] args)
        {
            ReporterQuantification.Quantify(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Index 0 and n 3 give tasks for files 0, 1 and 2.
            return new object[] { mqparFile, index + taskIndex };
        }
    }
}
