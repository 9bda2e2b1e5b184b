// Stand-in for the HPC cluster scheduler's client library (Microsoft.Hpc.Scheduler), which can't
// be had here: a scheduler that commands other machines is not rebuilt. This plain stand-in takes
// a job's tasks and runs their command lines one after another as processes on this machine,
// reporting task and job states as the scheduler does, so that the code that submits jobs runs; a
// task's output goes to its standard output and error files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Hpc.Scheduler.Properties;

namespace Microsoft.Hpc.Scheduler.Properties
{
	/// <summary>
	/// Submitting a job starts one background thread that runs its tasks in the order they were
	/// added, one at a time, as processes on this machine, raising task and job state events and
	/// appending any redirected output to the task's files; a failed task stops the rest only when
	/// FailOnTaskFailure is set, and cancelling kills the running process and skips the rest.
	/// </summary>
	public enum JobState { Configuring, Submitted, Queued, Running, Finished, Failed, Canceled }
	public enum TaskState { Configuring, Submitted, Queued, Running, Finished, Failed, Canceled }
	public enum TaskType { Basic, NodePrep, NodeRelease }
	public enum JobUnitType { Core, Socket, Node }
	public enum JobPriority { Lowest, BelowNormal, Normal, AboveNormal, Highest }
	public enum FilterOperator { Equal }

	public class TaskId
	{
		public TaskId(int jobTaskId)
		{
			JobTaskId = jobTaskId;
		}

		public int JobTaskId { get; }

		public override string ToString()
		{
			return JobTaskId.ToString();
		}
	}

	public static class JobPropertyIds
	{
		public const string Id = "Id";
	}
}

namespace Microsoft.Hpc.Scheduler
{
	public interface IStringCollection : IEnumerable<string>
	{
		int Count { get; }
	}

	public class StringCollection : List<string>, IStringCollection
	{
	}

	public class TaskStateEventArg : EventArgs
	{
		public TaskId TaskId { get; set; }
		public TaskState NewState { get; set; }
	}

	public class JobStateEventArg : EventArgs
	{
		public int JobId { get; set; }
		public JobState NewState { get; set; }
	}

	public class FilterProperty
	{
		/// <summary>
		/// The operator is dropped here: GetJobList matches only filters on Id, by equality, and a
		/// filter on any other property lets every job through.
		/// </summary>
		public FilterProperty(FilterOperator op, string property, object value)
		{
			Property = property;
			Value = value;
		}

		public string Property { get; }
		public object Value { get; }
	}

	public interface IFilterCollection : IList<FilterProperty>
	{
	}

	public class FilterCollection : List<FilterProperty>, IFilterCollection
	{
	}

	public interface ISchedulerTask
	{
		string Name { get; set; }
		string CommandLine { get; set; }
		string WorkDirectory { get; set; }
		string StdOutFilePath { get; set; }
		string StdErrFilePath { get; set; }
		IStringCollection DependsOn { get; set; }
		TaskId TaskId { get; }
		TaskType Type { get; }
		IStringCollection AllocatedNodes { get; }
		DateTime StartTime { get; }
		DateTime EndTime { get; }
	}

	public interface ISchedulerJob
	{
		int Id { get; }
		string Name { get; set; }
		bool AutoCalculateMin { get; set; }
		bool AutoCalculateMax { get; set; }
		int MaximumNumberOfNodes { get; set; }
		int MaximumNumberOfCores { get; set; }
		IStringCollection NodeGroups { get; set; }
		string UserName { get; set; }
		bool FailOnTaskFailure { get; set; }
		JobUnitType UnitType { get; set; }
		JobPriority Priority { get; set; }
		string EmailAddress { get; set; }
		bool NotifyOnStart { get; set; }
		bool NotifyOnCompletion { get; set; }
		JobState State { get; }
		string ErrorMessage { get; }
		event EventHandler<JobStateEventArg> OnJobState;
		event EventHandler<TaskStateEventArg> OnTaskState;
		void SetJobTemplate(string name);
		ISchedulerTask CreateTask();
		void AddTask(ISchedulerTask task);
		ISchedulerTask OpenTask(TaskId id);
	}

	public interface IScheduler
	{
		void Connect(string cluster);
		ISchedulerJob CreateJob();
		void SubmitJob(ISchedulerJob job, string username, string password);
		IFilterCollection CreateFilterCollection();
		IList GetJobList(IFilterCollection filter, object sort);
		void CancelJob(int jobId, string message);
	}

	public class Scheduler : IScheduler
	{
		private static readonly List<LocalJob> jobs = new List<LocalJob>();

		/// <summary>
		/// Does nothing here, unlike the HPC library, which connects to the named cluster's head
		/// node.
		/// </summary>
		public void Connect(string cluster)
		{
		}

		public ISchedulerJob CreateJob()
		{
			return new LocalJob();
		}

		/// <summary>
		/// Runs the job's tasks on this machine on a thread of its own, in the order they were added.
		/// </summary>
		public void SubmitJob(ISchedulerJob job, string username, string password)
		{
			LocalJob j = (LocalJob)job;
			lock (jobs)
			{
				// Ids run 1, 2, 3 in order of submission within this process and are shared by
				// every Scheduler instance, since the job list is static.
				j.SetId(jobs.Count + 1);
				jobs.Add(j);
			}
			new Thread(j.Run) { IsBackground = true }.Start();
		}

		public IFilterCollection CreateFilterCollection()
		{
			return new FilterCollection();
		}

		public IList GetJobList(IFilterCollection filter, object sort)
		{
			lock (jobs)
			{
				return jobs.Where(j => filter.All(f => f.Property != JobPropertyIds.Id || Equals(f.Value, j.Id))).ToList();
			}
		}

		public void CancelJob(int jobId, string message)
		{
			lock (jobs)
			{
				foreach (LocalJob j in jobs.Where(j => j.Id == jobId)) j.Cancel(message);
			}
		}
	}

	internal class LocalTask : ISchedulerTask
	{
		public string Name { get; set; }
		public string CommandLine { get; set; }
		public string WorkDirectory { get; set; }
		public string StdOutFilePath { get; set; }
		public string StdErrFilePath { get; set; }
		public IStringCollection DependsOn { get; set; }
		public TaskId TaskId { get; set; }
		public TaskType Type { get { return TaskType.Basic; } }
		/// <summary>
		/// Always only this machine, as every task runs here.
		/// </summary>
		public IStringCollection AllocatedNodes { get; } = new StringCollection { Environment.MachineName };
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
	}

	internal class LocalJob : ISchedulerJob
	{
		private readonly List<LocalTask> tasks = new List<LocalTask>();
		private volatile bool canceled;
		private Process current;

		public int Id { get; private set; } = -1;
		public string Name { get; set; }
		public bool AutoCalculateMin { get; set; }
		public bool AutoCalculateMax { get; set; }
		public int MaximumNumberOfNodes { get; set; }
		public int MaximumNumberOfCores { get; set; }
		public IStringCollection NodeGroups { get; set; }
		public string UserName { get; set; }
		public bool FailOnTaskFailure { get; set; }
		public JobUnitType UnitType { get; set; }
		public JobPriority Priority { get; set; }
		public string EmailAddress { get; set; }
		public bool NotifyOnStart { get; set; }
		public bool NotifyOnCompletion { get; set; }
		public JobState State { get; private set; } = JobState.Configuring;
		public string ErrorMessage { get; private set; } = "";
		public event EventHandler<JobStateEventArg> OnJobState;
		public event EventHandler<TaskStateEventArg> OnTaskState;

		internal void SetId(int id)
		{
			Id = id;
		}

		/// <summary>
		/// The name is ignored here, unlike the HPC library, which applies the named job template
		/// to the job.
		/// </summary>
		public void SetJobTemplate(string name)
		{
		}

		public ISchedulerTask CreateTask()
		{
			return new LocalTask();
		}

		public void AddTask(ISchedulerTask task)
		{
			LocalTask t = (LocalTask)task;
			t.TaskId = new TaskId(tasks.Count + 1);
			tasks.Add(t);
		}

		public ISchedulerTask OpenTask(TaskId id)
		{
			return tasks.First(t => t.TaskId.JobTaskId == id.JobTaskId);
		}

		internal void Cancel(string message)
		{
			canceled = true;
			ErrorMessage = message;
			try
			{
				current?.Kill();
			}
			catch (InvalidOperationException)
			{
			}
		}

		internal void Run()
		{
			SetState(JobState.Running);
			bool failed = false;
			foreach (LocalTask t in tasks)
			{
				if (canceled || (failed && FailOnTaskFailure)) break;
				t.StartTime = DateTime.Now;
				OnTaskState?.Invoke(this, new TaskStateEventArg { TaskId = t.TaskId, NewState = TaskState.Running });
				int exit;
				try
				{
					string[] parts = SplitCommand(t.CommandLine);
					ProcessStartInfo info = new ProcessStartInfo(parts[0].Replace('\\', System.IO.Path.DirectorySeparatorChar), parts[1]) { UseShellExecute = false, WorkingDirectory = t.WorkDirectory ?? "",
						RedirectStandardOutput = t.StdOutFilePath != null, RedirectStandardError = t.StdErrFilePath != null };
					current = Process.Start(info);
					Thread[] copies = { Copy(info.RedirectStandardOutput ? current.StandardOutput : null, t.StdOutFilePath), Copy(info.RedirectStandardError ? current.StandardError : null, t.StdErrFilePath) };
					current.WaitForExit();
					foreach (Thread copy in copies) copy?.Join();
					exit = current.ExitCode;
				}
				catch (Exception e)
				{
					ErrorMessage = e.Message;
					exit = -1;
				}
				t.EndTime = DateTime.Now;
				TaskState state = canceled ? TaskState.Canceled : exit == 0 ? TaskState.Finished : TaskState.Failed;
				if (state == TaskState.Failed && ErrorMessage == "") ErrorMessage = " (task " + t.Name + " ended with " + exit + ")";
				failed |= state == TaskState.Failed;
				OnTaskState?.Invoke(this, new TaskStateEventArg { TaskId = t.TaskId, NewState = state });
			}
			SetState(canceled ? JobState.Canceled : failed ? JobState.Failed : JobState.Finished);
		}

		/// <summary>
		/// Writes what the task's process writes on the stream to the file, on a thread of its own.
		/// </summary>
		private static Thread Copy(System.IO.StreamReader stream, string file)
		{
			if (stream == null) return null;
			Thread copy = new Thread(() =>
			{
				using (System.IO.StreamWriter writer = new System.IO.StreamWriter(new System.IO.FileStream(file, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite)))
				{
					string line;
					while ((line = stream.ReadLine()) != null)
					{
						writer.WriteLine(line);
						writer.Flush();
					}
				}
			}) { IsBackground = true };
			copy.Start();
			return copy;
		}

		private void SetState(JobState state)
		{
			State = state;
			OnJobState?.Invoke(this, new JobStateEventArg { JobId = Id, NewState = state });
		}

		/// <summary>
		/// The program (quoted or up to the first blank) and the rest of the command line.
		/// </summary>
		private static string[] SplitCommand(string commandLine)
		{
			string c = commandLine.Trim();
			int end = c.StartsWith("\"") ? c.IndexOf('"', 1) + 1 : c.IndexOf(' ');
			if (end <= 0) return new[] { c.Trim('"'), "" };
			return new[] { c.Substring(0, end).Trim('"'), c.Substring(end).Trim() };
		}
	}
}
