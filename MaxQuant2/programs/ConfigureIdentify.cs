// ConfigureIdentify.exe, the program that runs a task of ConfigureCombinedFolder in a process of its own (on the cluster, or
// where calculations run externally): after the six arguments that ExternalProcess logs come the
// ones that ConfigureCombinedFolder.GetCommandArguments gives.
using MaxQuant2.Basic;
using Utils;

namespace MaxQuant2.Worker
{
	internal class ConfigureIdentifyProgram : ExternalProcess
	{
		private static int Main(string[] args)
		{
			return Program.RunTask(new ConfigureIdentifyProgram(), args);
		}

		protected override void Function(string[] args)
		{
			MaxQuantTasks.Configure(args[6], args[7]);
		}
	}
}
