using System.IO;
using MaxQuant2;
using MaxQuant2.Basic;
using Xunit;

namespace Tests
{
	public class MainWindowTests
	{
		[Fact]
		public void LoadingParameterFileFillsTheWindow()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mainwindow" + Path.GetRandomFileName())).FullName;
			string[] files = { Path.Combine(folder, "a.mstxt"), Path.Combine(folder, "b.mstxt") };
			MaxQuantWorkflowModel model = new MaxQuantWorkflowModel();
			model.BasicParams.FilePaths = files;
			model.BasicParams.Experiments = new[] { "x", "y" };
			model.BasicParams.Fractions = new short[] { 1, 2 };
			model.BasicParams.ParamGroupIndices = new[] { 0, 0 };
			string parFile = Path.Combine(folder, "par.xml");
			model.WriteParameterFile(parFile);
			using (MainForm form = new MainForm())
			{
				form.LoadParameterFile(parFile);
				Assert.Equal(files, form.ParameterPanel.GetFilenames());
			}
		}
	}
}
