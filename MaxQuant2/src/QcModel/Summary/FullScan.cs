/*
 * Holds one set of full-scan summary values as a plain data object that XmlSerializer reads and
 * writes, each public property passing straight through to its own private field and mapping to a
 * child element of a FullScan element. Every member is a value type, so every element is written
 * when serializing, and any element missing when reading leaves its field at 0. No values are
 * computed or checked here.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace MaxQuant2.QcModel.Summary {
    /// <summary>
    /// Serializable also allows runtime serialization of the private fields, and
    /// DebuggerStepThrough makes the debugger step over these accessors.
    /// </summary>
    [Serializable()]
    [XmlType(AnonymousType = true)]
    [XmlRoot(ElementName = "FullScan", IsNullable = false)]
    [DebuggerStepThrough()]
    public class FullScan {
        [XmlElement("GradientScans")]
        public int GradientScans {
            get { return gradientScans; }
            set { gradientScans = value; }
        }

        [XmlElement("AllScans")]
        public int AllScans {
            get { return allScans; }
            set { allScans = value; }
        }

        [XmlElement("MaxOut")]
        public double MaxOut {
            get { return maxOut; }
            set { maxOut = value; }
        }

        [XmlElement("TopX")]
        public double TopX {
            get { return topX; }
            set { topX = value; }
        }

        [XmlElement("BasePeakIntensity")]
        public double BasePeakIntensity {
            get { return basePeakIntensity; }
            set { basePeakIntensity = value; }
        }

        [XmlElement("IonInjectTime")]
        public double IonInjectTime {
            get { return ionInjectTime; }
            set { ionInjectTime = value; }
        }

        [XmlElement("CycleTime")]
        public double CycleTime {
            get { return cycleTime; }
            set { cycleTime = value; }
        }

        /// <summary>
        /// The XML element is NumberScanEvents, not the property name, so renaming the property
        /// leaves the file format unchanged while changing this string does not.
        /// </summary>
        [XmlElement("NumberScanEvents")]
        public double ScanEvents {
            get { return scanEvents; }
            set { scanEvents = value; }
        }

        /// <summary>
        /// Written as TIC.
        /// </summary>
        [XmlElement("TIC")]
        public double TotalIonCurrent {
            get { return totalIonCurrent; }
            set { totalIonCurrent = value; }
        }

        [XmlElement("NumberIons")]
        public double NumIons {
            get { return numIons; }
            set { numIons = value; }
        }
        int gradientScans;
        int allScans;
        double maxOut;
        double topX;
        double basePeakIntensity;
        double ionInjectTime;
        double cycleTime;
        double scanEvents;
        double totalIonCurrent;
        double numIons;
    }
}
