// StreamHandler.exe, which StdStreamHandler.RunExternal starts beside the program while a job runs
// on the cluster: relays the task output files in the info folder given as its argument.
namespace Utils.WinCluster
{
	internal static class StreamHandlerProgram
	{
		private static void Main(string[] args)
		{
			new StdStreamHandler(args[0]).Run();
		}
	}
}
