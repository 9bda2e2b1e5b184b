/*
 * Runs the 3D MS/MS search as dispatched tasks, one task index per raw file. Depending on a build
 * flag, each task either starts MqMsms3DSearcher.exe with the parameter file, task index and
 * combined folder as quoted arguments, or calls PeakListMsms3D.SearchFile in this process with the
 * same three values.
 */
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;

namespace MaxQuant2.Search
{
	internal class Msms3DSearcher : WorkDispatcher
	{
		private readonly string searchFolder;
		private readonly ExecutionParams execParams;

		public Msms3DSearcher(ExecutionParams epar, string searchFolder)
			: base(1, epar.Nfiles, epar.InfoFolder, epar.RunOnCluster)
		{
			execParams = epar;
			this.searchFolder = searchFolder;
		}

		protected override string GetCommandArguments(int taskIndex)
		{
			// Each value is quoted so paths with spaces stay one argument; the order mirrors the
			// arguments of the in-process call below.
			return string.Format("\"{0}\" \"{1}\" \"{2}\"", execParams.ParameterFile,
												 taskIndex,
												 execParams.CombinedFolder);
		}

		protected override string GetCommandFilename()
		{
			return "\"" + FileUtils.executablePath + "\\MqMsms3DSearcher.exe\"";
		}

		protected override void InternalCalculation(int taskIndex)
		{
			PeakListMsms3D.SearchFile(execParams.ParameterFile, taskIndex, execParams.CombinedFolder);
		}

		protected override bool ExternalCalculation()
		{
			return Utils.BuildType.externalCalculations;
		}

		public override string GetMessagePrefix()
		{
			return "Ms2/3d Search ";
		}

	}
}
