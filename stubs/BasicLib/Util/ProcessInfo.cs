// Stand-in for BasicLib.Util.ProcessInfo of the maker's library, which can't be had: what one
// marker file of a task (written by Utils.StreamHandler: name.started.txt, name.finished.txt or
// name.error.txt) tells about the task.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Utils;

namespace BasicLib.Util
{
	public class ProcessInfo
	{
		public ProcessInfo(string file)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (string line in File.ReadAllLines(file))
			{
				int tab = line.IndexOf('\t');
				if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
			}
			string name = Path.GetFileName(file);
			UniqueIdentifier = name.Substring(0, name.LastIndexOf('.', name.Length - 5));
			string basePath = Path.Combine(Path.GetDirectoryName(file), UniqueIdentifier);
			Stdout = basePath + ".out";
			Stderr = basePath + ".err";
			Finished = name.EndsWith(".finished.txt");
			Error = name.EndsWith(".error.txt");
			Id = Get(values, "Job");
			Machine = Get(values, "Processor");
			string[] command = Get(values, "Command").Split(new[] { '\t' }, 2);
			Title = command[0];
			Description = command.Length > 1 ? command[1] : "";
			Type = (WorkType) Enum.Parse(typeof(WorkType), Get(values, "Type"));
			StartTime = DateTime.Parse(Get(values, "Start"), CultureInfo.InvariantCulture);
			DateTime end = values.ContainsKey("End") ? DateTime.Parse(values["End"], CultureInfo.InvariantCulture) : DateTime.Now;
			RunningTime = end - StartTime;
			ErrorMessage = values.ContainsKey("Error") ? values["Error"] : null;
		}

		/// <summary>
		/// The marker file's name without ".started.txt", ".finished.txt" or ".error.txt".
		/// </summary>
		public string UniqueIdentifier { get; }
		public string Id { get; }
		public string Machine { get; }
		public WorkType Type { get; }
		public DateTime StartTime { get; }
		public TimeSpan RunningTime { get; }
		public bool Finished { get; }
		public bool Error { get; }
		public string Title { get; }
		public string Description { get; }
		public string ErrorMessage { get; }
		public string Stdout { get; }
		public string Stderr { get; }

		private static string Get(Dictionary<string, string> values, string key)
		{
			return values.ContainsKey(key) ? values[key] : "";
		}
	}
}
