/*
 * Unit tests for the Utils library. They cover the excluded-id file round trip and the parsing of
 * a converter log into its latest MS1 and MS2 scan numbers. They also check the bootstrap
 * generator under two threads and across fresh application domains, and the classifier lookup,
 * training, model files and input checks. Tests that need files create their own with
 * Path.GetTempFileName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Utils.Num.Classification;
using Utils.Util;
using Xunit;

namespace Tests
{
	public class UtilsTests
	{
		/// <summary>
		/// Writes each argument as one line of a new temporary file and returns its path, so a test
		/// can lay out a log inline.
		/// </summary>
		private static string TempFile(params string[] lines)
		{
			string path = Path.GetTempFileName();
			File.WriteAllLines(path, lines);
			return path;
		}

		[Fact]
		public void ExcludeListRoundTripKeepsIdsAndStopIndex()
		{
			string path = Path.GetTempFileName();
			int stop = 42;
			ConverterUtils.WriteExcludedIds(new HashSet<int> { 3, 7 }, path, ref stop);
			HashSet<int> read = new HashSet<int>();
			// readStop starts at -1 so the assertion below shows the stop index came from the file
			// and not from the initial value.
			int readStop = -1;
			ConverterUtils.ReadExcludedIds(read, path, ref readStop);
			Assert.Equal(new HashSet<int> { 3, 7 }, read);
			Assert.Equal(42, readStop);
		}

		[Fact]
		public void ConverterLogGivesLatestScansSinceStart()
		{
			// Only lines after <start> count: scan 4 is the last full scan and scan 5 the last ms2
			// one, and the line without a tab is passed over without error.
			string log = TempFile("<start>", "1\tfull", "2\tms2", "3\tms2", "4\tfull", "skip", "5\tms2");
			ConverterUtils.ReadLastScannumbers(log, out int ms1, out int ms2, out bool started, out bool finished);
			Assert.True(started);
			// No <end> line follows, so the log reads as started but not finished.
			Assert.False(finished);
			Assert.Equal(4, ms1);
			Assert.Equal(5, ms2);
			// With an <end> line the run reads as finished, and ms1 comes back as -1 although scan
			// 1 is listed as full.
			ConverterUtils.ReadLastScannumbers(TempFile("<start>", "1\tfull", "<end>"), out ms1, out ms2, out started, out finished);
			Assert.True(finished);
			Assert.Equal(-1, ms1);
		}

		/// <summary>
		/// The bootstrap of a feature's mass error draws from one generator that the tasks of a
		/// run on several threads share: drawn from two threads at once, it goes on drawing. Its
		/// seed is fixed, so each run of the program draws the same.
		/// </summary>
		[Fact]
		public void BootstrapIndicesStayRandomWhenDrawnOnTwoThreads()
		{
			Thread[] threads = Enumerable.Range(0, 2).Select(t => new Thread(() =>
			{
				for (int i = 0; i < 20000; i++) ArrayUtil.GetBootstrapIndices(150);
			})).ToArray();
			foreach (Thread thread in threads) thread.Start();
			foreach (Thread thread in threads) thread.Join();
			// More than 50 distinct indices out of 150 draws rules out a generator that the
			// concurrent draws left stuck on one or a few values.
			Assert.True(ArrayUtil.GetBootstrapIndices(150).Distinct().Count() > 50);
			// Each run of the program draws the same indices.
			int[][] firsts = Enumerable.Range(0, 2).Select(k =>
			{
				// A fresh domain loads the assembly anew, so its statics, the generator among
				// them, start again from the fixed seed, and two domains must then draw identical
				// sequences.
				AppDomain run = AppDomain.CreateDomain("run" + k, null, AppDomain.CurrentDomain.SetupInformation);
				// Two calls, 20 then 150 indices, check the sequence across successive draws and
				// not just the first; the int array crosses back to this domain through SetData
				// and GetData.
				run.DoCallBack(() => AppDomain.CurrentDomain.SetData("indices", ArrayUtil.GetBootstrapIndices(20).Concat(ArrayUtil.GetBootstrapIndices(150)).ToArray()));
				int[] indices = (int[]) run.GetData("indices");
				AppDomain.Unload(run);
				return indices;
			}).ToArray();
			Assert.Equal(firsts[0], firsts[1]);
		}

		[Fact]
		public void ClassifierByNameTrainsAndPredicts()
		{
			ClassificationMethod knn = ClassificationMethod.GetByName("KNN");
			double[][] x = { new[] { 0.0, 0.0 }, new[] { 0.1, 0.2 }, new[] { 5.0, 5.0 }, new[] { 5.2, 4.9 } };
			int[][] y = { new[] { 0 }, new[] { 0 }, new[] { 1 }, new[] { 1 } };
			BasicLib.Param.Parameters param = knn.GetParameters();
			((BasicLib.Param.IntParam)param.GetParam("Number of neighbours")).Value = 1;
			ClassificationModel model = knn.Train(x, y, 2, param);
			Assert.Equal(1, model.PredictClass(new[] { 4.8, 5.1 }));
			Assert.Equal(0, model.PredictClass(new[] { 0.2, 0.0 }));
			// CheckInput returns null when the input passes and a message otherwise, as the next
			// test shows.
			Assert.Null(knn.CheckInput(x, y, 2));
			// Both kinds of model file read back as written.
			string path = Path.GetTempFileName();
			foreach (ClassificationModel written in new[] { model, new LinearClassificationModel(new[] { new[] { 1.0, 0.0 }, new[] { 0.0, 1.0 } }, new[] { 0.0, 0.5 }) })
			{
				written.Write(path);
				// Equal strengths for the same point before and after Read show the file keeps
				// what prediction depends on, for the trained model and for a linear one built
				// directly.
				Assert.Equal(written.PredictStrength(new[] { 4.8, 5.1 }), ClassificationModel.Read(path).PredictStrength(new[] { 4.8, 5.1 }));
			}
			// A file holding anything else is refused before it is built.
			using (Stream stream = File.Create(path)) new BinaryFormatter().Serialize(stream, new Version(1, 2));
			Assert.Throws<SerializationException>(() => ClassificationModel.Read(path));
		}

		[Fact]
		public void UnknownClassifierAndBadInputAreRefused()
		{
			Exception e = Assert.Throws<Exception>(() => ClassificationMethod.GetByName("none"));
			Assert.Contains("Unknown type", e.Message);
			ClassificationMethod knn = ClassificationMethod.Get(1);
			// A group count of one is refused with its own message, even with no examples at all.
			Assert.Equal("Number of groups has to be at least two.", knn.CheckInput(new double[0][], new int[0][], 1));
			// There are two groups, but the only label is 1, so group 0 has no example.
			Assert.Equal("At least one group has no training example.", knn.CheckInput(new[] { new[] { 1.0 } }, new[] { new[] { 1 } }, 2));
		}
	}
}
