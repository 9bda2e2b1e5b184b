using BasicLib.Util;
using MaxQuant2.Search;
using Utils;

namespace MaxQuant2.Worker
{
    /// <summary>
    /// Builds the protein sets the searches need, one task per core; task i builds every nCores-th
    /// set (see PeptideWishList.CreateProteinFilesImpl).
    /// </summary>
    public class ProteinFileCreator : WorkDispatcher
    {
        private readonly string searchFolder;
        private readonly string mqparFile;

        public ProteinFileCreator(string infoFolder, int nCores, bool runOnCluster, string searchFolder, string mqparFile)
            : base(nCores, nCores, infoFolder, runOnCluster)
        {
            this.searchFolder = searchFolder;
            this.mqparFile = mqparFile;
        }

        protected override void InternalCalculation(int taskIndex)
        {
            PeptideWishList.CreateProteinFilesImpl(searchFolder, mqparFile, nTasks, taskIndex);
        }

        public override string GetMessagePrefix()
        {
            return "Creating protein files ";
        }

        protected override bool ExternalCalculation()
        {
            return BuildType.externalCalculations;
        }
    }
}
