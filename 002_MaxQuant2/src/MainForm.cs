using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Forms;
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
		private readonly NumericUpDown threadsUpDown = new NumericUpDown { Minimum = 1, Maximum = 256, Value = 1, Dock = DockStyle.Right };
		private readonly Button startButton = new Button { Text = "Start", Dock = DockStyle.Right };
		private readonly Button stopButton = new Button { Text = "Stop", Dock = DockStyle.Right, Enabled = false };
		private readonly ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
		private Thread runThread;
		private WorkDispatcher running;

		public MainForm()
		{
			Text = "Proteomics workflow";
			Width = 1100;
			Height = 800;
			model.InitParameters();
			parameterPanel.InitParameters(model);

			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem fileMenu = new ToolStripMenuItem("File");
			fileMenu.DropDownItems.Add("Load parameters...", null, (s, e) => AskFile(new OpenFileDialog(), LoadParameterFile));
			fileMenu.DropDownItems.Add("Save parameters...", null, (s, e) => AskFile(new SaveFileDialog(), SaveParameterFile));
			fileMenu.DropDownItems.Add("Exit", null, (s, e) => Close());
			ToolStripMenuItem toolsMenu = new ToolStripMenuItem("Tools");
			model.GetConfigurableToolsMenuItems(toolsMenu, this, null);
			toolsMenu.DropDownItems.Add("Viewer", null, (s, e) => OpenViewer());
			menu.Items.Add(fileMenu);
			menu.Items.Add(toolsMenu);

			TabControl tabs = new TabControl { Dock = DockStyle.Fill };
			tabs.TabPages.Add(Page("Parameters", parameterPanel));
			tabs.TabPages.Add(Page("Performance", performancePanel));
			if (model.HasLibraryBrowser)
			{
				Control browser = model.GetLibraryBrowser();
				browser.Dock = DockStyle.Fill;
				tabs.TabPages.Add(Page("Library", browser));
			}

			Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 30 };
			bottom.Controls.Add(new Label { Text = "Threads", Dock = DockStyle.Right, Width = 55, TextAlign = System.Drawing.ContentAlignment.MiddleRight });
			bottom.Controls.Add(threadsUpDown);
			bottom.Controls.Add(startButton);
			bottom.Controls.Add(stopButton);
			startButton.Click += (s, e) => StartRun((int)threadsUpDown.Value);
			stopButton.Click += (s, e) => StopRun();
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

		private static TabPage Page(string title, Control control)
		{
			TabPage page = new TabPage(title);
			page.Controls.Add(control);
			return page;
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
		}

		private static int GroupCount(int[] groupIndices)
		{
			return groupIndices == null || groupIndices.Length == 0 ? 1 : groupIndices.Max() + 1;
		}

		/// <summary>
		/// Takes the settings and raw files from the window into the model and writes them.
		/// </summary>
		public void SaveParameterFile(string file)
		{
			TakeParameters();
			model.WriteParameterFile(file);
		}

		private void TakeParameters()
		{
			parameterPanel.ReadTable(out string[] files, out int[] groups, out string[] experiments, out short[] fractions, this);
			BasicParams p = model.BasicParams;
			p.FilePaths = files;
			p.ParamGroupIndices = groups;
			p.Experiments = experiments;
			p.Fractions = fractions;
			model.UpdateParameters(parameterPanel.Parameters);
			BasicGroupParams[] groupParams = new BasicGroupParams[GroupCount(groups)];
			for (int i = 0; i < groupParams.Length; i++)
			{
				groupParams[i] = model.GetGroupParams(parameterPanel.GroupSpecificPanel.GetParameters(i));
			}
			model.SetGroupParams(groupParams);
		}

		/// <summary>
		/// Writes the parameter file beside the raw files and runs the stages of GetAllJobs one
		/// after another on a thread of its own, each on the given number of threads. Returns the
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
			List<WorkDispatcher> jobs = model.GetAllJobs(threads, file);
			performancePanel.ProcFolder = model.BasicParams.ProcessFolder;
			performancePanel.Start();
			parameterPanel.Disable();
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
				for (int i = 0; i < jobs.Count; i++)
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
			Report(message);
			BeginInvokeIfAlive(() =>
			{
				performancePanel.Stop();
				parameterPanel.Enable();
				startButton.Enabled = true;
				stopButton.Enabled = false;
			});
		}

		private void StopRun()
		{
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
