/*
 * Holds the tandem-scan summary values for one scan event, read and written by XmlSerializer as a
 * TandemScan element. ScanEvent is written as an attribute on that element and every other value
 * as a child element, so several TandemScan elements can be told apart by their attribute. The
 * properties only forward to private fields.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace MaxQuant2.QcModel.Summary {
    [Serializable()]
    [XmlType(AnonymousType = true)]
    [XmlRoot(ElementName = "TandemScan", IsNullable = false)]
    [DebuggerStepThrough()]
    public class TandemScan {
        /// <summary>
        /// Being an int, this attribute is always written, and a missing attribute on reading
        /// leaves 0, which looks the same as an explicit event 0.
        /// </summary>
        [XmlAttribute("ScanEvent")]
        public int ScanEvent {
            get { return scanEvent; }
            set { scanEvent = value; }
        }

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

        [XmlElement("PeaksPerSpectrum")]
        public double PeaksPerSpectrum {
            get { return peaksPerSpectrum; }
            set { peaksPerSpectrum = value; }
        }

        /// <summary>
        /// FullScan writes its matching properties as TIC and NumberIons, so the same property
        /// names produce different elements in the two classes.
        /// </summary>
        [XmlElement("TotalIonCurrent")]
        public double TotalIonCurrent {
            get { return totalIonCurrent; }
            set { totalIonCurrent = value; }
        }

        [XmlElement("NumIons")]
        public double NumIons {
            get { return numIons; }
            set { numIons = value; }
        }
        int scanEvent;
        int gradientScans;
        int allScans;
        double maxOut;
        double basePeakIntensity;
        double ionInjectTime;
        double peaksPerSpectrum;
        double totalIonCurrent;
        double numIons;
    }
}
