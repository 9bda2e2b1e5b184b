// QcPrepare.exe, the program that runs a task of PrepareQc in a process of its own (on the cluster, or
// where calculations run externally): after the six arguments that ExternalProcess logs come the
// ones that PrepareQc.GetCommandArguments gives.
using MaxQuant2.QcModel;
using Utils;

namespace MaxQuant2.Worker
{
	internal class QcPrepareProgram : ExternalProcess
	{
		private static int Main(string[] args)
		{
			return Program.RunTask(new QcPrepareProgram(), args);
		}

		protected override void Function(string[] args)
		{
			QcControl.Prepare(args[6]);
		}
	}
}
