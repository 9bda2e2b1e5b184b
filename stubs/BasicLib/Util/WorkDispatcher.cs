// Stand-in for BasicLib.Util.WorkDispatcher of the maker's library, which can't be had: one stage
// of work split into tasks. Start runs the tasks in this process on up to nThreads threads (or,
// where the stage asks for it, each as an external command); GetTask hands a task to a cluster job.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Hpc.Scheduler;
using Utils;

namespace BasicLib.Util
{
	public abstract class WorkDispatcher
	{
		public readonly int nThreads;
		public readonly int nTasks;
		protected readonly string infoFolder;
		protected readonly bool runOnCluster;
		private volatile bool aborted;
		private readonly List<Process> processes = new List<Process>();
		private static readonly HashSet<string> runningMarkers = new HashSet<string>();

		protected WorkDispatcher()
		{
		}

		protected WorkDispatcher(int nThreads, int nTasks, string infoFolder, bool runOnCluster)
		{
			this.nThreads = nThreads;
			this.nTasks = nTasks;
			this.infoFolder = infoFolder;
			this.runOnCluster = runOnCluster;
		}

		/// <summary>
		/// Whether a failed cluster job may be resubmitted from this stage.
		/// </summary>
		public virtual bool IsFallbackPosition { get; set; }

		public abstract string GetMessagePrefix();

		protected abstract void InternalCalculation(int taskIndex);

		protected virtual bool ExternalCalculation()
		{
			return false;
		}

		protected virtual string GetCommandFilename()
		{
			return "";
		}

		protected virtual string GetCommandArguments(int taskIndex)
		{
			return "";
		}

		/// <summary>
		/// What task taskIndex works on, shown beside the stage's name while it runs.
		/// </summary>
		protected virtual string GetComment(int taskIndex)
		{
			return "";
		}

		/// <summary>
		/// Runs all tasks, at most nThreads at a time, and returns when they have ended. The first
		/// error of a task is thrown once all have ended.
		/// </summary>
		public void Start()
		{
			aborted = false;
			int next = -1;
			Exception error = null;
			Thread[] threads = new Thread[Math.Max(1, Math.Min(nThreads, nTasks))];
			for (int t = 0; t < threads.Length; t++)
			{
				threads[t] = new Thread(() =>
				{
					int i;
					while (!aborted && (i = Interlocked.Increment(ref next)) < nTasks)
					{
						try
						{
							RunTask(i);
						}
						catch (Exception e)
						{
							Interlocked.CompareExchange(ref error, e, null);
						}
					}
				}) { IsBackground = true };
				threads[t].Start();
			}
			foreach (Thread thread in threads)
			{
				thread.Join();
			}
			if (error != null)
			{
				throw new Exception(GetMessagePrefix() + " failed", error);
			}
		}

		/// <summary>
		/// No task starts after this, and running external commands are ended.
		/// </summary>
		public void Abort()
		{
			aborted = true;
			lock (processes)
			{
				foreach (Process p in processes)
				{
					try
					{
						if (!p.HasExited) p.Kill();
					}
					catch (InvalidOperationException)
					{
					}
				}
			}
		}

		/// <summary>
		/// The name of task taskIndex's marker and output files: the stage's name and the index.
		/// </summary>
		private string OutFile(int taskIndex)
		{
			return string.Join("_", (GetMessagePrefix().Trim() + " " + taskIndex).Split(Path.GetInvalidFileNameChars()));
		}

		/// <summary>
		/// The six arguments that a task's process (Utils.ExternalProcess) logs its marker files
		/// with, ahead of the stage's own: out file, info folder, job id, machine, command (the
		/// stage's name and the task's comment) and where it runs.
		/// </summary>
		private string LogArguments(string outfile, int taskIndex, int jobId, WorkType workType)
		{
			string[] args = { outfile, infoFolder ?? "", jobId.ToString(), Environment.MachineName, GetMessagePrefix().Trim() + "\t" + GetComment(taskIndex), workType.ToString() };
			return "\"" + string.Join("\" \"", args) + "\" ";
		}

		/// <summary>
		/// Runs one task. Where the info folder exists, the task leaves there the marker files of
		/// Utils.StreamHandler (named after the stage and the task) that ProcessInfo reads: the
		/// command line holds the stage's name and the task's comment, the job id is -1 for a task
		/// in this process; an external task's process writes its own (Utils.ExternalProcess). A
		/// task of a stage that runs beside another one of the same name (one per raw file) gets a
		/// numbered name of its own.
		/// </summary>
		private void RunTask(int taskIndex)
		{
			DateTime start = DateTime.Now;
			string outfile = OutFile(taskIndex), name = outfile;
			lock (runningMarkers)
			{
				for (int k = 2; !runningMarkers.Add(outfile); k++) outfile = name + " (" + k + ")";
			}
			try
			{
				RunTask(taskIndex, outfile, start);
			}
			finally
			{
				lock (runningMarkers) runningMarkers.Remove(outfile);
			}
		}

		private void RunTask(int taskIndex, string outfile, DateTime start)
		{
			string command = GetMessagePrefix().Trim() + "\t" + GetComment(taskIndex);
			bool log = !string.IsNullOrEmpty(infoFolder) && Directory.Exists(infoFolder) && !ExternalCalculation();
			int jobId = -1;
			try
			{
				if (!ExternalCalculation())
				{
					if (log) StreamHandler.StartLog(outfile, infoFolder, jobId, Environment.MachineName, command, WorkType.local, start);
					InternalCalculation(taskIndex);
				}
				else
				{
					ProcessStartInfo info = new ProcessStartInfo(GetCommandFilename().Trim('"').Replace('\\', Path.DirectorySeparatorChar), LogArguments(outfile, taskIndex, jobId, WorkType.External) + GetCommandArguments(taskIndex)) { UseShellExecute = false, CreateNoWindow = true };
					using (Process p = Process.Start(info))
					{
						lock (processes) processes.Add(p);
						p.WaitForExit();
						lock (processes) processes.Remove(p);
						if (p.ExitCode != 0 && !aborted)
						{
							throw new Exception(info.FileName + " " + info.Arguments + " ended with " + p.ExitCode);
						}
					}
				}
			}
			catch (Exception e)
			{
				if (log) StreamHandler.ErrorLog(outfile, infoFolder, jobId, Environment.MachineName, command, WorkType.local, start, DateTime.Now, e.Message);
				throw;
			}
			if (log) StreamHandler.EndLog(outfile, infoFolder, jobId, Environment.MachineName, command, WorkType.local, start, DateTime.Now);
		}

		/// <summary>
		/// The cluster task that does task taskIndex of this stage; the first task of a stage is
		/// named by the stage's message prefix. Its process logs its marker files with the task's
		/// number in the job as job id, and its output goes to out file .out and .err in the info
		/// folder, where StreamHandler.exe relays it.
		/// </summary>
		public ISchedulerTask GetTask(int taskId, ISchedulerJob job, int taskIndex, string workDirectory)
		{
			ISchedulerTask task = job.CreateTask();
			task.Name = taskIndex == 0 ? GetMessagePrefix().Trim() : GetMessagePrefix().Trim() + " " + taskIndex;
			task.CommandLine = GetCommandFilename() + " " + LogArguments(OutFile(taskIndex), taskIndex, taskId, WorkType.Cluster) + GetCommandArguments(taskIndex);
			task.WorkDirectory = workDirectory;
			if (!string.IsNullOrEmpty(infoFolder))
			{
				task.StdOutFilePath = Path.Combine(infoFolder, OutFile(taskIndex) + ".out");
				task.StdErrFilePath = Path.Combine(infoFolder, OutFile(taskIndex) + ".err");
			}
			return task;
		}
	}
}
