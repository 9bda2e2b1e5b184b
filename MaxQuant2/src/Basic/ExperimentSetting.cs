/*
 * Holds one experiment's settings as an XML-serializable object, with the QC template,
 * preparation, labeling, column length, bead size and start mode as child elements and the group
 * index as an attribute.
 */
using System.Xml.Serialization;
using MaxQuant2.QcModel;
using MaxQuant2.QcModel.Chromatography;

namespace MaxQuant2.Basic
{
    public class ExperimentSetting
    {
        [XmlElement("QcTemplate")]
        public QcTemplate QcTemplate { get; set; }

        [XmlElement("preparation")]
        public Preparation preparation { get; set; }

        [XmlElement("labeling")]
        public Labeling labeling { get; set; }

        [XmlElement("columnlength")]
        public double columnlength { get; set; }

        [XmlElement("beadsize")]
        public double beadsize { get; set; }

        /// <summary>
        /// Written as an attribute of the enclosing element, unlike the other properties here,
        /// which become child elements.
        /// </summary>
        [XmlAttribute("groupIndex")]
        public int groupIndex { get; set; }

        [XmlElement("startWith")]
        public StartWith startWith { get; set; }
    }
}
