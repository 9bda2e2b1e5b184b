/*
 * Dispatches one task per file carrying the parameter file, the file index, the combined folder
 * and the cluster flag; Calculation rereads the parameters from that file and picks the group
 * settings of its file before detecting features.
 */
using MaxQuant2.Basic;
using MaxQuant2.Features;

namespace MaxQuant2.Work
{
    /// <summary>
    /// Detects the features of each file, one task per file, with the file's group parameters.
    /// </summary>
    internal class FeatureDetection : MaxQuantWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FeatureDetection(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.RunOnCluster)
        {
            this.epar = epar;
        }

        /// <summary>
        /// This form leaves epar unset, which only Calculation tolerates, since it rebuilds
        /// everything from args.
        /// </summary>
        internal FeatureDetection()
        {
        }

        protected override int Id { get { return 97; } }

        protected override string MessagePrefix { get { return "Feature detection"; } }

        internal override void Calculation(string[] args)
        {
            // The parameters are read again from the file path in args, so each task depends only
            // on that file and not on epar.
            MaxQuantParams mqpar = MaxQuantParams.Read(args[0]);
            int fileIndex = int.Parse(args[1]);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            // The parameter file path goes in again as args[0], and args[3] is parsed back to the
            // cluster flag.
            FeatureDetectionUtil.DetectFeatures(param.lcmsRunType, mqpar, param, args[2], fileIndex, args[0], bool.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The task index doubles as the file index, so task i processes file i.
            return new object[] { epar.ParameterFile, taskIndex, epar.CombinedFolder, epar.RunOnCluster };
        }

        protected override string GetComment(int taskIndex)
        {
            // The same index picks the file name that labels the task.
            return epar.Filenames[taskIndex];
        }
    }
}
