using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MaxQuant2;
using MaxQuant2.Basic;
using MsLib.Mol;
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
			foreach (string file in files) File.WriteAllLines(file, new[] { "S 1 1 0.5", "400.2 1000", "S 2 2 0.6 400.2 2", "120.1 50" });
			string parFile = Path.Combine(folder, "par.xml");
			using (MainForm writer = new MainForm())
			{
				writer.Show();
				writer.ParameterPanel.AddRawFiles(files);
				BasicLib.Param.Parameters group = writer.ParameterPanel.GroupSpecificPanel.GetParameters(0);
				group.GetIntParam("Max. missed cleavages").Value = 3;
				group.UpdateControlsFromValue();
				writer.ParameterPanel.Parameters.GetBoolParam("Re-quantify").Value = true;
				writer.ParameterPanel.Parameters.UpdateControlsFromValue();
				writer.SaveParameterFile(parFile);
			}
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				Assert.Equal(files, form.ParameterPanel.GetFilenames());
				Assert.True(form.ParameterPanel.Parameters.GetBoolParam("Re-quantify").Value);
				Assert.Equal(3, form.ParameterPanel.GroupSpecificPanel.GetParameters(0).GetIntParam("Max. missed cleavages").Value);
			}
		}

		private static string F(double x) => x.ToString("R", CultureInfo.InvariantCulture);

		/// <summary>
		/// A run of 300 MS1 scans with four tryptic peptides of the protein P1 and 120 features that no
		/// peptide of the database explains (its other 499 proteins are random), each with one
		/// MS/MS scan (b and y ions, or random peaks) near its apex.
		/// </summary>
		internal static void WriteRun(string folder)
		{
			Random rnd = new Random(7);
			List<string> fasta = new List<string> { ">sp|P1|PROT1 Test protein", "MKWVTFLSLLFSSAYSRGVFRRDTHKSEIAHRFKDLGEEHFKGLVLIAFSQYLQKCPFDEHVKLVNELTEFAKTCVADESHGNCDKSLHTLFGDKYLYEIARRHPEYAVSVLLRLAK" };
			for (int i = 2; i <= 500; i++) fasta.Add(">sp|Q" + i + "|RND" + i + " Random protein\n" + new string(Enumerable.Range(0, 300).Select(k => "ACDEFGHIKLMNPQRSTVWY"[rnd.Next(20)]).ToArray()));
			File.WriteAllLines(Path.Combine(folder, "db.fasta"), fasta);
			var feats = new List<Tuple<double[][], int, int, double, double[]>>(); // isotope pattern, charge, apex scan, height, fragments
			foreach (string seq in new[] { "LVNELTEFAK", "DLGEEHFK", "YLYEIAR", "HPEYAVSVLLR" })
			{
				Molecule m = new Molecule("H2O");
				List<double> fragments = new List<double>();
				double b = MolUtil.MassProton, y = MolUtil.MassWater + MolUtil.MassProton;
				for (int i = 0; i < seq.Length; i++)
				{
					m = Molecule.Sum(m, new Molecule(AminoAcid.FromLetter(seq[i]).Formula));
					if (i == seq.Length - 1) break;
					b += AminoAcid.AaMonoMasses[seq[i]];
					y += AminoAcid.AaMonoMasses[seq[seq.Length - 1 - i]];
					fragments.AddRange(i > 0 ? new[] { b, y } : new[] { y });
				}
				feats.Add(Tuple.Create(m.GetIsotopeDistribution(0.2), seq.Length > 10 ? 3 : 2, 40 + 50 * feats.Count, 2e7, fragments.ToArray()));
			}
			for (int i = 0; i < 120; i++)
			{
				double mass = (int) (800 + rnd.NextDouble() * 1700) * 1.000495 + rnd.NextDouble() * 0.02;
				feats.Add(Tuple.Create(MolUtil.GetAverageIsotopePattern(mass, true), 2 + rnd.Next(2), 20 + rnd.Next(260), 1e6 + 5e6 * rnd.NextDouble(),
					Enumerable.Range(0, 150).Select(k => 100 + rnd.NextDouble() * (mass - 100)).ToArray()));
			}
			List<string> lines = new List<string>();
			int scan = 1;
			for (int s = 0; s < 300; s++)
			{
				double rt = 1 + s * 0.03;
				lines.Add("S " + scan++ + " 1 " + F(rt));
				var peaks = Enumerable.Range(0, 30).Select(k => Tuple.Create(350 + rnd.NextDouble() * 1200, 2e4 * (1 + rnd.NextDouble()))).ToList();
				foreach (var f in feats)
				{
					double elution = f.Item4 * Math.Exp(-Math.Pow(s - f.Item3, 2) / 32), max = f.Item1[1].Max();
					for (int k = 0; k < f.Item1[0].Length && k < 5 && elution > 5e4; k++)
						peaks.Add(Tuple.Create(MolUtil.ConvertToMz(f.Item1[0][k], f.Item2) * (1 + 1e-6 * (rnd.NextDouble() - 0.5)), elution * f.Item1[1][k] / max * (0.97 + 0.06 * rnd.NextDouble())));
				}
				lines.AddRange(peaks.OrderBy(p => p.Item1).Select(p => F(Math.Round(p.Item1, 5)) + " " + F(Math.Round(p.Item2))));
				foreach (var f in feats.Where(f => f.Item3 - 2 == s))
				{
					lines.Add("S " + scan++ + " 2 " + F(rt + 0.001) + " " + F(Math.Round(MolUtil.ConvertToMz(f.Item1[0][0], f.Item2), 5)) + " " + f.Item2);
					var fragments = f.Item5.Select(m => Tuple.Create(m, 1e5 * (0.2 + rnd.NextDouble()))).Concat(Enumerable.Range(0, 15).Select(k => Tuple.Create(100 + rnd.NextDouble() * 1000, 1e4 * (0.2 + rnd.NextDouble()))));
					lines.AddRange(fragments.OrderBy(p => p.Item1).Select(p => F(Math.Round(p.Item1, 5)) + " " + F(Math.Round(p.Item2))));
				}
			}
			File.WriteAllLines(Path.Combine(folder, "run0.mstxt"), lines);
		}

		[Fact]
		public void RunFromTheWindowIdentifiesThePeptides()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mainwindowrun" + Path.GetRandomFileName())).FullName;
			WriteRun(folder);
			MaxQuantWorkflowModel model = new MaxQuantWorkflowModel();
			model.UpdateParameters(model.GetParameters());
			MaxQuantParams mqpar = (MaxQuantParams) model.BasicParams;
			mqpar.FilePaths = new[] { Path.Combine(folder, "run0.mstxt") };
			mqpar.Experiments = new[] { "" };
			mqpar.Fractions = new short[] { 32767 };
			mqpar.ParamGroupIndices = new[] { 0 };
			mqpar.fastaFiles = new[] { Path.Combine(folder, "db.fasta") };
			mqpar.groups = new[] { new GroupParams { multiplicity = 1, labels = new[] { new string[0] }, maxLabeledAa = 3, maxNmods = 5, maxCharge = 7,
				enzymes = new[] { "Trypsin/P" }, maxMissedCleavages = 2, variableModifications = new[] { "Oxidation (M)" }, firstSearchTol = 20,
				mainSearchTol = 4.5, enzymesFirstSearch = new string[0], variableModificationsFirstSearch = new string[0], isobaricLabels = new string[0],
				additionalVariableModifications = new string[0][], additionalVariableModificationProteins = new string[0][] } };
			string parFile = Path.Combine(folder, "par.xml");
			model.WriteParameterFile(parFile);
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				var stages = form.StartRun(1);
				form.WaitForRun();
				string proc = Path.Combine(folder, "combined", "proc");
				DateTime[] ends = stages.Select(s => File.GetLastWriteTimeUtc(Path.Combine(proc, string.Join("_", (s.GetMessagePrefix().Trim() + " 0").Split(Path.GetInvalidFileNameChars())) + ".finished.txt"))).ToArray();
				Assert.All(ends, end => Assert.True(end.Year > 2000));
				Assert.Equal(ends.OrderBy(t => t), ends);
			}
			string[] peptides = File.ReadAllLines(Path.Combine(folder, "combined", "txt", "peptides.txt")).Skip(1).Select(l => l.Split('\t')[0]).ToArray();
			Assert.Subset(new HashSet<string>(peptides), new HashSet<string> { "DLGEEHFK", "HPEYAVSVLLR", "LVNELTEFAK", "YLYEIAR" });
			Assert.Contains(File.ReadAllLines(Path.Combine(folder, "combined", "txt", "proteinGroups.txt")), l => l.StartsWith("sp|P1|PROT1\t"));
		}
	}
}
