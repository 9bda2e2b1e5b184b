// CombineFiles.exe, the program that runs a task of CombineFiles in a process of its own (on the cluster, or
// where calculations run externally): after the six arguments that ExternalProcess logs come the
// ones that CombineFiles.GetCommandArguments gives.
using MaxQuant2.Search;
using Utils;

namespace MaxQuant2.Worker
{
	internal class CombineFilesProgram : ExternalProcess
	{
		private static int Main(string[] args)
		{
			return Program.RunTask(new CombineFilesProgram(), args);
		}

		protected override void Function(string[] args)
		{
			MsmsFileWriting.WriteCombinedFiles(args[6], args[7], bool.Parse(args[8]));
		}
	}
}
