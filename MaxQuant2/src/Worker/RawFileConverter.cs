/*
 * Converts raw files into the program's own format, one task per file name: task t converts
 * fileNames[t] via TransformRawFilesForm.ConvertFile and returns that name from GetComment.
 */
using MaxQuant2.Forms;
using MaxQuant2.Work;

namespace MaxQuant2.Worker
{
    /// <summary>
    /// Converts each of the given raw files into the program's own raw-file format, one task per file.
    /// </summary>
    internal class RawFileConverter : MaxQuantWorkDispatcher
    {
        private readonly string[] fileNames;

        /// <summary>
        /// fileNames must not be null, since its Length is read in the base constructor call.
        /// </summary>
        internal RawFileConverter(int nThreads, string[] fileNames, string infoFolder, bool runOnCluster)
            : base(nThreads, fileNames.Length, infoFolder, runOnCluster)
        {
            this.fileNames = fileNames;
        }

        /// <summary>
        /// Fields stay unset; Calculation reads only its args.
        /// </summary>
        internal RawFileConverter()
        {
        }

        protected override int Id { get { return 128; } }

        protected override string MessagePrefix { get { return "Converting raw files"; } }

        internal override void Calculation(string[] args)
        {
            TransformRawFilesForm.ConvertFile(args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { fileNames[taskIndex] };
        }

        protected override string GetComment(int taskIndex)
        {
            return fileNames[taskIndex];
        }
    }
}
