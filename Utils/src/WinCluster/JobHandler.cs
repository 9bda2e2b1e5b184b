/*
 * Runs a list of work dispatchers as one job on an HPC cluster scheduler and blocks until that job
 * ends. Start builds the job through CreateJob and AddTasks, which chain each dispatcher's tasks
 * behind the previous dispatcher's tasks, then submits it and waits on jobFinishEvt. The wait ends
 * when job_OnJobState sees Finished, Failed or Canceled, or when Abort cancels the job.
 * job_OnTaskState reports task progress through StringArg and the logger, records per-task running
 * times and collects the names of failed or canceled tasks in startTask. After a failure Start
 * calls itself to rebuild and resubmit the job, and CreateJob uses those names to restart at the
 * failed dispatcher or at the nearest fallback position before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Hpc.Scheduler;
using Microsoft.Hpc.Scheduler.Properties;
using BasicLib.Util;

namespace Utils.WinCluster
{
	public class JobHandler : IDisposable
	{
		#region Objects

		private const String classname = "JobHandler";

		/// <summary>
		/// Replaced on each CreateJob call, including on requeue; Abort and the event handlers read
		/// whichever job is current.
		/// </summary>
		private ISchedulerJob job = null;
		private IScheduler scheduler = null;
		/// <summary>
		/// Starts unsignaled. Start waits on it after submission; job_OnJobState sets it on an end
		/// state, Abort sets it on cancel, and Start's finally block sets it again.
		/// </summary>
		private readonly System.Threading.ManualResetEvent jobFinishEvt = new System.Threading.ManualResetEvent(false);
		/// <summary>
		/// JobTaskIds that reached Running or Finished; checked so that each task's start is
		/// reported and logged once, even when a state repeats.
		/// </summary>
		private readonly List<int> running = new List<int>();
		/// <summary>
		/// JobTaskIds whose finish has already been logged and timed; this guards against writing a
		/// running-times row twice.
		/// </summary>
		private readonly List<int> finished = new List<int>();
		private readonly List<int> failed = new List<int>();
		/// <summary>
		/// Names of tasks that failed or were canceled in the current run; CreateJob reads it to
		/// pick where a requeued job restarts, then clears it.
		/// </summary>
		private readonly List<string> startTask = new List<string>();
		/// <summary>
		/// Set from job_OnJobState, with jobcanceled also set from Abort, and read by Start once
		/// the wait ends.
		/// </summary>
		private bool jobfailed = false;
		private bool jobcanceled = false;
		/// <summary>
		/// Counts automatic resubmissions over this handler's lifetime and is never reset; Start
		/// allows three, so a job runs at most four times before JobFailedException.
		/// </summary>
		private int jobRequeueCount = 0;
		private readonly ClusterParams param;
		/// <summary>
		/// Tab-separated per-task running times in the info folder; it is open only while Start
		/// runs with an info folder.
		/// </summary>
		private System.IO.StreamWriter runningTimesWriter = null;
		private readonly String infoFolder;
		/// <summary>
		/// Relay process started by StdStreamHandler.RunExternal on the info folder and killed in
		/// Start's finally block.
		/// </summary>
		private System.Diagnostics.Process streamhandler = null;
		/// <summary>
		/// Used to write status logs.
		/// </summary>
		private Action<String> hc;

		#endregion

		#region Properties


		/// <summary>
		/// Used to write status logs.
		/// 
		/// Setting this poperty to null disables any output of job status. 
		/// In this case the only information will be written to the logger.
		/// </summary>
		public Action<String> StringArg
		{
			private get { return this.hc; }
			set { this.hc = value; }
		}

		#endregion // Properties

		#region Constructors

		/// <summary>
		/// infoFolder may be null or empty; then no job-id file, running-times file or relay
		/// process is used.
		/// </summary>
		public JobHandler(ClusterParams param, String infoFolder)
		{
			this.param = param;
			this.infoFolder = infoFolder;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Connects a new scheduler, configures a new job from param and adds the tasks of jobs
		/// from the chosen start index on; any failure surfaces as "Could not create Job", with the
		/// cause as the inner exception.
		/// </summary>
		private void CreateJob(String jobname, Boolean failOnTaskFailure, IList<WorkDispatcher> jobs, String workingDirectory)
		{
			try
			{
				//create scheduler
				scheduler = new Scheduler();
				scheduler.Connect(param.Cluster);

				//Remove the job-file if it exists
				if (!String.IsNullOrEmpty(this.infoFolder))
				{
					// Deletes a job-id file left from an earlier run, so the folder only shows
					// this job's id once WriteJobFile writes it on Running.
					String filename = Path.Combine(this.infoFolder, "job");
					if (System.IO.File.Exists(filename))
						File.Delete(filename);
				}

				//create job
				job = scheduler.CreateJob();
				job.Name = jobname;

				//Node and Core configurations
				job.AutoCalculateMin = true;
				// The scheduler always computes the minimum; the node and core maximums are set by
				// hand only when AutoCalcMax is off.
				job.AutoCalculateMax = param.AutoCalcMax;
				if (!param.AutoCalcMax)
				{
					job.MaximumNumberOfNodes = param.MaximumNumberOfNodes;
					job.MaximumNumberOfCores = param.MaximumNumberOfCores;
				}				

				// Template JobTemplateB runs on the node group from param; any other template gets
				// the fixed group HPCWNodes.
				job.NodeGroups = param.JobTemplate == "JobTemplateB" ? new StringCollection() { param.NodeGroup } : new StringCollection() { "HPCWNodes" };
				job.SetJobTemplate(param.JobTemplate);
				job.UserName = param.Username;
				// Start always passes true, so a failed task fails the job, which leads to the
				// requeue branch in Start.
				job.FailOnTaskFailure = failOnTaskFailure;
				job.UnitType = JobUnitType.Node;
				job.Priority = param.Priority;
				// Email settings are applied only when there is an address and at least one
				// notification flag; otherwise they are left unset.
				if (!String.IsNullOrEmpty(param.EmailAddress) && (param.NotifyOnStart || param.NotifyOnCompletion))
				{
					job.EmailAddress = param.EmailAddress;
					job.NotifyOnStart = param.NotifyOnStart;
					job.NotifyOnCompletion = param.NotifyOnCompletion;
				}

				//create tasks
				var taskid = 1;
				var startTaskIdx = 0;

				// startTask is filled only by failed or canceled tasks, so this runs only when a
				// job is rebuilt after a failure. The first dispatcher whose trimmed message
				// prefix is in startTask becomes the start; if none matches, the start is index 0.
				if (this.startTask.Count > 0)
				{
					for (var tk = 0; tk < jobs.Count; tk++)
					{
						var taskname = jobs[tk].GetMessagePrefix().Trim();
						if (this.startTask.Contains(taskname))
						{
							startTaskIdx = tk;
							break;
						}
					}

					this.startTask.Clear();

					// If that dispatcher is not a fallback position, walk back to the nearest one
					// before it. For example, with fallbacks at 0 and 2 and a failure in
					// dispatcher 3, the job restarts at 2. If there is no fallback at or before
					// it, the failed dispatcher itself is the start.
					if (!jobs[startTaskIdx].IsFallbackPosition)
					{
						for (var tk = startTaskIdx; tk >= 0; tk--)
						{
							if (jobs[tk].IsFallbackPosition) 
							{
								startTaskIdx = tk;
								break;
							}
						}
					}
				}

				var taskNames = new List<String>();

				// Dispatchers before startTaskIdx are left out of the rebuilt job; taskNames
				// starts empty, so the first dispatcher added gets no dependency.
				for (var tk = startTaskIdx; tk < jobs.Count; tk++)
					this.AddTasks(ref taskid, jobs[tk], job, workingDirectory, taskNames);

				// add events
				job.OnJobState += job_OnJobState;
				// Both handlers are attached here, before Start submits the job.
				job.OnTaskState += job_OnTaskState;
			}
			catch (Exception e)
			{
				throw new Exception("Could not create Job", e);
			}
		}

		/// <summary>
		/// Adds the nTasks tasks of one dispatcher, all sharing one DependsOn collection built on
		/// the first task: the name just before this dispatcher's first task name in allnames. With
		/// names A, B and C added in order, C's tasks depend on B and A's tasks depend on nothing.
		/// </summary>
		private void AddTasks(ref int taskid, WorkDispatcher work, ISchedulerJob job, String workdir, List<String> allnames)
		{
			StringCollection depend = null;
			for (var i = 0; i < work.nTasks; i++)
			{
				var task = work.GetTask(taskid, job, i, workdir);

				//check the task names for conflicts
				if (i == 0)
				{
					// Only the first task's name stands for the dispatcher in allnames; a repeated
					// name is logged as a warning and not added again.
					if (allnames.Contains(task.Name))
						BasicLib.Util.Logger.Warn(JobHandler.classname, "The name of the task " + task.Name + " already exists in the task list. This can cause problems!");
					else
						allnames.Add(task.Name);
				}

				// depend is built once per call, so the later tasks of the same dispatcher reuse
				// the same collection and predecessor.
				if (depend == null)
				{
					depend = new StringCollection();
					if (allnames.Count > 1)
					{
						var idx = allnames.IndexOf(task.Name);
						depend.Add(allnames[idx - 1]);
					}
				}
				task.DependsOn = depend;
				job.AddTask(task);
				
				// taskid is passed by ref and runs across all dispatchers, so tasks are numbered
				// 1, 2, 3 and on in the order they are added.
				taskid += 1;
			}
		}

		~JobHandler()
		{
			Dispose();
		}

		/// <summary>
		/// Only empties the task-id lists; the writer and the relay process are released in Start's
		/// finally block.
		/// </summary>
		public void Dispose()
		{
			running.Clear();
			finished.Clear();
			failed.Clear();
		}

		#endregion

		#region Job-Event Handling

		/// <summary>
		/// Writes an file to the given info folder with the running 
		/// cluster id of the running job.
		/// </summary>
		private void WriteJobFile(Int32 jobid)
		{
			if (String.IsNullOrEmpty(this.infoFolder))
				return;
			
			var filename = Path.Combine(this.infoFolder, "job");
			// Overwrites any existing file with one line holding the job id.
			StreamWriter file = new StreamWriter(filename);
			file.WriteLine(jobid);
			file.Close();
		}

		/// <summary>
		/// Passes FileUtils.executablePath as the working directory for the tasks.
		/// </summary>
		public void Start(String jobname, IList<WorkDispatcher> jobs)
		{
			this.Start(jobname, jobs, BasicLib.Util.FileUtils.executablePath);
		}

		/// <summary>
		/// Blocks the calling thread until the job ends. After a cancel it throws Exception("Could
		/// not run job on cluster") wrapping JobCanceledException, and after the last failed run it
		/// wraps JobFailedException instead; each level of requeue recursion adds one more wrapper.
		/// </summary>
		private void Start(String jobname, IList<WorkDispatcher> jobs, String workingDirectory)
		{
			CreateJob(jobname, true, jobs, workingDirectory);
			// Cleared after CreateJob so that a failure flag from the previous run is not taken as
			// this run's.
			this.jobfailed = false;

			var runningTimesFile = String.IsNullOrEmpty(this.infoFolder) ? null : Path.Combine(this.infoFolder, "runningTimes.txt");

			try
			{
				//create and submit job
				try
				{
					if (!String.IsNullOrEmpty(this.infoFolder))
					{
						// The relay and the running-times writer are created only when no relay is
						// running; a requeued run, started from inside this call before its
						// finally block, reuses both.
						if (streamhandler == null)
						{
							streamhandler = StdStreamHandler.RunExternal(this.infoFolder);
							try
							{
								runningTimesWriter = new StreamWriter(runningTimesFile);
								runningTimesWriter.WriteLine("Job\tRunning time [min]\tAllocated nodes\tStart date\tStart time\tEnd date\tEnd time");
							}
							catch (Exception)
							{
								BasicLib.Util.Logger.Warn(JobHandler.classname, "Could not open " + runningTimesFile);
							}
						}
 						
					}

					// Re-arms the event, which the finally block of an earlier run leaves set;
					// without this, WaitOne would return at once.
					jobFinishEvt.Reset();
					scheduler.SubmitJob(job, param.Username, param.Password);

					// Returns once job_OnJobState sees an end state or Abort cancels the job; this
					// thread is blocked, so only other threads can signal it.
					jobFinishEvt.WaitOne();
					// Cancel is checked before failure, so a canceled job is never requeued.
					if (this.jobcanceled)
						throw new JobCanceledException(JobState.Canceled + this.job.ErrorMessage);

					if (this.jobfailed)
					{
						Logger.Warn(JobHandler.classname, "The job failed. The Job is requeued automatically at task: " + StringUtils.Concat("; ", this.startTask));
						// The recursive call rebuilds the job through CreateJob, which restarts at
						// the failed task's dispatcher or at the nearest fallback before it.
						if (this.jobRequeueCount < 3)
						{
							this.jobRequeueCount++;
							Start(jobname, jobs, workingDirectory);
						}
						else
						{
							throw new JobFailedException(JobState.Failed + this.job.ErrorMessage);
						}
					}

				}
				catch (Exception e)
				{
					throw new Exception("Could not run job on cluster", e);
				}
			}
			finally
			{
				jobFinishEvt.Set();

				// The innermost Start closes the shared writer and nulls it, so the outer
				// recursion levels skip this block.
				if (this.runningTimesWriter != null)
				{
					try
					{
						runningTimesWriter.Dispose();
						this.runningTimesWriter = null;
					}
					catch (Exception)
					{
						System.Threading.Thread.Sleep(5000);
					}
				}

				DateTime date = DateTime.Now;
				// Retries Kill every 5 s for about 2 minutes at most; the field is nulled only
				// after a successful Kill, so a later Start launches a new relay.
				while (this.streamhandler != null && (DateTime.Now - date).TotalMinutes < 2)
				{
					try
					{
						this.streamhandler.Kill();
						this.streamhandler = null;
					}
					catch (Exception)
					{
						System.Threading.Thread.Sleep(5000);
					}
				}
			}
		}

		/// <summary>
		/// Aborts the running job, if possible
		/// </summary>
		public void Abort()
		{
			try
			{
				if (this.scheduler == null || this.job == null)
					return;

				if (job.Id < 0)
					return;

				//filter jobs
				var filter = scheduler.CreateFilterCollection();
				// The state is read from a new scheduler query by id, not from the local job
				// object.
				var filter2 = new FilterProperty(FilterOperator.Equal, JobPropertyIds.Id, this.job.Id);
				filter.Add(filter2);

				var col = scheduler.GetJobList(filter, null);

				if (col == null || col.Count == 0)
				{
					BasicLib.Util.Logger.Info(classname, "Could not find Job with id=" + this.job.Id);
					return;
				}
				if(!(col[0] is ISchedulerJob))
				{
					BasicLib.Util.Logger.Info(classname, "Element with id=" + this.job.Id + " is not kind of ISchedulerJob.");
					return;
				}

				var job1 = (col[0] as ISchedulerJob);

				var state = job1.State;
				// A job already in an end state is left alone, and the user is not asked.
				if (state.Equals(JobState.Finished))
					return;

				if (state.Equals(JobState.Canceled))
					return;

				if (state.Equals(JobState.Failed))
					return;

				// Shows a modal Yes/No box, so this call waits for the user; only Yes cancels the
				// job.
				var res = System.Windows.Forms.MessageBox.Show("Job " + job.Id + " in state " + job.State + " has not finsihed yet. Do you want to stop it?", "Warning", System.Windows.Forms.MessageBoxButtons.YesNo);
				if (res.Equals(System.Windows.Forms.DialogResult.Yes))
				{
					scheduler.CancelJob(this.job.Id, "User canceled job.");
					// Setting jobcanceled and the event makes the waiting Start throw
					// JobCanceledException without waiting for the scheduler's Canceled event.
					this.jobcanceled = true;
					jobFinishEvt.Set();
				}
			}
			catch (Exception e)
			{
				BasicLib.Util.Logger.Warn(JobHandler.classname, e); 
				// it may happen that the job was resubmitted already. Then the abortion can fail.
			}
		}

		/// <summary>
		/// Puts the separator only between items; for example, nodes N1 and N2 with " &amp; " give
		/// "N1 &amp; N2", and an empty collection gives "".
		/// </summary>
		private static String Concat(String separator, IStringCollection o)
		{
			if (o.Count == 0)
				return "";

			var sb = new StringBuilder();
			var cnt = 0;
			foreach(String s in o)
			{
				sb.Append(s);
				cnt++;
				if (o.Count > 1 && cnt < o.Count)
				{
					sb.Append(separator);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Handles one task state change; ids are JobTaskId values within the current job.
		/// </summary>
		private void job_OnTaskState(object sender, TaskStateEventArg e)
		{
			var id = e.TaskId.JobTaskId;

			var task = job.OpenTask(e.TaskId);
			var type = task.Type;
			// Node preparation and release tasks are skipped, so only the job's own tasks are
			// reported, logged and timed.
			if (type == TaskType.NodePrep || type == TaskType.NodeRelease)
				return;
			
			if(e.NewState.Equals(TaskState.Running))
			{
				// The running list makes a repeated Running event report and log only once.
				if (!running.Contains(id))
				{
					if (StringArg != null)
						StringArg("Running: " + task.Name);

					running.Add(id);
					BasicLib.Util.Logger.Info(classname, string.Format("Task({0})-{1} is {2} on {3}", task.TaskId, task.Name, e.NewState, Concat(" & ", task.AllocatedNodes)));
					BasicLib.Util.Logger.Info(classname, string.Format("Task({0})-{1} depends on {2}", task.TaskId, task.Name, Concat(" & ", task.DependsOn)));
				}
			}

			if(e.NewState.Equals(TaskState.Finished))
			{
				// StringArg is called on every Finished event, while the log line and the timing
				// row below are written once per id.
				if (StringArg != null)
					StringArg("Finished: " + task.Name);

				// A task that finishes with no Running event seen is still recorded as running.
				if (!running.Contains(id))
					running.Add(id);

				if (!finished.Contains(id))
				{
					finished.Add(id);
					if (runningTimesWriter != null)
					{
						try
						{
							// Running time is EndTime minus StartTime in minutes; for example,
							// 10:00:00 to 10:45:30 gives 45.5. The "/" in the date format is the
							// current culture's date separator.
							this.runningTimesWriter.WriteLine(task.Name + "\t" + (task.EndTime - task.StartTime).TotalMinutes
								+ "\t" + Concat(", ", task.AllocatedNodes)
								+ "\t" + String.Format("{0:dd/MM/yyyy}", task.StartTime)
								+ "\t" + String.Format("{0:HH:mm:ss}", task.StartTime)
								+ "\t" + String.Format("{0:dd/MM/yyyy}", task.EndTime)
								+ "\t" + String.Format("{0:HH:mm:ss}", task.EndTime));
							// Flushed after each row, so the file can be read while the job runs.
							this.runningTimesWriter.Flush();
						}
						catch (Exception ex)
						{
							BasicLib.Util.Logger.Warn(classname, ex); // ignore errors
						}
					}
					BasicLib.Util.Logger.Info(classname, string.Format("Task({0})-{1} has been {2} on {3}", task.TaskId, task.Name, e.NewState, Concat(" & ", task.AllocatedNodes)));
				}
			}
			if (e.NewState.Equals(TaskState.Failed) || e.NewState.Equals(TaskState.Canceled))
			{
				if (StringArg != null)
					StringArg(e.NewState + ": " + task.Name);

				// Recorded so that a requeued job restarts at this task's dispatcher or at a
				// fallback before it.
				this.startTask.Add(task.Name);

				BasicLib.Util.Logger.Info(classname, string.Format("Task({0})-{1} has been {2} on {3}", task.TaskId, task.Name, e.NewState, Concat(" & ", task.AllocatedNodes)));
				if(running.Contains(id))
					running.Remove(id);
			}
		}

		/// <summary>
		/// Writes the job-id file when the job starts running; each end state sets its flag, if it
		/// has one, and releases the wait in Start.
		/// </summary>
		void job_OnJobState(object sender, JobStateEventArg e)
		{
			if (e.NewState.Equals(JobState.Running))
			{
				WriteJobFile(e.JobId);
			}

			if (e.NewState.Equals(JobState.Finished))
			{
				jobFinishEvt.Set();
			}
			if (e.NewState.Equals(JobState.Failed))
			{
				jobfailed = true;
				jobFinishEvt.Set();
			}
			if (e.NewState.Equals(JobState.Canceled))
			{
				jobcanceled = true;
				jobFinishEvt.Set();
			}
		} 
		#endregion
	}

	/// <summary>
	/// Thrown by Start when a job fails after the last allowed requeue, then wrapped in a generic
	/// Exception.
	/// </summary>
	public class JobFailedException : System.Exception
	{
		public JobFailedException(String msg)
			: base(msg) {}
	}

	/// <summary>
	/// Thrown by Start after a cancel, then wrapped in a generic Exception.
	/// </summary>
	public class JobCanceledException : System.Exception
	{
		public JobCanceledException(String msg)
			: base(msg) { }
	}
}
