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
		/// Runs one task. Where the info folder exists, the task leaves there the marker files of
		/// Utils.StreamHandler (named after the stage and the task) that ProcessInfo reads: the
		/// command line holds the stage's name and the task's comment, the job id is the process
		/// of an external task and -1 for a task in this process. A task of a stage that runs
		/// beside another one of the same name (one per raw file) gets a numbered name of its own.
		/// </summary>
		private void RunTask(int taskIndex)
		{
			DateTime start = DateTime.Now;
			string title = GetMessagePrefix().Trim();
			string name = string.Join("_", (title + " " + taskIndex).Split(Path.GetInvalidFileNameChars()));
			string outfile = name;
			lock (runningMarkers)
			{
				for (int k = 2; !runningMarkers.Add(outfile); k++) outfile = name + " (" + k + ")";
			}
			try
			{
				RunTask(taskIndex, outfile, title, start);
			}
			finally
			{
				lock (runningMarkers) runningMarkers.Remove(outfile);
			}
		}

		private void RunTask(int taskIndex, string outfile, string title, DateTime start)
		{
			string command = title + "\t" + GetComment(taskIndex);
			bool log = !string.IsNullOrEmpty(infoFolder) && Directory.Exists(infoFolder);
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
					ProcessStartInfo info = new ProcessStartInfo(GetCommandFilename().Trim('"'), GetCommandArguments(taskIndex)) { UseShellExecute = false, CreateNoWindow = true };
					using (Process p = Process.Start(info))
					{
						jobId = p.Id;
						if (log) StreamHandler.StartLog(outfile, infoFolder, jobId, Environment.MachineName, command, WorkType.local, start);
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
		/// named by the stage's message prefix.
		/// </summary>
		public ISchedulerTask GetTask(int taskId, ISchedulerJob job, int taskIndex, string workDirectory)
		{
			ISchedulerTask task = job.CreateTask();
			task.Name = taskIndex == 0 ? GetMessagePrefix().Trim() : GetMessagePrefix().Trim() + " " + taskIndex;
			task.CommandLine = GetCommandFilename() + " " + GetCommandArguments(taskIndex);
			task.WorkDirectory = workDirectory;
			return task;
		}
	}
}
