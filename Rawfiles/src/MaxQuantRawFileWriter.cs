/*
 * Writes spectra to a binary file through three calls that must come in order. InitWriter opens
 * the file and reserves an 8-byte slot, then writes the format version. AddSpectrum appends each
 * spectrum's peaks and records its metadata and start offset in memory. FinishWriting appends the
 * largest intensity and all metadata lists, then seeks back and stores the offset of that trailer
 * in the reserved slot. A reader can thus jump from the first long to the index, and from each
 * stored offset to a spectrum.
 */
using System.Collections.Generic;
using System.IO;

using BasicLib.Util;
using MsLib.Enums;
using MsLib.Fragment;

namespace Rawfiles {
	public class MaxQuantRawFileWriter : IRawFileWriter {
		public static int currentVersion;

		private BinaryWriter writer;

		/// <summary>
		/// Largest intensity over all spectra written so far, starting at 0.
		/// </summary>
		private float maxIntensityWrite;

		private readonly List<long> filePosW = new List<long>();
		private readonly List<int> scannumbers = new List<int>();
		private readonly List<double> minMassesW = new List<double>();
		private readonly List<double> maxMassesW = new List<double>();
		private readonly List<float> retentionTimesW = new List<float>();
		private readonly List<float> ticsW = new List<float>();
		private readonly List<double[]> parentMzW = new List<double[]>();
		private readonly List<double> monoMzW = new List<double>();
		private readonly List<bool> isMsmsW = new List<bool>();
		private readonly List<bool> isProfileW = new List<bool>();
		private readonly List<int> fragTypeW = new List<int>();
		private readonly List<int> massAnalyzerW = new List<int>();

		public void InitWriter(string filename) {
			writer = FileUtils.GetBinaryWriter(filename);
			writer.Write(0L);
			writer.Write(currentVersion);
		}

		public void AddSpectrum(int scannumber, int precursor, double[] masses, float[] intensities, double minMass, double maxMass,
			float retentionTime, float tic, double[] parentMz, double monoMz, bool isMsms, bool isProfile, FragmentationTypeEnum fType, MassAnalyzerEnum ma) {
			// Offset of this spectrum's peak count, kept so the trailer can point straight at it.
			filePosW.Add(writer.BaseStream.Position);
			scannumbers.Add(scannumber);
			minMassesW.Add(minMass);
			maxMassesW.Add(maxMass);
			retentionTimesW.Add(retentionTime);
			ticsW.Add(tic);
			parentMzW.Add(parentMz);
			monoMzW.Add(monoMz);
			isMsmsW.Add(isMsms);
			isProfileW.Add(isProfile);
			fragTypeW.Add(RawFileUtil.FragmentationTypeEnumToInt(fType));
			massAnalyzerW.Add(RawFileUtil.MassAnalyzerEnumToInt(ma));

			// Peaks are written as an int count, then pairs of a double mass and a float
			// intensity; intensities must be at least as long as masses.
			writer.Write(masses.Length);
			for (int i = 0; i < masses.Length; i++) {
				writer.Write(masses[i]);
				writer.Write(intensities[i]);

				if (intensities[i] > maxIntensityWrite) {
					maxIntensityWrite = intensities[i];
				}
			}
		}

		public void FinishWriting() {
			// Start of the trailer, written into the header slot at the end.
			long pos = writer.BaseStream.Position;

			writer.Write(maxIntensityWrite);

			FileUtils.Write(filePosW, writer);
			FileUtils.Write(scannumbers, writer);
			FileUtils.Write(minMassesW, writer);
			FileUtils.Write(maxMassesW, writer);
			FileUtils.Write(retentionTimesW, writer);
			FileUtils.Write(ticsW, writer);
			FileUtils.Write(parentMzW, writer);
			FileUtils.Write(monoMzW, writer);
			FileUtils.Write(isMsmsW, writer);
			FileUtils.Write(isProfileW, writer);
			FileUtils.Write(fragTypeW, writer);
			FileUtils.Write(massAnalyzerW, writer);

			// Overwrites the 0L written by InitWriter with the trailer offset.
			writer.BaseStream.Seek(0, SeekOrigin.Begin);
			writer.Write(pos);
			writer.Close();
			writer = null;

			filePosW.Clear();
			scannumbers.Clear();
			minMassesW.Clear();
			maxMassesW.Clear();
			retentionTimesW.Clear();
			ticsW.Clear();
			parentMzW.Clear();
			monoMzW.Clear();
			isMsmsW.Clear();
			isProfileW.Clear();
			fragTypeW.Clear();
			massAnalyzerW.Clear();
		}
	}
}
