using System;
using System.Windows.Forms;
using MaxQuant2.Work;
using Utils;

namespace MaxQuant2
{
	/// <summary>
	/// The program's start: opens the main window, or, started with a task's arguments, runs that
	/// task of a stage (see StageProcess).
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length > 0)
			{
				return RunTask(new StageProcess(), args);
			}
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
			return 0;
		}

		/// <summary>
		/// Runs one task in a process of its own (this program or a stage's task program) and
		/// returns its exit code: 1 when it failed, with the error on standard error. A task on the
		/// cluster shows no message box.
		/// </summary>
		public static int RunTask(ExternalProcess process, string[] args)
		{
			BuildType.clusterVersion |= args.Length > 5 && args[5] == WorkType.Cluster.ToString();
			try
			{
				process.Run(args, BuildType.debug);
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				return 1;
			}
		}
	}
}
