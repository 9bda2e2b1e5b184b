/*
 * Runs a small one-file search from the main window with the cluster option on and localhost as
 * head node. It then checks that each stage's first task finished as a process of its own, typed
 * as Cluster, and that the run still found the first protein's peptides and its protein group.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MaxQuant2;
using MaxQuant2.Basic;
using Xunit;

namespace Tests
{
	public class ClusterRunTests
	{
		[Fact]
		public void RunOnTheClusterRunsEveryStageAsTaskProcesses()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "clusterrun" + Path.GetRandomFileName())).FullName;
			MainWindowTests.WriteRun(folder);
			// WriteRun's default name run0 matches the run0.raw path that WriteParameters gives
			// its single file, and the one empty label set makes the run unlabelled.
			string parFile = MainWindowTests.WriteParameters(folder, 1, new[] { new string[0] });
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				form.Controls.Find("Head node", true)[0].Text = "localhost";
				form.Controls.Find("User name", true)[0].Text = "user";
				((CheckBox) form.Controls.Find("runOnCluster", true)[0]).Checked = true;
				var stages = form.StartRun(1);
				form.WaitForRun();
				// Each finished-file name is built from the stage's trimmed message prefix plus "
				// 0", with every character that is invalid in a file name turned into an
				// underscore.
				string proc = Path.Combine(folder, "combined", "proc");
				// Each stage's first task has run as a process of its own on the cluster.
				Assert.All(stages, s => Assert.Contains("Type\tCluster", File.ReadAllLines(Path.Combine(proc, string.Join("_", (s.GetMessagePrefix().Trim() + " 0").Split(Path.GetInvalidFileNameChars())) + ".finished.txt"))));
			}
			string[] peptides = File.ReadAllLines(Path.Combine(folder, "combined", "txt", "peptides.txt")).Skip(1).Select(l => l.Split('\t')[0]).ToArray();
			// The first argument is the set of peptides found, so each of the four tryptic
			// peptides of P1 must be in it, while further peptides may appear too.
			Assert.Subset(new HashSet<string>(peptides), new HashSet<string> { "DLGEEHFK", "HPEYAVSVLLR", "LVNELTEFAK", "YLYEIAR" });
			Assert.Contains(File.ReadAllLines(Path.Combine(folder, "combined", "txt", "proteinGroups.txt")), l => l.StartsWith("sp|P1|PROT1\t"));
		}
	}
}
