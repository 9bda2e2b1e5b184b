using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Forms;
using Utils.WinCluster;
using ViewerImpl.Forms;

namespace MaxQuant2
{
	/// <summary>
	/// The main window: hosts the workflow model, shows its parameters, loads and saves the
	/// parameter file, holds the model's tools and runs the stages of an analysis in order.
	/// </summary>
	public class MainForm : Form
	{
		private readonly MaxQuantWorkflowModel model = new MaxQuantWorkflowModel();
		private readonly MainParameterPanel parameterPanel = new MainParameterPanel { Dock = DockStyle.Fill };
		private readonly PerformancePanel performancePanel = new PerformancePanel { Dock = DockStyle.Fill };
		private readonly ExperimentPanel experimentPanel = new ExperimentPanel { Dock = DockStyle.Fill };
		private readonly SocialMediaPanel socialMediaPanel = new SocialMediaPanel { Dock = DockStyle.Left };
		private readonly NumericUpDown threadsUpDown = new NumericUpDown { Minimum = 1, Maximum = 256, Value = 1, Dock = DockStyle.Right };
		private readonly Button startButton = new Button { Text = "Start", Dock = DockStyle.Right };
		private readonly Button stopButton = new Button { Text = "Stop", Dock = DockStyle.Right, Enabled = false };
		private readonly ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
		private readonly CheckBox clusterCheckBox = new CheckBox { Text = "Run on cluster", Name = "runOnCluster", Dock = DockStyle.Right, Width = 110 };
		private readonly ClusterParams clusterParams = new ClusterParams();
		private Thread runThread;
		private WorkDispatcher running;
		private JobHandler jobHandler;

		public MainForm()
		{
			Text = "Proteomics workflow";
			Width = 1100;
			Height = 800;
			model.InitParameters();
			parameterPanel.InitParameters(model);
			parameterPanel.GroupSpecificPanel.GroupsChanged += groups => experimentPanel.SetGroups(groups);

			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem fileMenu = new ToolStripMenuItem("File");
			fileMenu.DropDownItems.Add("Load parameters...", null, (s, e) => AskFile(new OpenFileDialog(), LoadParameterFile));
			fileMenu.DropDownItems.Add("Save parameters...", null, (s, e) => AskFile(new SaveFileDialog(), SaveParameterFile));
			fileMenu.DropDownItems.Add("Exit", null, (s, e) => Close());
			ToolStripMenuItem toolsMenu = new ToolStripMenuItem("Tools");
			model.GetConfigurableToolsMenuItems(toolsMenu, this, clusterParams);
			// The tools read the model's raw files: they follow the table before any tool opens.
			toolsMenu.DropDownOpening += (s, e) => TakeRawFiles();
			toolsMenu.DropDownItems.Add("Viewer", null, (s, e) => OpenViewer());
			menu.Items.Add(fileMenu);
			menu.Items.Add(toolsMenu);

			TabControl tabs = new TabControl { Dock = DockStyle.Fill };
			tabs.TabPages.Add(Page("Parameters", parameterPanel));
			tabs.TabPages.Add(Page("QC settings", experimentPanel));
			tabs.TabPages.Add(Page("Performance", performancePanel));
			tabs.TabPages.Add(Page("Cluster", ClusterPanel()));
			if (model.HasLibraryBrowser)
			{
				Control browser = model.GetLibraryBrowser();
				browser.Dock = DockStyle.Fill;
				tabs.TabPages.Add(Page("Library", browser));
			}

			Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 30 };
			bottom.Controls.Add(socialMediaPanel);
			bottom.Controls.Add(new Label { Text = "Threads", Dock = DockStyle.Right, Width = 55, TextAlign = System.Drawing.ContentAlignment.MiddleRight });
			bottom.Controls.Add(threadsUpDown);
			bottom.Controls.Add(startButton);
			bottom.Controls.Add(stopButton);
			bottom.Controls.Add(clusterCheckBox);
			startButton.Click += (s, e) => StartRun((int)threadsUpDown.Value);
			stopButton.Click += (s, e) => StopRun();
			// Closing the window during a run stops it as Stop does, and the Performance tab's poll,
			// whose thread would else keep the program running.
			FormClosed += (s, e) =>
			{
				if (runThread != null && runThread.IsAlive) StopRun();
				performancePanel.Stop();
			};
			StatusStrip status = new StatusStrip();
			status.Items.Add(statusLabel);

			Controls.Add(tabs);
			Controls.Add(bottom);
			Controls.Add(status);
			Controls.Add(menu);
			MainMenuStrip = menu;
		}

		public MaxQuantWorkflowModel Model
		{
			get { return model; }
		}

		public MainParameterPanel ParameterPanel
		{
			get { return parameterPanel; }
		}

		public ExperimentPanel ExperimentPanel
		{
			get { return experimentPanel; }
		}

		private static TabPage Page(string title, Control control)
		{
			TabPage page = new TabPage(title);
			page.Controls.Add(control);
			return page;
		}

		/// <summary>
		/// The cluster settings that a run on the cluster and the tools use: the scheduler's head
		/// node, the user name and the password.
		/// </summary>
		private Control ClusterPanel()
		{
			TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
			string[] names = { "Head node", "User name", "Password" };
			Action<string>[] setters = { v => clusterParams.Cluster = v, v => clusterParams.Username = v, v => clusterParams.Password = v };
			for (int i = 0; i < names.Length; i++)
			{
				Action<string> set = setters[i];
				TextBox box = new TextBox { Name = names[i], Width = 250, UseSystemPasswordChar = i == 2 };
				box.TextChanged += (s, e) => set(box.Text);
				panel.Controls.Add(new Label { Text = names[i], AutoSize = true, Anchor = AnchorStyles.Left }, 0, i);
				panel.Controls.Add(box, 1, i);
			}
			return panel;
		}

		private static void AskFile(FileDialog dialog, Action<string> action)
		{
			dialog.Filter = "Parameter file (*.xml)|*.xml|All files (*.*)|*.*";
			if (dialog.ShowDialog() == DialogResult.OK) action(dialog.FileName);
		}

		/// <summary>
		/// Reads the parameter file into the model and shows its settings and raw files.
		/// </summary>
		public void LoadParameterFile(string file)
		{
			model.ReadParameterFile(file);
			parameterPanel.ClearRawFileTable();
			BasicParams p = model.BasicParams;
			if (p.FilePaths != null && p.FilePaths.Length > 0)
			{
				parameterPanel.AddRawFiles(p.FilePaths, p.Experiments, p.Fractions, p.ParamGroupIndices ?? new int[p.FilePaths.Length]);
			}
			model.SetParametersInGui(parameterPanel.Parameters);
			for (int i = 0; i < GroupCount(p.ParamGroupIndices); i++)
			{
				model.SetGroupParamsInGui(i, parameterPanel.GroupSpecificPanel.GetParameters(i));
			}
			foreach (ExperimentSetting setting in ((MaxQuantParams)p).qcSettings ?? new ExperimentSetting[0])
			{
				if (setting != null && setting.groupIndex < 10) experimentPanel.SetSettings(setting.groupIndex + 1, setting);
			}
		}

		private static int GroupCount(int[] groupIndices)
		{
			return groupIndices == null || groupIndices.Length == 0 ? 0 : groupIndices.Max() + 1;
		}

		/// <summary>
		/// Takes the settings and raw files from the window into the model and writes them.
		/// </summary>
		public void SaveParameterFile(string file)
		{
			TakeParameters();
			model.WriteParameterFile(file);
		}

		/// <summary>
		/// Takes the raw files of the window's table, their groups, experiments and fractions,
		/// into the model. Returns the groups.
		/// </summary>
		private int[] TakeRawFiles()
		{
			parameterPanel.ReadTable(out string[] files, out int[] groups, out string[] experiments, out short[] fractions, this);
			BasicParams p = model.BasicParams;
			p.FilePaths = files;
			p.ParamGroupIndices = groups;
			p.Experiments = experiments;
			p.Fractions = fractions;
			return groups;
		}

		private void TakeParameters()
		{
			int[] groups = TakeRawFiles();
			model.UpdateParameters(parameterPanel.Parameters);
			BasicGroupParams[] groupParams = new BasicGroupParams[GroupCount(groups)];
			for (int i = 0; i < groupParams.Length; i++)
			{
				groupParams[i] = model.GetGroupParams(parameterPanel.GroupSpecificPanel.GetParameters(i));
			}
			model.SetGroupParams(groupParams);
			// The QC settings of each raw file are those of its group; the panel holds groups 0 to 9.
			((MaxQuantParams)model.BasicParams).qcSettings = groups.Select(g => g >= 10 ? null : new ExperimentSetting { groupIndex = g,
				QcTemplate = experimentPanel.GetQcTemplate(g + 1), preparation = experimentPanel.GetPreparation(g + 1), labeling = experimentPanel.GetLabeling(g + 1),
				columnlength = experimentPanel.GetColumnLength(g + 1), beadsize = experimentPanel.GetBeadsize(g + 1), startWith = experimentPanel.GetStartWith(g + 1) }).ToArray();
		}

		/// <summary>
		/// Writes the parameter file beside the raw files and runs the stages of GetAllJobs one
		/// after another on a thread of its own, each on the given number of threads, or, with
		/// "Run on cluster" chosen, submits them in their order as one cluster job. Returns the
		/// stages.
		/// </summary>
		public IList<WorkDispatcher> StartRun(int threads)
		{
			TakeParameters();
			string file = model.BasicParams.CalcBaseFilename();
			if (file == null)
			{
				MessageBox.Show("Please load raw files first.");
				return null;
			}
			Directory.CreateDirectory(model.BasicParams.ProcessFolder);
			model.WriteParameterFile(file);
			model.RunOnCluster = performancePanel.runOnCluster = clusterCheckBox.Checked;
			List<WorkDispatcher> jobs = model.GetAllJobs(threads, file);
			performancePanel.ProcFolder = model.BasicParams.ProcessFolder;
			performancePanel.Start();
			parameterPanel.Disable();
			experimentPanel.Disable();
			startButton.Enabled = false;
			stopButton.Enabled = true;
			runThread = new Thread(() => RunJobs(jobs)) { IsBackground = true };
			runThread.Start();
			return jobs;
		}

		/// <summary>
		/// Returns when the run that StartRun began has ended.
		/// </summary>
		public void WaitForRun()
		{
			runThread?.Join();
		}

		private void RunJobs(IList<WorkDispatcher> jobs)
		{
			string message = "Done";
			try
			{
				if (model.RunOnCluster)
				{
					jobHandler = new JobHandler(clusterParams, model.BasicParams.ProcessFolder) { StringArg = Report };
					jobHandler.Start("Run " + Path.GetFileName(model.BasicParams.BaseFolder), jobs);
				}
				for (int i = 0; i < jobs.Count && !model.RunOnCluster; i++)
				{
					running = jobs[i];
					Report((i + 1) + "/" + jobs.Count + ": " + jobs[i].GetMessagePrefix());
					jobs[i].Start();
				}
			}
			catch (Exception e)
			{
				message = "Failed: " + e.GetBaseException().Message;
				Logger.Warn("MainForm", e);
			}
			running = null;
			jobHandler = null;
			Report(message);
			BeginInvokeIfAlive(() =>
			{
				performancePanel.Stop();
				parameterPanel.Enable();
				experimentPanel.Enable();
				startButton.Enabled = true;
				stopButton.Enabled = false;
			});
		}

		private void StopRun()
		{
			jobHandler?.Abort();
			runThread?.Abort();
			running?.Abort();
			performancePanel.KillProcesses();
			Report("Stopped");
		}

		private void Report(string text)
		{
			BeginInvokeIfAlive(() => statusLabel.Text = text);
		}

		private void BeginInvokeIfAlive(Action action)
		{
			if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
		}

		/// <summary>
		/// Opens the viewer on the raw files of the raw-file table: its panel on the left, and the
		/// result tables on the right and the MS/MS viewer in its tab, both made by the viewer model.
		/// </summary>
		public ViewerMainPanel OpenViewer()
		{
			Form form = new Form { Text = "Viewer", Width = 1400, Height = 800 };
			SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 850 };
			ViewerMainPanel viewer = new ViewerMainPanel { Dock = DockStyle.Fill };
			split.Panel1.Controls.Add(viewer);
			IViewerModel viewerModel = new ShotgunViewerModel();
			viewer.ViewerRightSide = viewerModel.CreateRightSide(split.Panel2);
			viewer.ViewerRightSide.ViewerMainPanel = viewer;
			viewer.Ms2SpectrumViewer = viewerModel.CreateMs2Viewer(viewer.Ms2TabPage);
			viewer.Ms2SpectrumViewer.ViewerMainPanel = viewer;
			form.Controls.Add(split);
			form.Show(this);
			viewer.LoadRawFiles(parameterPanel.GetFilenames());
			return viewer;
		}
	}
}
