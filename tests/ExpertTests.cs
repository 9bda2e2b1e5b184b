/*
 * Builds the expert annotation's working memory for GASK at charge 2 against four observed masses,
 * with a 20 ppm tolerance. It tests series generation and peak matching, the limit on losses,
 * saved rule sets run through the protocol interpreter, and the provider lookup. It also runs the
 * full annotation path from a spectrum.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Workflow.Activities.Rules;
using ExpertAnnotationProvider;
using MaxQuant2.Forms.Ms2;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using ViewerImpl.SpectrumView;
using Xunit;

namespace Tests
{
	public class ExpertTests
	{
		// GASK: b2 129.0659, y1 147.1128 and y3 305.1819 are observed; b1, b3 and y2 are not.
		private static readonly double[] observed = { 129.0659, 147.1128, 305.1819, 500.0 };
		/// <summary>
		/// Kept sorted, because Names sorts the annotation names before they are compared.
		/// </summary>
		private static readonly string[] expected = { "b2", "y1", "y3" };

		private static WorkingMemory Memory()
		{
			PeptideHit hit = new PeptideHit("GASK", 2)
			{
				FixMods = new PeptideModificationState(4),
				VarMods = new PeptideModificationState(4)
			};
			return new WorkingMemory(hit, observed, "FTMS", "HCD", hit.Sequence, hit.FixMods, new Tolerance(20, Unit.Ppm));
		}

		private static string[] Names(IEnumerable<PeakAnnotation> annotations)
		{
			return annotations.Select(x => x.ToString()).OrderBy(x => x).ToArray();
		}

		[Fact]
		public void WorkingMemoryMatchesOnlyObservedSeriesPeaks()
		{
			WorkingMemory memory = Memory();
			memory.GetSeries(IonType.B, false);
			memory.GetSeries(IonType.Y, false);
			// Four residues give three b ions (b1 to b3) and three y ions (y1 to y3), so there are
			// six in all.
			Assert.Equal(6, memory.Series.Count);
			// The loop walks a copy of Series, so any change AddToResult makes to Series cannot
			// disturb it.
			foreach (PeakAnnotation pa in memory.Series.ToList())
			{
				memory.AddToResult(pa);
			}
			Assert.Equal(expected, Names(memory.Results));
		}

		[Fact]
		public void ALossIsTakenNoMoreOftenThanItsResidueOccurs()
		{
			WorkingMemory memory = Memory();
			memory.GetSeries(IonType.Y, false);
			LossPeakAnnotation once = memory.GetNewLossPeakAnnotation(memory.Series.Single(x => x.ToString() == "y3"), "H2O", "S");
			Assert.NotNull(once);
			// GASK holds one S, so water is lost from S once at most.
			Assert.Null(memory.GetNewLossPeakAnnotation(once, "H2O", "S"));
		}

		[Fact]
		public void SavedRulesRunOverWorkingMemory()
		{
			// With forward chaining, "series" runs first because Total is 0, and its assignment to
			// Total sends the run back to itself. There its condition is now false, so the run
			// moves on to "match". Each pass of "match" takes one annotation and marks Series as
			// updated, which repeats "match" until Series is empty. Total ends at 6.
			RuleSet rules = new RuleSet();
			rules.Rules.Add(new Rule
			{
				Name = "series", Priority = 2, Condition = "this.Total == 0",
				ThenActions = { "this.GetSeries(IonType.B, false)", "this.GetSeries(IonType.Y, false)", "this.Total = this.Series.Count" }
			});
			rules.Rules.Add(new Rule
			{
				Name = "match", Priority = 1, Condition = "this.Series.Count > 0",
				ThenActions = { "this.AddToResult(this.GetNextAnnotation())", "Update(this.Series)" }
			});
			string path = Path.GetTempFileName();
			// The rules go through a temporary file, so the interpreter reads back what the
			// serializer wrote.
			RuleManager.SerializeRules(rules, path);
			WorkingMemory memory = Memory();
			new ProtocolInterpreter(path).Run(memory);
			Assert.Equal(6, memory.Total);
			Assert.Equal(expected, Names(memory.Results));
		}

		[Fact]
		public void ProviderIsFoundAndGivesNullWithoutSequence()
		{
			// The provider must be registered under the key "expert", and with an empty sequence
			// it returns null instead of annotations.
			Assert.Equal(typeof(ExpertAnnotationProvider.ExpertAnnotationProvider), AnnotationProvider.GetProviderTypes()["expert"]);
			PeptideHit hit = new PeptideHit("", 2);
			Assert.Null(new ExpertAnnotationProvider.ExpertAnnotationProvider().ProvideAnnotation(hit, observed, "FTMS", null, null));
		}

		[Fact]
		public void ShippedRulesAddTheSpectrumsBAndYIonsAsExpertAnnotations()
		{
			Spectra spectra = new Spectra { MassAnalyzer = MsLib.Analyzer.MassAnalyzer.ftms, FragmentationType = FragmentationType.hcd };
			spectra.Spectrum.Add(new AbstractSpectrum(observed, observed.Select(m => 1000f).ToArray(), SpectrumType.Filtered, PeakType.Filtered) { Visible = true });
			PeptideHit hit = new PeptideHit("GASK", 2) { FixMods = new PeptideModificationState(4), VarMods = new PeptideModificationState(4) };
			spectra.Hits.Add(hit);
			List<Spectra> shown = new List<Spectra> { spectra };
			// The whole path runs from a visible filtered spectrum to its annotations, in the
			// Expert style.
			AnnotationFactory.UpdateAnnotations(shown, GraphFactory.SetupGraph(shown), AnnotationStyle.Expert);
			Assert.All(spectra.AllAnnotations, a => Assert.IsType<ExpertAnnotation>(a));
			Assert.Equal(expected, Names(spectra.AllAnnotations.Select(a => a.PeakAnnotation)));
		}
	}
}
