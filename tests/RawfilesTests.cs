/*
 * Reads a small text raw file through the raw-file plugin and checks its scan lists, retention
 * times, spectra and MS/MS links. It writes two spectra with MaxQuantRawFileWriter and reads the
 * binary index back field by field. It also checks that an unknown file suffix is refused.
 */
using System;
using System.IO;
using BasicLib.Util;
using MsLib.Enums;
using MsLib.Fragment;
using Rawfiles;
using Xunit;

namespace Tests
{
	public class RawfilesTests
	{
		[Fact]
		public void TextRawFileGivesScansAndSpectraThroughPlugin()
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".raw");
			// Each scan starts with "S", its scan number, MS level and retention time, and an
			// MS/MS scan adds its parent m/z and charge. Peak lines follow as mass and intensity,
			// and comment lines and blank lines are skipped.
			File.WriteAllLines(path, new[] {
				"# two MS1 scans around one MS/MS scan", "S 1 1 0.5", "500.3 300", "400.2 1000",
				"S 2 2 0.6 400.2 2", "120.1 50", "230.2 80", "", "S 3 1 1.0", "400.2 2000" });
			RawFile rf = RawFileUtil.CreateRawFile(path);
			RawFileLayer layer = rf.GetPosLayer();
			Assert.Equal(new[] { 1, 3 }, layer.Ms1ScanNumbers);
			Assert.Equal(new[] { 2 }, layer.Ms2ScanNumbers);
			Assert.Equal(new[] { 0.5f, 1.0f }, layer.Ms1Rt);
			// 0.75 is the midpoint between the first two MS1 retention times, 0.5 and 1.0.
			Assert.Equal(0.75f, layer.GetMs1TimeSpan(0)[1]);
			// The TIC is 300 + 1000 = 1300.
			Assert.Equal(1300f, layer.Ms1Tic[0]);
			// The peaks are listed as 500.3 first but come back sorted by mass.
			Assert.Equal(new[] { 400.2, 500.3 }, layer.GetMs1Spectrum(0).masses);
			Assert.Equal(new[] { 1000f, 300f }, layer.GetMs1Spectrum(0).intensities);
			Assert.Equal(new[] { 120.1, 230.2 }, layer.GetMs2Spectrum(0, false).masses);
			Assert.Equal(new[] { 400.2 }, layer.GetMs2ParentMz(0));
			Assert.Equal(0, layer.GetPreviousMs1IndForMs2Ind(0));
			// Of 0.5 and 1.0, the time 1.0 lies nearest to 0.9, which gives index 1.
			Assert.Equal(1, layer.GetMs1IndexFromRt(0.9f));
			Assert.Equal(2000f, layer.MaxIntensity);
			// 230.2 is the base peak because its intensity, 80, is above 50.
			Assert.Equal(230.2, rf.GetScanHeaderInfoForScanNum(2).BasePeakMass);
			// The file has only one polarity, so the negative layer holds no scans.
			Assert.Equal(0, rf.GetLayer(false).Ms1Count);
		}

		[Fact]
		public void MaxQuantRawFileWriterReadsBack()
		{
			string path = Path.GetTempFileName();
			MaxQuantRawFileWriter writer = new MaxQuantRawFileWriter();
			writer.InitWriter(path);
			writer.AddSpectrum(7, 0, new[] { 300.1, 400.2 }, new[] { 5f, 9f }, 300, 1200, 1.5f, 14f, new double[0], 0, false, true, FragmentationTypeEnum.CID, MassAnalyzerEnum.FTMS);
			writer.AddSpectrum(8, 0, new[] { 150.5 }, new[] { 3f }, 100, 900, 1.6f, 3f, new[] { 400.2 }, 400.19, true, false, FragmentationTypeEnum.HCD, MassAnalyzerEnum.ITMS);
			writer.FinishWriting();
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				// The first Int64 is the offset of the index, which sits after the spectra.
				reader.BaseStream.Seek(reader.ReadInt64(), SeekOrigin.Begin);
				// 9 is the highest intensity over both spectra.
				Assert.Equal(9f, reader.ReadSingle());
				long[] filePos = FileUtils.ReadInt64Array(reader);
				Assert.Equal(new[] { 7, 8 }, FileUtils.ReadInt32Array(reader));
				Assert.Equal(new[] { 300.0, 100 }, FileUtils.ReadDoubleArray(reader));
				Assert.Equal(new[] { 1200.0, 900 }, FileUtils.ReadDoubleArray(reader));
				Assert.Equal(new[] { 1.5f, 1.6f }, FileUtils.ReadSingleArray(reader));
				Assert.Equal(new[] { 14f, 3f }, FileUtils.ReadSingleArray(reader));
				Assert.Equal(new[] { 400.2 }, FileUtils.Read2DDoubleArray(reader)[1]);
				// The MS1 spectrum stores 0 as its precursor m/z.
				Assert.Equal(new[] { 0, 400.19 }, FileUtils.ReadDoubleArray(reader));
				Assert.Equal(2, reader.ReadInt32());
				Assert.Equal(new[] { false, true }, new[] { reader.ReadBoolean(), reader.ReadBoolean() });
				reader.ReadInt32();
				Assert.Equal(new[] { true, false }, new[] { reader.ReadBoolean(), reader.ReadBoolean() });
				Assert.Equal(new[] { RawFileUtil.FragmentationTypeEnumToInt(FragmentationTypeEnum.CID), RawFileUtil.FragmentationTypeEnumToInt(FragmentationTypeEnum.HCD) }, FileUtils.ReadInt32Array(reader));
				Assert.Equal(MassAnalyzerEnum.ITMS, RawFileUtil.IntToMassAnalyzerEnum(FileUtils.ReadInt32Array(reader)[1]));
				// The stored file position of the second spectrum leads to its peak count, mass
				// and intensity.
				reader.BaseStream.Seek(filePos[1], SeekOrigin.Begin);
				Assert.Equal(1, reader.ReadInt32());
				Assert.Equal(150.5, reader.ReadDouble());
				Assert.Equal(3f, reader.ReadSingle());
			}
		}

		[Fact]
		public void UnknownSuffixIsRefused()
		{
			// The folder does not exist, yet the error is about the suffix, so the suffix is
			// rejected before the file is opened.
			Exception e = Assert.Throws<Exception>(() => RawFileUtil.CreateRawFile("/no/such/folder/run.xyz"));
			Assert.StartsWith("Unknown file suffix", e.Message);
		}
	}
}
