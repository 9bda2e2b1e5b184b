using System;
using System.Diagnostics;
using System.IO;

namespace Utils
{
	/// <summary>
	/// Writes the marker files of a task that StdStreamHandler watches: outfile.started.txt when it
	/// starts, outfile.finished.txt when it ends and outfile.error.txt when it fails, each with the
	/// task's job id, processor, command, kind and times; and relays a process' output.
	/// </summary>
	public static class StreamHandler
	{
		public static void StartLog(string outfile, string folder, int jobId, string processor, string command, WorkType workType, DateTime startTime)
		{
			Write(folder, outfile + ".started.txt", jobId, processor, command, workType, startTime, null, null);
		}

		public static void EndLog(string outfile, string folder, int jobId, string processor, string command, WorkType workType, DateTime startTime, DateTime endTime)
		{
			Write(folder, outfile + ".finished.txt", jobId, processor, command, workType, startTime, endTime, null);
		}

		public static void ErrorLog(string outfile, string folder, int jobId, string processor, string command, WorkType workType, DateTime startTime, DateTime endTime, string message)
		{
			Write(folder, outfile + ".error.txt", jobId, processor, command, workType, startTime, endTime, message);
		}

		public static void OutputHandler(object sender, DataReceivedEventArgs e)
		{
			if (e.Data != null) Console.Out.WriteLine(e.Data);
		}

		public static void ErrorHandler(object sender, DataReceivedEventArgs e)
		{
			if (e.Data != null) Console.Error.WriteLine(e.Data);
		}

		private static void Write(string folder, string file, int jobId, string processor, string command, WorkType workType, DateTime startTime, DateTime? endTime, string message)
		{
			using (StreamWriter writer = new StreamWriter(Path.Combine(folder, file)))
			{
				writer.WriteLine("Job\t" + jobId);
				writer.WriteLine("Processor\t" + processor);
				writer.WriteLine("Command\t" + command);
				writer.WriteLine("Type\t" + workType);
				writer.WriteLine("Start\t" + startTime.ToString("s"));
				if (endTime.HasValue) writer.WriteLine("End\t" + endTime.Value.ToString("s"));
				if (message != null) writer.WriteLine("Error\t" + message);
			}
		}
	}
}
