/*
 * Starts the upload server as a separate mono process on a free loopback port, with one user. A
 * main window with one raw file then drives the login form through a polling timer. The first test
 * uploads the result tables and compares the stored copies byte for byte. The second test checks
 * that a wrong password is refused with a message and opens no upload form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using MaxQuant2;
using MaxQuant2.Forms.MaxQb;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Tools > Database upload against the stand-in database server, started on a free loopback
	/// port, with raw files only added to the window's table.
	/// </summary>
	public class DatabaseUploadTests
	{
		[Fact]
		public void UploadPutsTheResultTablesInTheUsersFolder()
		{
			string folder = NewFolder();
			string txt = Directory.CreateDirectory(Path.Combine(folder, "combined", "txt")).FullName;
			File.WriteAllText(Path.Combine(txt, "proteinGroups.txt"), "Protein IDs\tIntensity\r\nP1\t2.5E+07\r\n");
			byte[] bytes = new byte[5000];
			// A fixed seed gives 5000 reproducible random bytes, so the upload is checked on
			// binary content as well as on text.
			new Random(3).NextBytes(bytes);
			File.WriteAllBytes(Path.Combine(txt, "summary.txt"), bytes);
			string store = Path.Combine(folder, "store");
			RunWithServer(store, (form, url) =>
			{
				// Null means the login form closed, that is, the login was accepted.
				Assert.Null(Login(form, url, "alice", "secret"));
				MaxQbUploadForm upload = Application.OpenForms.OfType<MaxQbUploadForm>().Single();
				// The upload form's list must name every file in the txt folder. Both sides are
				// sorted, so the order the form lists them in does not matter.
				Assert.Equal(Directory.GetFiles(txt).OrderBy(f => f), upload.Controls.OfType<ListBox>().Single().Items.Cast<string>().OrderBy(f => f));
				upload.Controls.OfType<Button>().Single().PerformClick();
				upload.Close();
			});
			// The server keeps each user's uploads in a folder named after the user, below the
			// store folder.
			string[] stored = Directory.GetFiles(Path.Combine(store, "alice")).Select(Path.GetFileName).OrderBy(f => f).ToArray();
			Assert.Equal(new[] { "proteinGroups.txt", "summary.txt" }, stored);
			foreach (string name in stored)
			{
				Assert.Equal(File.ReadAllBytes(Path.Combine(txt, name)), File.ReadAllBytes(Path.Combine(store, "alice", name)));
			}
		}

		[Fact]
		public void WrongPasswordIsRefusedAndOpensNoUploadForm()
		{
			RunWithServer(Path.Combine(NewFolder(), "store"), (form, url) =>
			{
				Assert.Equal("Login refused: wrong user name or password.", Login(form, url, "alice", "wrong"));
				Assert.Empty(Application.OpenForms.OfType<MaxQbUploadForm>());
			});
		}

		private static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dbupload" + Path.GetRandomFileName())).FullName;
		}

		/// <summary>
		/// Starts the server with the user alice (password secret), and a main window with a raw file
		/// beside the store folder in its table, and hands both to the action.
		/// </summary>
		private static void RunWithServer(string store, Action<MainForm, string> action)
		{
			// Port 0 makes the system pick a free port. The listener is stopped again at once, so
			// the server process can bind that port.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint) free.LocalEndpoint).Port;
			free.Stop();
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DatabaseServer.exe");
			// The server receives its port, its store folder and the user:password pair as
			// arguments, and standard output is redirected so its first line can be read.
			using (Process server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + store + "\" alice:secret")
				{ UseShellExecute = false, RedirectStandardOutput = true }))
			{
				try
				{
					// Reading this line blocks until the server reports that it is listening, so
					// no login is attempted before the server is up.
					Assert.StartsWith("Listening", server.StandardOutput.ReadLine());
					// The raw file sits in the test folder, beside the store folder.
					string raw = Path.Combine(Path.GetDirectoryName(store), "a.raw");
					File.WriteAllLines(raw, new[] { "S 1 1 0.5", "400.2 1000" });
					using (MainForm form = new MainForm())
					{
						form.Show();
						form.ParameterPanel.AddRawFiles(new[] { raw });
						action(form, "http://127.0.0.1:" + port + "/db");
					}
				}
				finally
				{
					// Killing the server in the finally block stops it even when an assertion in
					// the action fails. The following wait lets the process exit before it is
					// disposed.
					server.Kill();
					server.WaitForExit();
				}
			}
		}

		/// <summary>
		/// Opens Tools > Database upload and logs in. Returns null where the login form closed, else
		/// its message, after cancelling it.
		/// </summary>
		private static string Login(MainForm form, string url, string user, string password)
		{
			string message = null;
			using (Timer timer = new Timer { Interval = 50 })
			{
				// Every 50 ms the tick looks for an open login form. It does nothing until one
				// exists, then stops the timer so that the form is filled only once.
				timer.Tick += (s, e) =>
				{
					MaxQbLoginForm login = Application.OpenForms.OfType<MaxQbLoginForm>().FirstOrDefault();
					if (login == null) return;
					timer.Stop();
					// The text boxes are taken in control order: URL, user name, then password.
					TextBox[] boxes = login.Controls.OfType<TextBox>().ToArray();
					boxes[0].Text = url;
					boxes[1].Text = user;
					boxes[2].Text = password;
					login.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
					if (!login.Ok)
					{
						// After a refused login, the form's last label holds the message, and
						// cancelling then closes the form.
						message = login.Controls.OfType<Label>().Last().Text;
						((Button) login.CancelButton).PerformClick();
					}
				};
				timer.Start();
				ToolStripMenuItem tools = form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Tools");
				tools.ShowDropDown();
				tools.DropDownItems["Database upload"].PerformClick();
			}
			return message;
		}
	}
}
