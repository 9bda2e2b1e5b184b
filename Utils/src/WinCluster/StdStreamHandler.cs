/*
 * Gathers the task output written as .out and .err files in a folder into that folder's stdout.txt
 * and stderr.txt, and echoes it to the console. Run polls every 10 s, and ReadFile reads only the
 * text added since the byte position stored for each file. A base name is dropped once a
 * .finished.txt or .error.txt marker exists beside it, after DeleteFiles reads and deletes its
 * remaining files. RunExternal starts StreamHandler.exe from the executable folder on a folder
 * path, and JobHandler launches the relay through it.
 */
using System;
using System.Collections.Generic;
using BasicLib.Util;
using System.IO;
using System.Diagnostics;

namespace Utils.WinCluster
{
	public class StdStreamHandler
	{
		public StdStreamHandler(String path)
		{
			this.path = path;

			// Append mode keeps text from earlier runs, and FileShare.ReadWrite lets others open
			// these files while the writers hold them.
			this.stdout = new StreamWriter(new FileStream(System.IO.Path.Combine(path, "stdout.txt"), mode, FileAccess.Write, FileShare.ReadWrite));
			this.stderr = new StreamWriter(new FileStream(System.IO.Path.Combine(path, "stderr.txt"), mode, FileAccess.Write, FileShare.ReadWrite));

			Console.Out.WriteLine("Path: " + path);
			Console.WriteLine(StringUtils.Concat("\n", System.IO.Directory.GetFiles(path, "*.started.txt")));
			Console.WriteLine(StringUtils.Concat("\n", System.IO.Directory.GetFiles(path, "*.finished.txt")));
			Console.WriteLine(StringUtils.Concat("\n", System.IO.Directory.GetFiles(path, "*.error.txt")));
		}

		#region objects

		const FileMode mode = FileMode.Append;
		readonly String path;
		readonly StreamWriter stdout;
		readonly StreamWriter stderr;
		/// <summary>
		/// Base names (paths without extension) still being followed; Run replaces this list with
		/// the kept entries on each poll.
		/// </summary>
		List<String> files = new List<String>();
		/// <summary>
		/// filenames and positions are parallel lists: positions[i] is the byte offset already read
		/// in filenames[i].
		/// </summary>
		readonly List<String> filenames = new List<String>();
		readonly List<long> positions = new List<long>();

		#endregion // objects

		[System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
		public void Run()
		{
			// Never returns, so the calling thread stays in this loop.
			while (true)
			{
				foreach (var filename in System.IO.Directory.GetFiles(path, "*.out"))
					this.ReadFile(filename);

				foreach (var filename in System.IO.Directory.GetFiles(path, "*.err"))
					this.ReadFile(filename);

				var fin = new List<int>();
				// fin keeps the indices of base names with no marker yet; base names with a marker
				// get a final read and have their files deleted instead.
				for (var i = 0; i < files.Count; i++)
				{
					if (!System.IO.File.Exists(files[i] + ".finished.txt") && !System.IO.File.Exists(files[i] + ".error.txt"))
						fin.Add(i);
					else
						this.DeleteFiles(files[i]);
				}
				lock (files)
					files = new List<string>(ArrayUtils.SubArray(files, fin));
				System.Threading.Thread.Sleep(10000); // sleep for 10s
			}
		}

		/// <summary>
		/// Files with other extensions are ignored. Example: the first poll of a 120-byte file
		/// reads bytes 0 to 119 and stores 120; once the file has grown to 200 bytes, the next poll
		/// reads only the last 80.
		/// </summary>
		private void ReadFile(String filename)
		{
			StreamWriter sw;
			TextWriter writer;
			if (filename.EndsWith(".out"))
			{
				sw = this.stdout;
				writer = System.Console.Out;
			}
			else if (filename.EndsWith(".err"))
			{
				sw = this.stderr;
				writer = System.Console.Error;
			}
			else
			{
				return;
			}

			if (!this.filenames.Contains(filename))
			{
				this.filenames.Add(filename);
				this.positions.Add(0);
				// The base name drops the extension, so task1.out becomes task1, the name the
				// marker files are looked up by.
				var name = filename.Replace(System.IO.Path.GetExtension(filename), "");
				if (!this.files.Contains(name))
				{
					this.files.Add(name);
				}
			}

			try
			{
				var index = this.filenames.IndexOf(filename);
				// ReadWrite sharing lets the task keep writing while this reads.
				System.IO.Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				var reader = new StreamReader(stream);

				var start = this.positions[index];
				// The position is taken after reading, so the next poll starts where this read
				// ended.
				reader.BaseStream.Seek(start, SeekOrigin.Begin);
				var text = reader.ReadToEnd();
				this.positions[index] = stream.Position;
				stream.Dispose();

				if (!string.IsNullOrEmpty(text))
				{
					sw.WriteLine(text);
					sw.Flush();
					writer.WriteLine(text);
				}
			}
			catch (System.IO.FileNotFoundException)
			{
				// The file is gone; there is nothing left to read.
				return;
			}
		}

		/// <summary>
		/// Reads any last text before deleting, so output written just before the marker is not
		/// lost. On any error it waits 5 s and calls itself again, with no limit on retries.
		/// </summary>
		private void DeleteFiles(String filename)
		{
			try
			{
				var outfile = filename + ".out";
				if (System.IO.File.Exists(outfile))
				{
					ReadFile(outfile);
					FileUtils.DeleteFile(outfile);
				}
				outfile = filename + ".err";
				if (System.IO.File.Exists(outfile))
				{
					ReadFile(outfile);
					FileUtils.DeleteFile(outfile);
				}
			}
			catch (Exception)
			{
				System.Threading.Thread.Sleep(5000);
				this.DeleteFiles(filename);
			}
		}

		#region static methods

		public static Process RunExternal(String path)
		{
			try
			{
				var fileName = System.IO.Path.Combine(FileUtils.executablePath, "StreamHandler.exe");
				// Quoted so that a path with spaces reaches the program as one argument.
				var args = "\"" + path + "\"";

				var info = new System.Diagnostics.ProcessStartInfo(fileName, args) { WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
				Process p = new Process() { StartInfo = info };
				// info is the object the Process holds, so these settings still apply at Start;
				// UseShellExecute must be false for the streams to be redirected.
				info.CreateNoWindow = true;
				info.UseShellExecute = false;

				info.RedirectStandardError = true;
				info.RedirectStandardOutput = true;
				p.OutputDataReceived += new DataReceivedEventHandler(StreamHandler.OutputHandler);
				p.ErrorDataReceived += new DataReceivedEventHandler(StreamHandler.ErrorHandler);
				p.Start();
				// Asynchronous reading must be started for the DataReceived handlers to receive
				// any lines.
				if(info.RedirectStandardOutput)
					p.BeginOutputReadLine();
				if(info.RedirectStandardError)
					p.BeginErrorReadLine();

				return p;
			}
			catch (Exception e)
			{
				// On failure the error is shown in a message box and null is returned, so
				// JobHandler then runs without a relay process.
				System.Windows.Forms.MessageBox.Show(e.Message);
			}
			return null;
		}

		#endregion // static methods
	}
}
