using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Forms.Ms2;
using MaxQuant2.Search;
using MsLib.Analyzer;
using MsLib.Data;
using MsLib.Fragment;
using Rawfiles;
namespace ViewerImpl.SpectrumView
{
    /// <summary>
    /// Dataprovider for Ms2 spectra
    /// </summary>
    public class Ms2SpectrumProvider
    {

        private RunNeedHandler runNeeded;

        /// <summary>
        /// Gets or sets the surface image.
        /// </summary>
        /// <value>
        /// The surface image.
        /// </value>
        public Image SurfaceImage
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the current run.
        /// </summary>
        /// <value>
        /// The run.
        /// </value>
        public Run Run
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the size of the surface image.
        /// </summary>
        /// <value>
        /// The size of the surface image.
        /// </value>
        public Size SurfaceImageSize
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the selected Ms/Ms scan numbers.
        /// </summary>
        /// <value>
        /// The selected Ms/Ms scan number.
        /// </value>
        public Dictionary<string, IList<Tuple<int, byte>>> SelectedMs2ScanNumbers
        {
            get;
            set;
        }

        private CombinedData combinedData;
        private string combinedPath;
        private ProteinSet proteinSet;

        private List<string> rawFileList;
        private Spectra spectra;

        private List<string> temp;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ms2SpectrumProvider"/> class.
        /// </summary>
        public Ms2SpectrumProvider()
        {
            SurfaceImageSize = new Size(500, 500);
        }

        /// <summary>
        /// Gets or sets the path of raw files.
        /// </summary>
        /// <value>
        /// The path of raw files.
        /// </value>
        public List<string> PathOfRawFiles
        {
            get
            {
                // Created on first access, so callers never get null back.
                return rawFileList ?? (rawFileList = new List<string>());
            }
            set
            {
                rawFileList = value;
            }
        }

        /// <summary>
        /// Gets the temp.
        /// </summary>
        /// <value>
        /// The temp.
        /// </value>
        public List<string> Temp
        {
            get
            {
                return temp ?? (temp = new List<string>());
            }
        }

        /// <summary>
        /// Gets or sets the spectra.
        /// </summary>
        /// <value>
        /// The spectra.
        /// </value>
        public Spectra Spectra
        {
            get
            {
                return spectra;
            }
            set
            {
                // The previous spectra is disposed only when a different object is assigned;
                // assigning the same instance again keeps it alive.
                if (spectra != null && !spectra.Equals(value))
                {
                    spectra.Dispose();
                }
                spectra = value;
            }
        }

        /// <summary>
        /// Gets the protein set.
        /// </summary>
        /// <value>
        /// The protein set.
        /// </value>
        public ProteinSet ProteinSet
        {
            get
            {
                return proteinSet;
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="Ms2SpectrumProvider"/> class.
        /// </summary>
        ~Ms2SpectrumProvider()
        {
            // The finalizer runs the full Dispose, so temporary files listed in Temp are also
            // deleted when the provider is collected without an explicit Dispose call.
            Dispose();
        }

        /// <summary>
        /// Occurs when run needed.
        /// </summary>
        public event RunNeedHandler OnRunNeeded
        {
            // Lock-free subscription. The handler list is swapped in only if no other thread
            // changed it since it was read; otherwise the loop rereads and retries.
            add
            {
                RunNeedHandler handler;
                RunNeedHandler value2;
                do
                {
                    handler = runNeeded;
                    var handler2 = (RunNeedHandler)Delegate.Combine(handler, value);
                    value2 = System.Threading.Interlocked.CompareExchange(ref runNeeded, handler2, handler);
                } while (handler != value2);
            }
            // Same compare-and-swap retry as add, using Delegate.Remove so a handler that was
            // never added leaves the list unchanged.
            remove
            {
                RunNeedHandler handler;
                RunNeedHandler value2;
                do
                {
                    handler = runNeeded;
                    var handler2 = (RunNeedHandler)Delegate.Remove(handler, value);
                    value2 = System.Threading.Interlocked.CompareExchange(ref runNeeded, handler2, handler);
                } while (handler != value2);
            }
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            if (SurfaceImage != null)
            {
                SurfaceImage.Dispose();
            }

            if (Spectra != null)
            {
                Spectra.Dispose();
            }

            if (temp != null)
            {
                // Temporary files that no longer exist are skipped, so Dispose can run more than
                // once over the same list.
                foreach (var path in temp)
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
            }

            if (proteinSet != null)
            {
                proteinSet.Dispose();
            }

            combinedData = null;
            combinedPath = null;
            if (rawFileList != null)
            {
                rawFileList.Clear();
            }

            if (SelectedMs2ScanNumbers != null)
            {
                SelectedMs2ScanNumbers.Clear();
            }
        }

        /// <summary>
        /// Fires the run needed event.
        /// </summary>
        /// <param name="rawfilePath">The rawfile path.</param>
        public void FireRunNeeded(string rawfilePath)
        {
            if (runNeeded != null)
            {
                runNeeded(this, rawfilePath);
            }
        }

        /// <summary>
        /// Resets the selection.
        /// </summary>
        public void ResetSelection()
        {
            SelectedMs2ScanNumbers.Clear();
        }

        /// <summary>
        /// Invalidates the data.
        /// </summary>
        public void InvalidateData()
        {
            if (Spectra != null)
            {
                Spectra.Dispose();
                Spectra = null;
                // The surface image is disposed only when spectra were loaded; without spectra it
                // is left untouched.
                if (SurfaceImage != null)
                {
                    SurfaceImage.Dispose();
                }
            }
        }

        /// <summary>
        /// Provides the ms/ms data of the first selected scan.
        /// </summary>
        /// <returns></returns>
        public Spectra ProvideMs2Data(Dictionary<string, IList<Tuple<int, byte>>> selectedMs2ScanNumbers)
        {
            string rawFilePath = null;
            if (selectedMs2ScanNumbers.Count > 0)
            {
                // Only the first key in the dictionary's enumeration order is used, and below only
                // its first scan; any other selected files and scans are ignored.
                foreach (var key in selectedMs2ScanNumbers.Keys)
                {
                    rawFilePath = key;
                    break;
                }

                if (rawFilePath != null)
                {
                    if (selectedMs2ScanNumbers[rawFilePath].Count > 0)
                    {
                        Tuple<int, byte> sn = selectedMs2ScanNumbers[rawFilePath][0];
                        Spectra = ProvideMs2Data(sn, rawFilePath);
                    }
                }
            }
            return Spectra;
        }

        private Spectra ProvideMs2Data(Tuple<int, byte> sn, string rawfilePath)
        {
            if (string.IsNullOrEmpty(rawfilePath))
            {
                throw new Exception("Requiered attriubute rawfile is null. Rawfile=" + rawfilePath);
            }
            // A scan number of -1 is treated as "no scan selected" and rejected.
            if (sn.Item1 == -1)
            {
                throw new Exception("Requiered attriubute scannumber is -1. Scannumber=" + sn.Item1);
            }


            // A different raw file needs another Run. Subscribers to OnRunNeeded are expected to
            // set Run synchronously, which is why Run is read again right after the event fires.
            Run run = Run;
            if (run == null || !run.RawFilePath.Equals(rawfilePath))
            {
                FireRunNeeded(rawfilePath);
                run = Run;
            }

            if (run == null)
            {
                throw new Exception("SelectedRun of Dataprovider is null.");
            }

            string rawFilePath = run.RawFilePath;
            // This check uses the SelectedMs2ScanNumbers property, not the dictionary passed to
            // the public overload, so the property must also hold the run's raw file path as a
            // key.
            if (!SelectedMs2ScanNumbers.ContainsKey(rawFilePath))
            {
                throw new Exception("Selection does not contain rawfile " + rawFilePath + ".");
            }
            if (SelectedMs2ScanNumbers[rawFilePath].Count > 0)
            {
                if (!SelectedMs2ScanNumbers[rawFilePath].Contains(sn))
                {
                    throw new Exception("Selection does not contain scannumber " + sn.Item1 + " in rawfile");
                }
                Spectra = ProvideMs2Data(sn.Item1, sn.Item2, run.GetPosLayer().RawFileLayer, rawFilePath);
            }

            if (Spectra == null)
            {
                throw new Exception("Could not find spectra for " + rawFilePath + " " + sn.Item1);
            }

            return Spectra;
        }

        /// <summary>
        /// Provides the ms/ms data.
        /// </summary>
        /// <param name="scanNumber">The scan number.</param>
        /// <param name="precursor">The precursor byte.</param>
        /// <param name="rawFile">The rawfile.</param>
        /// <param name="rawFilePath">The rawfile path.</param>
        /// <returns>The Spectra</returns>
        public Spectra ProvideMs2Data(int scanNumber, byte precursor, RawFileLayer rawFile, string rawFilePath)
        {

            // The peak files sit next to the computed base path with the extensions .aplbin and
            // .aplind. If they cannot be opened, the failure is logged and no spectra is
            // returned.
            string basePath = MsUtil.CalcBasePathPos(rawFilePath);
            MsmsData msmsData = null;
            try
            {
                msmsData = new MsmsData(basePath + ".aplbin", basePath + ".aplind");
                spectra = ProvideMs2Data(scanNumber, precursor, rawFile, rawFilePath, msmsData);
            }
            catch (Exception)
            {
                Logger.Debug("MsMsSpectrumProvider", "Can not find MsmsData " + basePath + ".aplbin " + basePath + ".aplind");
                Spectra = null;
            }
            finally
            {
                if (msmsData != null)
                {
                    msmsData.Dispose();
                }
            }
            return spectra;
        }

        /// <summary>
        /// Provides the ms/ms data.
        /// </summary>
        /// <param name="scanNumber">The scan number.</param>
        /// <param name="precursor">The precursor byte.</param>
        /// <param name="rawFile">The rawfile.</param>
        /// <param name="rawFilePath">The rawfile path.</param>
        /// <param name="msmsData">The msms data.</param>
        /// <returns>The Spectra</returns>
        public Spectra ProvideMs2Data(int scanNumber, byte precursor, RawFileLayer rawFile, string rawFilePath, MsmsData msmsData)
        {

            // Only combinedData and proteinSet come back to this instance through ref;
            // combinedPath is passed by value, so the folder recorded by LoadCombinedData stays
            // local to the static call.
            return ProvideMs2Data(scanNumber, precursor, rawFile, rawFilePath, msmsData, combinedPath, ref combinedData, ref this.proteinSet);
        }

        /// <summary>
        /// Provides the ms/ms data.
        /// </summary>
        /// <param name="scanNumber">The scan number.</param>
        /// <param name="precursor">The precursor byte.</param>
        /// <param name="rawFile">The rawfile.</param>
        /// <param name="rawFilePath">The rawfile path.</param>
        /// <param name="msmsData">The msms data.</param>
        /// <param name="combinedPath">combined Path.</param>
        /// <param name="cdata">combinedDatas.</param>
        /// <param name="proteinset">The protein set.</param>
        /// <returns>The Spectra</returns>
        public static Spectra ProvideMs2Data(int scanNumber, byte precursor, RawFileLayer rawFile, string rawFilePath, MsmsData msmsData,string combinedPath, ref CombinedData cdata, ref ProteinSet proteinset)
        {
            // The results folder is a sibling of the raw file. For example, data\run1.raw gives
            // data\combined.
            string combinedFolder = Path.Combine(Path.GetDirectoryName(rawFilePath), "combined");
            // The cached CombinedData is reused while the folder stays the same and reloaded when
            // it changes, see LoadCombinedData.
            if (combinedPath != combinedFolder && proteinset != null)
            {
                proteinset.Dispose();
                proteinset = null;
            }
            LoadCombinedData(combinedFolder, ref combinedPath, ref cdata);
            MaxQuantParams mqParams = cdata.GetMqParams();

            var spectra = new Spectra
            {
                ScanNumber = scanNumber,
                PrecursorIndex = precursor,
                RawFilePath = rawFilePath
            };
            string msg, filepath;
            try
            {
                // When the filtered peaks cannot be read, Spectrum simply lacks this entry. The
                // raw peaks are still added in GetRawData, so when both succeed the filtered
                // spectrum comes first and the raw one second.
                spectra.Spectrum.Add(ViewerUtil.GetFilteredMs2Spectrum(spectra.ScanNumber, spectra.PrecursorIndex, msmsData, out msg, out filepath));
            }
            catch (Exception)
            {
                Logger.Debug("MsMsSpectrumProvider", "Can not find MsmsData");
            }
            
            GetRawData(rawFile, spectra);
            // This must come after GetRawData, because the fragment settings are chosen by the
            // mass analyzer that GetRawData fills in.
            spectra.FragmentSpectrumSettings = mqParams.GetFragmentSpectrumSettings(spectra.MassAnalyzer.ToString());
            spectra.RawFileName = Path.GetFileNameWithoutExtension(rawFilePath);
            spectra.RawFilePath = rawFilePath;
            spectra.CombinedPath = combinedFolder;
            // This writes to a shared static stylesheet, so the tolerance of the most recently
            // loaded spectrum applies to everything drawn with it.
            StyleConstant.stylesheet.Tolerance = spectra.FragmentSpectrumSettings.Tolerance.Value;
            spectra.FixedModifications = mqParams.fixedModifications;
            MsmsHit id;
            try
            {
                // A lookup failure is written to standard error and handled as "no
                // identification", so the spectrum is still returned without hits.
                id = cdata.GetMsmsHit(mqParams, spectra.RawFileName, spectra.ScanNumber, spectra.PrecursorIndex);
            }
            catch (Exception e)
            {
                id = null;
                Console.Error.WriteLine(e.Message + "\n" + e.StackTrace);
            }
            if (id != null)
            {
                IdentifiedPeptide pep = cdata.GetPeptide(id);
                var psm = new PeptideHit(pep.Sequence, id, mqParams.fixedModifications)
                {
                    Mass = pep.Mass
                };
                spectra.Hits.Add(psm);
                // The protein set is loaded from the ps subfolder, for example data\combined\ps.
                // It is created only when none is cached yet.
                LoadProteinSet(combinedPath, ref proteinset);
                try
                {
                    // Protein IDs, protein names and gene names are optional. Errors here are
                    // logged as warnings and leave the hit without them.
                    if (proteinset != null)
                    {
                        psm.ProteinIDs = pep.GetProteinIds(cdata, proteinset);
                        psm.ProteinNames = pep.GetProteinNames(cdata, proteinset);
                        // resolve names of this peptide
                        psm.GeneNames = pep.GetGeneNames(cdata, proteinset);
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn("MsmsSpectrumProvider", e.Message);
                }
            }
            // A full collection is forced after reading the large result and peak data.
            GC.Collect();
            return spectra;
        }

        private static void GetRawData(RawFileLayer rawFile, Spectra spectra)
        {
            if (rawFile == null)
            {
                GetRawData(spectra);
                return;
            }
            try
            {
                int ms2Index = rawFile.GetMs2IndexFromScanNumber(spectra.ScanNumber);
                spectra.NumPrecursors = rawFile.GetPrecursorCount(ms2Index);
                spectra.SignalType = rawFile.GetMs2SignalType(ms2Index);
                spectra.MassAnalyzer = MassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(ms2Index));
                // Only the first reported fragmentation type of the scan is kept.
                spectra.FragmentationType = FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(ms2Index)[0]);
                spectra.Spectrum.Add(ViewerUtil.GetMs2Spectrum(ms2Index, rawFile));
                spectra.BasePeakIntensity = rawFile.Ms2BasepeakIntensities[ms2Index];
            }
            catch (Exception)
            {
                // Any failure while reading the raw file is replaced by this message, and the
                // original exception is not attached.
                throw new Exception("Try to access raw file index " + spectra.RawFilePath + " scannumber: " + spectra.ScanNumber);
            }
        }

        private static void GetRawData(Spectra spectra)
        {
            if (spectra != null)
            {
                // With no open layer, the raw file is opened from the path stored on the spectra
                // and disposed after reading.
                var raw = RawFileUtil.CreateRawFile(spectra.RawFilePath).GetPosLayer();
                GetRawData(raw, spectra);
                raw.Dispose();
            }
        }

        /// <summary>
        /// Loads the protein set.
        /// </summary>
        /// <param name="combined">The combined.</param>
        /// <param name="proteinSet">The protein set.</param>
        public static void LoadProteinSet(string combined, ref ProteinSet proteinSet)
        {
            if (proteinSet == null)
            {
                // The protein set path is built by appending \ps to the results folder path.
                proteinSet = new ProteinSet(combined + "\\ps");
            }
        }

        private static void LoadCombinedData(string combinedFolder, ref string combinedPath, ref CombinedData combinedData)
        {
            // An empty cached path or a different folder drops the cached CombinedData so it is
            // rebuilt from the new folder.
            if (string.IsNullOrEmpty(combinedPath) || combinedPath != combinedFolder)
            {
                combinedPath = combinedFolder;
                combinedData = null;
            }

            if (combinedData == null)
            {
                combinedData = new CombinedData(combinedPath);
            }
        }
    }
}
