/*
 * Runs optional stages and run types end to end, and unit-tests two small pieces of the all-ion
 * and real-time code. Group builds the same group settings as the other test files, varying only
 * the run type and isobaric labels. Run gives each file its own experiment and group, lets a
 * callback change the parameters, saves them and runs them through the main window, returning the
 * txt folder. Table turns a result file into one header-keyed dictionary per row, which the
 * assertions use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MaxQuant2;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using Xunit;

namespace Tests
{
	public class OptionalStagesTests
	{
		/// <summary>
		/// The settings match those of MainWindowTests.WriteParameters apart from the run type and
		/// the isobaric labels.
		/// </summary>
		private static GroupParams Group(LcmsRunType type, string[] isobaricLabels)
		{
			return new GroupParams { lcmsRunType = type, multiplicity = 1, labels = new[] { new string[0] }, maxLabeledAa = 3, maxNmods = 5, maxCharge = 7,
				enzymes = new[] { "Trypsin/P" }, maxMissedCleavages = 2, variableModifications = new[] { "Oxidation (M)" }, firstSearchTol = 20,
				mainSearchTol = 4.5, enzymesFirstSearch = new string[0], variableModificationsFirstSearch = new string[0], isobaricLabels = isobaricLabels,
				additionalVariableModifications = new string[0][], additionalVariableModificationProteins = new string[0][] };
		}

		/// <summary>
		/// Runs the files of the folder from the main window, with the parameters the model gives,
		/// one group per file of the given types, and what set changes; returns combined/txt.
		/// </summary>
		private static string Run(string folder, string[] names, LcmsRunType[] types, Action<MaxQuantParams> set, string[] isobaricLabels = null)
		{
			MaxQuantWorkflowModel model = new MaxQuantWorkflowModel();
			model.UpdateParameters(model.GetParameters());
			MaxQuantParams mqpar = (MaxQuantParams) model.BasicParams;
			mqpar.FilePaths = names.Select(n => Path.Combine(folder, n + ".raw")).ToArray();
			mqpar.Experiments = names;
			mqpar.Fractions = names.Select(n => (short) 32767).ToArray();
			// File i uses group i, so types needs at least as many entries as names.
			mqpar.ParamGroupIndices = names.Select((n, i) => i).ToArray();
			mqpar.fastaFiles = new[] { Path.Combine(folder, "db.fasta") };
			mqpar.groups = types.Select(t => Group(t, isobaricLabels ?? new string[0])).ToArray();
			// The callback runs after every default is filled in, so whatever it sets wins. Null
			// means no changes.
			set?.Invoke(mqpar);
			string parFile = Path.Combine(folder, "par.xml");
			model.WriteParameterFile(parFile);
			using (MainForm form = new MainForm())
			{
				form.Show();
				form.LoadParameterFile(parFile);
				form.StartRun(1);
				form.WaitForRun();
			}
			return Path.Combine(folder, "combined", "txt");
		}

		private static string NewFolder(string name)
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name + Path.GetRandomFileName())).FullName;
		}

		/// <summary>
		/// A standard run, with a feature a deamidation heavier than LVNELTEFAK, and a copy of it in a
		/// second group of type quantification only, with de novo sequencing and mass difference search.
		/// </summary>
		[Fact]
		public void DenovoMassDifferenceAndQuantificationOnlyRun()
		{
			string folder = NewFolder("quantonly");
			// O minus NH is the mass change of a deamidation. WriteRun adds a copy of the first
			// peptide, LVNELTEFAK, this much heavier at scan 265 with random fragments.
			MainWindowTests.WriteRun(folder, shift: MsLib.Mol.MolUtil.CalcMonoMass("O") - MsLib.Mol.MolUtil.CalcMonoMass("NH"));
			MainWindowTests.WriteRun(folder, "run1");
			// Run1 is a plain run of the same peptides, placed in a second group of type
			// quantification only.
			string txt = Run(folder, new[] { "run0", "run1" }, new[] { LcmsRunType.Standard, LcmsRunType.QuantificationOnly },
				p => { p.deNovoSequencing = true; p.massDifferenceSearch = true; p.massDifferenceMods = new[] { "Deamidation (NQ)" }; });
			var scans = Table(txt, "msmsScans.txt");
			// The {I|L} entries stand where the de novo sequence cannot tell the two isobaric
			// residues apart.
			Assert.Contains(scans, r => r["Raw file"] == "run0" && r["Sequence"] == "YLYEIAR" && r["DN Sequence"] == "Y{I|L}YE{I|L}AR");
			Assert.Contains(File.ReadAllLines(Path.Combine(txt, "massDifferences_run0.txt")), l => l.StartsWith("run0\tLVNELTEFAK\tDeamidation (NQ)\t2\t"));
			var peptide = Table(txt, "peptides.txt").Single(r => r["Sequence"] == "LVNELTEFAK");
			// The quantification-only run must reach at least 90% of run0's intensity for the
			// peptide.
			Assert.InRange(double.Parse(peptide["Intensity run1"], CultureInfo.InvariantCulture), 0.9 * double.Parse(peptide["Intensity run0"], CultureInfo.InvariantCulture), double.MaxValue);
		}

		private static Dictionary<string, string>[] Table(string txt, string name)
		{
			string[][] lines = File.ReadAllLines(Path.Combine(txt, name)).Select(l => l.Split('\t')).ToArray();
			// Data rows are keyed by header. Duplicate headers make ToDictionary throw, and a row
			// shorter than the header row throws an index error.
			return lines.Skip(1).Select(l => lines[0].Select((h, i) => new { h, i }).ToDictionary(c => c.h, c => l[c.i])).ToArray();
		}

		[Fact]
		public void AllIonRunIdentifiesThePeptides()
		{
			string folder = NewFolder("allion");
			// With allIon, WriteRun writes one precursor-less MS/MS scan after each MS1 scan
			// instead of targeted scans.
			MainWindowTests.WriteRun(folder, allIon: true);
			string txt = Run(folder, new[] { "run0" }, new[] { LcmsRunType.AllIonFragmentation }, null);
			// YLYEIAR, the shortest, is identified too but falls to the FDR of so few all-ion spectra.
			Assert.Subset(new HashSet<string>(Table(txt, "peptides.txt").Select(r => r["Sequence"])), new HashSet<string> { "DLGEEHFK", "HPEYAVSVLLR", "LVNELTEFAK" });
		}

		[Fact]
		public void AllIonTopXKeepsTheMostIntensePeaksAtTheSpectrumEnds()
		{
			// Ten peaks run from 200 to 380 in steps of 20. Only the first and last, at 200 and
			// 380, are intense (1000 against 10).
			double[] masses = Enumerable.Range(0, 10).Select(i => 200.0 + 20 * i).ToArray();
			float[] intensities = masses.Select(m => m == 200 || m == 380 ? 1000f : 10f).ToArray();
			int n = masses.Length;
			// The per-peak arrays after the intensities are zero-filled or null, with length n.
			var top = new MaxQuant2.Aif.AifSpectrum(masses, intensities, new int[n], new int[n], new string[n], new float[n], new bool[n], new int[n]).TopX(4, 100);
			Assert.Contains(200.0, top.Masses);
			Assert.Contains(380.0, top.Masses);
		}

		[Fact]
		public void RealTimeClusterIsSequencedOnlyWhenAMemberWas()
		{
			// The two centroids are half a unit apart, one isotope spacing at charge 2.
			double[] mz = { 500.0, 500.5 };
			float[] intens = { 100f, 50f };
			var centroids = new MaxQuant2.Realtime.RealTimeCentroidList(mz, intens, new float[2], new float[2]);
			var peaks = new[] { new MaxQuant2.Realtime.RealTimePeak(), new MaxQuant2.Realtime.RealTimePeak() };
			peaks[0].Grow(0, 0, centroids);
			peaks[1].Grow(0, 1, centroids);
			var cluster = new MaxQuant2.Realtime.RealTimeIsotopeCluster(new[] { 0, 1 }, 2);
			var list = new MaxQuant2.Realtime.RealTimePeakList();
			// The cluster is added once with no member sequenced, then again after peaks[1] is
			// marked. Entry 0 stays unsequenced, so the state is taken when the cluster is added.
			list.AddIso(cluster, -1, -1, mz, new float[2], peaks, intens, new List<double> { 1 }, 0, MaxQuant2.Realtime.RealTimeTargetingMode.Sequenced);
			peaks[1].Sequenced = true;
			peaks[1].SequenceCount = 1;
			list.AddIso(cluster, -1, -1, mz, new float[2], peaks, intens, new List<double> { 1 }, 0, MaxQuant2.Realtime.RealTimeTargetingMode.Sequenced);
			Assert.False(list.IsSequenced(0));
			Assert.True(list.IsSequenced(1));
		}

		[Fact]
		public void ReporterIonRunQuantifiesTheReporterPeaks()
		{
			// 6plex TMT: the peptides of P1 carry reporter peaks rising 1:2:...:6, those of P2 falling 6:5:...:1.
			string folder = NewFolder("reporter");
			// These are the six reporter m/z values, one per channel; tag labels each N-terminus
			// and lysine.
			double[] reporters = { 126.127726, 127.124761, 128.134436, 129.131471, 130.141145, 131.138180 };
			string[] p1 = { "LVNELTEFAK", "DLGEEHFK", "YLYEIAR", "HPEYAVSVLLR" }, p2 = { "GLSDGEWQQVLNVWGK", "VEADIAGHGQEVLIR", "LFTGHPETLEK" };
			// Features without a peptide (null) get no reporters. P1 peptides get 1e4·(1 + k) and
			// P2 peptides get 1e4·(6 − k).
			MainWindowTests.WriteRun(folder, protein2: p2, msmsPeaks: seq => seq == null ? new Tuple<double, double>[0] :
				reporters.Select((r, k) => Tuple.Create(r, 1e4 * (p2.Contains(seq) ? 6 - k : 1 + k))), tag: "C8Cx4H20NNxO2");
			// All isobaric labels whose names start with TMT6plex are passed to the group.
			string txt = Run(folder, new[] { "run0" }, new[] { LcmsRunType.ReporterIon }, null,
				MsLib.Mol.Tables.IsobaricLabelModifications.Keys.Where(k => k.StartsWith("TMT6plex")).ToArray());
			var peptides = Table(txt, "peptides.txt");
			foreach (string seq in p1.Concat(p2))
			{
				double[] q = Enumerable.Range(0, 6).Select(k => double.Parse(peptides.Single(r => r["Sequence"] == seq)["Reporter intensity " + k], CultureInfo.InvariantCulture)).ToArray();
				// Channel shares of 1..6 sum to 21. For P1, channel 0 should hold 1/21 ≈ 0.048 of
				// the total, within ±5%.
				for (int k = 0; k < 6; k++) Assert.InRange(q[k] / q.Sum(), 0.95 * (p1.Contains(seq) ? 1 + k : 6 - k) / 21, 1.05 * (p1.Contains(seq) ? 1 + k : 6 - k) / 21);
			}
			var proteins = Table(txt, "proteinGroups.txt");
			Func<string, int, double> protein = (id, k) => double.Parse(proteins.Single(r => r["Protein IDs"] == id)["Reporter intensity " + k], CultureInfo.InvariantCulture);
			// For P1, channel 5 over channel 0 is 6; for P2 the ratio runs the other way. Both are
			// allowed ±5%.
			Assert.InRange(protein("sp|P1|PROT1", 5) / protein("sp|P1|PROT1", 0), 5.7, 6.3);
			Assert.InRange(protein("sp|P2|PROT2", 0) / protein("sp|P2|PROT2", 5), 5.7, 6.3);
		}
	}
}
