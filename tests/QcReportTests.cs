/*
 * Runs a two-file analysis from the main window and checks that the QC report it writes agrees
 * with the run's own outputs. The second raw file is cut from the first. A parameter file is
 * written through the workflow model, then given a phospho QC template and a 25 cm column in one
 * window and saved. A second window reloads the file, checks that both settings survived, and
 * starts the run. After the run, the front page of qc.pdf is compared with summary.txt, and the
 * chart images on later pages are counted. ReadPdfText turns each page's content stream into the
 * strings these checks search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using MaxQuant2;
using MaxQuant2.Basic;
using MaxQuant2.QcModel;
using Xunit;

namespace Tests
{
	public class QcReportTests
	{
		/// <summary>
		/// The text shown on each page of the PDF, one string per text drawn.
		/// </summary>
		private static List<List<string>> ReadPdfText(string file)
		{
			List<List<string>> pages = new List<List<string>>();
			// iTextSharp numbers pages from 1, so the loop runs up to and including NumberOfPages.
			PdfReader reader = new PdfReader(file);
			for (int i = 1; i <= reader.NumberOfPages; i++)
			{
				List<string> texts = new List<string>();
				// Parse fills the list with the operands of one instruction followed by its
				// operator, and returns an empty list at the end of the stream. Only strings drawn
				// with the Tj operator are collected, so text drawn another way never shows up in
				// the result.
				PdfContentParser parser = new PdfContentParser(new PrTokeniser(reader.GetPageContent(i)));
				List<PdfObject> operands = new List<PdfObject>();
				while (parser.Parse(operands).Count > 0)
				{
					// A Tj whose first operand is not a string would throw InvalidCastException
					// here.
					if (operands[operands.Count - 1].ToString() == "Tj") texts.Add(((PdfString) operands[0]).ToUnicodeString());
				}
				pages.Add(texts);
			}
			reader.Close();
			return pages;
		}

		/// <summary>
		/// The folder name has random letters so separate runs do not share files. The folder is
		/// not removed at the end.
		/// </summary>
		[Fact]
		public void RunFromTheWindowWritesTheQcReport()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qcreport" + Path.GetRandomFileName())).FullName;
			MainWindowTests.WriteRun(folder);
			// The second file holds the first half of the first one's scans.
			string[] lines = File.ReadAllLines(Path.Combine(folder, "run0.raw"));
			// Indexes of the lines that start with "S " and whose third space-separated field is
			// "1". Take(ms1[150]) keeps every line before the 151st such header, so run1.raw stops
			// just before that scan. A run with fewer such headers would throw
			// IndexOutOfRangeException.
			int[] ms1 = Enumerable.Range(0, lines.Length).Where(i => lines[i].StartsWith("S ") && lines[i].Split(' ')[2] == "1").ToArray();
			File.WriteAllLines(Path.Combine(folder, "run1.raw"), lines.Take(ms1[150]));
			MaxQuantWorkflowModel model = new MaxQuantWorkflowModel();
			// Hands the model its own current parameters before BasicParams is read and cast
			// below.
			model.UpdateParameters(model.GetParameters());
			MaxQuantParams mqpar = (MaxQuantParams) model.BasicParams;
			mqpar.FilePaths = new[] { Path.Combine(folder, "run0.raw"), Path.Combine(folder, "run1.raw") };
			mqpar.Experiments = new[] { "A", "B" };
			mqpar.Fractions = new short[] { 32767, 32767 };
			mqpar.ParamGroupIndices = new[] { 0, 0 };
			mqpar.fastaFiles = new[] { Path.Combine(folder, "db.fasta") };
			// The array fields are given empty arrays, not null.
			GroupParams group = new GroupParams { multiplicity = 1, labels = new[] { new string[0] }, maxLabeledAa = 3, maxNmods = 5, maxCharge = 7,
				enzymes = new[] { "Trypsin/P" }, maxMissedCleavages = 2, variableModifications = new[] { "Oxidation (M)" }, firstSearchTol = 20,
				mainSearchTol = 4.5, enzymesFirstSearch = new string[0], variableModificationsFirstSearch = new string[0], isobaricLabels = new string[0],
				additionalVariableModifications = new string[0][], additionalVariableModificationProteins = new string[0][] };
			mqpar.groups = new[] { group };
			string parFile = Path.Combine(folder, "par.xml");
			model.WriteParameterFile(parFile);
			// The first window only stores the experiment settings for index 1. Loading the saved
			// file into a fresh window below shows whether they were written to the parameter
			// file.
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				form.ExperimentPanel.SetSettings(1, new ExperimentSetting { QcTemplate = QcTemplate.phospho, columnlength = 25, startWith = MaxQuant2.QcModel.Chromatography.StartWith.SampleLoad });
				form.SaveParameterFile(parFile);
			}
			// A longer table left beside the raw file by an earlier run.
			File.WriteAllLines(Path.Combine(folder, "run0_time.txt"), Enumerable.Repeat("stale", 10000));
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				Assert.Equal(QcTemplate.phospho, form.ExperimentPanel.GetQcTemplate(1));
				Assert.Equal(25, form.ExperimentPanel.GetColumnLength(1));
				// WaitForRun blocks until the run is over, so its output exists before the window
				// is disposed.
				form.StartRun(1);
				form.WaitForRun();
			}
			Assert.DoesNotContain("stale", File.ReadAllText(Path.Combine(folder, "run0_time.txt")));
			string[] summary = File.ReadAllLines(Path.Combine(folder, "combined", "txt", "summary.txt"));
			string[] header = summary[0].Split('\t');
			List<List<string>> pages = ReadPdfText(Path.Combine(folder, "combined", "qc.pdf"));
			// The front page's grids: the header texts, then each row's cells in the same order.
			List<string> front = pages[0];
			// The cell sits as far from its row label as the column header sits from the grid's
			// first header. For example, with "Raw file" at 10, "MS² scans" at 12 and "run0.raw"
			// at 20, the cell is text 22. IndexOf returns the first match, so the same text
			// appearing earlier on the page would shift the result.
			string Cell(string firstColumn, string row, string column) => front[front.IndexOf(row) + front.IndexOf(column) - front.IndexOf(firstColumn)];
			foreach (string run in new[] { "run0", "run1" })
			{
				// Single requires exactly one summary row whose first field is the run name.
				string[] values = summary.Select(l => l.Split('\t')).Single(v => v[0] == run);
				string Summary(string column) => values[Array.IndexOf(header, column)];
				Assert.Equal(Summary("MS/MS"), Cell("Raw file", run + ".raw", "MS² scans"));
				Assert.Equal(Summary("MS/MS Submitted"), Cell("Raw file", run + ".raw", "MS/MS Submitted (SIL/ISO)"));
				Assert.Equal(Summary("MS/MS Identified"), Cell("Raw file", run + ".raw", "MS/MS Identified (SIL/ISO)"));
				Assert.Equal(Summary("Peptide Sequences Identified"), Cell("Raw file", run + ".raw", "Peptide Sequences Identified"));
				// run.Last() is a char, so for run0 the prefix is "0: run0".
				Assert.Contains(pages, page => page.Any(t => t.StartsWith(run.Last() + ": " + run)) && page.Any(t => t.StartsWith("QC template: phospho ")));
			}
			// run1.raw holds only part of run0's scans, so the two counts are expected to differ.
			Assert.NotEqual(Cell("Raw file", "run0.raw", "Peptide Sequences Identified"), Cell("Raw file", "run1.raw", "Peptide Sequences Identified"));
			Assert.Equal("25", Cell("rawfile", "0-1", "Column length [cm]"));
			Assert.Equal("SampleLoad", Cell("rawfile", "0-1", "Startwith"));
			// Each bar chart is an image; the six whose figures are above zero in this run show
			// their bars in the first colour, pure blue.
			PdfReader pdf = new PdfReader(Path.Combine(folder, "combined", "qc.pdf"));
			int charts = 0;
			// Page 1, the front page, is skipped. A page with no XObject dictionary contributes
			// nothing.
			for (int i = 2; i <= pdf.NumberOfPages; i++)
			{
				PdfDictionary xobjects = pdf.GetPageN(i).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
				foreach (PdfName name in xobjects?.Keys ?? new PdfName[0])
				{
					PrStream image = (PrStream) PdfReader.GetPdfObject(xobjects.Get(name));
					// The grey images are the colour images' transparency masks.
					if (PdfName.Devicegray.Equals(image.Get(PdfName.Colorspace))) continue;
					// The decoded stream is read as 8-bit RGB triples. An image counts once if any
					// pixel is exactly (0, 0, 255).
					byte[] rgb = PdfReader.GetStreamBytes(image);
					if (Enumerable.Range(0, rgb.Length / 3).Any(k => rgb[3 * k] == 0 && rgb[3 * k + 1] == 0 && rgb[3 * k + 2] == 255)) charts++;
				}
			}
			pdf.Close();
			Assert.Equal(6, charts);
		}
	}
}
