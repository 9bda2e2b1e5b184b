/*
 * Describes a sample for XML (de)serialization: labeling, QC template and preparation are held as
 * enums but written as integer attributes, alongside a byte multiplicity. The XmlIgnore properties
 * give typed access to the same fields, so both views always agree.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace MaxQuant2.QcModel
{
    [XmlRoot("SampleType", IsNullable = false)]
    [XmlType(AnonymousType = true)]
    [DebuggerStepThrough]
    [Serializable]
    public class SampleType
    {
        private byte rv;

        private Labeling quant;

        private QcTemplate sampleclass;

        private Preparation prep;


        /// <summary>
        /// Defaults when read from XML without attributes: no labeling, unknown template, single
        /// run; multiplicity stays 0.
        /// </summary>
        public SampleType()
        {
            quant = Labeling.none;
            sampleclass = QcTemplate.unknown;
            prep = Preparation.singlerun;
        }

        public SampleType(Labeling quant, QcTemplate sampleclass, Preparation prep)
        {
            this.quant = quant;
            this.sampleclass = sampleclass;
            this.prep = prep;
        }

        /// <summary>
        /// Casting an int to an enum does not check the value, so an unknown number from XML is
        /// stored as it is and written back unchanged.
        /// </summary>
        [XmlAttribute("Labeling")]
        public int quantification { get => (int)quant; set => quant = (Labeling)value; }

        [XmlAttribute("Sample")]
        public int sample { get => (int)sampleclass; set => sampleclass = (QcTemplate)value; }

        [XmlAttribute("Preparation")]
        public int preparation { get => (int)prep; set => prep = (Preparation)value; }

        /// <summary>
        /// The XML attribute name is spelled exactly as here; changing it would make existing files
        /// no longer map to this property.
        /// </summary>
        [XmlAttribute("Mulitplicty")]
        public byte Mulitplicty { get => rv; set => rv = value; }

        /// <summary>
        /// Ignored by the serializer so the enum is not written a second time next to its integer
        /// attribute.
        /// </summary>
        [XmlIgnore]
        public Labeling Labeling { get => quant; set => quant = value; }

        [XmlIgnore]
        public QcTemplate QcTemplate { get => sampleclass; set => sampleclass = value; }

        [XmlIgnore]
        public Preparation PrepType { get => prep; set => prep = value; }
    }
}
