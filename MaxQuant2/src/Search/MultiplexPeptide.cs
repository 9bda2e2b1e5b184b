/*
 * Turns the identified MS/MS scans of one raw file into peak-list (.apl) files and matching search
 * parameter (.apar) files. For each MS2 scan, each precursor with enough intensity gets its best
 * identification. The scan spectrum is then recalibrated, deisotoped and reduced by the intensity
 * explained by those peptides' fragments. One block per precursor is written to a file keyed by
 * fragmentation type, analyzer and, for multiplets, a label suffix. After the writers are closed,
 * each file name is parsed back to write its .apar. When a temp folder is configured, the raw file
 * and its folder are staged there and moved back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BasicLib.Param;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;

namespace MaxQuant2.Search
{
	public static class MultiplexPeptide
	{
		private const string classname = "MultiplexPeptide";
		// name.time.apl -> name.technique.analyzer.msxpepsilN.apl
		// at the end of aplname: name.technique.analyzer.msxpepsil1.2somethingelse.apl
		// spectrum titles: RawFile: name  Index: spectrumindex Precursor: 0(on the same time is 1, 2 etc)

		private static readonly Regex regex1 = new Regex(@".*\.(.*)\.(.*)\.msxpep(.*)\.apl");
		/// <summary>
		/// regex1 splits an apl name into fragmentation, analyzer and suffix:
		/// 'base.HCD.FTMS.msxpep.sil2.apl' gives 'HCD', 'FTMS' and '.sil2', and an unlabelled name
		/// gives an empty suffix; the greedy '.*' in regex2 leaves the last digit of that suffix to
		/// the group, here 2.
		/// </summary>
		private static readonly Regex regex2 = new Regex(@".*([0-9]+)");

		/// <summary>
		/// Placeholders are base path, fragmentation name, analyzer name and a suffix that is
		/// either empty or '.sil' plus the multiplet label.
		/// </summary>
		private const string filenameformat = "{0}.{1}.{2}.msxpep{3}.apl";

		#region Processing main
		public static void AssembleMultiplexPeptideMsmsMain(int index, string mqparFile, string infoFolder, bool runOnCluster, int ncores, int nfiles)
		{
			// Seeding with the task index gives each index the same delay of 0 to 299 ms.
			var r = new Random(index);
			Thread.Sleep(r.Next(300));

			// if 1 core is used the old method is called
			if (ncores < 2)
			{
				AssembleMultiplexPeptideMsms(index, mqparFile);
				return;
			}
			
			var count = nfiles;

			var innerCores = ncores;
			// Clips the core count to the files left from this index: index 8, 4 cores and 10
			// files give 2.
			if (index + innerCores > count)
			{
				innerCores = count - index;
			}
		}

		public static void AssembleMultiplexPeptideMsms(int fileIndex, string mqparFile)
		{
			var mqpar = MaxQuantParams.Read(mqparFile);
			// With a temp folder, the raw file is copied and its same-named folder moved there,
			// processed from the temp copy, moved back, and then the copy and any .index file are
			// deleted.
			if (mqpar.HasTempFolder())
			{
				var rawFile = mqpar.FilePaths[fileIndex];
				var tempRaw = mqpar.GetMainTempFolder();
				Logger.Debug(classname, "copy rawfile " + Path.GetFileName(rawFile) + " to " + mqpar.GetMainTempFolder());
				FileUtils.Copy(rawFile, tempRaw, true);
				var rawNoExt = rawFile.Substring(0, rawFile.LastIndexOf("."));
				var tempRawFolder = Path.Combine(tempRaw, Path.GetFileNameWithoutExtension(rawFile));
				Logger.Debug(classname, "Start moving files to " + tempRawFolder);
				FileUtils.MoveFolderOld(rawNoExt, tempRawFolder);
				AssembleMultiplexPeptideMsmsImpl(Path.Combine(tempRaw, Path.GetFileName(rawFile)), mqparFile, fileIndex);
				Logger.Debug(classname, "Start moving files back to " + rawNoExt);
				FileUtils.MoveFolderOld(tempRawFolder, rawNoExt);

				// cleanup
				var indexFile = Path.Combine(tempRaw, Path.GetFileNameWithoutExtension(rawFile) + ".index");
				if (File.Exists(indexFile))
				{
					File.Delete(indexFile);
				}
				File.Delete(Path.Combine(tempRaw, Path.GetFileName(rawFile)));
			}
			else
			{
				AssembleMultiplexPeptideMsmsImpl(mqpar.FilePaths[fileIndex], mqparFile, fileIndex);
			}
		}

		private static void AssembleMultiplexPeptideMsmsImpl(string fileName, string mqparFile, int fileIndex)
		{
			var mqpar = MaxQuantParams.Read(mqparFile);
			var run = new Run(fileName);
			var rawPosLayer = run.GetPosLayer();

			var group = mqpar.GetGroupParamsForFile(fileIndex);
			// Runs whose group is not a standard LC-MS run type produce no output files.
			if (group.lcmsRunType != LcmsRunType.Standard)
				return;

			var peaklist = rawPosLayer.PeakListLayer;
			var raw = rawPosLayer.RawFileLayer;

			// create temporary index for looking up ms1s from ms2s
			var ms2Toms1 = raw.GetMs2IndToMs1Ind(0);

			// the keys are staticly named <basepath>.<ftype>.<analyzer>.msxpep<label>.apl
			var streamwriters = new Dictionary<string, StreamWriter>();
			var basepath = rawPosLayer.BasePath;
			var identifications = ReadIdentifications(rawPosLayer);

			var scanNumbers = raw.Ms2ScanNumbers;
			var fragmentations = new List<FragmentationType>();
			var analyzers = new List<MassAnalyzer>();
			foreach (var s in scanNumbers)
			{
				var ms2Ind = raw.GetMs2IndexFromScanNumber(s);
				// Ms2Mz has one entry per precursor of the scan, and scans with no precursor are
				// skipped.
				var numPrecursors = raw.Ms2Mz[ms2Ind].Length;
				if (numPrecursors == 0) continue;

				var precursorIntensity = new float[numPrecursors];
				var peptides = new SearchEnginePeptide[numPrecursors];
				// pick relevant peptide and find precursor intensities
				for (byte p = 0; p < numPrecursors; ++p)
				{
					// get interpolated precursor intensity
					precursorIntensity[p] = GetPrecursorIntensity(ms2Ind, p, rawPosLayer);
					// Precursors below 0.75, or without an identification, keep a null peptide, so
					// peptides stays aligned with precursor index and has gaps.
					if (precursorIntensity[p] < 0.75f)
						continue;

					var ids = GetIdentifications(identifications, s, p);
					if (ids == null || ids.Count == 0) continue;

					// we take the best identification only
					peptides[p] = ids.First();

				}
				// A scan needs at least one identified precursor; GetSpectrum relies on this when
				// it takes the maximum charge.
				if (peptides.Count(x => x != null) == 0) continue;
				MassAnalyzer analyzer;
				FragmentationType fragType;
				// make spectrum and remove precursor contamination
				// retrieve fragmentation
				var spectrum = GetSpectrum(ms2Ind, numPrecursors, rawPosLayer, mqpar, peptides, precursorIntensity, ms2Toms1, out fragType, out analyzer, group);
				if (spectrum == null) continue;
				if (!fragmentations.Contains(fragType))
				{
					fragmentations.Add(fragType);
				}
				if (!analyzers.Contains(analyzer))
				{
					analyzers.Add(analyzer);
				}

				// for precursor
				for (var p = 0; p < peptides.Length; ++p)
				{
					// write out := for each peptide make filename, register everything, extract and write spectrum.
					var precursorMass = raw.GetMs2MonoisotopicMz(ms2Ind);
					// Every precursor index gets a block, identified or not. Its mass falls back
					// from the scan's monoisotopic m/z to this precursor's parent m/z, and then to
					// 1, whenever a value is NaN or below 1.
					if (double.IsNaN(precursorMass) || precursorMass < 1)
					{
						precursorMass = raw.GetMs2ParentMz(ms2Ind)[p];
						if (double.IsNaN(precursorMass) || precursorMass < 1)
						{
							precursorMass = 1;
						}
					}

					// map to apl style
					int charge;
					MsmsPreparationUtil.GetMz(s, p, precursorMass, peaklist, out charge);
					var usedPeptide = string.Format("RawFile: {0} Index: {1} Precursor: {2}", run.RawFileName, s, p);
					var outFileName = string.Format(filenameformat, basepath, fragType.Name, analyzer.Name, "");
					var multiplet = peaklist.GetMultipletInfoForMsmsScanNumber(s, p);
					// Multiplet precursors go to a label-specific file (multiplet[1] = 2 gives
					// '...msxpep.sil2.apl') and their title gets '_multi_'.
					if (multiplet != null)
					{
						outFileName = string.Format(filenameformat, basepath, fragType.Name, analyzer.Name, ".sil" + multiplet[1]);
                        usedPeptide += "_multi_";
					}
					// Writers are opened lazily, one per distinct file name, and stay open across
					// scans until the loop ends.
					if (!streamwriters.ContainsKey(outFileName))
					{
						streamwriters.Add(outFileName, new StreamWriter(outFileName));
					}
					AplParser.WriteBlock(streamwriters[outFileName], precursorMass, FragmentationType.ToEnum(fragType), charge, usedPeptide, spectrum);
				}

			}

			foreach (var writer in ArrayUtils.GetValues(streamwriters))
			{
				writer.Close();
			}

			// The run is disposed before the parameter files are written; after this only the
			// writer keys are used.
			run.DeepDispose();
			// create search engine parameters
			WriteSearchEngineParams(group.GetSearchEngineParams(false, mqpar), streamwriters.Keys, group.labels, mqpar.msmsParams);
		}
		#endregion

		/// <summary>
		/// Tries every QueryType name in the order Enum.GetNames returns them. Names without a case
		/// below give null and are dropped, as are levels without an index. That order sets lookup
		/// precedence in GetIdentifications.
		/// </summary>
		private static IList<Identifications> ReadIdentifications(RunLayer run)
		{
			var idents = new List<Identifications>();
			// read all identifications which could be available on the different levels
			// possible modes: normal/multi, feature, featuremergertop
			foreach (var type in Enum.GetNames(typeof(QueryType)))
			{
				Logger.Debug(classname, "Read identifications for " + type + "  of " + run.RawFileName);
				var _type = (QueryType)Enum.Parse(typeof(QueryType), type);
				var queryIdents = ReadIdentifications(_type, run);
				if (queryIdents == null || queryIdents.IdentificationIndex == null) continue;
				idents.Add(queryIdents);
			}
			return idents;
		}

		private static Identifications ReadIdentifications(QueryType type, RunLayer run)
		{
			Identifications idents = null;

			switch (type)
			{
				case QueryType.Multi:
					idents = run.MultiIdentifications;
					break;
				case QueryType.Isotope:
					idents = run.IsotopeIdentifications;
					break;
				case QueryType.Peak:
					idents = run.PeakIdentifications;
					break;
			}
			return idents;
		}

		/// <summary>
		/// Returns the peptides from the first level that has any for this scan and precursor, or
		/// null if none has.
		/// </summary>
		private static IList<SearchEnginePeptide> GetIdentifications(IList<Identifications> identifications, int scannumber, byte precursor)
		{
			foreach (var ident in identifications)
			{
				var peptides = ident.GetPeptidesByScanNumber(scannumber, precursor);
				if (peptides != null)
					return peptides;
			}
			return null;
		}

		/// <summary>
		/// Sets the out parameters to the scan's analyzer and its first fragmentation type, then
		/// recalibrates, deisotopes, subtracts precursor interference and keeps the top peaks.
		/// </summary>
		private static Spectrum GetSpectrum(int index, int num, RunLayer run, MaxQuantParams mqpar, IList<SearchEnginePeptide> peptides,
											IList<float> precursorIntensity, int[] ms2IndToMs1Ind, out FragmentationType fragmentation, out MassAnalyzer analyzer, GroupParams gp)
		{
			// make spectrum and remove precursor contamination
			// retrieve fragmentation
			var msmsSignalType = SignalType.Centroid;
			// Centroid is used when spectra are read from the file as stored; otherwise the signal
			// type comes from the scan.
			if (mqpar.msmsCentroidMode != MsmsCentroidMode.ReadFromFile)
			{
				msmsSignalType = run.RawFileLayer.GetMs2SignalType(index);
			}
			var masstypen = run.RawFileLayer.GetMs2MassAnalyzer(index);
			analyzer = MassAnalyzer.FromEnum(masstypen);
			fragmentation = FragmentationType.FromEnum(run.RawFileLayer.GetMs2FragmentationType(index).First());
			var settings = mqpar.GetFragmentSpectrumSettings(masstypen);
			var spectrum = run.RawFileLayer.GetMs2Spectrum(index, mqpar.msmsCentroidMode == MsmsCentroidMode.ReadFromFile);


			// Recalibrate, if the spectrum was recorded in the same analyzer as the MS1 scan
			if (mqpar.msmsRecalibration && run.RawFileLayer.GetMs1MassAnalyzer(ms2IndToMs1Ind[index]) == masstypen)
			{
				// Applies only when the MS1 scan mapped to this MS2 used the same analyzer, and
				// uses that MS1 scan's calibration.
				spectrum = MsmsPreparationUtil.Recalibrate(spectrum, run.RawFileLayer, run.PeakListLayer, ms2IndToMs1Ind[index], run.PeakListLayer.ScanDependentCalibration[ms2IndToMs1Ind[index]]);
			}

			// deisotope
			var maxCharge = peptides.Where(x => x != null).Max(x => x.Charge);
			// The charge cap is the highest charge among identified precursors, and the tolerance
			// passed is half the fragment tolerance, so 20 becomes 10.
			spectrum = MsmsPreparationUtil.ProcessMsmsSpectrum(gp.msInstrument, new Spectrum(spectrum.masses, spectrum.intensities), msmsSignalType, 0, settings.Deisotope, settings.Tolerance.Value / 2,
                                                         settings.InPpm, maxCharge, 3);

			// calculate precursor interference
			var fixedMods = Modification.ToDictionary(Modification.FromStrings(mqpar.fixedModifications));
			// Each peak accumulates the precursor intensity of every identified peptide that has a
			// fragment matching it; fragments include fixed and variable modifications and are
			// tested only against their nearest peak.
			var precursorLossIntensity = new float[spectrum.Count];
			for (var i = 0; i < peptides.Count; ++i)
			{
				if (peptides[i] == null) continue;
				var modifications = PeptideModificationState.FillFixedModifications(peptides[i].Sequence, fixedMods);
				var masses = fragmentation.GetQueryMasses(peptides[i].Sequence, modifications, peptides[i].Modifications, peptides[i].Charge, out _, out _);
				Array.Sort(masses);
				foreach (var mass in masses)
				{
					// find nearest peak
					var ind = ArrayUtils.ClosestIndex(spectrum.masses, mass);
					if (settings.MassMatch(spectrum.masses[ind], mass))
						precursorLossIntensity[ind] += precursorIntensity[i];
				}
			}

			// subtract precursor contamination
			for (var i = 0; i < spectrum.Count; ++i)
			{
				// Scales each peak by one minus its loss: intensity 100 with loss 0.25 becomes 75,
				// and peaks that no fragment matched keep their intensity.
				spectrum.intensities[i] = spectrum.intensities[i] - precursorLossIntensity[i] * spectrum.intensities[i];
			}

			// The peak count grows with the number of precursors: two precursors with Topx 12 pass
			// 24.
			return spectrum.TopX(num * settings.Topx, 100);
		}


		#region Search engine parameters
		private static void WriteSearchEngineParams(SearchEngineParams msh, IEnumerable<string> filenames, string[][] labels, Dictionary<string, FragmentSpectrumSettings> msmsParams)
		{
			// create the different apar files for each of them
			foreach (var aplName in filenames)
			{
				// The suffix group decides the call: an empty suffix gives plain parameters;
				// otherwise the label digit selects labels[label] to add as fixed modifications.
				var fragtype = FragmentationType.FromName(regex1.Match(aplName).Groups[1].Value);
				var analyzerstring = regex1.Match(aplName).Groups[2].Value;
				var analyzer = MassAnalyzer.FromName(analyzerstring);
				// Settings are looked up by analyzer name, so msmsParams needs an entry for each
				// analyzer that appears in a file name.
				var settings = msmsParams[analyzer.Name];
				if (string.IsNullOrEmpty(regex1.Match(aplName).Groups[3].Value))
				{
					// Each file gets its own clone so changes for one file do not carry into the
					// next.
					WriteSearchEngineParams(aplName, (SearchEngineParams)msh.Clone(), fragtype, settings);
				}
				else
				{
					var label = int.Parse(regex2.Match(regex1.Match(aplName).Groups[3].Value).Groups[1].Value);
					WriteSearchEngineParams(aplName, labels[label], (SearchEngineParams)msh.Clone(), fragtype, settings);
				}
			}
		}

		private static void WriteSearchEngineParams(string aplName, SearchEngineParams msh, FragmentationType ftype, FragmentSpectrumSettings ftd)
		{
			msh.SetFromFragmentationType(ftd, ftype);
			// Topx is raised to at least 20 (12 becomes 20, 30 stays), and '.apl' is replaced by
			// '.apar' for the output name.
			msh.Topx = Math.Max(msh.Topx, 20);

			msh.Write(aplName.Substring(0, aplName.Length - 4) + ".apar");
		}

		private static void WriteSearchEngineParams(string aplName, IEnumerable<string> labels, SearchEngineParams msh, FragmentationType ftype, FragmentSpectrumSettings ftd)
		{
			foreach (var mod in labels)
			{
				// Label modifications are added before the fragmentation settings are applied.
				msh.AddFixedModification(mod); // e.g. Label
			}
			msh.SetFromFragmentationType(ftd, ftype);
			msh.Topx = Math.Max(msh.Topx, 20);

			msh.Write(aplName.Substring(0, aplName.Length - 4) + ".apar");
		}
		#endregion
		#region Precursor interference correction
		private static float GetPrecursorIntensity(int index, byte p, RunLayer run)
		{
			try
			{
				// Failures while reading precursor data are logged as warnings and give NaN
				// instead of an exception.
				run.PeakListLayer.GetMs2PrecursorData(index, p, out _, out var precursorIntensity, out _, out _, out _);
				return precursorIntensity;
			}
			catch (Exception e)
			{
				Logger.Warn(classname, e.Message);
			}
			return float.NaN;
		}
		#endregion


		
	}
}
