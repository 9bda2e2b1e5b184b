using System;
using MaxQuant2.Instrument;
using System.Xml.Serialization;

namespace MaxQuant2.Basic
{
	/// <summary>
	/// XML serialization stores only the instrument index; msInstrument itself is ignored and
	/// rebuilt from it.
	/// </summary>
	[Serializable,XmlRoot(ElementName="BasicGroupParams",IsNullable=false)]
	public class BasicGroupParams
	{
        /// <summary>
        /// Index of the mass spectrometry instrument used.
        /// </summary>
        [XmlElement("msInstrument")]
        public int MsInstrument
        {
            get { return msInstrument.Index; }
            // The value must be a valid index into AllInstruments, otherwise reading the setting
            // throws.
            set { msInstrument = MaxQuant2.Instrument.MsInstrument.AllInstruments[value]; }
        }

        /// <summary>
        /// The mass spectrometry instrument used.
        /// </summary>
        [XmlIgnore]
		public MaxQuant2.Instrument.MsInstrument msInstrument = MaxQuant2.Instrument.MsInstrument.thermoOrbi;

        /// <summary>
        /// Maximum charge state to be considered for peptides/precursors.
        /// </summary>
        [XmlElement("maxCharge")]
		public int maxCharge = 7;

        /// <summary>
        /// Resolving power (m/z over the full width at half maximum) of a time-of-flight
        /// instrument.
        /// </summary>
        [XmlElement("tofMsFwhm")]
		public double tofMsFwhm = 20000;
	}
}
