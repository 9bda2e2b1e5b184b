/*
 * Tests that write text raw files and a parameter file into a fresh temporary folder, read that
 * file back into a workflow model, and check the jobs the model produces. WriteParameters fills in
 * defaults, lets each test change them through a callback and writes mqpar.xml. GetJobs loads that
 * file and asks the model for every job. Two tests compare the jobs' type names with the stage
 * arrays joined in order. The other two run the raw file tester stages directly and check what
 * they produce or throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Lfq;
using Utils;
using Xunit;

namespace Tests
{
	public class WorkTests
	{
		/// <summary>
		/// The comparison goes position by position, so the repeated CombineFiles and
		/// CombinedSearcher entries are both expected.
		/// </summary>
		private static readonly string[] mainStages =
		{
			"InitializeWorkflow", "RawFileTester", "FinishRawFileTester", "FeatureDetection", "CombineFiles",
			"SearchPreparation", "CombinedSearcher", "DistributedResultReader", "MassRecalibration", "MsmsPreparation",
			"CombineFiles", "CombinedSearcher", "ConfigureCombinedFolder", "MassCalculator", "ErrorCorrection",
			"ResultsReader", "ResultsReaderFinish", "IdentificationFilter", "FdrThresholder"
		};

		private static readonly string[] endStages =
		{
			"ComplexityCalculator", "PrepareTable", "WriteTable", "FinishTable", "PrepareQc", "QcThread", "FinishQc"
		};

		/// <summary>
		/// In both expected lists these stages follow ReporterIon and any matching stages, and come
		/// before any LFQ stages.
		/// </summary>
		private static readonly string[] proteinStages =
		{
			"PrepareProteinAssembly", "ProteinAssembler", "FinishProteinAssembly", "UpdateIdentifications"
		};

		/// <summary>
		/// A folder of its own with the given text raw files, and a parameter file for them in it.
		/// </summary>
		private static string WriteParameters(Action<MaxQuantParams> set, params string[][] rawFiles)
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			MaxQuantParams mqpar = new MaxQuantParams();
			// Each array of lines becomes one file named by its index, so two arrays give run0.raw
			// and run1.raw.
			mqpar.FilePaths = rawFiles.Select((lines, i) => Path.Combine(folder, "run" + i + ".raw")).ToArray();
			for (int i = 0; i < rawFiles.Length; i++) File.WriteAllLines(mqpar.FilePaths[i], rawFiles[i]);
			// These defaults are set for every file before the callback runs, so a test can
			// override any of them.
			mqpar.Experiments = mqpar.FilePaths.Select(f => "").ToArray();
			mqpar.Fractions = mqpar.FilePaths.Select(f => (short) 32767).ToArray();
			mqpar.ParamGroupIndices = new int[rawFiles.Length];
			mqpar.groups = new[] { new GroupParams() };
			mqpar.secondPeptide = false;
			set(mqpar);
			// The callback has already run here, so its changes are saved in the written file.
			string mqparFile = Path.Combine(folder, "mqpar.xml");
			mqpar.Write(mqparFile);
			return mqparFile;
		}

		private static List<WorkDispatcher> GetJobs(string mqparFile)
		{
			MaxQuantWorkflowModel model = new MaxQuantWorkflowModel();
			model.ReadParameterFile(mqparFile);
			return model.GetAllJobs(2, mqparFile);
		}

		/// <summary>
		/// A text raw file with one MS1 scan and one MS/MS scan. The tester tests expect one
		/// precursor from it.
		/// </summary>
		private static readonly string[] oneScan = { "S 1 1 0.5", "400.2 1000", "S 2 2 0.6 400.2 2", "120.1 50" };

		[Fact]
		public void StagesWithoutOptionsAreTheMainOnesInOrder()
		{
			List<WorkDispatcher> jobs = GetJobs(WriteParameters(p => { }, oneScan));
			// Even with no options set, ReporterIon comes between the main stages and the protein
			// stages.
			string[] expected = mainStages.Concat(new[] { "ReporterIon" }).Concat(proteinStages).Concat(endStages).ToArray();
			Assert.Equal(expected, jobs.Select(j => j.GetType().Name).ToArray());
		}

		[Fact]
		public void OptionalStagesComeInTheirPlaces()
		{
			string mqparFile = WriteParameters(p =>
			{
				p.secondPeptide = true;
				p.matchBetweenRuns = true;
				p.separateLfq = true;
				// Two groups in LFQ mode go with the LfqNorm, LfqQuant and LfqCollect run that
				// appears twice in the expected list.
				p.groups = new[] { new GroupParams { lfqMode = LfqMode.Lfq }, new GroupParams { lfqMode = LfqMode.Lfq } };
				p.ParamGroupIndices = new[] { 0, 1 };
			}, oneScan, oneScan);
			string[] expected = mainStages
				.Concat(new[] { "SecPepMsmsGenerator", "SecpepCombineFiles", "SecpepSearcher", "ResultsReaderSp", "ResultsReaderSpFinish", "IdentificationFilterSp", "FdrThresholderSp" })
				.Concat(new[] { "ReporterIon", "RtAlign", "MatchBetweenRunsWorker" }).Concat(proteinStages)
				.Concat(new[] { "LfqNorm", "LfqQuant", "LfqCollect", "LfqNorm", "LfqQuant", "LfqCollect" }).Concat(endStages).ToArray();
			Assert.Equal(expected, GetJobs(mqparFile).Select(j => j.GetType().Name).ToArray());
		}

		[Fact]
		public void RawFileTesterTestsATextRawFile()
		{
			string mqparFile = WriteParameters(p => { }, oneScan);
			MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
			// The stages write their finished and error marker files into this folder, so it must
			// exist before Start.
			Directory.CreateDirectory(mqpar.ProcessFolder);
			List<WorkDispatcher> jobs = GetJobs(mqparFile);
			// The stages are started one after the other on this thread in workflow order, without
			// the dispatcher.
			jobs.First(j => j.GetType().Name == "RawFileTester").Start();
			jobs.First(j => j.GetType().Name == "FinishRawFileTester").Start();
			// The one MS/MS scan has one precursor.
			Assert.Equal(1, CombinedData.ReadNumberOfPrecursors(mqpar.CombinedFolder));
			Assert.True(File.Exists(Path.Combine(mqpar.ProcessFolder, "Testing files 0.finished.txt")));
		}

		[Fact]
		public void RawFileTesterFailsOnAFileWithoutSpectra()
		{
			string mqparFile = WriteParameters(p => { }, new[] { "# no scans" });
			MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
			Directory.CreateDirectory(mqpar.ProcessFolder);
			// The flag is static and shared with other tests, so the finally block restores the
			// saved value.
			bool clusterVersion = BuildType.clusterVersion;
			BuildType.clusterVersion = true;
			try
			{
				Exception e = Assert.ThrowsAny<Exception>(() => GetJobs(mqparFile).First(j => j.GetType().Name == "RawFileTester").Start());
				while (e.InnerException != null) e = e.InnerException;
				Assert.Contains("contains no spectra", e.Message);
				Assert.True(File.Exists(Path.Combine(mqpar.ProcessFolder, "Testing files 0.error.txt")));
			}
			finally
			{
				BuildType.clusterVersion = clusterVersion;
			}
		}
	}
}
