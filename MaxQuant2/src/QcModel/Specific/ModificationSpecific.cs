using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MaxQuant2.QcModel.Specific {
    /// <summary>
    /// A variable modification of a QC run, with the scans in which one of its diagnostic peaks
    /// was found.
    /// </summary>
    [Serializable]
    public class ModificationSpecific {
        /// <summary>
        /// Needed by the XML serializer.
        /// </summary>
        public ModificationSpecific() {
            FoundDiagnosticPeak = new List<int>();
        }

        public ModificationSpecific(string title) : this() {
            Title = title;
        }

        [XmlElement("Title")]
        public string Title { get; set; }

        [XmlArray("FoundDiagnosticPeak")]
        public List<int> FoundDiagnosticPeak { get; set; }
    }
}
