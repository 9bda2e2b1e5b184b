/*
 * Opens each tool from the main window's Tools menu and works its controls as a user would.
 * OpenTool clicks the menu entry and returns the window it opened, and AllControls searches nested
 * controls. WriteRun gives the raw file tools a small text run. Tools that finish with a message
 * box get a timer that closes it, while a loop pumps window messages until the start button is
 * enabled again. The outputs are then checked, including the binary layout of the .mrf files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BasicLib.Forms.Table;
using BasicLib.Util;
using MaxQuant2;
using MaxQuant2.Forms;
using MsLib.Data;
using MsLib.Fragment;
using Rawfiles;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The tools of the main window's Tools menu, each opened and run as a user does.
	/// </summary>
	public class ToolsTests
	{
		private static T OpenTool<T>(MainForm main, string text) where T : Form
		{
			// The menu entry text must match exactly, including the trailing dots.
			ToolStripMenuItem tools = main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Tools");
			tools.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
			// Throws unless exactly one visible window of type T is open after the click.
			return Application.OpenForms.OfType<T>().Single(f => f.Visible);
		}

		private static IEnumerable<Control> AllControls(Control c)
		{
			// Depth-first: each control comes before its children.
			foreach (Control x in c.Controls)
			{
				yield return x;
				foreach (Control y in AllControls(x)) yield return y;
			}
		}

		/// <summary>
		/// The folder gets random letters in its name and is never removed.
		/// </summary>
		private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tools" + Path.GetRandomFileName())).FullName;

		/// <summary>
		/// Two cycles of an MS1 scan and MS/MS scans at 500.3 and 600.4 m/z.
		/// </summary>
		private static string WriteRun(string folder)
		{
			string path = Path.Combine(folder, "run.raw");
			// Scans 1 and 4 are MS1. The others are MS/MS of 500.3 or 600.4, taken in turn. Scans
			// 5 and 6 have one peak each. The fourth field of each header becomes the scan time
			// checked later.
			File.WriteAllLines(path, new[] {
				"S 1 1 0.5", "400.2 1000", "500.3 300", "S 2 2 0.52 500.3 2", "120.1 50", "500.3 90", "S 3 2 0.54 600.4 2", "130.1 60", "600.4 70",
				"S 4 1 0.6", "400.2 2000", "S 5 2 0.62 500.3 2", "140.1 40", "S 6 2 0.64 600.4 2", "150.1 30" });
			return path;
		}

		[Fact]
		public void ElementsListsMonoisotopicMasses()
		{
			using (MainForm main = new MainForm())
			{
				main.Show();
				ElementsForm form = OpenTool<ElementsForm>(main, "Elements...");
				ITableModel table = AllControls(form).OfType<TableView>().Single().TableModel;
				// Finds the single row with the symbol. The cast needs the mass to be stored as a
				// double.
				Func<string, double> mass = symbol => (double)table.GetEntry(Enumerable.Range(0, table.RowCount)
					.Single(i => (string)table.GetEntry(i, table.GetColumnIndex("Symbol")) == symbol), table.GetColumnIndex("Monoisotopic mass"));
				// Exact equality, so the table must hold exactly these figures.
				Assert.Equal(12.0, mass("C"));
				Assert.Equal(1.007825, mass("H"));
				Assert.Equal(15.994915, mass("O"));
			}
		}

		[Fact]
		public void ElementalCompositionExplainsProtonatedMolecules()
		{
			using (MainForm main = new MainForm())
			{
				main.Show();
				ElementalCompositionForm form = OpenTool<ElementalCompositionForm>(main, "Elemental composition...");
				ListBox results = AllControls(form).OfType<ListBox>().Single();
				// Setting Mass refills the list at once. 181.070664 - 1.007276 = 180.063388, the
				// mass of C6H12O6, so results show the neutral molecule of the protonated ion.
				form.Mass = 181.070664;
				Assert.StartsWith("6C 12H 6O ", (string)results.Items[0]);
				form.Mass = 195.087652;
				Assert.StartsWith("8C 10H 4N 2O ", (string)results.Items[0]);
				form.Mass = 0;
				Assert.Empty(results.Items);
			}
		}

		[Fact]
		public void Ms15WritesOneFilePerPrecursorWindow()
		{
			string folder = NewFolder();
			string run = WriteRun(folder);
			string outFolder = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
			using (MainForm main = new MainForm())
			{
				main.Show();
				Ms15Form form = OpenTool<Ms15Form>(main, "MS1.5...");
				// Only the form's direct text boxes, taken in control order: input file first,
				// output folder second.
				TextBox[] boxes = form.Controls.OfType<TextBox>().ToArray();
				boxes[0].Text = run;
				boxes[1].Text = outFolder;
				form.Controls.OfType<Button>().Single(b => b.Text == "Start").PerformClick();
				// The run ends within the click, since the label reads "Done." straight after it.
				Assert.Equal("Done.", form.Controls.OfType<Label>().Last().Text);
			}
			// One file per precursor window, 500.3 and 600.4.
			Assert.Equal(new[] { "run0.mrf", "run1.mrf" }, Directory.GetFiles(outFolder).Select(Path.GetFileName).OrderBy(x => x));
			// Each file holds a low and a high energy spectrum per scan of its window; the high one
			// keeps the fragments of that scan.
			for (int i = 0; i < 2; i++)
			{
				using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(outFolder, "run" + i + ".mrf"))))
				{
					// The first Int64 points to an index: a Single, then the offset of every
					// spectrum. 4 offsets means 2 scans per window, each with a low and a high
					// spectrum.
					reader.BaseStream.Seek(reader.ReadInt64(), SeekOrigin.Begin);
					reader.ReadSingle();
					long[] filePos = FileUtils.ReadInt64Array(reader);
					Assert.Equal(4, filePos.Length);
					reader.BaseStream.Seek(filePos[1], SeekOrigin.Begin);
					Assert.Equal(2, reader.ReadInt32());
					// Offset 1 is the first scan's high spectrum. It holds 2 peaks, the first at
					// 120.1 for scan 2 or 130.1 for scan 3.
					Assert.Equal(i == 0 ? 120.1 : 130.1, reader.ReadDouble());
				}
			}
		}

		[Fact]
		public void SixFrameTranslationKeepsTheStretchesThatRunToTheEnds()
		{
			string folder = NewFolder();
			string input = Path.Combine(folder, "dna.fasta"), output = Path.Combine(folder, "dna.out.fasta");
			// Forward and reverse frame 0 hold no stop, so their stretches reach the ends of the sequence.
			File.WriteAllLines(input, new[] { ">chr1 test", "ATGAAATTTGGG" });
			using (MainForm main = new MainForm())
			{
				main.Show();
				SixFrameTranslationForm form = OpenTool<SixFrameTranslationForm>(main, "Six-frame translation...");
				form.Controls.Find("inputFileTextBox", true)[0].Text = input;
				form.Controls.Find("outputFileTextBox", true)[0].Text = output;
				((NumericUpDown)form.Controls.Find("minLengthNumericUpDown", true)[0]).Value = 4;
				AllControls(form).OfType<Button>().Single(b => b.Text == "Start").PerformClick();
			}
			// Only sequence lines are compared, not headers.
			Assert.Equal(new[] { "MKFG", "PKFH" }, File.ReadAllLines(output).Where(l => !l.StartsWith(">")));
		}

		[Fact]
		public void UniprotSequenceExtractorListsTheSpeciesAndKeepsTheRecordsWritten()
		{
			string folder = NewFolder();
			// The species file sits beside the executable and is shared with the program. It is
			// deleted before the test and again in finally.
			string species = Path.Combine(FileUtils.executablePath, "conf", "spSpecies.txt");
			File.Delete(species);
			string sp = Path.Combine(folder, "sp.fasta"), tr = Path.Combine(folder, "tr.fasta");
			// Swiss-Prot holds one human and one mouse record, so the species table gets 2 rows.
			// TrEMBL holds one human record.
			File.WriteAllLines(sp, new[] { ">sp|P1|A_HUMAN A OS=Homo sapiens GN=A PE=1", "MKA", ">sp|P2|B_MOUSE B OS=Mus musculus GN=B PE=1", "MKB" });
			File.WriteAllLines(tr, new[] { ">tr|Q1|Q1_HUMAN Q OS=Homo sapiens GN=Q PE=4", "MKQ" });
			try
			{
				using (MainForm main = new MainForm())
				{
					main.Show();
					UniprotSequenceExtractionForm form = OpenTool<UniprotSequenceExtractionForm>(main, "Uniprot sequence extractor...");
					Func<string, Control> control = name => form.Controls.Find(name, true)[0];
					control("spTextBox").Text = sp;
					control("trTextBox").Text = control("spliceTextBox").Text = tr;
					control("outputFolderTextBox").Text = folder;
					TableView view = (TableView)control("tableView1");
					// Each task ends in a message box, which is closed as a user would.
					Timer closer = new Timer { Interval = 100 };
					closer.Tick += (s, e) =>
					{
						foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList()) f.Close();
					};
					closer.Start();
					// Clicks, then pumps messages until the button is enabled again or 60 seconds
					// pass. A timeout fails nothing by itself, so the following assertions must
					// catch it.
					Action<string> run = name =>
					{
						((Button)control(name)).PerformClick();
						DateTime end = DateTime.Now.AddSeconds(60);
						while (!control(name).Enabled && DateTime.Now < end)
						{
							Application.DoEvents();
							System.Threading.Thread.Sleep(20);
						}
					};
					// With no species file yet, the update fills the table.
					run("updateSpeciesButton");
					Assert.Equal(2, view.RowCount);
					// An output folder or a TrEMBL file that is gone stops the run, the latter after the
					// Swiss-Prot records, which are kept; the form can be used again.
					view.SetSelectedRowsAndMove(new[] { 0 });
					control("outputFolderTextBox").Text = Path.Combine(folder, "gone");
					run("startButton");
					Assert.True(control("startButton").Enabled);
					control("outputFolderTextBox").Text = folder;
					control("trTextBox").Text = Path.Combine(folder, "gone.fasta");
					run("startButton");
					Assert.True(control("startButton").Enabled);
					// So does an update, which leaves the table as it was.
					run("updateSpeciesButton");
					closer.Stop();
					Assert.True(control("updateSpeciesButton").Enabled);
					Assert.Equal(2, view.RowCount);
					// The tool's window stays open after the main window; closed, it leaves no table behind.
					form.Dispose();
				}
				// Only one file starting with "Uniprot." may exist. It holds a pattern line and
				// the human Swiss-Prot record written before the TrEMBL file turned out to be
				// gone.
				Assert.Equal(new[] { "#>.*\\|(.*)\\|", ">sp|P1|A_HUMAN A OS=Homo sapiens GN=A PE=1", "MKA" },
					File.ReadAllLines(Directory.GetFiles(folder, "Uniprot.*").Single()));
			}
			finally
			{
				File.Delete(species);
			}
		}

		[Fact]
		public void ConvertRawFilesWritesSpectraThatReadBack()
		{
			string folder = NewFolder();
			string run = WriteRun(folder);
			// The error file of an earlier failed conversion goes when the file converts.
			File.WriteAllText(Path.Combine(folder, "run.error"), "");
			using (MainForm main = new MainForm())
			{
				main.Show();
				TransformRawFilesForm form = OpenTool<TransformRawFilesForm>(main, "Convert raw files...");
				// Adds the file through the form's private method by reflection.
				typeof(TransformRawFilesForm).GetMethod("AddRawFiles", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { new[] { run } });
				Button start = AllControls(form).OfType<Button>().Single(b => b.Text == "Start");
				// The end of the run is told in a message box, which is closed as a user would.
				Timer closer = new Timer { Interval = 100 };
				closer.Tick += (s, e) =>
				{
					foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList()) f.Close();
				};
				closer.Start();
				start.PerformClick();
				// Waits until Start is enabled again, for at most 60 seconds.
				DateTime end = DateTime.Now.AddSeconds(60);
				while (!start.Enabled && DateTime.Now < end)
				{
					Application.DoEvents();
					System.Threading.Thread.Sleep(20);
				}
				closer.Stop();
				form.Close();
			}
			// The old run.error is gone, and a log and an .mrf file have appeared beside the raw
			// file.
			Assert.Equal(new[] { "run.log", "run.mrf", "run.raw" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x));
			// Reference spectra read from the same raw file, to compare with what the .mrf holds.
			RawFileLayer layer = RawFileUtil.CreateRawFile(run).GetPosLayer();
			using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(folder, "run.mrf"))))
			{
				reader.BaseStream.Seek(reader.ReadInt64(), SeekOrigin.Begin);
				// The value read here equals 2000, the highest intensity in WriteRun's file.
				Assert.Equal(2000f, reader.ReadSingle());
				long[] filePos = FileUtils.ReadInt64Array(reader);
				// Next come the scan numbers, two double arrays that are skipped, then the scan
				// times, each in scan order.
				Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, FileUtils.ReadInt32Array(reader));
				FileUtils.ReadDoubleArray(reader);
				FileUtils.ReadDoubleArray(reader);
				Assert.Equal(new[] { 0.5f, 0.52f, 0.54f, 0.6f, 0.62f, 0.64f }, FileUtils.ReadSingleArray(reader));
				FileUtils.ReadSingleArray(reader);
				// One precursor entry per MS/MS scan and none per MS1 scan. The booleans that
				// follow flag the same MS/MS scans.
				Assert.Equal(new[] { 0, 1, 1, 0, 1, 1 }, FileUtils.Read2DDoubleArray(reader).Select(p => p.Length));
				FileUtils.ReadDoubleArray(reader);
				Assert.Equal(6, reader.ReadInt32());
				Assert.Equal(new[] { false, true, true, false, true, true }, Enumerable.Range(0, 6).Select(k => reader.ReadBoolean()));
				reader.ReadInt32();
				Enumerable.Range(0, 6).Select(k => reader.ReadBoolean()).ToArray();
				Assert.Equal(new[] { FragmentationTypeEnum.Unknown, FragmentationTypeEnum.HCD },
					FileUtils.ReadInt32Array(reader).Take(2).Select(RawFileUtil.IntToFragmentationTypeEnum).ToArray());
				// The spectra in scan order: MS1 0, MS/MS 0 and 1, MS1 1, MS/MS 2 and 3.
				int[] index = { 0, 0, 1, 1, 2, 3 };
				for (int k = 0; k < 6; k++)
				{
					Spectrum s = k % 3 == 0 ? layer.GetMs1Spectrum(index[k]) : layer.GetMs2Spectrum(index[k], false);
					reader.BaseStream.Seek(filePos[k], SeekOrigin.Begin);
					// Each spectrum is stored as a peak count, then a double mass and a float
					// intensity per peak, compared exactly.
					int n = reader.ReadInt32();
					Assert.Equal(s.masses.Length, n);
					for (int j = 0; j < n; j++)
					{
						Assert.Equal(s.masses[j], reader.ReadDouble());
						Assert.Equal(s.intensities[j], reader.ReadSingle());
					}
				}
			}
		}
	}
}
