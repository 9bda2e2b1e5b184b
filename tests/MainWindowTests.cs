using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
			string[] files = { Path.Combine(folder, "a.raw"), Path.Combine(folder, "b.raw") };
			foreach (string file in files) File.WriteAllLines(file, new[] { "S 1 1 0.5", "400.2 1000", "S 2 2 0.6 400.2 2", "120.1 50" });
			string parFile = Path.Combine(folder, "par.xml");
			using (MainForm writer = new MainForm())
			{
				writer.Show();
				writer.SaveParameterFile(Path.Combine(folder, "fresh.xml"));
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
				form.LoadParameterFile(Path.Combine(folder, "fresh.xml"));
				Assert.Empty(form.ParameterPanel.GetFilenames());
				form.LoadParameterFile(parFile);
				Assert.Equal(files, form.ParameterPanel.GetFilenames());
				Assert.True(form.ParameterPanel.Parameters.GetBoolParam("Re-quantify").Value);
				Assert.Equal(3, form.ParameterPanel.GroupSpecificPanel.GetParameters(0).GetIntParam("Max. missed cleavages").Value);
				// Closing the window during a run stops the run and the Performance tab's poll.
				form.StartRun(1);
				form.Close();
				form.WaitForRun();
				Assert.Empty(Directory.GetFiles(Path.Combine(folder, "combined", "proc"), "*.finished.txt"));
				object panel = typeof(MainForm).GetField("performancePanel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
				Assert.Null(panel.GetType().GetField("updateThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel));
			}
		}

		private static string F(double x) => x.ToString("R", CultureInfo.InvariantCulture);

		/// <summary>
		/// Runs of 300 MS1 scans (name.raw, or run0.raw, run1.raw, ... where nfiles is above 1)
		/// with tryptic peptides of the first nproteins proteins (four of P1, three of P2, two of P3,
		/// and in P2 and P3 one with missed cleavages each, which come in the first and at the end of
		/// the last run), the first at scan firstApex, and 120 features that no peptide of the
		/// database explains (its other 499 proteins are random), each with one MS/MS scan (b and y
		/// ions, or random peaks) near its apex. Where heavy is above 0, each peptide also comes
		/// labelled with Arg10 and Lys8, that many times as high; the other features stay unpaired.
		/// Tryptic peptides given in protein2 join them as the protein P2; msmsPeaks adds peaks to the
		/// MS/MS spectrum of a peptide (null for the others); shift adds a copy of the first peptide's
		/// feature that much heavier, with random fragments; allIon writes one MS/MS scan without
		/// precursor after each MS1 scan, holding the fragments of all that elutes; tag is the formula
		/// of a label on each peptide's N-terminus and lysines; without peptideMsms the peptides have
		/// no MS/MS scan.
		/// </summary>
		internal static void WriteRun(string folder, string name = "run0", string[] protein2 = null,
			Func<string, IEnumerable<Tuple<double, double>>> msmsPeaks = null, double shift = 0, bool allIon = false, string tag = null,
			bool peptideMsms = true, int nfiles = 1, int nproteins = 1, int firstApex = 40, double heavy = 0)
		{
			Random rnd = new Random(7);
			string[][] proteins = {
				new[] { "MKWVTFLSLLFSSAYSRGVFRRDTHKSEIAHRFKDLGEEHFKGLVLIAFSQYLQKCPFDEHVKLVNELTEFAKTCVADESHGNCDKSLHTLFGDKYLYEIARRHPEYAVSVLLRLAK",
					"LVNELTEFAK", "DLGEEHFK", "YLYEIAR", "HPEYAVSVLLR" },
				new[] { "MSTAGEVLKAPLSDFTEGRWLPTEANVQRSAGDLIYEHKTPVAENLFGRDYK", "APLSDFTEGR", "WLPTEANVQR", "SAGDLIYEHK", "WLPTEANVQRSAGDLIYEHK" },
				new[] { "MGHNPEQYLSAFGKVTDELWQPGIRESLFAGYNDMVTKQAPEGHLRKDFSGYAR", "VTDELWQPGIR", "QAPEGHLR", "QAPEGHLRKDFSGYAR" } };
			List<string> fasta = new List<string>();
			for (int i = 0; i < nproteins; i++) fasta.AddRange(new[] { ">sp|P" + (i + 1) + "|PROT" + (i + 1) + " Test protein", proteins[i][0] });
			for (int i = 2; i <= 500; i++) fasta.Add(">sp|Q" + i + "|RND" + i + " Random protein\n" + new string(Enumerable.Range(0, 300).Select(k => "ACDEFGHIKLMNPQRSTVWY"[rnd.Next(20)]).ToArray()));
			if (protein2 != null) fasta.Add(">sp|P2|PROT2 Second test protein\n" + string.Concat(protein2));
			File.WriteAllLines(Path.Combine(folder, "db.fasta"), fasta);
			var feats = new List<Tuple<double[][], int, int, double, double[]>>(); // isotope pattern, charge, apex scan, height, fragments
			string[] seqs = proteins.Take(nproteins).SelectMany(p => p.Skip(1)).ToArray();
			int nfirst = seqs.Length;
			seqs = seqs.Concat(protein2 ?? new string[0]).ToArray();
			// The two with missed cleavages come in one run each: the one with two sites side by side
			// at the end of the last run.
			var onlyIn = new Dictionary<object, int>();
			for (int n = 0; n < seqs.Length; n++)
			{
				// Light, then heavy: Lys8 and Arg10 shift the ions that hold them.
				for (int state = 0; state < (heavy > 0 ? 2 : 1); state++)
				{
					string seq = seqs[n];
					Func<char, double> label = c => state == 0 ? 0 : c == 'K' ? 8.0141988 : c == 'R' ? 10.0082686 : 0;
					Molecule m = new Molecule("H2O");
					List<double> fragments = new List<double>();
					double t = tag == null ? 0 : MolUtil.CalcMonoMass(tag), b = MolUtil.MassProton + t, y = MolUtil.MassWater + MolUtil.MassProton;
					for (int i = 0; i < seq.Length; i++)
					{
						m = Molecule.Sum(m, new Molecule(AminoAcid.FromLetter(seq[i]).Formula + (tag != null && (i == 0 || seq[i] == 'K') ? tag : "")));
						if (i == seq.Length - 1) break;
						b += AminoAcid.AaMonoMasses[seq[i]] + label(seq[i]) + (seq[i] == 'K' ? t : 0);
						y += AminoAcid.AaMonoMasses[seq[seq.Length - 1 - i]] + label(seq[seq.Length - 1 - i]) + (seq[seq.Length - 1 - i] == 'K' ? t : 0);
						fragments.AddRange(i > 0 ? new[] { b, y } : new[] { y });
					}
					double[][] pattern = m.GetIsotopeDistribution(0.2);
					pattern[0] = pattern[0].Select(x => x + seq.Sum(label)).ToArray();
					bool last = seq == "QAPEGHLRKDFSGYAR";
					int apex = n >= nfirst ? 15 + 50 * (n - nfirst) : last ? 282 : firstApex + 200 / nfirst * n;
					feats.Add(Tuple.Create(pattern, seq.Length > 10 ? 3 : 2, apex, 2e7 * (state == 0 ? 1 : heavy), fragments.ToArray()));
					if (last || seq == "WLPTEANVQRSAGDLIYEHK") onlyIn.Add(feats[feats.Count - 1], last ? nfiles - 1 : 0);
				}
			}
			int npeptides = feats.Count;
			if (shift != 0) feats.Add(Tuple.Create(new[] { feats[0].Item1[0].Select(x => x + shift).ToArray(), feats[0].Item1[1] }, feats[0].Item2, 265, 2e7,
				Enumerable.Range(0, 150).Select(k => 100 + rnd.NextDouble() * 900).ToArray()));
			for (int i = 0; i < 120; i++)
			{
				double mass = (int) (800 + rnd.NextDouble() * 1700) * 1.000495 + rnd.NextDouble() * 0.02;
				feats.Add(Tuple.Create(MolUtil.GetAverageIsotopePattern(mass, true), 2 + rnd.Next(2), 20 + rnd.Next(260), 1e6 + 5e6 * rnd.NextDouble(),
					Enumerable.Range(0, 150).Select(k => 100 + rnd.NextDouble() * (mass - 100)).ToArray()));
			}
			for (int file = 0; file < nfiles; file++)
			{
				List<string> lines = new List<string>();
				int scan = 1;
				var present = feats.Where(f => !onlyIn.ContainsKey(f) || onlyIn[f] == file).ToList();
				for (int s = 0; s < 300; s++)
				{
					double rt = 1 + s * 0.03;
					lines.Add("S " + scan++ + " 1 " + F(rt));
					var peaks = Enumerable.Range(0, 30).Select(k => Tuple.Create(350 + rnd.NextDouble() * 1200, 2e4 * (1 + rnd.NextDouble()))).ToList();
					foreach (var f in present)
					{
						double elution = f.Item4 * Math.Exp(-Math.Pow(s - f.Item3, 2) / 32), max = f.Item1[1].Max();
						for (int k = 0; k < f.Item1[0].Length && k < 5 && elution > 5e4; k++)
							peaks.Add(Tuple.Create(MolUtil.ConvertToMz(f.Item1[0][k], f.Item2) * (1 + 1e-6 * (rnd.NextDouble() - 0.5)), elution * f.Item1[1][k] / max * (0.97 + 0.06 * rnd.NextDouble())));
					}
					lines.AddRange(peaks.OrderBy(p => p.Item1).Select(p => F(Math.Round(p.Item1, 5)) + " " + F(Math.Round(p.Item2))));
					if (allIon)
					{
						lines.Add("S " + scan++ + " 2 " + F(rt + 0.001));
						var fragments = present.SelectMany(f => f.Item5.Select(m => Tuple.Create(m, 5e-3 * f.Item4 * Math.Exp(-Math.Pow(s - f.Item3, 2) / 32)))).Where(p => p.Item2 > 5e3);
						lines.AddRange(fragments.OrderBy(p => p.Item1).Select(p => F(Math.Round(p.Item1, 5)) + " " + F(Math.Round(p.Item2))));
					}
					foreach (var f in present.Where(f => !allIon && Math.Max(f.Item3 - 2, 0) == s && (peptideMsms || feats.IndexOf(f) >= npeptides)))
					{
						lines.Add("S " + scan++ + " 2 " + F(rt + 0.001) + " " + F(Math.Round(MolUtil.ConvertToMz(f.Item1[0][0], f.Item2), 5)) + " " + f.Item2);
						int pep = feats.IndexOf(f);
						var fragments = f.Item5.Select(m => Tuple.Create(m, 1e5 * (0.2 + rnd.NextDouble()))).Concat(Enumerable.Range(0, 15).Select(k => Tuple.Create(100 + rnd.NextDouble() * 1000, 1e4 * (0.2 + rnd.NextDouble()))));
						if (msmsPeaks != null) fragments = fragments.Concat(msmsPeaks(pep < seqs.Length ? seqs[pep] : null));
						lines.AddRange(fragments.OrderBy(p => p.Item1).Select(p => F(Math.Round(p.Item1, 5)) + " " + F(Math.Round(p.Item2))));
					}
				}
				File.WriteAllLines(Path.Combine(folder, (nfiles > 1 ? "run" + file : name) + ".raw"), lines);
			}
		}

		/// <summary>
		/// Writes the parameter file of a run of the files in folder, in an experiment each, with the
		/// group's labels.
		/// </summary>
		internal static string WriteParameters(string folder, int nfiles, string[][] labels)
		{
			MaxQuantWorkflowModel model = new MaxQuantWorkflowModel();
			model.UpdateParameters(model.GetParameters());
			MaxQuantParams mqpar = (MaxQuantParams) model.BasicParams;
			mqpar.FilePaths = Enumerable.Range(0, nfiles).Select(i => Path.Combine(folder, "run" + i + ".raw")).ToArray();
			mqpar.Experiments = Enumerable.Range(0, nfiles).Select(i => nfiles > 1 ? "e" + i : "").ToArray();
			mqpar.Fractions = Enumerable.Repeat((short) 32767, nfiles).ToArray();
			mqpar.ParamGroupIndices = new int[nfiles];
			mqpar.fastaFiles = new[] { Path.Combine(folder, "db.fasta") };
			mqpar.groups = new[] { new GroupParams { multiplicity = (byte) labels.Length, labels = labels, maxLabeledAa = 3, maxNmods = 5, maxCharge = 7,
				enzymes = new[] { "Trypsin/P" }, maxMissedCleavages = 2, variableModifications = new[] { "Oxidation (M)" }, firstSearchTol = 20,
				mainSearchTol = 4.5, enzymesFirstSearch = new string[0], variableModificationsFirstSearch = new string[0], isobaricLabels = new string[0],
				additionalVariableModifications = new string[0][], additionalVariableModificationProteins = new string[0][] } };
			string parFile = Path.Combine(folder, "par.xml");
			model.WriteParameterFile(parFile);
			return parFile;
		}

		private static string[][] ReadTable(string folder, string name)
		{
			return File.ReadAllLines(Path.Combine(folder, "combined", "txt", name)).Select(l => l.Split('\t')).ToArray();
		}

		private static readonly string[] peptides = { "APLSDFTEGR", "DLGEEHFK", "HPEYAVSVLLR", "LVNELTEFAK", "QAPEGHLR", "SAGDLIYEHK", "VTDELWQPGIR", "WLPTEANVQR", "YLYEIAR" };

		/// <summary>
		/// Two files in two experiments on two threads, the first peptide starting in the first scan.
		/// </summary>
		[Fact]
		public void RunFromTheWindowIdentifiesThePeptides()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mainwindowrun" + Path.GetRandomFileName())).FullName;
			WriteRun(folder, nfiles: 2, nproteins: 3, firstApex: 5);
			string parFile = WriteParameters(folder, 2, new[] { new string[0] });
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				var stages = form.StartRun(2);
				form.WaitForRun();
				string proc = Path.Combine(folder, "combined", "proc");
				DateTime[] ends = stages.Select(s => File.GetLastWriteTimeUtc(Path.Combine(proc, string.Join("_", (s.GetMessagePrefix().Trim() + " 0").Split(Path.GetInvalidFileNameChars())) + ".finished.txt"))).ToArray();
				Assert.All(ends, end => Assert.True(end.Year > 2000));
				Assert.Equal(ends.OrderBy(t => t), ends);
			}
			Assert.Equal(peptides, ReadTable(folder, "peptides.txt").Skip(1).Select(l => l[0]).Where(peptides.Contains).OrderBy(p => p));
			string[] proteins = ReadTable(folder, "proteinGroups.txt").Select(l => l[0]).ToArray();
			Assert.All(new[] { "sp|P1|PROT1", "sp|P2|PROT2", "sp|P3|PROT3" }, p => Assert.Contains(p, proteins));
		}

		/// <summary>
		/// A SILAC pair of each peptide, heavy (Arg10, Lys8) twice as high as light, among unpaired
		/// features: no MS/MS of a pair finds a decoy.
		/// </summary>
		[Fact]
		public void SilacRunFromTheWindowGivesTheRatios()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mainwindowsilac" + Path.GetRandomFileName())).FullName;
			WriteRun(folder, nproteins: 3, heavy: 2);
			string parFile = WriteParameters(folder, 1, new[] { new string[0], new[] { "Arg10", "Lys8" } });
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				form.StartRun(1);
				form.WaitForRun();
			}
			string[][] table = ReadTable(folder, "proteinGroups.txt");
			int ratio = Array.IndexOf(table[0], "Ratio H/L");
			foreach (string protein in new[] { "sp|P1|PROT1", "sp|P2|PROT2", "sp|P3|PROT3" })
			{
				double r = double.Parse(table.Single(l => l[0] == protein)[ratio], CultureInfo.InvariantCulture);
				Assert.InRange(r > 1 ? r : 1 / r, 1.8, 2.2);
			}
			// The MS/MS scan of each unpaired feature is taken on its monoisotopic peak.
			string[][] all = ReadTable(folder, "allPeptides.txt");
			int type = Array.IndexOf(all[0], "Type"), iso = Array.IndexOf(all[0], "MSMS Isotope Indices");
			Assert.Equal(new[] { "0" }, all.Where(l => l[type] == "ISO" && l[iso] != "").Select(l => l[iso]).Distinct());
		}

		/// <summary>
		/// The second file's parameter group allows charges up to 4, the first group's up to 7.
		/// </summary>
		[Fact]
		public void SilacRunWithALowerMaxChargeInTheSecondGroupWritesTheSummary()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mainwindowsilac" + Path.GetRandomFileName())).FullName;
			WriteRun(folder, nfiles: 2, heavy: 2);
			string parFile = WriteParameters(folder, 2, new[] { new string[0], new[] { "Arg10", "Lys8" } });
			MaxQuantParams mqpar = MaxQuantParams.Read(parFile);
			GroupParams second = MaxQuantParams.Read(parFile).groups[0];
			second.maxCharge = 4;
			mqpar.groups = new[] { mqpar.groups[0], second };
			mqpar.ParamGroupIndices = new[] { 0, 1 };
			mqpar.Write(parFile);
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				form.StartRun(1);
				form.WaitForRun();
			}
			Assert.Single(ReadTable(folder, "summary.txt"), l => l[0] == "run1");
		}
	}
}
