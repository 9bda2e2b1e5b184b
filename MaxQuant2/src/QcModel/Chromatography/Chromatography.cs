/*
 * Holds the liquid chromatography settings for one raw file and maps them to and from XML. Values
 * that may be unknown, the injection volume and run time, are kept as doubles but exposed as
 * invariant-culture strings. An empty string stands for NaN. The StartWith enum is stored as an
 * int attribute. Init fills the gradient table and run time from an instrument method. RawIndizies
 * turns the index list into compact ranges. Equality and hashing look only at injection volume,
 * run time, column length and bead size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using BasicLib.Util;

namespace MaxQuant2.QcModel.Chromatography {
    [Serializable]
    [XmlType(AnonymousType = true)]
    [XmlRoot(ElementName = "Chromatography", IsNullable = false)]
    [DebuggerStepThrough]
    public class Chromatography {
        /// <summary>
        /// NaN in either field means the value is unknown; the string properties below turn it into
        /// "".
        /// </summary>
        private double injectionVolumn;
        private double runTime;
        private List<int> indizies;

        protected Chromatography() {
        }

        public Chromatography(string rawfileName) {
            RawFilename = rawfileName;
            ColumnLength = 20;
            BeadSize = 5;
            // A new instance starts with column length 20, bead size 5 and the Gradient start
            // mode; deserialization overwrites these.
            Startwith = MaxQuant2.QcModel.Chromatography.StartWith.Gradient;
        }

        [XmlArray("GradientTime")]
        public double[] GradientTime { get; set; }

        [XmlArray("GradientFlow")]
        public double[] GradientFlow { get; set; }

        [XmlArray("GradientMixtureB")]
        public double[] GradientMixtureB { get; set; }

        [XmlAttribute("RawFilename")]
        public string RawFilename { get; set; }

        [XmlElement("InjectionVolume")]
        public string InjectionVolume {
            // NaN is shown and compared as an empty string, which reads back as NaN. Numbers are
            // written and read with '.' as the decimal separator whatever the machine culture.
            get { return double.IsNaN(injectionVolumn) ? "" : injectionVolumn.ToString(CultureInfo.InvariantCulture); }
            set { injectionVolumn = string.IsNullOrEmpty(value) ? double.NaN : double.Parse(value, CultureInfo.InvariantCulture); }
        }

        [XmlElement("RunTime")]
        public string RunTime {
            // Same NaN and culture handling as InjectionVolume.
            get { return double.IsNaN(runTime) ? "" : runTime.ToString(CultureInfo.InvariantCulture); }
            set { runTime = string.IsNullOrEmpty(value) ? double.NaN : double.Parse(value, CultureInfo.InvariantCulture); }
        }

        [XmlAttribute("ColumnLength")]
        public double ColumnLength { get; set; }

        [XmlAttribute("BeadSize")]
        public double BeadSize { get; set; }

        [XmlIgnore]
        public StartWith Startwith { get; set; }

        [XmlElement("GradientStart")]
        public double GradientStart { get; set; }

        [XmlElement("GradientEnd")]
        public double GradientEnd { get; set; }

        [XmlIgnore]
        public double GradientLength {
            get {
                // Worked example: start 5 and end 95 give 90. This value is not serialized and is
                // recomputed from the two stored values on each read.
                return GradientEnd - GradientStart;
            }
        }

        /// <summary>
        /// The serialized form of Startwith; the cast lets any int through, including ones with no
        /// named enum value.
        /// </summary>
        [XmlAttribute("StartWith")]
        public int StartWith {
            get { return (int) Startwith; }
            set { Startwith = (StartWith) value; }
        }

        [XmlIgnore]
        public List<int> Indizies {
            // Created on first read, so callers can add to it without a null check.
            get { return indizies ?? (indizies = new List<int>()); }
            set { indizies = value; }
        }

        [XmlIgnore]
        public string RawIndizies {
            get {
                string rawIndizies = "";
                // Sorting changes the stored list in place, not a copy.
                Indizies.Sort();

                var uniqueIndizies = ArrayUtils.UniqueValues(Indizies);
                // Consecutive runs are folded into "first-last" and runs are joined with ';'. For
                // example, [1,2,3,5,6] goes: "1" at i=0; i=1 and 2 continue; the gap at i=3
                // appends "-3;5"; the last value, 6, appends "-6", giving "1-3;5-6". An empty list
                // gives "".
                for (int i = 0; i < uniqueIndizies.Length; i++) {
                    if (i == 0) {
                        rawIndizies = uniqueIndizies[i].ToString();
                    } else {
                        if (uniqueIndizies[i] - uniqueIndizies[i - 1] == 1) {
                            if (i != uniqueIndizies.Length - 1)
                                continue;
                            rawIndizies += "-" + uniqueIndizies[i];
                        } else {
                            rawIndizies += "-" + uniqueIndizies[i - 1] + ";" + uniqueIndizies[i];
                        }
                    }
                }

                return rawIndizies;
            }
        }

        public override string ToString() {
            return string.Format("column length: {0}  bead size: {1}", ColumnLength, BeadSize);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(Chromatography)) return false;
            return Equals((Chromatography)obj);
        }

        public bool Equals(Chromatography other) {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Compares the string forms, so two unknown (NaN) values count as equal; the name,
            // gradients and start mode are ignored.
            return other.InjectionVolume.Equals(InjectionVolume) && other.RunTime.Equals(RunTime) && other.ColumnLength.Equals(ColumnLength) && other.BeadSize.Equals(BeadSize);
        }

        public override int GetHashCode() {
            unchecked {
                // Combines the same four values Equals uses, multiplying by 397 before each XOR,
                // and lets overflow wrap inside the unchecked block.
                int result = injectionVolumn.GetHashCode();
                result = (result * 397) ^ RunTime.GetHashCode();
                result = (result * 397) ^ ColumnLength.GetHashCode();
                result = (result * 397) ^ BeadSize.GetHashCode();
                return result;
            }
        }

        /// <summary>
        /// Nothing changes unless both the method and its chromatography section exist; the run
        /// time then comes from the mass-spectrometry section, and the injection volume is left
        /// untouched.
        /// </summary>
        public void Init(Rawfiles.InstrumentMethod method) {
            if (method != null && method.chromatography != null) {
                GradientTime = method.chromatography.gradientTime;
                GradientFlow = method.chromatography.gradientFlow;
                GradientMixtureB = method.chromatography.gradientMixtureB;
                runTime = method.massSpectrometry.msRunTime;
            }
        }
    }
}
