/*
 * Checks pieces of the processing library on small inputs that each test builds by hand, with no
 * shared state between tests. The tests cover parameter-file and parameter-panel round trips, the
 * gene-name summary of a labile cross-link, centroiding of a synthetic profile peak, the
 * intensity-weighted average and binary round trip of a peak, a mass-error estimate over a proxied
 * peak list, and instrument lookup by name.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MaxQuant2.Instrument;
using MsLib.Data;
using MsLib.Decoy;
using Xunit;

namespace Tests
{
	public class BasicTests
	{
		[Fact]
		public void ParameterFileKeepsTheSettings()
		{
			// A unique file in the temp folder keeps concurrent runs from colliding; the finally
			// block removes it even when an assertion fails.
			string file = Path.Combine(Path.GetTempPath(), "basic-mqpar-" + Guid.NewGuid() + ".xml");
			try
			{
				var model = new MaxQuantWorkflowModel();
				var mqpar = (MaxQuantParams)model.BasicParams;
				mqpar.FilePaths = new[] { @"C:\data\run1.raw", @"C:\data\run2.raw" };
				mqpar.Experiments = new[] { "A", "B" };
				// The largest short value checks that the edge of the range survives writing and
				// reading.
				mqpar.Fractions = new short[] { 1, short.MaxValue };
				mqpar.ParamGroupIndices = new[] { 0, 0 };
				mqpar.groups = new[] { new GroupParams { maxCharge = 5, multiplicity = 2, maxMissedCleavages = 3 } };
				mqpar.fastaFiles = new[] { @"C:\db\human.fasta" };
				mqpar.peptideFdr = 0.05;
				mqpar.minPepLen = 8;
				// The lowercase string field is checked further down through the DecoyMode
				// property, which must come back as DecoyMode.Revert.
				mqpar.decoyMode = "revert";
				model.WriteParameterFile(file);

				var read = new MaxQuantWorkflowModel();
				read.ReadParameterFile(file);
				var p = (MaxQuantParams)read.BasicParams;
				Assert.Equal(mqpar.FilePaths, p.FilePaths);
				Assert.Equal(mqpar.Experiments, p.Experiments);
				Assert.Equal(mqpar.Fractions, p.Fractions);
				Assert.Equal(mqpar.fastaFiles, p.fastaFiles);
				Assert.Equal(0.05, p.peptideFdr);
				Assert.Equal(8, p.minPepLen);
				Assert.Equal(DecoyMode.Revert, p.DecoyMode);
				Assert.Equal(5, p.groups[0].maxCharge);
				Assert.Equal(2, p.groups[0].multiplicity);
				Assert.Equal(3, p.groups[0].maxMissedCleavages);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void ParameterPanelKeepsTheLabileCrossLinkerSearch()
		{
			var model = new MaxQuantWorkflowModel();
			BasicLib.Param.Parameters parameters = model.GetParameters();
			// This fills BasicParams from the panel's defaults. The flag is then set on the model,
			// pushed into the GUI parameters and read back, so the assertion fails if either
			// direction drops it.
			model.UpdateParameters(parameters);
			((MaxQuantParams)model.BasicParams).labileCrossLinkerSearch = true;
			model.SetParametersInGui(parameters);
			model.UpdateParameters(parameters);
			Assert.True(((MaxQuantParams)model.BasicParams).labileCrossLinkerSearch);
		}

		[Fact]
		public void LabileCrossLinkWithoutGeneNamesIsUnassigned()
		{
			var peakList = new PeakListLayer("crosslink") { IsotopeClusters = new[] { new IsotopeCluster(new[] { 0 }, 2, 0) } };
			var set = new PseudoMs3FragmentSet { fragments = new[] { new PseudoMs3Fragment { Sequence = "AKR" },
				new PseudoMs3Fragment { Sequence = "LKEK", GeneNames = new[] { "ALB" } } } };
			// Only the second fragment has gene names. The expected "ALB-" shows the missing side
			// as an empty part after the dash, and the link type stays Unassigned.
			var evidence = new PseudoMs3LabileCrosslinker.CrosslinkEvidence(new PseudoMs3Hit(), set, peakList, null);
			Assert.Equal(PseudoMs3LabileCrosslinker.LinkerType.Unassigned, evidence.LinkType);
			Assert.Equal("ALB-", evidence.CompleteGeneNames);
		}

		[Fact]
		public void CentroidOfAProfilePeakIsItsTop()
		{
			// A Gaussian profile around m/z 500.25 sampled every 0.01; the top of the parabola
			// through the logarithms of the three highest points is the centre exactly.
			var masses = new double[21];
			var intensities = new float[21];
			for (int i = 0; i < masses.Length; i++)
			{
				// Samples run 500.153, 500.163, … so the centre 500.25 falls between 500.243 (i =
				// 9) and 500.253 (i = 10), not on a sample; the centroid must be interpolated.
				masses[i] = 500.153 + 0.01 * i;
				intensities[i] = (float)(1000 * Math.Exp(-Math.Pow(masses[i] - 500.25, 2) / (2 * 0.02 * 0.02)));
			}
			PeakDetection.DetectPeaks(MsInstrument.thermoOrbi, new Spectrum(masses, intensities), 3, CentroidPosition.gaussian,
				out double[] centroids, out float[] sums, null);
			Assert.Single(centroids);
			Assert.Equal(500.25, centroids[0], 4);
			// The top sample alone is below 1000 (about 989), so a sum above 1000 shows that more
			// than one point is added.
			Assert.True(sums[0] > 1000);
		}

		[Fact]
		public void PeakAverageMzIsWeightedByIntensity()
		{
			// Scans 3, 4, 5 with intensities 1, 2, 1: the weighted m/z is (600 + 2·600.002 +
			// 600.004) / 4 = 600.002. Intensity is the sum 4, not the maximum 2, and the highest
			// point is scan 4.
			var peak = new Peak(new[] { 3, 4, 5 }, new[] { 600.0, 600.002, 600.004 }, new[] { 599.99, 599.99, 599.99 },
				new[] { 600.01, 600.01, 600.01 }, new[] { 1f, 2f, 1f }, 0.01f);
			Assert.Equal(600.002, peak.CalcAverageMz(null), 9);
			Assert.Equal(4f, peak.Intensity);
			Assert.Equal(4, peak.GetMaxIntensityScanIndex());
			var stream = new MemoryStream();
			peak.Write(new BinaryWriter(stream));
			// The stream must be rewound before it is read back.
			stream.Position = 0;
			var read = new Peak(new BinaryReader(stream));
			Assert.Equal(peak.ScanIndex, read.ScanIndex);
			Assert.Equal(peak.CenterMz, read.CenterMz);
		}

		/// <summary>
		/// A peak list whose peak i lies at 500 + i isotope spacings of charge 2.
		/// </summary>
		private class IsotopePeakList : RealProxy
		{
			/// <summary>
			/// Every call on the proxy is answered with a peak built from its first argument, so it
			/// serves only calls whose first argument is an int peak index.
			/// </summary>
			public IsotopePeakList() : base(typeof(IPeakListLayer)) { }
			public override IMessage Invoke(IMessage msg)
			{
				// For example, index 1 gives 500.50167 and index 2 gives 501.00334. Both centre
				// masses equal mz.
				double mz = 500 + 0.50167 * (int)((IMethodCallMessage)msg).Args[0];
				return new ReturnMessage(new Peak(new[] { 3, 4 }, new[] { mz, mz }, new[] { mz, mz }, new[] { mz, mz }, new[] { 1f, 2f }, 0.01f), null, 0, null, (IMethodCallMessage)msg);
			}
		}

		[Fact]
		public void MassErrorOfAClusterBelowTheMonoisotopeTakesAllItsPeaks()
		{
			var layer = (IPeakListLayer)new IsotopePeakList().GetTransparentProxy();
			var clusters = new[] { new IsotopeCluster(new[] { 0, 1 }, 2, -3) };
			// The peaks sit exactly on the spacing, so an estimate that uses both cluster peaks
			// should land between 0 and 0.01.
			Assert.InRange(MassCalc.GetMassErrorEstimate(new[] { 0 }, new[] { -3 }, new double[1], clusters, layer), 0, 0.01);
		}

		[Fact]
		public void UnknownInstrumentNameIsRefused()
		{
			// An upper-cased name still yields the same instance, so lookup ignores case.
			// Assert.Throws needs exactly Exception, not a subclass.
			Assert.Same(MsInstrument.thermoOrbi, MsInstrument.FromName(MsInstrument.thermoOrbi.Name.ToUpper()));
			Assert.Throws<Exception>(() => MsInstrument.FromName("no such instrument"));
		}
	}
}
