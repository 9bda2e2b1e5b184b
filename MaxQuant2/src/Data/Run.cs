/*
 * Represents one raw data file on disk, along with the files and folders derived from its path.
 * The constructor works out a base path and a bare run name from the file path. It then creates a
 * peak list and two run layers, one positive and one negative, after making sure each layer's
 * directory exists. The raw file itself is opened only the first time RawFile is read, using
 * parameters from rfpar.xml in the same folder. Dispose and DeepDispose release the raw file, peak
 * list and layers, then clear every reference the object holds.
 */
using System;
using System.IO;
using MaxQuant2.QcModel.Chromatography;
using Rawfiles;


namespace MaxQuant2.Data {
    public class Run : IDisposable {
        private RawFile rawFile;
        private RawFileInitializer rawFileInitializer;

        private RunLayer posLayer;
        private RunLayer negLayer;

        public PeakList PeakList { get; set; }
        public string RawFileName { get; set; }
        public string RawFilePath { get; set; }
        private string BasePath { get; set; }

        public Run(string path) {
            Init(path);
            // The lambda runs only when RawFile is first read, so building a Run does not open the
            // raw file or read rfpar.xml.
            rawFileInitializer = new RawFileInitializer(() => RawFileUtil.CreateRawFile(path, RawFileParams.Read(Path.Combine(Path.GetDirectoryName(path), "rfpar.xml"))));
        }

        private void Init(string path) {
            BasePath = MsUtil.CalcBasePath(path);
            PeakList = new PeakList(BasePath);
            RawFilePath = path;

            // Either slash counts as a separator, so "C:\data\a.raw" and "data/a.raw" both give
            // "a.raw"; a bare name is kept as is.
            var index = path.LastIndexOfAny(new[] { '\\', '/' });
            RawFileName = index == -1 ? path : path.Substring(index + 1);

            int idx;
            // Each raw-type key found anywhere in the name, ignoring case, cuts the name at its
            // last occurrence. For example, if a key were ".raw", then "Sample1.RAW" would become
            // "Sample1".
            foreach (var key in RawFileUtil.RawTypes.Keys) {
                idx = RawFileName.ToUpper().LastIndexOf(key.ToUpper());
                if (idx == -1) continue;
                RawFileName = RawFileName.Substring(0, idx);
            }

            string dirPos;
            // CalcLayerPath returns the layer's base path and sets its directory through the out
            // parameter; the directory is created before RunLayer is built on it.
            string posBasePath = PeakList.CalcLayerPath(BasePath, true, out dirPos);
            if (!Directory.Exists(dirPos)) {
                Directory.CreateDirectory(dirPos);
            }
            string dirNeg;
            string negBasePath = PeakList.CalcLayerPath(BasePath, false, out dirNeg);
            if (!Directory.Exists(dirNeg)) {
                Directory.CreateDirectory(dirNeg);
            }

            posLayer = new RunLayer(posBasePath, this, true);
            negLayer = new RunLayer(negBasePath, this, false);
        }

        public RunLayer GetPosLayer() {
            return posLayer;
        }

        public RunLayer GetLayer(bool positiveMode) {
            return positiveMode ? posLayer : negLayer;
        }

        public string AuxDirPath {
            // Drops everything from the last '.', so "C:\data\a.raw" gives "C:\data\a"; if the
            // path has no '.', Substring gets -1 and throws.
            get { return RawFilePath.Substring(0, RawFilePath.LastIndexOf(".")); }
        }

        public string FolderPath {
            // Only a backslash is searched for here, unlike the name parsing in Init, which also
            // accepts '/'.
            get { return BasePath.Substring(0, BasePath.LastIndexOf('\\')); }
        }

        public RawFile RawFile {
            get {
                // Opened once and then cached; later reads return the same instance until it is
                // set again.
                return rawFile ?? (rawFile = rawFileInitializer.Invoke());
            } set {
                // Assigning null disposes the open file; assigning a new file replaces the
                // reference without disposing the old one.
                if( value == null && rawFile != null ) {
                    rawFile.Dispose();
                }
                rawFile = value;
            }
        }

        public bool RawFileLoaded {
            // Checks the field directly so that asking does not trigger loading.
            get { return null != rawFile; }
        }

        public CombinedData GetCombinedData() {
            return new CombinedData(GetCombinedPath());
        }

        public string GetCombinedPath() {
            if (RawFilePath == null) {
                throw new Exception("Path of RawFile is null.");
            }

            return Path.Combine(Path.GetDirectoryName(RawFilePath), "combined");
        }



        /// <summary>
        /// Differs from DeepDispose only in calling Dispose rather than DeepDispose on the two
        /// layers.
        /// </summary>
        public void Dispose() {
            if (rawFile != null) rawFile.Dispose();
            if (PeakList != null) PeakList.Dispose();
            if (posLayer != null) posLayer.Dispose();
            if (negLayer != null) negLayer.Dispose();

            posLayer = null;
            negLayer = null;
            rawFile = null;
            PeakList = null;
            RawFilePath = null;
            RawFileName = null;
            BasePath = null;
            rawFileInitializer = null;
        }

        public void DeepDispose() {
            if (rawFile != null) rawFile.Dispose();
            if (PeakList != null) PeakList.Dispose();
            if (posLayer != null) posLayer.DeepDispose();
            if (negLayer != null) negLayer.DeepDispose();

            posLayer = null;
            negLayer = null;
            rawFile = null;
            PeakList = null;
            RawFilePath = null;
            RawFileName = null;
            BasePath = null;
            rawFileInitializer = null;
        }

    }
}
