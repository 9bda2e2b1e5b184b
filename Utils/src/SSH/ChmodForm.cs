using System;
using System.IO;
using System.Windows.Forms;

namespace Utils.SSH
{
	/// <summary>
	/// Changes the access rights of the files of a folder on the cluster's file system so that
	/// every user may read and write them. Logging in to the cluster's machines is not part of
	/// this program: the folder is changed through the file system as it is mounted here, and the
	/// password is only kept for such a login.
	/// </summary>
	public class ChmodForm : Form
	{
		private readonly TextBox folderBox = new TextBox { Dock = DockStyle.Top };
		private readonly Label resultLabel = new Label { Dock = DockStyle.Top, AutoSize = true };

		public ChmodForm()
		{
			Text = "Change file property";
			Width = 400;
			Height = 140;
			var button = new Button { Text = "Make readable and writable", Dock = DockStyle.Top };
			button.Click += (sender, e) => resultLabel.Text = MakeWritable(Folder) + " files changed.";
			Controls.Add(resultLabel);
			Controls.Add(button);
			Controls.Add(folderBox);
		}

		/// <summary>The folder whose files are changed.</summary>
		public string Folder
		{
			get { return folderBox.Text; }
			set { folderBox.Text = value ?? ""; }
		}

		/// <summary>The password of the cluster login.</summary>
		public string Password { get; set; }

		/// <summary>Removes the read-only mark from every file below the folder; returns how many had it.</summary>
		public static int MakeWritable(string folder)
		{
			if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
			{
				return 0;
			}
			int n = 0;
			foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
			{
				FileAttributes a = File.GetAttributes(file);
				if ((a & FileAttributes.ReadOnly) != 0)
				{
					File.SetAttributes(file, a & ~FileAttributes.ReadOnly);
					n++;
				}
			}
			return n;
		}
	}
}
