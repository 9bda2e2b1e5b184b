/*
 * Turns MS/MS scans into search-engine input. It gathers every precursor of the MS2 and pseudo-MS3
 * layers into one list sorted by key order, loads their spectra through a small window cache, and
 * can recalibrate each spectrum against the MS1 calibration. Each spectrum is then centroided,
 * deisotoped and thinned to its top peaks, and written as a block to the APL text file for its
 * precursor kind and its fragmentation-and-analyzer combination. Outside the first search it is
 * also stored in a binary file, with file pointers and scan numbers returned.
 * WriteSearchEngineParams writes the matching ".apar" parameter file beside each APL file, using
 * the same nested order of fragmentation type and analyzer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MaxQuant2.Instrument;
using MsLib.Analyzer;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;
using Rawfiles;
using Utils.Num;

namespace MaxQuant2.Search
{
    /// <summary>
    /// Holds no state of its own: all buffers, writers and caches live inside a single
    /// CreateSingleFileApl call and are passed to the private helpers.
    /// </summary>
    public static class MsmsPreparationUtil
    {
        /// <summary>
        /// The second dimension of silacAplNames sets how many multiplet files exist per row, and
        /// the writers opened here are closed only at the end of this method. The count
        /// out-parameters give the number of APL blocks written per kind. The two out arrays are
        /// sorted together by scan number before they are returned.
        /// </summary>
        public static void CreateSingleFileApl(string aplNameBinary, string filename, string[,] silacAplNames, string[] isoAplName, string[] peakAplName, string[] polyAplName,
            PeakListLayer peakList, out int silacCount, out int isoCount, out int peakCount, out int polyCount, RawFileLayer rawFile, out long[] outFilePointers,
            out int[] outScanNumbers, Dictionary<string, FragmentSpectrumSettings> msmsParams, int pointsForCentroid, bool firstSearch, bool msmsRecalibration,
            bool readCentroids, GroupParams param)
        {
            // Receives the binary spectrum records that SpecBuffer.Flush writes. The position of
            // each record is added to filePointers.
            var filePointerwriter = FileUtils.GetBinaryWriter(aplNameBinary);
            var buffer = new SpecBuffer();
            
            var filePointers = new List<long>();
            var fileScanNumbers = new List<int>();

            // Writers and buffers are kept apart so that APL blocks build up in memory and reach
            // disk only in FlushBuffers.
            var nLabelStates = silacAplNames.GetLength(0);
            var silacWriters = new StreamWriter[nLabelStates, silacAplNames.GetLength(1)];
            var isoWriter = new StreamWriter[nLabelStates];
            var peakWriter = new StreamWriter[nLabelStates];
            var polyWriter = new StreamWriter[nLabelStates];

            var silacBuffers = new AplBuffer[nLabelStates, silacAplNames.GetLength(1)];
            var isoBuffer = new AplBuffer[nLabelStates];
            var peakBuffer = new AplBuffer[nLabelStates];
            var polyBuffer = new AplBuffer[nLabelStates];

            for (var i = 0; i < nLabelStates; i++)
            {
                for (var j = 0; j < silacWriters.GetLength(1); j++)
                {
                    silacWriters[i, j] = new StreamWriter(silacAplNames[i, j]);
                }
                isoWriter[i] = new StreamWriter(isoAplName[i]);
                peakWriter[i] = new StreamWriter(peakAplName[i]);
                polyWriter[i] = new StreamWriter(polyAplName[i]);

                for (var j = 0; j < silacWriters.GetLength(1); j++)
                {
                    silacBuffers[i, j] = new AplBuffer();
                }
                isoBuffer[i] = new AplBuffer();
                peakBuffer[i] = new AplBuffer();
                polyBuffer[i] = new AplBuffer();
            }

            silacCount = 0;
            isoCount = 0;
            peakCount = 0;
            polyCount = 0;

            // MS2 and pseudo-MS3 precursors go into one sorted list, so spectra are visited in key
            // order rather than scan order. A precursor whose charge is unknown appears twice.
            var order = GetOrder(new DependentLayer[] {new DependentLayerMs2(peakList, rawFile), new DependentLayerPseudoMs3(peakList, rawFile) });

            // Used with the fragmentation-type index to form one flat file index for each
            // fragmentation and analyzer pair.
            var massAnalyzerCount = MassAnalyzer.AllMassAnalyzers.Length;
            var specCache = new Dictionary<int, Spectrum>();
            for (var i = 0; i < order.Length; i++)
            {
                var tup = order[i];
                // On a cache miss the whole cache is dropped and refilled with the next window of
                // up to 100 entries, starting at i. The memory held therefore stays bounded.
                if (!specCache.ContainsKey(CacheKey(tup)))
                {
                    specCache.Clear();
                    FillCache(i, order, rawFile, readCentroids, specCache);

                }
                Spectrum spectrum = specCache[CacheKey(tup)];
                var analyzer = MassAnalyzer.FromEnum(tup.dependentLayer.GetMassAnalyzer(tup.Ind));
                var fragType = FragmentationType.FromEnum(tup.dependentLayer.GetFragmentationType(tup.Ind)[tup.Precursor]);
                var fragTypeIndex = fragType.Index;
                var analyzerIndex = analyzer.Index;
                var fragTypeName = fragType.Name;
                var analyzerName = analyzer.Name;
                var scanNumber = tup.dependentLayer.GetScanNumber(tup.Ind);
                var precursorCount = tup.dependentLayer.GetPrecursorCount(tup.Ind);
                var msmsParam = msmsParams[analyzerName];

                int ms1Ind = tup.dependentLayer.GetMasterMs1Index(tup.Ind);
                MassAnalyzerEnum analyzerMaster = tup.dependentLayer.GetMasterMassAnalyzer(tup.Ind);
                MassAnalyzerEnum analyzerEnum = tup.dependentLayer.GetMassAnalyzer(tup.Ind);
                // Recalibration runs only after the first search, when it is switched on, and when
                // the MS2 analyzer matches the analyzer of its master MS1 scan. The MS1
                // calibration is not applied to spectra from a different analyzer.
                if (!firstSearch && msmsRecalibration && analyzerMaster == analyzerEnum)
                {
                    spectrum = Recalibrate(spectrum, rawFile, peakList, ms1Ind, peakList.ScanDependentCalibration[ms1Ind]);
                }
                SignalType signalType = tup.dependentLayer.GetSignalType(tup.Ind);
                // With readCentroids set, the spectra were read as centroids, so
                // ProcessMsmsSpectrum skips peak detection whatever the scan reports.
                if (readCentroids)
                {
                    signalType = SignalType.CENTROIDED;
                }
                // The top-X count grows with the precursor count: 2 precursors with Topx 12 ask
                // TopX for 24 peaks. Half the fragment tolerance is given to deisotoping.
                spectrum = ProcessMsmsSpectrum(param.msInstrument, spectrum, signalType, precursorCount * msmsParam.Topx,
                    msmsParam.Deisotope, msmsParam.Tolerance.Value / 2, msmsParam.InPpm,
                    tup.Charge, pointsForCentroid);
                // Empty spectra produce no APL block, no binary record and no scan number.
                if (spectrum.Count == 0)
                {
                    continue;
                }
                // The file index is fragTypeIndex * massAnalyzerCount + analyzerIndex. For
                // example, with 3 analyzers, fragmentation index 1 and analyzer index 2 give 5.
                ProcessApl(spectrum, filename, scanNumber, tup.Precursor, silacBuffers, isoBuffer, peakBuffer, polyBuffer
                    , tup.dependentLayer, ref silacCount, ref isoCount, ref peakCount, ref polyCount, fragTypeIndex * massAnalyzerCount + analyzerIndex
                    , tup.Mz, tup.Charge, tup.FragType);
                // The binary spectrum store and the scan-number list are filled only outside the
                // first search. In a first search both returned arrays come back empty.
                if (!firstSearch)
                {
                    WriteSpectrum(spectrum, buffer, fileScanNumbers, scanNumber, analyzerName, fragTypeName);
                }
                // Every 50th iteration (not the first) moves all pending APL text and binary
                // records to disk. It also clears the cache, so the next item reloads a window.
                if (i % 50 == 0 && i > 0)
                {
                    FlushBuffers(silacWriters, isoWriter, peakWriter, polyWriter, silacBuffers, isoBuffer, peakBuffer,
                        polyBuffer, filePointerwriter, buffer, filePointers);
                    specCache.Clear();
                }
            }
            // A final flush writes whatever was buffered since the last multiple of 50.
            FlushBuffers(silacWriters, isoWriter, peakWriter, polyWriter, silacBuffers, isoBuffer, peakBuffer,
                        polyBuffer, filePointerwriter, buffer, filePointers);
            specCache.Clear();

            for (var i = 0; i < nLabelStates; i++)
            {
                for (var j = 0; j < silacWriters.GetLength(1); j++)
                {
                    silacWriters[i, j].Close();
                }
                isoWriter[i].Close();
                peakWriter[i].Close();
                polyWriter[i].Close();
            }
            filePointerwriter.Close();

            outFilePointers = filePointers.ToArray();
            outScanNumbers = fileScanNumbers.ToArray();
            // ArrayUtils.Order gives a permutation that sorts the scan numbers. The same
            // permutation is applied to both arrays, so each pointer stays paired with its scan
            // number.
            int[] ind = ArrayUtils.Order(outScanNumbers);
            outScanNumbers = ArrayUtils.SubArray(outScanNumbers, ind);
            outFilePointers = ArrayUtils.SubArray(outFilePointers, ind);
        }

        /// <summary>
        /// Reads spectra for the window o[i .. min(i+100, count)), sorted by the key type's own
        /// ordering. Entries sharing a cache key, such as the charge-2 and charge-3 copies of one
        /// precursor, load their spectrum only once.
        /// </summary>
        private static void FillCache(int i, IList<DependentSortKeyMass> o, RawFileLayer rawFile, bool readCentroids, 
            IDictionary<int, Spectrum> specCache)
        {
            DependentSortKeyMass[] copy = ArrayUtils.SubArray(o, i, Math.Min(i + 100, o.Count));
            Array.Sort(copy);
            foreach (var tup in copy)
            {
                if (specCache.ContainsKey(CacheKey(tup)))
                {
                    continue;
                }
                var spec = tup.dependentLayer.GetSpectrum(tup.Ind, readCentroids);
                // Masses are sorted once here, so later steps receive ordered spectra.
                spec.SortMasses();
                specCache.Add(CacheKey(tup), spec);
            }
        }

        /// <summary>
        /// Doubles the scan index and adds 1 for pseudo-MS3, so the two layers never collide. For
        /// example, index 7 gives 14 for MS2 and 15 for pseudo-MS3.
        /// </summary>
        private static int CacheKey(DependentSortKeyMass tup)
        {
            return tup.Ind * 2 + (tup.dependentLayer is DependentLayerPseudoMs3 ? 1 : 0);
        }

        /// <summary>
        /// The buffers in each APL array are flushed into the writer at the same position, and then
        /// the binary spectrum buffer is flushed. The binary flush appends the offsets of the
        /// records it writes to filePointers.
        /// </summary>
        private static void FlushBuffers(StreamWriter[,] silacWriters, IList<StreamWriter> isoWriter, IList<StreamWriter> peakWriter, IList<StreamWriter> polyWriter,
            AplBuffer[,] silacBuffers, IList<AplBuffer> isoBuffer, IList<AplBuffer> peakBuffer, IList<AplBuffer> polyBuffer,
            BinaryWriter writer, SpecBuffer buffer, ICollection<long> filePointers)
        {
            int nLabelStates = silacWriters.GetLength(0);
            for (var i = 0; i < nLabelStates; i++)
            {
                for (var j = 0; j < silacWriters.GetLength(1); j++)
                {
                    silacBuffers[i, j].Flush(silacWriters[i, j]);
                }
                isoBuffer[i].Flush(isoWriter[i]);
                peakBuffer[i].Flush(peakWriter[i]);
                polyBuffer[i].Flush(polyWriter[i]);
            }

            buffer.Flush(writer, filePointers);
        }

        /// <summary>
        /// Scans are considered only if they carry an identified peptide from recal.iden, have not
        /// been handled yet, are profile (PEAK) data, share the analyzer of their MS1 scan and are
        /// not empty. Each scan that passes is recalibrated and processed.
        /// </summary>
        private static void DeterminePeakShape(PeakListLayer peakList, RawFileLayer rawFile, string filePath, 
            IDictionary<string, FragmentSpectrumSettings> msmsParams, int pointsForCentroid, GroupParams param)
        {
            Dictionary<int, SearchEnginePeptide> peptides = ReadIdentifiedPeptides(filePath);
            var procScans = new HashSet<int>();
            double[] mzs;
            int[] charges = null;
            
            // Maps each MS2 index to its MS1 index, which selects the calibration value and the
            // mass-range index for Recalibrate.
            int[] ms2ToMs1Ind = rawFile.GetMs2IndToMs1Ind(0);
            int massAnalyzerCount = MassAnalyzer.AllMassAnalyzers.Length;
            for (int i = 0; i < rawFile.Ms2Count; i++)
            {
                 int scanNumber = rawFile.GetScanNumberFromMs2Index(i);
                if (!peptides.ContainsKey(scanNumber))
                {
                    continue;
                }
                // Scan numbers are deduplicated, so a scan number seen at a later MS2 index is
                // skipped.
                if (procScans.Contains(scanNumber)) { continue; }
                var signalType = rawFile.GetMs2SignalType(i);
                if (signalType != SignalType.PEAK) { continue; }
                var ms1Ind = ms2ToMs1Ind[i];
                if (rawFile.GetMs1MassAnalyzer(ms1Ind) != rawFile.GetMs2MassAnalyzer(i)) continue; 
                var spectrum = rawFile.GetMs2Spectrum(i, false);
                if (spectrum.Count == 0) { continue; }
                procScans.Add(scanNumber);
                spectrum = Recalibrate(spectrum, rawFile, peakList, ms1Ind, peakList.ScanDependentCalibration[ms1Ind]);

                var pep = peptides[scanNumber];
                var analyzer = MassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(i));
                var analyzerName = analyzer.Name;
                var msmsParam = msmsParams[analyzerName];
                spectrum = ProcessMsmsSpectrum(param.msInstrument, spectrum, signalType, msmsParam.Topx, msmsParam.Deisotope, msmsParam.Tolerance.Value / 2, msmsParam.InPpm,
                    charges[i], pointsForCentroid);
                var fragType = FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(i)[0]);
                var fragTypeIndex = fragType.Index;
                var analyzerIndex = analyzer.Index;
            }

        }

        /// <summary>
        /// Reads "recal.iden" from a directory named after filePath without its extension. For
        /// example, "a\run.raw" leads to "a\run\recal.iden".
        /// </summary>
        private static Dictionary<int, SearchEnginePeptide> ReadIdentifiedPeptides(string filePath)
        {
            // A filePath with no '.' gives LastIndexOf -1, and Substring then throws.
            string path = filePath.Substring(0, filePath.LastIndexOf('.'));
            BinaryReader reader = FileUtils.GetBinaryReader(path + "\\recal.iden");
            // The layout is a 32-bit count followed by that many pairs of a scan number and a
            // serialized peptide. A repeated scan number makes Dictionary.Add throw.
            int count = reader.ReadInt32();
            var scan2Sep = new Dictionary<int, SearchEnginePeptide>();
            for (int i = 0; i < count; i++)
            {
                int sc = reader.ReadInt32();
                SearchEnginePeptide sep = new SearchEnginePeptide(reader);
                scan2Sep.Add(sc, sep);
            }
            return scan2Sep;
        }

        /// <summary>
        /// Applies two relative corrections in ppm to every mass in place and returns a new
        /// Spectrum built on the same intensities. The spectrum's mass order is not re-checked
        /// afterwards.
        /// </summary>
        public static Spectrum Recalibrate(Spectrum s, RawFileLayer rawFile, PeakListLayer peakList, int ms1Ind, double timeDependentCal)
        {
            var masses = s.GetMasses();
            var ints = s.GetIntensities();
            for (int i = 0; i < masses.Length; i++)
            {
                var mz = masses[i];
                // First subtracts the time-dependent shift. For example, m/z 1000 with
                // timeDependentCal 2 becomes 1000 - 0.002 = 999.998.
                mz -= mz*timeDependentCal*0.000001d;
                // Then a spline correction in ppm depends on the m/z and the MS1 mass range. A
                // spline value of 1 scales 999.998 by 1.000001, giving about 999.999.
                var massAdjust = 0.000001d * NumUtil.RelativeCorrectionSpline(mz, peakList.MzCalibrationParams, rawFile.GetMs1MassRangeIndex(ms1Ind));
                var systCorrMass = mz*(1 + massAdjust);
                masses[i] = systCorrMass;
            }
            return new Spectrum(masses, ints);
        }

        /// <summary>
        /// Sends the spectrum to one of four outputs, checked in order: a multiplet precursor goes
        /// to the file for its label, an isotope cluster without a polymer goes to iso, one with a
        /// polymer goes to poly, and anything else goes to peak. The matching counter is
        /// incremented. The block title carries the file, scan and precursor, plus a tag for the
        /// kind.
        /// </summary>
        private static void ProcessApl(Spectrum spectrum, string filename, int scanNumber, int precursor, AplBuffer[,] silacWriters,
            IList<AplBuffer> isoWriter, IList<AplBuffer> peakWriter, IList<AplBuffer> polyWriter, DependentLayer peakList, ref int silacCount,
            ref int isoCount, ref int peakCount, ref int polyCount, int fileIndex, double mz, int charge, FragmentationTypeEnum fragmentation)
        {
            string name = "RawFile: " + filename + " Index: " + scanNumber + " Precursor: " + precursor;
            var multiplicityInfo = peakList.GetPeakListLayer().GetMultipletInfoForMsmsScanNumber(scanNumber, precursor);
            if (multiplicityInfo != null)
            {
                // Element 1 of the multiplet info is the label, which picks the column of the file
                // array.
                var label = multiplicityInfo[1];
                AplParser.WriteBlock(silacWriters[fileIndex, label], mz, fragmentation, charge, name + " _multi_", spectrum);
                silacCount++;
            }
            else
            {
                int isoIndex = peakList.GetPeakListLayer().GetIsotopeIndexForMsmsScanNumber(scanNumber, precursor);
                IsotopeCluster ic = null;
                if (isoIndex != -1)
                {
                    ic = peakList.GetPeakListLayer().GetIsotopeCluster(isoIndex);
                }
                // A PolymerIndex of -1 marks a cluster with no polymer. Both polymer and
                // non-polymer clusters are tagged "_iso_" in the title; only the target file
                // differs.
                if (isoIndex != -1 && ic.PolymerIndex == -1)
                {
                    AplParser.WriteBlock(isoWriter[fileIndex], mz, fragmentation, charge, name + " _iso_", spectrum);
                    isoCount++;
                }
                else if (isoIndex != -1 && ic.PolymerIndex != -1)
                {
                    AplParser.WriteBlock(polyWriter[fileIndex], mz, fragmentation, charge, name + " _iso_", spectrum);
                    polyCount++;
                }
                else
                {
                    AplParser.WriteBlock(peakWriter[fileIndex], mz, fragmentation, charge, name + " _peak_", spectrum);
                    peakCount++;
                }
            }
        }

        /// <summary>
        /// Builds sort keys straight from raw-file MS2 scans. The precursor m/z is taken from the
        /// monoisotopic m/z first, then from the parent m/z, and finally set to 1 when both are NaN
        /// or below 1.
        /// </summary>
        private static SortKeyMass[] GetOrder(RawFileLayer rawFile, PeakListLayer peakList)
        {
            var keys = new List<SortKeyMass>();
            for (var i = 0; i < rawFile.Ms2Count; i++)
            {
                var scanNumber = rawFile.GetScanNumberFromMs2Index(i);
                for (var j = 0; j < rawFile.GetPrecursorCount(i); j++)
                {
                    var mz = rawFile.GetMs2MonoisotopicMz(i);
                    var fragType = rawFile.GetMs2FragmentationType(i)[j];
                    if (double.IsNaN(mz) || mz < 1)
                    {
                        mz = rawFile.GetMs2ParentMz(i)[j];
                        if (double.IsNaN(mz) || mz < 1)
                        {
                            mz = 1;
                        }
                    }
                    int charge;
                    var mzFinal = GetMz(scanNumber, j, mz, peakList, out charge);
                    // An unknown charge (GetMz returns -1) gives two keys, charge 2 and charge 3,
                    // so the precursor is searched under both assumptions.
                    if (charge <= 0)
                    {
                        keys.Add(new SortKeyMass { Mz = mzFinal, Mass = (mzFinal - MolUtil.MassProton) * 2, Charge = 2, FragType = fragType, Ind = i, Precursor = (byte)j});
                        keys.Add(new SortKeyMass { Mz = mzFinal, Mass = (mzFinal - MolUtil.MassProton) * 3, Charge = 3, FragType = fragType, Ind = i, Precursor = (byte)j });
                    }
                    else
                    {
                        keys.Add(new SortKeyMass { Mz = mzFinal, Mass = (mzFinal - MolUtil.MassProton) * charge, Charge = charge, FragType = fragType, Ind = i, Precursor = (byte)j });
                    }
                }
            }
            var res = keys.ToArray();
            Array.Sort(res);
            return res;
        }

        /// <summary>
        /// Same as the other overload, but over several dependent layers, and each key records its
        /// layer. The layer is later used for CacheKey and spectrum access.
        /// </summary>
        private static DependentSortKeyMass[] GetOrder(DependentLayer[] dependents)
        {
            var keys = new List<DependentSortKeyMass>();
            
            foreach (var dep in dependents)
            {
                for (var i = 0; i < dep.GetScanCount(); i++)
                {
                    var scanNumber = dep.GetScanNumber(i);
                    var mzs = dep.GetParentMz(i);
                    var fragTypes = dep.GetFragmentationType(i);
                    for (var j = 0; j < mzs.Length; j++)
                    {
                        // A NaN or sub-1 parent m/z is replaced by 1 inside the array returned by
                        // the layer before GetMz sees it.
                        if (double.IsNaN(mzs[j]) || mzs[j] < 1)
                            mzs[j] = 1;
                        int charge;
                        var mzFinal = GetMz(scanNumber, j, mzs[j], dep.GetPeakListLayer(), out charge);
                        if (charge <= 0)
                        {
                            // Mass is charge * (m/z - proton). For m/z 500.5 with a proton mass of
                            // about 1.00728, that gives about 998.99 at charge 2 and 1498.48 at
                            // charge 3.
                            keys.Add(new DependentSortKeyMass {Mz = mzFinal, Mass = 2*(mzFinal - MolUtil.MassProton), Charge = 2, FragType = fragTypes[j], Ind = i, Precursor = (byte) j, dependentLayer = dep});
                            keys.Add(new DependentSortKeyMass {Mz = mzFinal, Mass = 3*(mzFinal - MolUtil.MassProton), Charge = 3, FragType = fragTypes[j], Ind = i, Precursor = (byte) j, dependentLayer = dep});
                        }
                        else
                        {
                            keys.Add(new DependentSortKeyMass {Mz = mzFinal, Mass = charge*(mzFinal - MolUtil.MassProton), Charge = charge, FragType = fragTypes[j], Ind = i, Precursor = (byte) j, dependentLayer = dep});
                        }
                    }
                }
            }
            var res = keys.ToArray();
            Array.Sort(res);
            return res;
        }

        /// <summary>
        /// Records the scan number and buffers the spectrum together, keeping both lists in step
        /// until the next flush.
        /// </summary>
        private static void WriteSpectrum(Spectrum spectrum, SpecBuffer writer, ICollection<int> fileScanNumbers, int scanNumber, string analyzerName, string fragType)
        {
            fileScanNumbers.Add(scanNumber);
            writer.Add(spectrum, analyzerName, fragType);
        }


        /// <summary>
        /// Finds the precursor m/z and charge from the best source available: first a multiplet for
        /// the given label, then an isotope cluster's mass estimate, then a single peak's m/z, and
        /// finally simpleMz. The last two set charge to -1.
        /// </summary>
        public static double GetMz(int scanNumber, int precursor, double simpleMz, PeakListLayer peakList, out int charge)
        {
            var mult = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber, precursor);
            if (mult != null)
            {
                var multIndex = mult[0];
                var multLabel = mult[1];
                charge = peakList.GetMultipletCharge(multIndex);
                // Turns a neutral mass into m/z. For example, mass 1000 at charge 2 gives 500 +
                // 1.00728, about 501.007.
                return (peakList.GetMultipletMass(multIndex, multLabel)/charge) + MolUtil.MassProton;
            }
            var isoIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber, precursor);
            if (isoIndex != -1)
            {
                var ic = peakList.GetIsotopeCluster(isoIndex);
                charge = ic.Charge;
                // The mass estimate is taken for this one cluster, starting from its isotope
                // pattern start.
                return (peakList.GetMassEstimate(new[] { isoIndex }, new[] { ic.IsotopePatternStart }, new double[1]) / charge) + MolUtil.MassProton;
            }
            var peakIndex = peakList.GetPeakIndexForMsmsScanNumber(scanNumber, precursor);
            charge = -1;
            return peakIndex != -1 ? peakList.GetMz(peakIndex) : simpleMz;
        }

        /// <summary>
        /// Same logic as the PeakListLayer overload, but against the IPeakListLayer interface.
        /// </summary>
        public static double GetMz(int scanNumber, int precursor, double simpleMz, IPeakListLayer peakList, out int charge)
        {
            var mult = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber, precursor);
            if (mult != null)
            {
                var multIndex = mult[0];
                var multLabel = mult[1];
                charge = peakList.GetMultipletCharge(multIndex);
                return (peakList.GetMultipletMass(multIndex, multLabel) / charge) + MolUtil.MassProton;
            }
            var isoIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber, precursor);
            if (isoIndex != -1)
            {
                var ic = peakList.GetIsotopeCluster(isoIndex);
                charge = ic.Charge;
                return (peakList.GetMassEstimate(new[] { isoIndex }, new[] { ic.IsotopePatternStart }, new double[1]) / charge) + MolUtil.MassProton;
            }
            var peakIndex = peakList.GetPeakIndexForMsmsScanNumber(scanNumber, precursor);
            charge = -1;
            return peakIndex != -1 ? peakList.GetMz(peakIndex) : simpleMz;
        }

        /// <summary>
        /// Runs in a fixed order: first the masses are made monotonic, then non-centroided data is
        /// centroided with Gaussian peak positions, then the spectrum is deisotoped if asked, and
        /// finally it is limited to the top peaks when topx &gt; 0. A topx of 0 or less keeps every
        /// peak.
        /// </summary>
        public static Spectrum ProcessMsmsSpectrum(MsInstrument instrument, Spectrum spectrum, SignalType signalType, int topx,
            bool deisotope, double tolerance, bool inPpm, int parentCharge, int pointsForCentroid)
        {
            spectrum.EnsureMonotony();
            if (signalType != SignalType.CENTROIDED)
            {
                double[] masses_cent;
                float[] intensities_cent;
                // Peak detection builds new mass and intensity arrays, and the spectrum is
                // replaced by them.
                PeakDetection.DetectPeaks(instrument, spectrum, pointsForCentroid, CentroidPosition.gaussian, out masses_cent, out intensities_cent, null);
                spectrum = new Spectrum(masses_cent, intensities_cent);
            }
            if (deisotope)
            {
                // parentCharge may be -1 when the precursor charge is unknown.
                spectrum = MolUtil.Deisotope(spectrum, tolerance, inPpm, parentCharge);
            }
            if (topx > 0)
            {
                spectrum = spectrum.TopX(topx, 100);
            }
            return spectrum;
        }

        /// <summary>
        /// Writes one parameter file per APL file, with the outer loop over fragmentation types and
        /// the inner loop over analyzers. peakShapeCounter thus follows the same sequence as the
        /// file index used in CreateSingleFileApl.
        /// </summary>
        public static void WriteSearchEngineParams(SearchEngineParams sp, string[,] multiAplNames, string[] isoAplName, string[] peakAplName,
            string[][] labels, Dictionary<string, FragmentSpectrumSettings> msmsParams, bool firstSearch, double firstSearchTol, int numberOfCandidates)
        {
            if (firstSearch)
            {
                // For the first search, ppm fragment tolerances are widened before any file is
                // written.
                msmsParams = AdjustForFirstSearch(msmsParams, firstSearchTol);
            }
            var fragTypeCount = FragmentationType.AllTypes.Length;
            var massAnalyzerCount = MassAnalyzer.AllMassAnalyzers.Length;
            var peakShapeCounter = 0;
            for (var i = 0; i < fragTypeCount; i++)
            {
                var fragType = FragmentationType.AllTypes[i];
                for (var j = 0; j < massAnalyzerCount; j++)
                {
                    var massAnalyzerName = MassAnalyzer.AllMassAnalyzers[j].Name;
                    var msmsParam = msmsParams[massAnalyzerName];
                    // Peak and iso files get the full label table as label modifications and no
                    // fixed modifications. Each call works on its own clone of sp.
                    WriteSearchEngineParams(peakAplName[peakShapeCounter], labels, new string[] { }, (SearchEngineParams)sp.Clone(), fragType, msmsParam,
                        firstSearch, firstSearchTol, numberOfCandidates);
                    WriteSearchEngineParams(isoAplName[peakShapeCounter], labels, new string[] { }, (SearchEngineParams)sp.Clone(), fragType, msmsParam,
                        firstSearch, firstSearchTol, numberOfCandidates);
                    for (var k = 0; k < multiAplNames.GetLength(1); k++)
                    {
                        // Multiplet file k gets its label's entries as fixed modifications and no
                        // label-modification table.
                        WriteSearchEngineParams(multiAplNames[peakShapeCounter, k], null, labels[k], (SearchEngineParams)sp.Clone(), fragType, msmsParam,
                            firstSearch, firstSearchTol, numberOfCandidates);
                    }
                    peakShapeCounter++;
                }
            }
        }
        
        /// <summary>
        /// Builds a new dictionary of cloned settings. Only ppm tolerances are raised to at least
        /// firstSearchTol; for example, 20 ppm with firstSearchTol 40 becomes 40. Dalton tolerances
        /// stay as they are.
        /// </summary>
        private static Dictionary<string, FragmentSpectrumSettings> AdjustForFirstSearch(IDictionary<string, FragmentSpectrumSettings> msmsParams, double firstSearchTol)
        {
            var res = new Dictionary<string, FragmentSpectrumSettings>();
            foreach (var key in ArrayUtils.GetKeys(msmsParams))
            {
                var fssOrig = msmsParams[key];
                var fssNew = (FragmentSpectrumSettings)fssOrig.Clone();
                if (fssNew.InPpm)
                {
                    fssNew.Tolerance.Value = Math.Max(fssNew.Tolerance.Value, firstSearchTol);
                }
                res.Add(key, fssNew);
            }
            return res;
        }

        /// <summary>
        /// Fills sep for one APL file and writes it next to that file. In the first search the
        /// peptide tolerance and maximum combinations are also overridden.
        /// </summary>
        private static void WriteSearchEngineParams(string aplName, string[][] labelModifications, IEnumerable<string> labels1, SearchEngineParams sep,
            FragmentationType ftype, FragmentSpectrumSettings ftd, bool firstSearch, double firstSearchTol, int numberOfCandidates)
        {
            foreach (var label in labels1)
            {
                sep.AddFixedModification(label);
            }
            if (labelModifications != null)
            {
                sep.LabelModifications = labelModifications;
            }
            sep.NumberOfCandidates = numberOfCandidates;
            sep.SetFromFragmentationType(ftd, ftype);
            if (firstSearch)
            {
                sep.PeptideMassTol = firstSearchTol;
                sep.MaxCombinations = MaxQuantConstants.firstSearchMaxCombinations;
            }
            // Drops the last four characters of the APL name and appends ".apar", so "x.apl"
            // becomes "x.apar".
            sep.Write(aplName.Substring(0, aplName.Length - 4) + ".apar");
        }
    }
}
