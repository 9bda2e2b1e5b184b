using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BasicLib.Graphic;
using MaxQuant2.Forms.Ms2;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Enums;
using ViewerImpl.Msms;
using ViewerImpl.SpectrumView;
using Xunit;

namespace Tests
{
	public class ViewerTests
	{
		private static readonly double[] masses = { 175.1190, 276.1554, 389.2395, 502.3235 };
		private static readonly float[] intensities = { 300f, 1000f, 500f, 200f };

		private static Spectra MadeUpSpectra()
		{
			Spectra spectra = new Spectra();
			spectra.Spectrum.Add(new AbstractSpectrum(masses, intensities, MaxQuant2.Forms.Ms2.SpectrumType.Filtered,
				MaxQuant2.Forms.Ms2.PeakType.Filtered) { Visible = true });
			return spectra;
		}

		private static RegularAnnotation Fragment(IonType type, int index, double mz)
		{
			RegularAnnotation a = new RegularAnnotation(new MsmsPeakAnnotation(type, index, mz - MolUtilProton, 1) { Mz = mz });
			a.AddReference(0, 0);
			return a;
		}

		private const double MolUtilProton = 1.00727646688;

		[Fact]
		public void SpectrumPanelDrawsAnnotatedSpectrumAndMarksTheMatchedPeak()
		{
			Ms2SpectrumPlot plot = new Ms2SpectrumPlot { Size = new Size(600, 400) };
			Ms2SpectrumPanel panel = plot.SpectrumPanel;
			panel.AnnotationStyle = AnnotationStyle.Regular;
			panel.Spectra = new List<Spectra> { MadeUpSpectra() };
			Assert.True(panel.Width > 0 && panel.Height > 0);
			panel.RunGraphFactory();
			Assert.Equal(masses, panel.Graph.PeakList.Select(p => p.Mz).ToArray());
			RegularAnnotation y2 = Fragment(IonType.Y, 2, 276.1555);
			AnnotationFactory.Run(new Annotation[] { y2 }, panel.Graph, new Tolerance(20, Unit.Ppm));
			using (Bitmap bmp = new Bitmap(panel.Width, panel.Height))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				{
					panel.DoPaintBackground(new CGraphics(g));
					panel.OldWidth = panel.Width;
					panel.DoPaint(new CGraphics(g));
				}
				Ms2Peak marked = panel.Graph.PeakList.Single(p => p.Annotations.Count > 0);
				Assert.Equal(276.1554, marked.Mz, 4);
				Assert.Same(y2, marked.AnnotationWithHighestPriority());
				int x = (int)panel.ModelToViewX(marked.Mz);
				Assert.Contains(Enumerable.Range(0, bmp.Height), y => bmp.GetPixel(x, y).ToArgb() != Color.White.ToArgb());
			}
		}

		[Fact]
		public void SequenceCoverageCountsEachCoveredResidueOnce()
		{
			Spectra spectra = MadeUpSpectra();
			PeptideHit hit = new PeptideHit("PEPTIDE", 2);
			Graph graph = GraphFactory.SetupGraph(new List<Spectra> { spectra });
			Annotation[] annotations =
			{
				Fragment(IonType.B, 2, 175.1190), Fragment(IonType.Y, 2, 276.1554), Fragment(IonType.Y, 3, 389.2395),
				Fragment(IonType.Y, 3, 389.2396)
			};
			spectra.AllAnnotations.AddRange(annotations);
			AnnotationFactory.Run(annotations, graph, new Tolerance(20, Unit.Ppm));
			AnnotationFactory.SequenceCoverage(spectra, hit, out double total, out double match, AnnotationStyle.Regular);
			Assert.Equal(7, total);
			Assert.Equal(3, match);
		}

		[Fact]
		public void SpectrumPanelWithoutPlotReportsTheMissingPlot()
		{
			Ms2SpectrumPanel panel = new Ms2SpectrumPanel { Size = new Size(300, 200) };
			panel.Spectra = new List<Spectra> { MadeUpSpectra() };
			panel.OldWidth = panel.Width;
			using (Bitmap bmp = new Bitmap(300, 200))
			using (Graphics g = Graphics.FromImage(bmp))
			{
				Exception e = Assert.ThrowsAny<Exception>(() => panel.DoPaint(new CGraphics(g)));
				Assert.Equal("Could not find SpectrumPlot", e.Message);
			}
		}
	}
}
