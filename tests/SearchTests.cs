/*
 * Tests the search engine parts on a spectrum built by hand. BIons and YIons add up residue masses
 * into singly charged fragment ladders. Spectrum merges those ladders with noise peaks, and Score
 * passes the result to the Andromeda score. The same spectrum feeds the scoring, annotation and de
 * novo tests. Another test writes it to a peak list, searches it against a small FASTA file and
 * reads the result file back. The remaining tests cover writing multiplex search parameters,
 * digestion, decoys and query title parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using MaxQuant2.Basic;
using MaxQuant2.Denovo;
using MaxQuant2.Forms.Ms2;
using MaxQuant2.Search;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;
using Xunit;

namespace Tests
{
	public class SearchTests
	{
		/// <summary>
		/// Monoisotopic masses of a proton and of water.
		/// </summary>
		private const double proton = 1.007276467;
		private const double water = 18.010564684;

		/// <summary>
		/// Monoisotopic residue masses, only for the letters used here. Any other letter throws
		/// KeyNotFoundException in the helpers.
		/// </summary>
		private static readonly Dictionary<char, double> residue = new Dictionary<char, double>
		{
			{'P', 97.052764}, {'E', 129.042593}, {'T', 101.047679}, {'I', 113.084064}, {'D', 115.026943}, {'K', 128.094963}
		};

		/// <summary>The singly charged b ions (b1 first) of the peptide.</summary>
		private static List<double> BIons(string seq)
		{
			// b_i is the proton plus the first i residues. The loop stops one short, so the full
			// peptide gets no b ion. For PEPTIDEK: b1 = 1.007276 + 97.052764 = 98.060040, and b2 =
			// 98.060040 + 129.042593 = 227.102633.
			var b = new List<double>();
			double m = proton;
			for (int i = 0; i < seq.Length - 1; i++) b.Add(m += residue[seq[i]]);
			return b;
		}

		/// <summary>The singly charged y ions (y1 first) of the peptide.</summary>
		private static List<double> YIons(string seq)
		{
			var y = new List<double>();
			// The sum starts from water plus a proton and adds residues from the C-terminus. For
			// PEPTIDEK, y1 = 19.017841 + 128.094963 = 147.112804. Stopping before index 0 leaves
			// out the full peptide.
			double m = water + proton;
			for (int i = seq.Length - 1; i > 0; i--) y.Add(m += residue[seq[i]]);
			return y;
		}

		/// <summary>The b and y ladders of PEPTIDEK with a few noise peaks, sorted by mass.</summary>
		private static void Spectrum(out double[] masses, out float[] intensities)
		{
			// 7 b ions at intensity 40, 7 y ions at 100 and 6 noise peaks at 10, which makes 20
			// peaks.
			var peaks = new List<Tuple<double, float>>();
			peaks.AddRange(BIons("PEPTIDEK").Select(m => Tuple.Create(m, 40f)));
			peaks.AddRange(YIons("PEPTIDEK").Select(m => Tuple.Create(m, 100f)));
			foreach (double noise in new[] {160.5, 255.2, 390.7, 505.3, 650.9, 770.4}) peaks.Add(Tuple.Create(noise, 10f));
			peaks.Sort((a, b) => a.Item1.CompareTo(b.Item1));
			masses = peaks.Select(p => p.Item1).ToArray();
			intensities = peaks.Select(p => p.Item2).ToArray();
		}

		private static double Score(string sequence, double[] masses, float[] intensities)
		{
			// The neutral peptide mass is the residue sum plus water. It is scored with a 20 ppm
			// tolerance, HCD fragmentation and specific Trypsin/P.
			var peptide = new SearchEnginePeptide(sequence, null, new int[0], sequence.Sum(c => residue[c]) + water, 0, 2);
			return Identifications.CalcAndromedaScore(peptide, 20, "ppm", 12, 100, new string[0], masses, intensities,
				FragmentationType.hcd, false, false, false, false, new ushort[0], new[] {Tables.ToEnzyme("Trypsin/P")}, EnzymeMode.Specific);
		}

		[Fact]
		public void SpectrumScoresItsOwnPeptideAboveARearrangedOne()
		{
			double[] masses;
			float[] intensities;
			Spectrum(out masses, out intensities);
			double right = Score("PEPTIDEK", masses, intensities);
			// Same composition and so the same precursor mass, but other fragments.
			double wrong = Score("EPETPDIK", masses, intensities);
			Assert.True(right > 0);
			// The right peptide must win by more than 10 score points. The message shows both
			// scores when it does not.
			Assert.True(right > wrong + 10, right + " vs " + wrong);
		}

		[Fact]
		public void SearchOfAPeakListFileFindsThePeptide()
		{
			string folder = Path.Combine(Path.GetTempPath(), "searchtest" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string fasta = Path.Combine(folder, "db.fasta");
			// Trypsin/P cuts after K even before P, so P1 yields PEPTIDEK and P2 yields EPETPDIK.
			// Both have the same composition.
			File.WriteAllLines(fasta, new[] {">P1 one", "AAKPEPTIDEKGGR", ">P2 two", "GGREPETPDIKAA"});
			var sp = new SearchEngineParams(new[] {"Trypsin/P"}, EnzymeMode.Specific, 2, new string[0], new string[0], new[] {fasta},
				MsLib.Decoy.DecoyMode.Revert, false, false, "KR", 20, 250, false, new string[0][], new string[0][], 100, 5000, 5, false, 8, 25);
			// The HCD fragment settings are set before the parameters are written to run1.apar.
			sp.SetFromFragmentationType(new FragmentSpectrumSettings("FTMS", 12, 20, true, false, false, false, false, false), FragmentationType.hcd);
			sp.Write(Path.Combine(folder, "run1.apar"));
			double[] masses;
			float[] intensities;
			Spectrum(out masses, out intensities);
			// Precursor m/z for charge 2 is (M + 2 protons) / 2. Here M = 909.444363 + 18.010565 =
			// 927.454928, which gives (927.454928 + 2.014553) / 2 ≈ 464.734740.
			double mz = ("PEPTIDEK".Sum(c => residue[c]) + water + 2 * proton) / 2;
			using (var writer = new StreamWriter(Path.Combine(folder, "run1.apl")))
			{
				// "Index: 5" in the title is what comes back as ScanNum below, and "_peak_" makes
				// it an MS2 query.
				AplParser.WriteBlock(writer, mz, FragmentationTypeEnum.HCD, 2, "RawFile: run1 Index: 5 Precursor: 0 _peak_", new MsLib.Data.Spectrum(masses, intensities));
			}
			// The search writes run1.res into the same folder, and that file is parsed next.
			SearchEngineAnalysis.SearchFile(folder, Path.Combine(folder, "run1.apar"), Path.Combine(folder, "run1.apl"), 0, SearchType.MainSearch, false);
			ProteinSet proteins = new PeptideListController(folder).GetProteinSet(new[] {fasta}, ProteinSet.GetDecoyStrategy(MsLib.Decoy.DecoyMode.Revert, "KR"), false, false);
			SearchEngineQueryStandard[] queries = MaxQuant2.Parser.ResParser.ParseRes(Path.Combine(folder, "run1.res"), 7, proteins);
			Assert.Single(queries);
			Assert.Equal(5, queries[0].ScanNum);
			// The rearranged peptide of P2 and both decoys have the same mass, but score lower.
			Assert.True(queries[0].Count >= 2);
			Assert.Equal("PEPTIDEK", queries[0].GetBestPeptide().Sequence);
			Assert.True(queries[0].GetBestPeptide().IsForward(proteins));
			// The folder is removed only when every assertion passes.
			Directory.Delete(folder, true);
		}

		[Fact]
		public void EachLabelledMultiplexPeakListGetsOnlyItsOwnLabels()
		{
			string folder = Path.Combine(Path.GetTempPath(), "msxtest" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			var sp = new SearchEngineParams(new[] {"Trypsin/P"}, EnzymeMode.Specific, 2, new string[0], new string[0], new string[0],
				MsLib.Decoy.DecoyMode.Revert, false, false, "KR", 20, 0, false, new string[0][], new string[0][], 100, 5000, 5, false, 8, 25);
			string[] apls = {Path.Combine(folder, "run1.HCD.FTMS.msxpep.sil1.apl"), Path.Combine(folder, "run1.HCD.FTMS.msxpep.sil2.apl")};
			// One label set per label state: none, then two heavier sets. The assertion below
			// checks that the sil2 file gets the third set.
			var labels = new[] {new string[0], new[] {"Arg6", "Lys4"}, new[] {"Arg10", "Lys8"}};
			var settings = new Dictionary<string, FragmentSpectrumSettings> {{"FTMS", new FragmentSpectrumSettings("FTMS", 12, 20, true, false, false, false, false, false)}};
			// The private static method is found by its exact parameter types. Any exception it
			// throws arrives wrapped in TargetInvocationException.
			typeof(MultiplexPeptide).GetMethod("WriteSearchEngineParams", BindingFlags.NonPublic | BindingFlags.Static, null,
				new[] {typeof(SearchEngineParams), typeof(IEnumerable<string>), typeof(string[][]), typeof(Dictionary<string, FragmentSpectrumSettings>)}, null)
				.Invoke(null, new object[] {sp, apls, labels, settings});
			// Each .apl path gets its parameters in a file of the same name ending in .apar.
			Assert.Contains("fixedModifications=Arg10;Lys8", File.ReadAllLines(Path.Combine(folder, "run1.HCD.FTMS.msxpep.sil2.apar")));
			Directory.Delete(folder, true);
		}

		[Fact]
		public void RegularProviderAnnotatesTheObservedLadders()
		{
			double[] masses;
			float[] intensities;
			Spectrum(out masses, out intensities);
			Assert.Equal(typeof(RegularAnnotationProvider), AnnotationProvider.GetProviderTypes()["regular"]);
			// Both modification states have length 8, the peptide's length, and carry no
			// modification.
			var hit = new PeptideHit("PEPTIDEK", 2)
			{
				FixMods = new PeptideModificationState(8), VarMods = new PeptideModificationState(8)
			};
			var settings = new FragmentSpectrumSettings("FTMS", 12, 20, true, false, false, false, false, false);
			PeakAnnotation[] annotations = new RegularAnnotationProvider().ProvideAnnotation(hit, masses, "FTMS", FragmentationType.hcd, settings);
			string[] names = annotations.Select(a => a.ToString()).ToArray();
			// 14 names equals the 7 b plus 7 y ions, so none of the noise peaks gets an
			// annotation.
			Assert.Equal(14, names.Length);
			Assert.Contains("b2", names);
			Assert.Contains("y7", names);
		}

		[Fact]
		public void DenovoStepsFollowTheBIonLadder()
		{
			double[] masses;
			float[] intensities;
			Spectrum(out masses, out intensities);
			// GetUninitializedObject runs no constructor, so only the fields set below have
			// values. The two Calc calls fill what PossibleSteps reads.
			var si = (SpecInfo) FormatterServices.GetUninitializedObject(typeof(SpecInfo));
			si.charge = 2;
			si.hasPrecursorMass = true;
			si.peptideMass = "PEPTIDEK".Sum(c => residue[c]) + water;
			si.labelIndex = 0;
			si.fragmentMasses = masses;
			si.fragmentIntensities = intensities;
			si.ftd1 = new FragmentSpectrumSettings("FTMS", 12, 20, true, false, false, false, false, false);
			si.CalcIntensityScores(100.0, 100.0);
			si.CalcInterferingPeaks();
			var groupParams = new GroupParams {multiplicity = 1, labels = new[] {new string[0]}, variableModifications = new string[0]};
			var ds = new DenovoScores(groupParams, false, 100.0, 0.035, new MaxQuantParams {fixedModifications = new string[0]});
			var steps = new PossibleSteps(si, ds[0]);
			List<double> b = BIons("PEPTIDEK");
			// Exact double lookup works because these masses are the very values that Spectrum
			// copied into the array.
			int b1 = Array.IndexOf(masses, b[0]);
			int b2 = Array.IndexOf(masses, b[1]);
			// The path starts with P from the N-terminus onto b1 ...
			int first = Array.IndexOf(steps.firstOneStepTargets, b1);
			Assert.True(first >= 0);
			Assert.False(steps.firstOneStepIsy[first]);
			Assert.Contains("P", ds[0].aalettNterm[steps.firstOneSteps[first]]);
			// ... and goes on with E from b1 to b2.
			int next = Array.IndexOf(steps.oneStepTargets[b1], b2);
			Assert.True(next >= 0);
			Assert.Contains("E", ds[0].aalett[steps.oneSteps[b1][next]]);
		}

		[Fact]
		public void DenovoFindsTheFirstStepOfASpectrumWithOnePeak()
		{
			var si = (SpecInfo) FormatterServices.GetUninitializedObject(typeof(SpecInfo));
			si.charge = 2;
			si.hasPrecursorMass = true;
			si.peptideMass = "PEPTIDEK".Sum(c => residue[c]) + water;
			si.resolution = 30000;
			// The only peak is b1 of PEPTIDEK, at 98.060040.
			si.fragmentMasses = new[] { BIons("PEPTIDEK")[0] };
			si.fragmentIntensities = new[] { 40f };
			si.ftd1 = new FragmentSpectrumSettings("FTMS", 12, 20, true, false, false, false, false, false);
			si.CalcIntensityScores(100.0, 100.0);
			si.CalcInterferingPeaks();
			var groupParams = new GroupParams {multiplicity = 1, labels = new[] {new string[0]}, variableModifications = new string[0]};
			var steps = new PossibleSteps(si, new DenovoScores(groupParams, false, 100.0, 0.035, new MaxQuantParams {fixedModifications = new string[0]})[0]);
			// The lone peak is b1, the P from the N-terminus.
			Assert.Equal(new[] { 0 }, steps.firstOneStepTargets);
			// A b path from the P onto b1 that ends with a K at the C-terminus earns trypsin's bonus.
			si.peptideMassError = double.NaN;
			// A score table whose only letters are P with its mass and K with its mass. Every
			// other table is empty.
			var ds = new DenovoScore(new double[0][], new string[0][], new[] { new[] { residue['P'] } }, new[] { new[] { "P" } },
				new[] { new[] { residue['K'] } }, new[] { new[] { "K" } }, new double[0][], new string[0][], new int[0][][], 0, 0, 0, 0, 0);
			// A path of two nodes, both on peak 0.
			var path = new SequencePath(0, 1.0, 0, false, false);
			path.AddLast(0, 1.0, 0, false, false);
			path.CalcAdditionalScores(si, steps, ds, new Dictionary<Tuple<int, int>, int[][][]>(), new Enzyme[0], EnzymeMode.Normal, 1.0);
			double withoutEnzyme = path.TotalScore;
			// The same path is scored again with trypsin. The difference must be the trypsin bonus
			// alone, log10(1.05) ≈ 0.021189, to 9 decimals.
			path.CalcAdditionalScores(si, steps, ds, new Dictionary<Tuple<int, int>, int[][][]>(), new[] { Tables.ToEnzyme("Trypsin") }, EnzymeMode.Normal, 1.0);
			Assert.Equal(Math.Log10(1.05), path.TotalScore - withoutEnzyme, 9);
		}

		[Fact]
		public void DigestionCleavesByTheRuleAndTheDecoyReverses()
		{
			var peptides = new List<string>();
			// The callback gets each peptide, and only its sequence is kept. In AKPRGGKLLR, the K
			// before P is not cut, the R at position 4 and the K at position 7 are cut, and the
			// sequence ends after the last R.
			new Protein("P1", "", "AKPRGGKLLR", false, false).Digest(EnzymeMode.Specific, 1, 100, 0, new[] {Tables.ToEnzyme("Trypsin")},
				(s, n, c, start) => peptides.Add(s));
			// Trypsin cuts after K and R, but not before P.
			Assert.Equal(new[] {"AKPR", "GGK", "LLR"}, peptides);
			// The decoy reverses the peptide but keeps its C-terminal K in place: PEPTIDE becomes
			// EDITPEP, then K.
			Assert.Equal("EDITPEPK", new MsLib.Decoy.DecoyStrategy("KR").ProcessPeptide("PEPTIDEK"));
		}

		[Fact]
		public void QueryWithUnknownTypeTokenIsRefused()
		{
			Assert.Equal(QueryType.Ms2, new SearchEngineQueryStandard("RawFile: run1 Index: 5 Precursor: 0 _peak_", new ushort[0]).QueryType);
			// Assert.Throws needs the exact type Exception, so a subclass would fail the check.
			Exception e = Assert.Throws<Exception>(() => new SearchEngineQueryStandard("RawFile: run1 Index: 5 Precursor: 0 _pike_", new ushort[0]));
			Assert.Contains("Unknown type", e.Message);
		}
	}
}
