// QcFinish.exe, the program that runs a task of FinishQc in a process of its own (on the cluster, or
// where calculations run externally): after the six arguments that ExternalProcess logs come the
// ones that FinishQc.GetCommandArguments gives.
using MaxQuant2.Basic;
using MaxQuant2.QcModel;
using Utils;

namespace MaxQuant2.Worker
{
	internal class QcFinishProgram : ExternalProcess
	{
		private static int Main(string[] args)
		{
			return Program.RunTask(new QcFinishProgram(), args);
		}

		protected override void Function(string[] args)
		{
			MaxQuantParams mqpar = MaxQuantParams.Read(args[7]);
			QcControl.Finish(args[6], mqpar.FilePaths, mqpar);
		}
	}
}
