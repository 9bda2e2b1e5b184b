// MqSearch.exe, the program that runs a task of CombinedSearcher in a process of its own (on the cluster, or
// where calculations run externally): after the six arguments that ExternalProcess logs come the
// ones that CombinedSearcher.GetCommandArguments gives.
using MaxQuant2.Basic;
using MsLib.Enums;
using Utils;

namespace MaxQuant2.Worker
{
	internal class MqSearchProgram : ExternalProcess
	{
		private static int Main(string[] args)
		{
			return Program.RunTask(new MqSearchProgram(), args);
		}

		protected override void Function(string[] args)
		{
			MaxQuantTasks.SearchFileMain(args[6], args[7], int.Parse(args[8]), int.Parse(args[9]), int.Parse(args[10]), (SearchType) int.Parse(args[11]), args[12], args[13], bool.Parse(args[14]), int.Parse(args[15]));
		}
	}
}
