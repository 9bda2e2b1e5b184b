/*
 * Runs match between runs end to end. Two simulated runs of the same peptides are written, the
 * second without peptide MS/MS scans. A one-group label-free parameter file with matching and its
 * FDR switched on is saved. The main window loads that file and runs it, and the test reads the
 * tab-separated result tables to check that experiment B gets intensities through MULTI-MATCH
 * evidence. It also checks that experiment A gets no matches and that the match FDR in the summary
 * stays a number.
 */
using System;
using System.IO;
using System.Linq;
using MaxQuant2;
using MaxQuant2.Basic;
using Xunit;

namespace Tests
{
	public class MatchBetweenRunsTests
	{
		/// <summary>
		/// Two runs of the same peptides in two experiments, the second without their MS/MS scans:
		/// matching between runs with its FDR, switched on in the parameters that the window loads,
		/// gives the second experiment their intensities.
		/// </summary>
		[Fact]
		public void MatchingGivesTheUnidentifiedRunItsIntensities()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mbr" + Path.GetRandomFileName())).FullName;
			MainWindowTests.WriteRun(folder);
			// Each call also rewrites db.fasta. With the fixed seed inside WriteRun, both writes
			// hold the same database.
			MainWindowTests.WriteRun(folder, "run1", peptideMsms: false);
			MaxQuantWorkflowModel model = new MaxQuantWorkflowModel();
			BasicLib.Param.Parameters parameters = model.GetParameters();
			// The option is set on the GUI parameters before UpdateParameters, so the model takes
			// it in. The FDR flag is set on the model's parameters afterwards.
			parameters.GetBoolWithSubParams("Match between runs").Value = true;
			model.UpdateParameters(parameters);
			MaxQuantParams mqpar = (MaxQuantParams) model.BasicParams;
			mqpar.matchBetweenRunsFdr = true;
			mqpar.FilePaths = new[] { Path.Combine(folder, "run0.raw"), Path.Combine(folder, "run1.raw") };
			mqpar.Experiments = new[] { "A", "B" };
			mqpar.Fractions = new short[] { 32767, 32767 };
			mqpar.ParamGroupIndices = new[] { 0, 0 };
			mqpar.fastaFiles = new[] { Path.Combine(folder, "db.fasta") };
			// A single group with multiplicity 1 and no labels makes the run label-free; both
			// files point to it through index 0.
			mqpar.groups = new[] { new GroupParams { multiplicity = 1, labels = new[] { new string[0] }, maxLabeledAa = 3, maxNmods = 5, maxCharge = 7,
				enzymes = new[] { "Trypsin/P" }, maxMissedCleavages = 2, variableModifications = new[] { "Oxidation (M)" }, firstSearchTol = 20,
				mainSearchTol = 4.5, enzymesFirstSearch = new string[0], variableModificationsFirstSearch = new string[0], isobaricLabels = new string[0],
				additionalVariableModifications = new string[0][], additionalVariableModificationProteins = new string[0][] } };
			string parFile = Path.Combine(folder, "par.xml");
			model.WriteParameterFile(parFile);
			// Loading the written file through the window also exercises the read path of the
			// parameter file.
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				var stages = form.StartRun(1);
				form.WaitForRun();
				string proc = Path.Combine(folder, "combined", "proc");
				// Each stage leaves a file in combined/proc named from its message prefix plus "
				// 0", with characters invalid in file names turned into underscores. The prefix is
				// passed as the failure message.
				Assert.All(stages, s => Assert.True(File.Exists(Path.Combine(proc, string.Join("_", (s.GetMessagePrefix().Trim() + " 0").Split(Path.GetInvalidFileNameChars())) + ".finished.txt")), s.GetMessagePrefix()));
			}
			string txt = Path.Combine(folder, "combined", "txt");
			// Row 0 holds the headers, so columns are found by name rather than by position.
			Func<string, string[][]> read = f => File.ReadAllLines(Path.Combine(txt, f)).Select(l => l.Split('\t')).ToArray();
			string[][] peptides = read("peptides.txt");
			string[] peptide = peptides.First(r => r[0] == "LVNELTEFAK");
			Assert.True(double.Parse(peptide[Array.IndexOf(peptides[0], "Intensity B")]) > 0);
			string[][] groups = read("proteinGroups.txt");
			Assert.True(double.Parse(groups.First(r => r[0] == "sp|P1|PROT1")[Array.IndexOf(groups[0], "Intensity B")]) > 0);
			string[][] evidence = read("evidence.txt");
			int experiment = Array.IndexOf(evidence[0], "Experiment"), type = Array.IndexOf(evidence[0], "Type");
			// Run1 has no peptide MS/MS, so LVNELTEFAK can reach experiment B only as a
			// transferred match.
			Assert.Contains(evidence, r => r[0] == "LVNELTEFAK" && r[experiment] == "B" && r[type] == "MULTI-MATCH");
			// The run where the peptide is identified gets no match of it.
			Assert.DoesNotContain(evidence, r => r[experiment] == "A" && r[type] == "MULTI-MATCH");
			// Without matches that run has no false ones either, and the total FDR stays a number.
			string[][] summary = read("summary.txt");
			int fdr = Array.IndexOf(summary[0], "MBRFDR");
			// The comparison is on the exact text "0".
			Assert.Equal("0", summary.First(r => r[0] == "run0")[fdr]);
			Assert.NotEqual("NaN", summary.First(r => r[0] == "Total")[fdr]);
		}
	}
}
