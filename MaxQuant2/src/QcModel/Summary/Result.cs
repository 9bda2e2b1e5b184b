/*
 * Carries the top-level summary values of a run, which XmlSerializer writes under a root element
 * named MaxQuant rather than Result. Each property forwards to its own private field and maps one
 * to one to a child element of the same name, so values go in and out with no calculation.
 * IdentifiedSilPercent in particular is stored as given and is not derived here from the
 * identified and submitted counts, so whoever fills this object has to keep those values
 * consistent.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace MaxQuant2.QcModel.Summary {
    /// <summary>
    /// A reader expects MaxQuant at the top of the document, so changing this name makes files
    /// written with the old name fail to deserialize.
    /// </summary>
    [Serializable()]
    [XmlType(AnonymousType = true)]
    [XmlRoot(ElementName = "MaxQuant", IsNullable = false)]
    [DebuggerStepThrough()]
    public class Result {
        /// <summary>
        /// Version is the only reference-type member: when it is null, XmlSerializer writes no
        /// Version element, and reading a file without one leaves it null.
        /// </summary>
        [XmlElement("Version")]
        public string Version {
            get { return version; }
            set { version = value; }
        }

        [XmlElement("SubmittedSil")]
        public int SubmittedSil {
            get { return submittedSil; }
            set { submittedSil = value; }
        }

        [XmlElement("SubmittedIso")]
        public int SubmittedIso {
            get { return submittedIso; }
            set { submittedIso = value; }
        }

        [XmlElement("IdentifiedSil")]
        public int IdentifiedSil {
            get { return identifiedSil; }
            set { identifiedSil = value; }
        }

        [XmlElement("IdentifiedIso")]
        public int IdentifiedIso {
            get { return identifiedIso; }
            set { identifiedIso = value; }
        }

        [XmlElement("IdentifiedSilPercent")]
        public double IdentifiedSilPercent {
            get { return identifiedSilPercent; }
            set { identifiedSilPercent = value; }
        }

        [XmlElement("NumberOfPeptidesIdentified")]
        public int NumberOfPeptidesIdentified {
            get { return numberOfPeptidesIdentified; }
            set { numberOfPeptidesIdentified = value; }
        }

        [XmlElement("AbsoluteMassDeviation")]
        public double AbsoluteMassDeviation {
            get { return absoluteMassDeviation; }
            set { absoluteMassDeviation = value; }
        }

        [XmlElement("NumberOfProteins")]
        public int NumberOfProteins {
            get { return numberOfProteins; }
            set { numberOfProteins = value; }
        }

        [XmlElement("NumberOfPeptidesPerMin")]
        public double NumberOfPeptidesPerMin {
            get { return numberOfPeptidesPerMin; }
            set { numberOfPeptidesPerMin = value; }
        }
        string version;
        int submittedSil;
        int submittedIso;
        int identifiedSil;
        int identifiedIso;
        double identifiedSilPercent;
        int numberOfPeptidesIdentified;
        double absoluteMassDeviation;
        int numberOfProteins;
        double numberOfPeptidesPerMin;
    }
}
