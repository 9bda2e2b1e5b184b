using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BasicLib.Util;
using Enums = MsLib.Enums;
using Fragment = MsLib.Fragment;
using MsLib.Data;
using Utils;
using Utils.Util;

namespace Rawfiles
{
    /// <summary>
    /// Enum class to hold various utilities related to rawfiles.
    /// </summary>
    public static class RawFileUtil
    {
        /// <summary>
        /// Helper method for converting integers to MS Lib MassFragmentation enum
        /// </summary>
        /// <param name="i">The integer to convert from</param>
        /// <returns>MS Lib MsFragmentType.</returns>
        /// <exception cref="Exception"><see cref="Exception"/>.</exception>
        public static Fragment.FragmentationTypeEnum IntToFragmentationTypeEnum(int i)
        {
            // The numbers 0 to 5 are the shared code used by the converters, so they must stay
            // fixed and must match FragmentationTypeEnumToInt exactly; any other number throws.
            switch (i)
            {
                case 0: return Fragment.FragmentationTypeEnum.CID;
                case 1: return Fragment.FragmentationTypeEnum.ETD;
                case 2: return Fragment.FragmentationTypeEnum.HCD;
                case 3: return Fragment.FragmentationTypeEnum.PQD;
                case 4: return Fragment.FragmentationTypeEnum.Unknown;
                case 5: return Fragment.FragmentationTypeEnum.MS;
                default: throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Helper method for converting MS Lib MassFragmentation to integers to obtain uniform treatment within converters 
        /// </summary>
        /// <param name="e">MS Lib MsFragmentType</param>
        /// <returns>The integer.</returns>
        /// <exception cref="Exception"><see cref="Exception"/>.</exception>
        public static int FragmentationTypeEnumToInt(Fragment.FragmentationTypeEnum e)
        {
            // This is the inverse of IntToFragmentationTypeEnum. Any enum member not listed here
            // throws, so a new member needs a case in both methods.
            switch (e)
            {
                case Fragment.FragmentationTypeEnum.CID: return 0;
                case Fragment.FragmentationTypeEnum.ETD: return 1;
                case Fragment.FragmentationTypeEnum.HCD: return 2;
                case Fragment.FragmentationTypeEnum.PQD: return 3;
                case Fragment.FragmentationTypeEnum.Unknown: return 4;
                case Fragment.FragmentationTypeEnum.MS: return 5;
                default: throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Helper method for converting integers to MS Lib MassAnalyzType enum.
        /// </summary>
        /// <param name="i">The i.</param>
        /// <returns>MsLib.Enums.MassAnalyzerEnum.</returns>
        /// <exception cref="Exception"><see cref="Exception"/>.</exception>
        public static Enums.MassAnalyzerEnum IntToMassAnalyzerEnum(int i)
        {
            // The numbers 0 to 4 form the stable mapping for mass analyzers and must mirror
            // MassAnalyzerEnumToInt; values outside that range throw.
            switch (i)
            {
                case 0: return Enums.MassAnalyzerEnum.FTMS;
                case 1: return Enums.MassAnalyzerEnum.ITMS;
                case 2: return Enums.MassAnalyzerEnum.TOFMS;
                case 3: return Enums.MassAnalyzerEnum.Sector;
                case 4: return Enums.MassAnalyzerEnum.FTICRMS;
                default: throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Helper method for converting MS Lib MassAnalyzType to integers to obtain uniform treatment within converters 
        /// </summary>
        /// <param name="e">MS Lib MassAnalyzType</param>
        /// <returns>The integer.</returns>
        /// <exception cref="Exception"><see cref="Exception"/>.</exception>
        public static int MassAnalyzerEnumToInt(Enums.MassAnalyzerEnum e)
        {
            switch (e)
            {
                case Enums.MassAnalyzerEnum.FTMS: return 0;
                case Enums.MassAnalyzerEnum.ITMS: return 1;
                case Enums.MassAnalyzerEnum.TOFMS: return 2;
                case Enums.MassAnalyzerEnum.Sector: return 3;
                case Enums.MassAnalyzerEnum.FTICRMS: return 4;
                default: throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Helper method for converting integers to MS Lib ScanType enum.
        /// </summary>
        /// <param name="i">The i.</param>
        /// <returns>MsLib.Enums.ScanType.</returns>
        /// <exception cref="Exception"><see cref="Exception"/>.</exception>
        public static Enums.ScanType IntToScanTypeEnum(int i)
        {
            // The numbers 0 to 5 map to scan types and must stay in step with ScanTypeEnumToInt.
            // Reordering these cases would silently change the meaning of stored numbers.
            switch (i)
            {
                case 0: return Enums.ScanType.Collision;
                case 1: return Enums.ScanType.ETD;
                case 2: return Enums.ScanType.CollisionIonization;
                case 3: return Enums.ScanType.Full;
                case 4: return Enums.ScanType.SIM;
                case 5: return Enums.ScanType.Zoom;
                default: throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Helper method for converting MS Lib ScanType to integers to obtain uniform treatment within converters 
        /// </summary>
        /// <param name="e">MS Lib ScanType</param>
        /// <returns>The integer.</returns>
        /// <exception cref="Exception"><see cref="Exception"/>.</exception>
        public static int ScanTypeEnumToInt(Enums.ScanType e)
        {
            switch (e)
            {
                case Enums.ScanType.Collision: return 0;
                case Enums.ScanType.ETD: return 1;
                case Enums.ScanType.CollisionIonization: return 2;
                case Enums.ScanType.Full: return 3;
                case Enums.ScanType.SIM: return 4;
                case Enums.ScanType.Zoom: return 5;
                default: throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Checks whether the given array contains monotone 
        /// increasing values. (not stricly monotone)
        /// </summary>
        /// <param name="c">The float[] array to check.</param>
        /// <param name="startPos">The position in the array 
        /// where the erroneous entry was found.</param>
        /// <returns>True if monotone increasing, else false.</returns>
        public static bool IsMonotoneIncreasing(float[] c, out int startPos)
        {
            // Equal neighbours are allowed, so [1, 1, 2] passes. An empty or one-element array
            // returns true with startPos 0.
            for (int i = 0; i < c.Length - 1; i++)
            {
                if (c[i] > c[i + 1])
                {
                    // This reports the index of the first value that is smaller than its
                    // predecessor. For [1, 3, 2] it gives 2.
                    startPos = i + 1;
                    return false;
                }
            }
            startPos = 0;
            return true;
        }

        /// <summary>
        /// Calculates the minimum and maximum signal intensities
        /// in the range of minMass till maxMass of the given MS spectrum.
        /// The bin width will be (maxMass - minMass) / mzCount.
        /// </summary>
        /// <param name="minMass">The minimum mass in the range (DALTON).</param>
        /// <param name="maxMass">The maximum mass in the range (DALTON).</param>
        /// <param name="mzCount">The number of bins.</param>
        /// <param name="s">The MS spectrum to calculate the signals from.</param>
        /// <returns>The double[2][]. The first array holds the minimum
        /// signals intensities. The second array holds the maximum signal intensities.
        /// NaN values will be entered if no signal was calculated.</returns>
        public static double[][] CalcBinMinMaxInSpectrum(double minMass, double maxMass,
            int mzCount, Spectrum s)
        {
            double[] min = new double[mzCount];
            double[] max = new double[mzCount];
            // Each bin covers [minMass + i*step, minMass + (i+1)*step). For example, minMass 100,
            // maxMass 200 and mzCount 4 give step 25, so bin 0 is 100 to 125. An mzCount of zero
            // gives empty arrays, because the loops never run.
            double step = (maxMass - minMass) / mzCount;
            // A negative index is taken to mean that no peak lies at or above minMass, so every
            // bin is set to NaN.
            int minindex = s.GetCeilIndex(minMass);
            if (minindex < 0)
            {
                for (int i = 0; i < mzCount; i++)
                {
                    min[i] = double.NaN;
                    max[i] = double.NaN;
                }
                return new[] { min, max };
            }
            // curpos only moves forward across bins. This relies on the spectrum masses being
            // sorted in ascending order, so that each peak is counted in exactly one bin.
            int curpos = minindex;
            for(int i = 0; i < mzCount; i++)
            {
                // next mass the bin wants to go
                double mass = minMass + (i + 1) * step;
                // reset maximum and minimum
                double curmax = double.MinValue;
                double curmin = double.MaxValue;
                // as long as the masses in the spectrum 
                // are smaller than the required next mass,
                // calculate the minimum and maximum.
                // at the end enter the minimum and maximum
                // in the respective array.
                while (curpos < s.Count && s.GetMass(curpos) < mass)
                {
                    double intensity = s.GetIntensity(curpos++);
                    if (intensity > curmax)
                    {
                        curmax = intensity;
                    }
                    if (intensity < curmin)
                    {
                        curmin = intensity;
                    }
                    if (curpos == s.Count)
                    {
                        break;
                    }
                }
                // if no signals were found.
                if (curmax == double.MinValue)
                {
                    min[i] = double.NaN;
                    max[i] = double.NaN;
                }
                // store minimum and maximum into arrays.
                else
                {
                    min[i] = curmin;
                    max[i] = curmax;
                }
            }
            return new[] { min, max };
        }

        /// <summary>
        /// Creates a rawfile instance from the given file path.
        /// The rawfile will be initialized by reading the file 
        /// as a whole without caching any scans.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <returns>The rawfile.</returns>
        public static RawFile CreateRawFile(string path)
        {
            return CreateRawFile(path, new RawFileParams());
        }

        /// <summary>
        /// Creates a rawfile instance from the given file path.
        /// The rawfile will be initialized by reading the file 
        /// with the given parameters.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <param name="rfParams">The parameters for initializing
        /// the rawfile.</param>
        /// <returns>The rawfile.</returns>
        public static RawFile CreateRawFile(string path, RawFileParams rfParams)
        {
            // A null rfParams falls back to the default parameters, so callers may pass null.
            RawFile r = CreateRawFileImpl(path);
            r.Init(path, rfParams ?? new RawFileParams());
            return r;
        }

        /// <summary>
        /// Creates a rawfile instance from the given file path.
        /// </summary>
        /// <param name="path">The file path.</param>
        /// <returns>The rawfile.</returns>
        private static RawFile CreateRawFileImpl(string path)
        {
            // The match is on the lower-cased path, so it finds only plugin suffixes that are
            // registered in lower case, such as ".raw". The first key that matches wins.
            string p = path.ToLower();
            // The first access to RawTypes scans the plugin folder and loads the assemblies.
            foreach (string key in ArrayUtils.GetKeys(RawTypes))
            {
                if (p.EndsWith(key))
                {
                    // The plugin type must have a public parameterless constructor.
                    object o = Activator.CreateInstance(rawTypes[key]);
                    return (RawFile) o;
                }
            }
            // This throws for any path whose ending matches no registered plugin suffix.
            throw new Exception("Unknown file suffix: " + path);
        }

        /// <summary>
        /// Converts a <see cref="Enums.SignalType"/> into an integer.
        /// </summary>
        /// <param name="signalType">The signal type to convert.</param>
        /// <returns>System.Int32.</returns>
        /// <exception cref="Exception"><see cref="Exception"/>.</exception>
        public static int SignalTypeToInt(Enums.SignalType signalType)
        {
            // Centroid maps to 0 and Profile to 1. This must mirror IntToSignalType.
            switch (signalType)
            {
                case Enums.SignalType.Centroid: return 0;
                case Enums.SignalType.Profile: return 1;
                default: throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Converts an integer into a <see cref="Enums.SignalType"/>.
        /// </summary>
        /// <param name="x">The integer to convert from.</param>
        /// <returns>Enums.SignalType.</returns>
        /// <exception cref="Exception"><see cref="Exception"/>.</exception>
        public static Enums.SignalType IntToSignalType(int x)
        {
            switch (x)
            {
                case 0: return Enums.SignalType.Centroid;
                case 1: return Enums.SignalType.Profile;
                default: throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// This is filled lazily on the first read of RawTypes. There is no locking, so concurrent
        /// first reads may each load the plugins.
        /// </summary>
        private static Dictionary<string, Type> rawTypes;
        public static Dictionary<string, Type> RawTypes
        {
            get
            {
                // An empty dictionary is cached, so the plugin folder is scanned only once even
                // when no plugins are found.
                if (rawTypes == null)
                {
                    rawTypes = GetPluginRawTypes();
                }
                return rawTypes;
            }
        }

        /// <summary>
        /// Gets the file types and their corresponing suffix as a 
        /// string. This string can be applied to a structure like 
        /// <see cref="FileDialog"/>.
        /// </summary>
        /// <returns>The file dialog filter.</returns>
        public static string GetFileDialogFilter()
        {
            string[] keys = ArrayUtils.GetKeys(RawTypes);
            // ".raw" is moved to the front so that it is the first, and therefore default, filter
            // entry in a file dialog.
            Reorder(keys);
            var filter = new string[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                // A throwaway instance is created only to read its Name and Suffix.
                var o = (RawFile)Activator.CreateInstance(rawTypes[keys[i]]);
                // Each entry has the form "Name (*.ext)|*.ext", and the entries are joined with
                // "|" to build the dialog filter string.
                filter[i] = o.Name + " (*" + o.Suffix + ")|*" + o.Suffix;
            }
            return StringUtils.Concat("|", filter);
        }

        /// <summary>
        /// Collects all the upper case suffixes of raw types and
        /// returns them in a set.
        /// </summary>
        /// <returns>Set: RAW, MZDATA, MZML, WIFF, ...</returns>
        public static HashSet<string> GetSuffixesUpper()
        {
            var r = new HashSet<string>();
            foreach (var o in ArrayUtils.GetValues(RawTypes)
                .Select(type => (RawFile) Activator.CreateInstance(type)))
            {
                r.Add(o.Suffix.ToUpper());
            }
            return r;
        }

        /// <summary>
        /// Gets the RawFile instance using the given suffix.
        /// </summary>
        /// <param name="suffix">The suffix.</param>
        /// <returns>RawFile.</returns>
        public static RawFile GetInstanceFromSuffix(string suffix)
        {
            // The lookup tries the suffix exactly as given, then in upper case, then in lower
            // case. It returns null rather than throwing when nothing matches.
            if (RawTypes.ContainsKey(suffix))
            {
                return (RawFile)Activator.CreateInstance(RawTypes[suffix]);
            }
            if (RawTypes.ContainsKey(suffix.ToUpper()))
            {
                return (RawFile)Activator.CreateInstance(RawTypes[suffix.ToUpper()]);
            }
            if (RawTypes.ContainsKey(suffix.ToLower()))
            {
                return (RawFile)Activator.CreateInstance(RawTypes[suffix.ToLower()]);
            }
            return null;
        }

        /// <summary>
        /// Reorders the specified list of strings.
        /// </summary>
        /// <param name="keys">The keys.</param>
        private static void Reorder(IList<string> keys)
        {
            // Lists with fewer than two keys need no reordering.
            if (keys.Count < 2)
            {
                return;
            }

            int i = ArrayUtils.IndexOf(keys, ".raw");
            // Index 0 means ".raw" is already first. A negative index means it is absent. In both
            // cases the order is left unchanged.
            if (i <= 0)
            {
                return;
            }
            // This swaps the entries rather than shifting them, so the other keys move by at most
            // one position.
            keys[i] = keys[0];
            keys[0] = ".raw";
        }

        /// <summary>
        /// Gets the plugin raw types.
        /// </summary>
        /// <returns>Dictionary&lt;System.String, Type&gt;.</returns>
        private static Dictionary<string, Type> GetPluginRawTypes()
        {
            var path = FileUtils.executablePath;
            // Only DLLs in the executable folder whose names start with PLUGINRAW are considered.
            string[] plugins = Directory.GetFiles(path).Where(f => Path.GetFileName(f).ToUpperInvariant().StartsWith("PLUGINRAW") && f.ToUpperInvariant().EndsWith(".DLL")).ToArray();

            var types = new Dictionary<string, Type>();

            foreach (string p in plugins)
            {
                // This takes the file name without its folder or the ".dll" ending, and loads it
                // as an assembly name.
                string pname = p.Substring(p.LastIndexOf(Path.DirectorySeparatorChar) + 1, p.ToLower().IndexOf(".dll", StringComparison.InvariantCulture) - p.LastIndexOf(Path.DirectorySeparatorChar) - 1);
                Assembly assembly = Assembly.Load(pname);
                Type[] typeset = assembly.GetTypes();

                foreach (Type type in typeset)
                {
                    try
                    {
                        // Types that cannot be created, such as abstract classes or types without
                        // a parameterless constructor, throw here and are skipped.
                        object instance = Activator.CreateInstance(type);

                        if (instance is RawFile)
                        {
                            var raw = (RawFile)instance;
                            // If two plugins register the same suffix, Add throws, that type is
                            // skipped, and the first registration is kept.
                            types.Add(raw.Suffix, type);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return types;
        }

        /// <summary>
        /// Tests the file.
        /// </summary>
        /// <param name="rawFilePath">The raw file path.</param>
        /// <param name="extensiv">if set to <c>true</c> [extensive].</param>
        /// <param name="tmpFolder">The temporary folder.</param>
        /// <exception cref="Exception"><see cref="Exception"/>.</exception>
        public static void TestFile(string rawFilePath, bool extensiv, string tmpFolder)
        {
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "Test rawfile " + rawFilePath);
            RawFileLayer rf = null;
            try
            {
                // Paths longer than 250 characters are rejected before any file access happens.
                if (rawFilePath.Length > 250)
                {
                    throw new Exception("Your fully qualified path of raw file is too long. Please shorten the file- or directory name.");
                }
                // Opening the file, which includes selecting its plugin and initialising it,
                // counts as the basic test. Any failure is reported as a corrupt file.
                rf = CreateRawFile(rawFilePath).GetPosLayer();
                if (extensiv)
                {
                    string logFilename = null;
                    string tempFilename = null;
                    string excludeFilename = null;

                    // When a temporary folder is given, the scans are read from a copy in that
                    // folder. Existing copies are reused rather than overwritten.
                    if (tmpFolder != null)
                    {
                        logFilename = ConverterUtils.GetLogFilename(rawFilePath);
                        tempFilename = ConverterUtils.GetTmpFilename(rawFilePath, false);
                        excludeFilename = ConverterUtils.GetExcludeFilename(rawFilePath);
                        // The companion index file is assumed to share the raw file's name, with
                        // ".raw" replaced by ".index".
                        var idxFile = rawFilePath.Replace(".raw", ".index");
                        var newRawPath = Path.Combine(tmpFolder, Path.GetFileName(rawFilePath));
                        var newIdxPath = Path.Combine(tmpFolder, Path.GetFileName(idxFile));
                        if (!File.Exists(newRawPath))
                        {
                            File.Copy(rawFilePath, newRawPath);
                        }
                        if (File.Exists(idxFile) && !File.Exists(newIdxPath))
                        {
                            File.Copy(idxFile, newIdxPath);
                        }
                        // Log, temp and exclude names are taken from the original path before it
                        // is redirected to the copy.
                        rawFilePath = newRawPath;
                    }

                    TestFileExtensive(rf, rawFilePath, logFilename, tempFilename, excludeFilename);
                }
            }
            catch (Exception e)
            {
                var message = "The file '" + rawFilePath +
                    "' appears to be corrupt. Try to open it with Xcalibur QualBrowser.\nStackTrace: " + e;
                // The dialog is skipped in cluster builds, where no user is present. The exception
                // is rethrown in either case.
                if (!BuildType.clusterVersion)
                {
                    MessageBox.Show(message);
                }
                throw new Exception(message, e);
            }
            finally
            {
                // Exceptions from Dispose are swallowed so that they cannot replace the exception
                // being propagated.
                try
                {
                    if (rf != null)
                    {
                        rf.Dispose();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Tests the file extensive.
        /// </summary>
        /// <param name="rf">The rf.</param>
        /// <param name="filePath">The file path.</param>
        /// <param name="logfile">The logfile.</param>
        /// <param name="tempfile">The tempfile.</param>
        /// <param name="excludefile">The excludefile.</param>
        private static void TestFileExtensive(RawFileLayer rf, string filePath,
            string logfile, string tempfile, string excludefile)
        {
            int try1 = 0, try2 = 0;
            bool status = false;
            int stopIndex = -1;
            bool reachedLast = false;

            if (string.IsNullOrEmpty(logfile))
            {
                logfile = ConverterUtils.GetLogFilename(filePath);
            }
            if (string.IsNullOrEmpty(tempfile))
            {
                tempfile = ConverterUtils.GetTmpFilename(filePath, false);
            }

            // A finished log means the file was already checked fully, so the check is skipped.
            if (File.Exists(logfile))
            {
                // The log supplies the last MS1 scan number (try1), the last MS2 scan number
                // (try2), whether the start line was written, and whether the run completed.
                ConverterUtils.ReadLastScannumbers(logfile, out try1, out try2, out reachedLast, out status);
                if (status)
                {
                    return;
                }
            }
            // The temp file is the unfinished log from an interrupted run. It is read to resume,
            // and if it already shows completion it is promoted to the final log.
            if (File.Exists(tempfile))
            {
                ConverterUtils.ReadLastScannumbers(tempfile, out try1, out try2, out reachedLast, out status);
                if (status)
                {
                    File.Move(tempfile, logfile);
                    return;
                }
            }
            if (string.IsNullOrEmpty(excludefile))
            {
                excludefile = ConverterUtils.GetExcludeFilename(filePath);
            }

            var excIds = new HashSet<int>();
            if (File.Exists(excludefile))
            {
                ConverterUtils.ReadExcludedIds(excIds, excludefile, ref stopIndex);
            }

            // The log opens in append mode so that a resumed run continues the existing progress
            // file.
            StreamWriter log = new StreamWriter(tempfile, true);
            // The start line is written only on the first run, so resuming does not duplicate it.
            if (!reachedLast)
            {
                log.WriteLine("<start> total scans: " + (rf.Ms1Count + rf.Ms2Count));
                log.Flush();
            }

            bool stop = false;
            // Resumption starts at the last logged MS1 scan. An unknown scan number restarts from
            // the first MS1 scan.
            int startIndex = Array.IndexOf(rf.Ms1ScanNumbers, try1);
            if (startIndex == -1)
            {
                startIndex = 0;
            }

            // resume check from last checked ms2 spectrum
            if (try2 > try1)
            {
                TestMs2Scans(try1, try2, excIds, stopIndex, log, rf, out stop);
                startIndex++;
            }

            if (!stop)
            {
                for (int i = startIndex; i < rf.Ms1Count; i++)
                {
                    int scannum = rf.GetScanNumberFromMs1Index(i);

                    // Scans at or beyond stopIndex end the check, but the run is still marked
                    // complete below.
                    if (stopIndex != -1 && scannum >= stopIndex)
                    {
                        log.WriteLine("stop " + scannum + "\tfull\t" + i);
                        break;
                    }

                    if (excIds.Contains(scannum))
                    {
                        log.WriteLine("skip " + scannum + "\tfull\t" + i);
                        continue;
                    }

                    // Each scan number is logged and flushed before the scan is read, so that
                    // after a crash the log shows the scan being processed.
                    log.WriteLine(scannum + "\tfull\t" + i);
                    log.Flush();

                    Spectrum s = rf.GetMs1Spectrum(i);
                    // The masses must already be in sorted order. Any position where the ascending
                    // order differs from the identity triggers an exception that names up to three
                    // neighbouring order indices.
                    int[] order = ArrayUtils.Order(s.masses);
                    for (int j = 0; j < s.Count; j++)
                    {
                        if (order[j] != j)
                        {
                            throw new Exception(string.Format("Masses not in correct order: {0} != [{1}]", j,
                                StringUtils.Concat(", ",
                                    ArrayUtils.SubArray(order, j == 0 ? 0 : j - 1, j == 0 ? 2 : j + 2))));
                        }
                    }

                    // check ms2 scans which belong to this ms1
                    TestMs2Scans(scannum, -1, excIds, stopIndex, log, rf, out stop);

                    if (stop)
                    {
                        break;
                    }
                }
            }

            // The end line is what later runs detect as completion. Moving the temp file to the
            // log name makes that completion final.
            log.Write("<end> Reached the total amout of " + rf.Ms1Count + " ms scans.");
            log.Dispose();
            File.Move(tempfile, logfile);
        }

        /// <summary>
        /// Tests the ms2 scans that follow the given ms1 scan.
        /// </summary>
        /// <param name="ms1Scannumber">The ms1 scan number.</param>
        /// <param name="ms2Scan">The ms2 scan.</param>
        /// <param name="excludedIds">The excluded ids.</param>
        /// <param name="stopIndex">Index of the stop.</param>
        /// <param name="logWriter">The log writer.</param>
        /// <param name="rf">The rf.</param>
        /// <param name="stop">if set to <c>true</c> [stop].</param>
        private static void TestMs2Scans(int ms1Scannumber, int ms2Scan, ICollection<int> excludedIds, int stopIndex,
            TextWriter logWriter, RawFileLayer rf, out bool stop)
        {
            stop = false;
            int j = 1; // ms2 scan after ms1 scan 
            int k; // ms2 index in rawfile
            // The MS2 scans of an MS1 scan are taken to be the consecutive scan numbers that
            // follow it. The first number that is not an MS2 scan ends the block.
            while ((k = rf.GetMs2IndexFromScanNumber(ms1Scannumber + j)) != -1)
            {
                int scannum = ms1Scannumber + j;

                // When resuming, scans before ms2Scan are skipped, but ms2Scan itself is checked
                // again.
                if (ms2Scan != -1 && scannum < ms2Scan)
                {
                    j++;
                    continue;
                }

                // Setting stop also ends the caller's MS1 loop.
                if (stopIndex != -1 && scannum >= stopIndex)
                {
                    logWriter.WriteLine("stop " + scannum + "\tmsms\t" + k);
                    stop = true;
                    break;
                }

                if (excludedIds.Contains(scannum))
                {
                    logWriter.WriteLine("skip " + scannum + "\tmsms\t" + k);
                    j++;
                    continue;
                }

                logWriter.WriteLine(scannum + "\tmsms\t" + k);
                logWriter.Flush();

                var s = rf.GetMs2Spectrum(k, false);
                var order = ArrayUtils.Order(s.masses);
                for (int x = 0; x < s.Count; x++)
                {
                    if (order[x] != x)
                    {
                        throw new Exception(string.Format("Masses not in correct order: {0} != [{1}]", x,
                            StringUtils.Concat(", ",
                                ArrayUtils.SubArray(order, x == 0 ? 0 : x - 1, x == 0 ? 2 : x + 2))));
                    }
                }

                j++;
            }
        }
    }
}
