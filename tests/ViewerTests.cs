/*
 * Tests of the MS/MS viewer: spectrum panels painted into bitmaps, matching of made-up fragment
 * annotations to peaks within 20 ppm, sequence coverage, the hit legend of the spectrum header,
 * and the main window loading made-up raw text files. The window tests open the viewer from
 * MainForm and start loading, which runs in the background. They drive the UI through toolstrip
 * buttons found by their text and pump the message loop with PumpUntil until the loaded state
 * shows. Private state such as the legend's cell matrix is read through reflection. MadeUpSpectra
 * and Fragment supply the spectrum and annotations for the panel tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BasicLib.Forms.Table;
using BasicLib.Graphic;
using MaxQuant2;
using MaxQuant2.Basic;
using MaxQuant2.Forms.Ms2;
using MaxQuant2.Table;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Enums;
using ViewerImpl.Forms;
using ViewerImpl.Msms;
using ViewerImpl.SpectrumView;
using Xunit;

namespace Tests
{
	public class ViewerTests
	{
		/// <summary>
		/// Four peaks, paired with the intensities below by index; MadeUpSpectra turns them into
		/// one visible filtered spectrum.
		/// </summary>
		private static readonly double[] masses = { 175.1190, 276.1554, 389.2395, 502.3235 };
		private static readonly float[] intensities = { 300f, 1000f, 500f, 200f };

		private static Spectra MadeUpSpectra()
		{
			Spectra spectra = new Spectra();
			spectra.Spectrum.Add(new AbstractSpectrum(masses, intensities, MaxQuant2.Forms.Ms2.SpectrumType.Filtered,
				MaxQuant2.Forms.Ms2.PeakType.Filtered) { Visible = true });
			return spectra;
		}

		/// <summary>
		/// Builds an annotation of the given ion at mz, passing the mass less one proton alongside
		/// it, so tests can match it against the made-up peaks.
		/// </summary>
		private static RegularAnnotation Fragment(IonType type, int index, double mz)
		{
			RegularAnnotation a = new RegularAnnotation(new MsmsPeakAnnotation(type, index, mz - MolUtilProton, 1) { Mz = mz });
			a.AddReference(0, 0);
			return a;
		}

		/// <summary>
		/// Proton mass in daltons, used by Fragment to go from m/z to the mass at charge one.
		/// </summary>
		private const double MolUtilProton = 1.00727646688;

		[Fact]
		public void SpectrumPanelDrawsAnnotatedSpectrumAndMarksTheMatchedPeak()
		{
			Ms2SpectrumPlot plot = new Ms2SpectrumPlot { Size = new Size(600, 400) };
			Ms2SpectrumPanel panel = plot.SpectrumPanel;
			panel.AnnotationStyle = AnnotationStyle.Regular;
			panel.Spectra = new List<Spectra> { MadeUpSpectra() };
			// The plot's size must reach the panel, or the bitmap below could not be made.
			Assert.True(panel.Width > 0 && panel.Height > 0);
			panel.RunGraphFactory();
			// RunGraphFactory builds the peak list from the spectrum, one peak per mass in the
			// given order.
			Assert.Equal(masses, panel.Graph.PeakList.Select(p => p.Mz).ToArray());
			// 276.1555 differs from the 276.1554 peak by 0.0001, about 0.36 ppm, well within 20
			// ppm, while the other peaks lie about 100 away, so exactly one peak should match.
			RegularAnnotation y2 = Fragment(IonType.Y, 2, 276.1555);
			AnnotationFactory.Run(new Annotation[] { y2 }, panel.Graph, new Tolerance(20, Unit.Ppm));
			using (Bitmap bmp = new Bitmap(panel.Width, panel.Height))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				{
					panel.DoPaintBackground(new CGraphics(g));
					panel.OldWidth = panel.Width;
					panel.DoPaint(new CGraphics(g));
				}
				Ms2Peak marked = panel.Graph.PeakList.Single(p => p.Annotations.Count > 0);
				Assert.Equal(276.1554, marked.Mz, 4);
				Assert.Same(y2, marked.AnnotationWithHighestPriority());
				// ModelToViewX gives the pixel column of the matched peak; some pixel in that
				// column must differ from white, showing the peak was drawn.
				int x = (int)panel.ModelToViewX(marked.Mz);
				Assert.Contains(Enumerable.Range(0, bmp.Height), y => bmp.GetPixel(x, y).ToArgb() != Color.White.ToArgb());
			}
		}

		[Fact]
		public void SequenceCoverageCountsEachCoveredResidueOnce()
		{
			Spectra spectra = MadeUpSpectra();
			PeptideHit hit = new PeptideHit("PEPTIDE", 2);
			Graph graph = GraphFactory.SetupGraph(new List<Spectra> { spectra });
			Annotation[] annotations =
			{
				Fragment(IonType.B, 2, 175.1190), Fragment(IonType.Y, 2, 276.1554), Fragment(IonType.Y, 3, 389.2395),
				Fragment(IonType.Y, 3, 389.2396)
			};
			// SequenceCoverage is given the spectra and not the graph, so the annotations go into
			// both.
			spectra.AllAnnotations.AddRange(annotations);
			AnnotationFactory.Run(annotations, graph, new Tolerance(20, Unit.Ppm));
			// PEPTIDE has seven residues, the total; b2, y2 and y3 cover three, and the second y3,
			// 0.0001 (about 0.26 ppm) from the first, must not add a fourth.
			AnnotationFactory.SequenceCoverage(spectra, hit, out double total, out double match, AnnotationStyle.Regular);
			Assert.Equal(7, total);
			Assert.Equal(3, match);
		}

		[Fact]
		public void SpectrumPanelWithoutPlotReportsTheMissingPlot()
		{
			// A panel made on its own has no enclosing plot, and painting it fails with this exact
			// message instead of drawing.
			Ms2SpectrumPanel panel = new Ms2SpectrumPanel { Size = new Size(300, 200) };
			panel.Spectra = new List<Spectra> { MadeUpSpectra() };
			panel.OldWidth = panel.Width;
			using (Bitmap bmp = new Bitmap(300, 200))
			using (Graphics g = Graphics.FromImage(bmp))
			{
				Exception e = Assert.ThrowsAny<Exception>(() => panel.DoPaint(new CGraphics(g)));
				Assert.Equal("Could not find SpectrumPlot", e.Message);
			}
		}

		[Fact]
		public void LegendKeepsEachHitsCellsInItsRowAndColumnAndOpensTheClickedHit()
		{
			Spectra noHits = MadeUpSpectra(), hits = MadeUpSpectra();
			PeptideHit first = new PeptideHit("PEPTIDE", 2) { Score = 50, ProteinIDs = new[] { "P1" } };
			PeptideHit second = new PeptideHit("PEPTIDEK", 2) { Score = 80, GeneNames = new[] { "G2" } };
			hits.Hits.AddRange(new[] { first, second, new PeptideHit("PEPTIDER", 2) { ProteinIDs = new[] { "P3" } } });
			// The raw file goes into a fresh random folder under the temp path, so files left by
			// earlier runs do not interfere.
			hits.RawFilePath = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "legend" + Path.GetRandomFileName())).FullName, "run.raw");
			hits.ScanNumber = 2;
			File.WriteAllLines(hits.RawFilePath, new[] { "S 1 1 0.5", "400.2 1000", "S 2 2 0.6 400.2 2", "120.1 50" });
			SpectrumHeader header = new SpectrumHeader { Size = new Size(800, 60) };
			// OnMouseClick is protected, so reflection raises it as a left click at x 5 and the
			// given y.
			Action<int> click = y => typeof(Control).GetMethod("OnMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
				.Invoke(header, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, y, 0) });
			// A click before any spectra are set must pass without throwing.
			click(5);
			// Null entries and spectra without hits add no rows.
			header.Spectra = new List<Spectra> { null, noHits, hits };
			// matrix is private; it holds the legend's cells indexed by column, then row, with the
			// column headers in row 0.
			System.Reflection.FieldInfo field = typeof(SpectrumHeader).GetField("matrix", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			Control[,] matrix = (Control[,]) field.GetValue(header);
			string[] headers = Enumerable.Range(0, matrix.GetLength(0)).Select(x => matrix[x, 0].Text).ToArray();
			// Rows 1 to 3 follow the order of the hits; a hit lacking gene names or protein ids
			// has no cell there, read as null.
			Assert.Equal(new[] { null, "G2", null }, new[] { 1, 2, 3 }.Select(y => matrix[Array.IndexOf(headers, "Gene names"), y]?.Text));
			Assert.Equal(new[] { "P1", null, "P3" }, new[] { 1, 2, 3 }.Select(y => matrix[Array.IndexOf(headers, "Uniprot"), y]?.Text));
			// Each cell must sit at the left of its column header and at the top of its row's
			// first cell, so rows with different cells stay aligned.
			for (int x = 0; x < matrix.GetLength(0); x++)
				for (int y = 1; y < matrix.GetLength(1); y++)
					Assert.True(matrix[x, y] == null || matrix[x, y].Location == new Point(matrix[x, 0].Left, matrix[0, y].Top));
			// The second row opens the second hit.
			click(matrix[0, 2].Top + 1);
			Form info = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Peptide info");
			// The info form's first control keeps the opened hit in a private field, which must be
			// the very object of the clicked row.
			Assert.Same(second, typeof(InformationPanel).GetField("pepHit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(info.Controls[0]));
			// Disposed here so the later check for open info forms starts from none.
			info.Dispose();
			// The legend can shrink again, and spectra without hits clear it.
			header.Width = 300;
			Assert.Equal(300, header.Width);
			header.Spectra = new List<Spectra> { noHits };
			Assert.Null(field.GetValue(header));
			// Clicking where row 1 was, with the matrix gone, must open no info form.
			click(matrix[0, 1].Top + 1);
			Assert.Empty(Application.OpenForms.Cast<Form>().Where(f => f.Text == "Peptide info"));
		}

		/// <summary>
		/// Depth-first search over all descendants, yielding each control of type T and still
		/// descending into it, so nested matches are found too.
		/// </summary>
		private static IEnumerable<T> Find<T>(Control control) where T : Control
		{
			return control.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(Find<T>(c)));
		}

		private static void PumpUntil(Func<bool> done)
		{
			// Runs the message loop every 20 ms so background work can post back to the UI thread,
			// giving up after 60 seconds; the final assert turns a timeout into a failure instead
			// of a hang.
			for (DateTime end = DateTime.Now.AddSeconds(60); !done() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
			Assert.True(done());
		}

		[Fact]
		public void ShowTracesAfterSwitchingToAShorterFileOrToAPolarityWithoutScansKeepsTheSelectedScansInside()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "viewer" + Path.GetRandomFileName())).FullName;
			string[] files = new[] { 100, 20 }.Select(n =>
			{
				string file = Path.Combine(folder, "scans" + n + ".raw");
				// For n pairs, scan numbers run 1 to 2n, with times rising by 0.03 per pair. Odd
				// scans have 1 as second field and even ones 2 plus 500.25; the 100-pair file
				// reaching Ms1Count 100 shows each pair holds one MS1 scan.
				File.WriteAllLines(file, Enumerable.Range(0, n).SelectMany(s => new[] { "S " + (2 * s + 1) + " 1 " + (1 + s * 0.03).ToString(CultureInfo.InvariantCulture), "500.25 100000",
					"S " + (2 * s + 2) + " 2 " + (1.01 + s * 0.03).ToString(CultureInfo.InvariantCulture) + " 500.25 2", "200.1 5000" }));
				return file;
			}).ToArray();
			List<Exception> errors = new List<Exception>();
			// Exceptions raised on the UI thread while events are pumped reach
			// Application.ThreadException; collecting them lets the test assert that none
			// occurred.
			ThreadExceptionEventHandler onError = (s, e) => errors.Add(e.Exception);
			Application.ThreadException += onError;
			using (MainForm form = new MainForm())
			{
				form.Show();
				ViewerMainPanel viewer = form.OpenViewer();
				ToolStripItem[] steps = Find<ToolStrip>(viewer.Ms2TabPage).SelectMany(t => t.Items.Cast<ToolStripItem>()).ToArray();
				// First is pressed before any file is loaded, with no scans to step through.
				steps.Single(b => b.Text == "First").PerformClick();
				viewer.LoadRawFiles(files);
				PumpUntil(() => viewer.RawFileCount == 2 && viewer.RawFileLayer != null && viewer.RawFileLayer.Ms1Count == 100);
				// 99 is the last MS1 index of the 100-pair file and lies beyond the 20 scans of
				// the file switched to next.
				viewer.SelectMs1(99);
				ToolStripItem[] buttons = Find<ToolStrip>(viewer).SelectMany(t => t.Items.Cast<ToolStripItem>()).ToArray();
				buttons.Single(b => b.Text == "Show traces").PerformClick();
				buttons.Single(b => b.Text == "Files").PerformClick();
				// The file list opens in its own form and is picked as the table holding one row
				// per loaded file.
				TableView fileList = Application.OpenForms.Cast<Form>().SelectMany(Find<TableView>).Single(t => t.TableModel != null && t.TableModel.RowCount == 2);
				fileList.SetSetectedViewIndex(1);
				PumpUntil(() => viewer.RawFileLayer.Ms1Count == 20);
				// Pumping for two more seconds lets late work from the switch run before the
				// selection is read.
				for (DateTime end = DateTime.Now.AddSeconds(2); DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
				// The selection moves to 19, the last MS1 index of the shorter file.
				Assert.Equal(19, viewer.selectedMs1Index);
				// The negative layer of these files holds no scans: traces and the MS/MS viewer's steps
				// select nothing there, and back in positive mode the traces show at the first scan.
				((TabControl) viewer.Ms2TabPage.Parent).SelectedTab = (TabPage) viewer.Ms2TabPage;
				ToolStripItem[] ionModes = buttons.OfType<ToolStripDropDownItem>().Single(b => b.Text == "Ion mode").DropDownItems.Cast<ToolStripItem>().ToArray();
				ionModes.Single(m => m.Text == "negative").PerformClick();
				// -1 means no MS/MS scan is selected.
				Assert.Equal(-1, viewer.GetSelectedMs2Index(out byte precursor));
				foreach (string step in new[] { "First", "Previous", "Next", "Last" })
				{
					steps.Single(b => b.Text == step).PerformClick();
					Assert.Equal(-1, viewer.GetSelectedMs2Index(out precursor));
				}
				// The pauses let pending work from each ion mode switch finish.
				for (DateTime end = DateTime.Now.AddSeconds(1); DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
				ionModes.Single(m => m.Text == "positive").PerformClick();
				for (DateTime end = DateTime.Now.AddSeconds(2); DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
				Application.ThreadException -= onError;
				Assert.Empty(errors);
				// Back in positive mode, the MS1 and MS/MS selections both start at index 0.
				Assert.Equal(0, viewer.selectedMs1Index);
				Assert.Equal(0, viewer.GetSelectedMs2Index(out precursor));
				PumpUntil(() => !viewer.HeatMap.ValuesNeedRecalc());
				BasicLib.Forms.Base.BasicControl map = viewer.HeatMap.Host;
				using (Bitmap bmp = new Bitmap(map.Width, map.Height))
				{
					using (Graphics g = Graphics.FromImage(bmp)) map.DoPaint(new CGraphics(g));
					// At least one row of the painted heat map must be red across its full width.
					Assert.Contains(Enumerable.Range(0, bmp.Height), y => Enumerable.Range(0, bmp.Width).All(x => bmp.GetPixel(x, y).ToArgb() == Color.Red.ToArgb()));
				}
				viewer.FindForm().Dispose();
			}
		}

		[Fact]
		public void FilesLoadedAfterTheParametersArrivedAreLoadedToo()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "viewer" + Path.GetRandomFileName())).FullName;
			string[] files = { Path.Combine(folder, "run0.raw"), Path.Combine(folder, "run1.raw") };
			foreach (string file in files) File.WriteAllLines(file, new[] { "S 1 1 0.5", "400.2 1000", "S 2 2 0.6 400.2 2", "120.1 50" });
			// The parameters are placed as mqparams.xml beside the raw files, so loading a file
			// from this folder yields them.
			File.Move(MainWindowTests.WriteParameters(folder, 2, new[] { new string[0] }), Path.Combine(folder, "mqparams.xml"));
			using (MainForm form = new MainForm())
			{
				form.Show();
				ViewerMainPanel viewer = form.OpenViewer();
				viewer.LoadRawFiles(new[] { files[0] });
				PumpUntil(() => viewer.MaxQuantParams != null);
				// Each batch reads the parameters anew when it is done.
				MaxQuantParams first = viewer.MaxQuantParams;
				viewer.LoadRawFiles(new[] { files[1] });
				PumpUntil(() => viewer.MaxQuantParams != first);
				// The second batch is added as run 1 and does not replace run 0.
				Assert.Equal(files[1], viewer.GetRun(1).RawFilePath);
				viewer.FindForm().Dispose();
			}
		}

		[Fact]
		public void EachSmallMapDrawsTheScansOfItsOwnRun()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "viewer" + Path.GetRandomFileName())).FullName;
			string[] files = new[] { 20, 100 }.Select(n =>
			{
				string file = Path.Combine(folder, "scans" + n + ".raw");
				// Each MS1 scan holds peaks at 400.2 and 600.3 and each MS/MS scan carries 500.25;
				// the 20-pair file comes first and is the one shown.
				File.WriteAllLines(file, Enumerable.Range(0, n).SelectMany(s => new[] { "S " + (2 * s + 1) + " 1 " + (1 + s * 0.03).ToString(CultureInfo.InvariantCulture), "400.2 1000", "600.3 100000",
					"S " + (2 * s + 2) + " 2 " + (1.01 + s * 0.03).ToString(CultureInfo.InvariantCulture) + " 500.25 2", "200.1 5000" }));
				return file;
			}).ToArray();
			using (MainForm form = new MainForm())
			{
				form.Show();
				ViewerMainPanel viewer = form.OpenViewer();
				viewer.LoadRawFiles(files);
				// The shown file's name is set once the batch is loaded.
				PumpUntil(() => Find<ToolStrip>(viewer).SelectMany(t => t.Items.OfType<ToolStripLabel>()).Any(l => l.Text == Path.GetFileNameWithoutExtension(files[0])));
				// The first, shorter run is shown; the map of the second draws its own 100 MS/MS scans.
				Find<ToolStrip>(viewer).SelectMany(t => t.Items.Cast<ToolStripItem>()).Single(b => b.Text == "Only selected MS/MS").PerformClick();
				// Both ranges hold written values: 500.25 lies in 450 to 550, and all times
				// written, 1 to 3.98 for 100 pairs, lie in 0.5 to 4.5, while 400.2 and 600.3 lie
				// outside the first range.
				viewer.HeatMap.DefineWindow(450, 550, 0.5, 4.5);
				// RunIndex 1 is the 100-pair file, not the run shown in the viewer.
				SmallMapControl map = new SmallMapControl { ViewerMainPanel = viewer, RunIndex = 1, Size = new Size(200, 200) };
				using (Bitmap bmp = new Bitmap(200, 200))
				using (Graphics g = Graphics.FromImage(bmp))
				{
					// The first paint starts the map's computation; once values are ready the
					// second paint draws them, and neither may throw.
					map.DoPaint(new CGraphics(g));
					PumpUntil(() => !map.ValuesNeedRecalc());
					map.DoPaint(new CGraphics(g));
				}
				viewer.FindForm().Dispose();
			}
		}

		[Fact]
		public void ViewerOpensFromTheWindowOnAFinishedRunWithAnnotatedSpectrumAndTables()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "viewer" + Path.GetRandomFileName())).FullName;
			MainWindowTests.WriteRun(folder);
			string parFile = MainWindowTests.WriteParameters(folder, 1, new[] { new string[0] });
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				form.StartRun(1);
				form.WaitForRun();
				ViewerMainPanel viewer = form.OpenViewer();
				Control window = viewer.FindForm();
				// The raw file layer and the parameters both arrive in the background, so the wait
				// covers both.
				PumpUntil(() => viewer.RawFileLayer != null && viewer.MaxQuantParams != null);
				Assert.Equal(1, viewer.RawFileCount);
				// The evidence and peptide tables of the right side hold the run's results.
				TableView[] views = Find<TableView>(window).ToArray();
				ITableModel peptides = views.Select(v => v.TableModel).OfType<PeptideTable>().Single();
				Assert.Contains("DLGEEHFK", Enumerable.Range(0, peptides.RowCount).Select(i => peptides.GetEntry(i, "Sequence")));
				Assert.True(views.Select(v => v.TableModel).OfType<EvidenceTable>().Single().RowCount >= 4);
				// The MS/MS scan of DLGEEHFK is chosen in the map as with the select tool.
				string[] header = File.ReadLines(Path.Combine(folder, "combined", "txt", "msms.txt")).First().Split('\t');
				string[] row = File.ReadLines(Path.Combine(folder, "combined", "txt", "msms.txt")).Select(l => l.Split('\t'))
					.First(f => f[Array.IndexOf(header, "Sequence")] == "DLGEEHFK");
				double mz = double.Parse(row[Array.IndexOf(header, "m/z")], CultureInfo.InvariantCulture);
				float rt = float.Parse(row[Array.IndexOf(header, "Retention time")], CultureInfo.InvariantCulture);
				((TabControl) viewer.Ms2TabPage.Parent).SelectedTab = (TabPage) viewer.Ms2TabPage;
				viewer.SelectMs2InRectangle(mz - 0.1, mz + 0.1, rt - 0.02f, rt + 0.02f, false, false);
				Ms2SpectrumPanel panel = Find<Ms2SpectrumPlot>(viewer.Ms2TabPage).Single().SpectrumPanel;
				// The spectrum is loaded and annotated in the background; the wait ends once one
				// spectrum is shown with at least one annotated peak.
				PumpUntil(() => panel.Spectra != null && panel.Spectra.Count == 1 && panel.Graph.PeakList.Any(p => p.Annotations.Count > 0));
				Assert.Equal("DLGEEHFK", panel.Spectra[0].Hits.Single().Sequence);
				// Takes the label of each annotated peak's highest-priority annotation, such as
				// b2.
				string[] ions = panel.Graph.PeakList.Where(p => p.Annotations.Count > 0).Select(p => p.AnnotationWithHighestPriority().PeakAnnotation.ToString()).ToArray();
				Assert.Contains("b2", ions);
				Assert.Contains("y3", ions);
				// Expert annotations from the shipped rules join the shown spectrum.
				ToolStripMenuItem expert = Find<ToolStrip>(viewer.Ms2TabPage).SelectMany(t => t.Items.OfType<ToolStripDropDownItem>())
					.SelectMany(d => d.DropDownItems.OfType<ToolStripMenuItem>()).Single(m => m.Text == "Expert annotations");
				expert.PerformClick();
				// Expert annotations arrive in the background and join the spectrum's annotations.
				PumpUntil(() => panel.Spectra != null && panel.Spectra[0].AllAnnotations.OfType<ExpertAnnotation>().Any());
				string[] expertIons = panel.Spectra[0].AllAnnotations.OfType<ExpertAnnotation>().Select(a => a.PeakAnnotation.ToString()).ToArray();
				Assert.Contains("b2", expertIons);
				Assert.Contains("y3", expertIons);
				window.Dispose();
			}
		}
	}
}
