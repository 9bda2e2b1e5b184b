using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MaxQuant2.QcModel.Tables;

namespace MaxQuant2.QcModel.Summary {
    /// <summary>
    /// The QC summary of one run: statistics of its full and tandem scans and, where the run was
    /// processed, of its identifications. The properties without XML element are derived for
    /// display.
    /// </summary>
    [Serializable()]
    [XmlRoot(ElementName = "Summary", IsNullable = false)]
    public class Summary {
        public Summary() {
            FullScan = new FullScan();
            TandemScans = new List<TandemScan>();
            Top = new List<TopX>();
        }

        [XmlElement("Index")]
        public int Index { get; set; }

        [XmlElement("RawFilePath")]
        public string RawFilePath { get; set; }

        [XmlElement("NL")]
        public double NL { get; set; }

        [XmlElement("RetentionLength")]
        public double RetentionLength { get; set; }

        [XmlElement("FullScan")]
        public FullScan FullScan { get; set; }

        [XmlArray("TandemScans")]
        public List<TandemScan> TandemScans { get; set; }

        [XmlArray("Top")]
        public List<TopX> Top { get; set; }

        /// <summary>
        /// Null where the run has no identification results.
        /// </summary>
        [XmlElement("MaxQuant")]
        public Result MaxQuant { get; set; }

        [XmlIgnore]
        public string Rawfile => Path.GetFileName(RawFilePath);

        [XmlIgnore]
        public double MsTopX => FullScan.TopX;

        [XmlIgnore]
        public double MsCycleTimeMedian => FullScan.CycleTime;

        [XmlIgnore]
        public int ScanCount => FullScan.AllScans + TandemScans.Sum(t => t.AllScans);

        [XmlIgnore]
        public int MsScans => FullScan.GradientScans;

        [XmlIgnore]
        public int Ms2Scans => TandemScans.Sum(t => t.GradientScans);

        [XmlIgnore]
        public double MsMaxOut => FullScan.MaxOut;

        [XmlIgnore]
        public double Ms2MaxOut => Mean(t => t.MaxOut);

        [XmlIgnore]
        public double MsIonInjectTimeMedian => FullScan.IonInjectTime;

        [XmlIgnore]
        public double Ms2IonInjectTimeMedian => Mean(t => t.IonInjectTime);

        [XmlIgnore]
        public double MsBasePeakIntensityMedian => FullScan.BasePeakIntensity;

        [XmlIgnore]
        public double Ms2BasePeakIntensityMedian => Mean(t => t.BasePeakIntensity);

        [XmlIgnore]
        public string MaxQuantVersion => MaxQuant?.Version;

        [XmlIgnore]
        public int Submitted => MaxQuant == null ? 0 : MaxQuant.SubmittedSil + MaxQuant.SubmittedIso;

        [XmlIgnore]
        public int Identified => MaxQuant == null ? 0 : MaxQuant.IdentifiedSil + MaxQuant.IdentifiedIso;

        [XmlIgnore]
        public int NumberOfPeptidesIdentified => MaxQuant?.NumberOfPeptidesIdentified ?? 0;

        [XmlIgnore]
        public double AbsoluteMassDeviation => MaxQuant?.AbsoluteMassDeviation ?? double.NaN;

        [XmlIgnore]
        public double NumberOfPeptidesPerMin => MaxQuant?.NumberOfPeptidesPerMin ?? double.NaN;

        /// <summary>
        /// The mean over the tandem scan events, weighted by their scans in the gradient.
        /// </summary>
        private double Mean(Func<TandemScan, double> value) {
            int n = TandemScans.Sum(t => t.GradientScans);
            return n == 0 ? double.NaN : TandemScans.Sum(t => value(t) * t.GradientScans) / n;
        }

        /// <summary>
        /// The column of the per-run QC table ("ms", "msms", "status" or "time") that holds
        /// the given property, null where none does. The table given by fileextension is searched
        /// first; fileextension is set to the table where the column was found.
        /// </summary>
        public static string GetColumnName(string property, ref string fileextension) {
            var tables = new List<Tuple<string, Func<string, string>>> {
                Tuple.Create<string, Func<string, string>>("ms", Ms1Entry.GetColumnName),
                Tuple.Create<string, Func<string, string>>("msms", Ms2Entry.GetColumnName),
                Tuple.Create<string, Func<string, string>>("status", StatusEntry.GetColumnName),
                Tuple.Create<string, Func<string, string>>("time", TimeEntry.GetColumnName)
            };
            string ext = fileextension;
            foreach (var table in tables.OrderBy(t => t.Item1 == ext ? 0 : 1)) {
                string name = table.Item2(property);
                if (name != null) {
                    fileextension = table.Item1;
                    return name;
                }
            }
            return null;
        }
    }
}
