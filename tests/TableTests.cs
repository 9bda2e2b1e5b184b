/*
 * Tests of quantification, protein grouping, table files and small parsing helpers. Call reaches
 * static methods, private ones included, by name and argument count, and rethrows what they throw
 * so Assert.Throws sees the real type. LogRatios feeds a fixed set of peptide intensities to the
 * label-free ratio step, and two LFQ tests build on it. The other tests each create their own
 * inputs, often in temporary folders, and read back what the code writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using BasicLib.Forms.Table;
using BasicLib.Parse;
using MaxQuant2.Lfq;
using MaxQuant2.Parser;
using MaxQuant2.ProteinTasks;
using MaxQuant2.QcModel.Summary;
using MaxQuant2.Reporter;
using MaxQuant2.Search;
using MaxQuant2.Table;
using MsLib.Data;
using Xunit;

namespace Tests
{
	public class TableTests
	{
		private static object Call(Type type, string name, params object[] args)
		{
			// Single throws when the type has no method, or more than one method, with that name
			// and argument count.
			MethodInfo m = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
				.Single(x => x.Name == name && x.GetParameters().Length == args.Length);
			try { return m.Invoke(null, args); }
			catch (TargetInvocationException e) { throw e.InnerException; }
		}

		// Four peptides seen in three experiments; experiment 1 has twice, experiment 2 half the
		// intensities of experiment 0.
		private static double[][] LogRatios(int minPeptides)
		{
			// Each experiment sees the same four peptides with the same ids. Experiment 1 has each
			// intensity doubled and experiment 2 halved. For the first peptide that is 1e6, 2e6
			// and 5e5.
			double[] base0 = { 1e6, 4e6, 2.5e5, 8e6 };
			var intensities = new[] { base0, base0.Select(x => 2 * x).ToArray(), base0.Select(x => x / 2).ToArray() };
			var ids = new[] { 0, 1, 2, 3 };
			object[] args =
			{
				intensities, new[] { new int[4], new int[4], new int[4] }, Enumerable.Repeat(new[] { true, true, true, true }, 3).ToArray(),
				new[] { ids, ids, ids }, Enumerable.Repeat(new[] { 2, 2, 2, 2 }, 3).ToArray(), new double[0], minPeptides, null,
				false, false, new IntensityCorrectionFunc(0.0), false
			};
			return (double[][])Call(typeof(LabelFreeQuantification), "CalcLogRatios", args);
		}

		[Fact]
		public void LfqGivesTheRatiosOfThePeptideIntensities()
		{
			// Natural log: lratios[1][0] = ln(2e6 / 1e6) ≈ 0.693147.
			double[][] lratios = LogRatios(2);
			Assert.Equal(Math.Log(2), lratios[1][0], 9);
			var lfq = (double[])Call(typeof(LabelFreeQuantification), "CalcResultIntensitiesWeights",
				new[] { 0, 1, 2 }, 3, lratios, new[] { 1.3e7, 2.6e7, 6.5e6 });
			// The result intensities keep the factors 2 and 0.5 between the experiments.
			Assert.Equal(2, lfq[1] / lfq[0], 9);
			Assert.Equal(0.5, lfq[2] / lfq[0], 9);
		}

		[Fact]
		public void LfqNeedsTheMinimumOfSharedPeptides()
		{
			// Asking for 5 shared peptides when only 4 exist makes every ratio past row 0 NaN.
			Assert.True(LogRatios(5).Skip(1).SelectMany(r => r).All(double.IsNaN));
		}

		[Fact]
		public void LfqTakesOnlyTheFilesOfGroupsWithLfq()
		{
			var mqpar = new MaxQuant2.Basic.MaxQuantParams { separateLfq = false, FilePaths = new[] { "a.raw", "b.raw", "c.raw" }, ParamGroupIndices = new[] { 0, 1, 0 },
				groups = new[] { new MaxQuant2.Basic.GroupParams { lfqMode = LfqMode.Lfq }, new MaxQuant2.Basic.GroupParams() } };
			// Files a and c belong to group 0, the only group with LFQ, so only their indexes 0
			// and 2 come back.
			Assert.Equal(new[] { 0, 2 }, mqpar.GetLfqFileInds(0));
		}

		[Fact]
		public void ProteinsWithContainedPeptidesAreGrouped()
		{
			// P2's peptides are a subset of P1's, P4 has exactly P1's peptides, and P3 shares only
			// CK.
			var proteinToPeptide = new Dictionary<string, HashSet<string>>
			{
				{ "P1", new HashSet<string> { "AK", "BK", "CK" } }, { "P2", new HashSet<string> { "AK", "BK" } },
				{ "P3", new HashSet<string> { "CK", "DK" } }, { "P4", new HashSet<string> { "CK", "BK", "AK" } }
			};
			SearchEngineAnalysis.CreateProteinAndPeptideLists(proteinToPeptide, out string[][] names, out string[][] peptides);
			SearchEngineAnalysis.ClusterProteins(ref names, ref peptides);
			Assert.Equal(2, names.Length);
			// P1, P4 and P2 merge under P1's peptides. P3 stays apart because DK is not in P1.
			Assert.Equal(new[] { "P1", "P4", "P2" }, names[0]);
			Assert.Equal(new[] { "AK", "BK", "CK" }, peptides[0]);
			Assert.Equal(new[] { "P3" }, names[1]);
			Assert.Equal(new[] { "CK", "DK" }, peptides[1]);
		}

		[Fact]
		public void AProteinInTwoGroupsIsRejected()
		{
			// The folder name is fixed, so the folder is reused across runs and never removed.
			string folder = Path.Combine(Path.GetTempPath(), "tabletests_ps");
			Directory.CreateDirectory(folder);
			string fasta = Path.Combine(folder, "p.fasta");
			File.WriteAllText(fasta, ">P1 first\nAKBKCK\n>P2 second\nAKBK\n");
			// The pattern takes the identifier up to the first space. The assertion needs the
			// description to hold the second word of the header, "first".
			var proteins = new ProteinSet(folder, new[] { fasta }, new[] { ">([^ ]*)" }, null, null, null, false, false);
			Assert.Equal("first", proteins.Get("P1").Description.Split(' ')[1]);
			var groups = new[] { new TmpProteinGroup(new[] { "P1", "P2" }, new[] { "AK" }), new TmpProteinGroup(new[] { "P2" }, new[] { "BK" }) };
			// P2 belongs to both groups, which GetAnnotations refuses with ArgumentException.
			Assert.Throws<ArgumentException>(() => ProteinProcessing.GetAnnotations(proteins, groups));
		}

		[Fact]
		public void APeptideIsCutOnlyByTheEnzymeSetsThatYieldIt()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tabletests_cuts" + Path.GetRandomFileName())).FullName;
			string fasta = Path.Combine(folder, "p.fasta");
			// Trypsin cuts after K, giving PEPTIDEK and AAAAAAR. AspN cuts before D, giving PEPTI
			// and DEKAAAAAAR, so it never yields PEPTIDEK.
			File.WriteAllText(fasta, ">P1 one\nPEPTIDEKAAAAAAR\n");
			var proteins = new ProteinSet(folder, new[] { fasta }, new[] { ">([^ ]*)" }, null, null, null, false, false);
			var mqpar = new MaxQuant2.Basic.MaxQuantParams { decoyMode = "revert", fixedModifications = new string[0], groups = new[] {
				new MaxQuant2.Basic.GroupParams { enzymes = new[] { "Trypsin" } }, new MaxQuant2.Basic.GroupParams { enzymes = new[] { "AspN" } } } };
			var enzymes = new[] { new BasicLib.Data.EquatableArray<string>(new[] { "Trypsin" }), new BasicLib.Data.EquatableArray<string>(new[] { "AspN" }) };
			var cdata = new MaxQuant2.Data.CombinedData(folder, false) { AllEnzymes = enzymes };
			var peptide = ProteinProcessing.CreatePeptides(new[] { new TmpProteinGroup(new[] { "P1" }, new[] { "PEPTIDEK" }) }, mqpar, proteins, cdata)[0];
			// Trypsin yields PEPTIDEK; AspN, which cuts before D, does not.
			Assert.Equal(0, peptide.GetMissedCleavages(enzymes[0]));
			// The peptide gets 0 missed cleavages for the set that yields it and -1 for the set
			// that does not.
			Assert.Equal(-1, peptide.GetMissedCleavages(enzymes[1]));
		}

		[Fact]
		public void OfProteinsWithEqualPeptideCountsTheLongerLeadsTheGroup()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tabletests_lead" + Path.GetRandomFileName())).FullName;
			string fasta = Path.Combine(folder, "p.fasta");
			// Both proteins hold both peptides. P1 has 18 residues, and P2 has 9 + 18 + 8 = 35.
			File.WriteAllText(fasta, ">P1 short\nLVNELTEFAKDLGEEHFK\n>P2 long\nMGGGGGGGRLVNELTEFAKDLGEEHFKGGGGGGGR\n");
			var proteins = new ProteinSet(folder, new[] { fasta }, new[] { ">([^ ]*)" }, null, null, null, false, false);
			string[] peptides = { "DLGEEHFK", "LVNELTEFAK" };
			var mqpar = new MaxQuant2.Basic.MaxQuantParams { decoyMode = "revert", groups = new[] { new MaxQuant2.Basic.GroupParams { enzymes = new[] { "Trypsin/P" }, maxMissedCleavages = 2 } } };
			var group = new MaxQuant2.Data.ProteinGroup(new TmpProteinGroup(new[] { "P1", "P2" }, peptides), peptides, mqpar,
				new Dictionary<string, ProteinAnnotation>(), 0, proteins);
			Assert.Equal(new[] { "P2", "P1" }, group.ProteinIds);
		}

		[Fact]
		public void AWrittenTableReadsBackAsTabSeparatedText()
		{
			string txt = Path.GetTempFileName(), ser = Path.GetTempFileName();
			var table = new DataTableWriterSerializer(txt, ser, false);
			// The parameter table has exactly the two columns Parameter and Value, in that order.
			ParameterTable.CreateColumns(table);
			foreach (var kv in new[] { new[] { "Version", "1.0" }, new[] { "Peptide FDR", "0.01" } })
			{
				DataRow2 row = table.NewRow();
				row["Parameter"] = kv[0];
				row["Value"] = kv[1];
				table.AddRow(row);
			}
			// Close comes before either file is read, so all rows have been written.
			table.Close();
			Assert.Equal(new[] { "Parameter\tValue", "Version\t1.0", "Peptide FDR\t0.01" }, File.ReadAllLines(txt));
			Assert.Equal(new[] { "1.0", "0.01" }, TabSep.GetColumn("Value", txt));
			using (var stream = File.OpenRead(ser))
			{
				// GetFilePos gives each row's offset in the serialized file. Entry 1 is the second
				// row, which deserializes to that row's values as an object array.
				stream.Seek(table.GetFilePos()[1], SeekOrigin.Begin);
				Assert.Equal(new object[] { "Peptide FDR", "0.01" }, (object[])new BinaryFormatter().Deserialize(stream));
			}
		}

		[Fact]
		public void SimTablesListTheirOwnRows()
		{
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tabletests_sim" + Path.GetRandomFileName())).FullName;
			var writer = new DataTableWriterSerializer(Path.Combine(folder, "simScans.txt"), Path.Combine(folder, "simScans.ser"), false);
			// The offset arrays of the other tables must be set. SimPeptidesTableFilePos is empty,
			// which gives the SIM peptides table no rows.
			var combined = new MaxQuant2.Data.CombinedData(folder, false) { MsScansTableFilePos = new long[3], AllPeptidesTableFilePos = new long[3], SimPeptidesTableFilePos = new long[0] };
			SimScansTable.CreateColumns(writer, combined, new MaxQuant2.Basic.MaxQuantParams { Fractions = new[] { short.MaxValue }, Experiments = new[] { "" } });
			DataRow2 row = writer.NewRow();
			row["Scan Number"] = 7;
			writer.AddRow(row);
			writer.Close();
			// The offsets are known only after Close, and SimScansTable finds its rows through
			// them.
			combined.SimScansTableFilePos = writer.GetFilePos();
			var sim = new SimScansTable("SIM scans", combined);
			// Index 3 is the Scan Number column only because of the order that CreateColumns adds
			// columns in.
			Assert.Equal(new object[] { 7 }, Enumerable.Range(0, sim.RowCount).Select(r => sim.GetEntry(r, 3)));
			Assert.Equal(0, new SimPeptidesTable("SIM peptides", combined).RowCount);
		}

		[Fact]
		public void ATableRejectsATwiceNamedColumn()
		{
			var table = new DataTableWriter(Path.GetTempFileName());
			table.AddColumn("id", 45, ColumnType.Int, "", Visibility.Default);
			// The second AddColumn with a name already used throws ArgumentException. Close still
			// runs afterwards.
			Assert.Throws<ArgumentException>(() => table.AddColumn("id", 45, ColumnType.Int, "", Visibility.Default));
			table.Close();
		}

		[Fact]
		public void ReporterIntensitiesAreCorrectedForImpurities()
		{
			// Channel 0 leaks 10 % into channel 1; a negative solution is clipped to 0.
			var correction = new double[,] { { 1, 0, 0 }, { 0.1, 1, 0 }, { 0, 0, 1 } };
			// Channel 1 is corrected to 60 - 0.1 × 100 = 50. Rounding to 9 decimals absorbs
			// floating-point error.
			var result = (double[])Call(typeof(ReporterQuantification), "Correct", new[] { 100.0, 60, 0 }, correction, new List<int> { 0, 1 });
			Assert.Equal(new[] { 100, 50, 0.0 }, result.Select(x => Math.Round(x, 9)));
			// The two-argument overload: 5 - 0.1 × 100 = -5, which is clipped to 0.
			result = (double[])Call(typeof(ReporterQuantification), "Correct", new[] { 100.0, 5 }, new double[,] { { 1, 0 }, { 0.1, 1 } });
			Assert.Equal(0, result[1]);
		}

		[Fact]
		public void UnimodCompositionSplitsGainsAndLossesAndRejectsUnknownAtoms()
		{
			var c = new UnimodComposition();
			// Positive counts go to DeltaPlus. Negative counts go to DeltaMinus, which shows their
			// size without the sign.
			c.Add(2, "H");
			c.Add(-1, "O");
			Assert.Equal("H2", c.DeltaPlus.ToString());
			Assert.Equal("O1", c.DeltaMinus.ToString());
			Assert.Throws<Exception>(() => c.Add(1, "Xx"));
		}

		[Fact]
		public void QcSummaryFindsTheTableOfAColumn()
		{
			string ext = null;
			// With ext null, the lookup fills in the table the column belongs to, here "ms".
			Assert.Equal("TIC", Summary.GetColumnName("TotalIonCurrent", ref ext));
			Assert.Equal("ms", ext);
			ext = "msms";
			// An extension already given is left unchanged. An unknown property gives null.
			Assert.NotNull(Summary.GetColumnName("TotalIonCurrent", ref ext));
			Assert.Equal("msms", ext);
			Assert.Null(Summary.GetColumnName("NoSuchProperty", ref ext));
		}
	}
}
