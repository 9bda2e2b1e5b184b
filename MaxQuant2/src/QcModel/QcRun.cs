using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BasicLib.Util;
using MaxQuant2.QcModel.Intrument;
using MaxQuant2.QcModel.Method;
using MaxQuant2.QcModel.Specific;
using MsLib.Data;
using MsLib.Enums;
using Utils.Util;

namespace MaxQuant2.QcModel {
    /// <summary>
    /// The QC record of one raw file: its summary, chromatography, sample and instrument settings,
    /// scan events and instrument parameters. It is saved as XML beside the raw file.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "QcRun", IsNullable = false)]
    public class QcRun {
        private readonly ToleranceTable tolerance = new ToleranceTable();

        /// <summary>
        /// Needed by the XML serializer.
        /// </summary>
        public QcRun() {
            Summary = new Summary.Summary();
            SampleType = new SampleType();
            InstrumentType = new InstrumentType();
            InstrumentParameters = new List<InstrumentParameter>();
            GradientStart = double.NaN;
            GradientEnd = double.NaN;
        }

        public QcRun(string rawFilePath, int rawFileIndex) : this() {
            RawFileIndex = rawFileIndex;
            Summary.RawFilePath = rawFilePath;
            Summary.Index = rawFileIndex;
            Chromatography = new Chromatography.Chromatography(Path.GetFileName(rawFilePath));
        }

        public int RawFileIndex { get; set; }

        [XmlIgnore]
        public string RawFilename {
            get { return Path.GetFileNameWithoutExtension(Summary.RawFilePath); }
        }

        public string Combined { get; set; }
        public string MethodFilename { get; set; }
        public double GradientStart { get; set; }
        public double GradientEnd { get; set; }
        public Summary.Summary Summary { get; set; }
        public Chromatography.Chromatography Chromatography { get; set; }
        public SampleType SampleType { get; set; }
        public InstrumentType InstrumentType { get; set; }
        public SortableBindingList<ScanEventQc> ScanEvents { get; set; }
        public List<ModificationSpecific> ModificationSpecifics { get; set; }
        public List<InstrumentParameter> InstrumentParameters { get; set; }

        /// <summary>
        /// The MS/MS tolerance for each mass analyzer, null for an analyzer without one.
        /// </summary>
        [XmlIgnore]
        public ToleranceTable Tolerance {
            get { return tolerance; }
        }

        /// <summary>
        /// The number of MS/MS scan events after each full scan: all events but the full scan.
        /// </summary>
        [XmlIgnore]
        public int TopX {
            get { return ScanEvents == null || ScanEvents.Count == 0 ? 0 : ScanEvents.Count - 1; }
        }

        /// <summary>
        /// Path of the raw file without its extension, the prefix of the QC files of this run.
        /// </summary>
        public static string CalcBasePath(string rawFilePath) {
            return Path.Combine(Path.GetDirectoryName(rawFilePath) ?? "", Path.GetFileNameWithoutExtension(rawFilePath));
        }

        public void InitScanEvents(Rawfiles.InstrumentMethod method) {
            if (method == null || method.massSpectrometry == null || method.massSpectrometry.scanEvents == null) return;
            ScanEvents = new SortableBindingList<ScanEventQc>();
            foreach (var scanEvent in method.massSpectrometry.scanEvents) {
                ScanEventQc qc = new ScanEventQc(scanEvent);
                qc.Indizies.Add(RawFileIndex);
                ScanEvents.Add(qc);
            }
        }

        /// <summary>
        /// The scan event of the given number, null if there is none.
        /// </summary>
        public ScanEventQc GetScanEvent(int scanEventNumber) {
            return ScanEvents?.FirstOrDefault(e => e.ScanTypeNumber == scanEventNumber);
        }

        /// <summary>
        /// The maximal fill time of the scan event; without one no inject time reaches it.
        /// </summary>
        public double GetMaxFilltime(int scanEventNumber) {
            ScanEventQc e = GetScanEvent(scanEventNumber);
            return e == null || e.MaxFilltime <= 0 ? double.PositiveInfinity : e.MaxFilltime;
        }

        public void SetLockMass(int scanEventNumber, string lockMass) {
            ScanEventQc e = GetScanEvent(scanEventNumber);
            if (e != null) e.LockMass = lockMass;
        }

        public bool InstrumentParameterExists(string name) {
            return InstrumentParameters.Any(p => p.Name == name);
        }

        /// <summary>
        /// The instrument parameter of the given name, added with the given label if missing.
        /// </summary>
        public InstrumentParameter GetInstrumentParameter(string name, string text) {
            InstrumentParameter p = InstrumentParameters.FirstOrDefault(q => q.Name == name);
            if (p == null) {
                p = new InstrumentParameter(name, text);
                InstrumentParameters.Add(p);
            }
            return p;
        }

        public static QcRun Read(string filename) {
            return (QcRun) XmlSerialization.DeserializeObject(filename, typeof(QcRun));
        }

        public void Write(string filename) {
            XmlSerialization.SerializeObject(this, filename);
        }

        /// <summary>
        /// MS/MS tolerances by mass analyzer: 20 ppm for Fourier transform and 40 ppm for
        /// time-of-flight spectra, 0.5 Da for ion traps.
        /// </summary>
        public class ToleranceTable {
            private readonly Dictionary<string, Tolerance> map = new Dictionary<string, Tolerance>(StringComparer.OrdinalIgnoreCase) {
                {"FTMS", new Tolerance(20, Unit.Ppm)}, {"TOF", new Tolerance(40, Unit.Ppm)}, {"ITMS", new Tolerance(0.5, Unit.Da)}
            };

            public Tolerance this[string analyzer] {
                get {
                    Tolerance t;
                    return analyzer != null && map.TryGetValue(analyzer, out t) ? t : null;
                }
            }
        }
    }
}
