// SecpepCombineFiles.exe, the program that runs a task of SecpepCombineFiles in a process of its
// own (on the cluster, or where calculations run externally): after the six arguments that
// ExternalProcess logs come the ones that SecpepCombineFiles.GetCommandArguments gives.
using MaxQuant2.Basic;
using Utils;

namespace MaxQuant2.Worker
{
	internal class SecpepCombineFilesProgram : ExternalProcess
	{
		private static int Main(string[] args)
		{
			return Program.RunTask(new SecpepCombineFilesProgram(), args);
		}

		protected override void Function(string[] args)
		{
			MaxQuantTasks.SecpepWriteCombinedFiles(args[6], args[7]);
		}
	}
}
