/*
 * Holds one row of the instrument grid, with all values stored as strings under lowercase XML
 * element names. The grid reads Text, Setting, Min, Median and Max by property name through
 * reflection, and parses Setting and the values as numbers when they can be parsed.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace MaxQuant2.QcModel.Intrument
{
    /// <summary>
    /// Parameter for the instrument GUI
    /// </summary>
    [Serializable]
    [XmlRoot("InstrumentParameter", IsNullable = false)]
    [DebuggerStepThrough]
    [XmlTypeAttribute(AnonymousType = true)]
    public class InstrumentParameter
    {
        /// <summary>
        /// Id of the system
        /// </summary>
        string name;
        string text;
        string setting;
        string min;
        string median;
        string max;

        /// <summary>
        /// Parameterless constructor for XML deserialization.
        /// </summary>
        protected InstrumentParameter() { }
        /// <summary>
        /// Constructor
        /// </summary>
        public InstrumentParameter(string name, string text)
        {
            // Name and Text are the only values set at construction; Setting, Min, Median and Max
            // stay null until they are assigned.
            Text = text;
            Name = name;
        }
        /// <summary>
        /// Id of the System
        /// </summary>
        [XmlElement("name")]
        public string Name
        {
        	get { return name; }
        	set { name = value; }
        }

    	/// <summary>
        /// Label of the System
        /// </summary>
        [XmlElement("text")]
        public string Text
        {
        	get { return text; }
        	set { text = value; }
        }
        [XmlElement("setting")]
        public string Setting
        {
        	get { return setting; }
        	set { setting = value; }
        }
        [XmlElement("min")]
        public string Min
        {
        	get { return min; }
        	set { min = value; }
        }
        [XmlElement("median")]
        public string Median
        {
        	get { return median; }
        	set { median = value; }
        }
        [XmlElement("max")]
        public string Max
        {
        	get { return max; }
        	set { max = value; }
        }
        /// <summary>
        /// A static field, so every instance shares it and XmlSerializer does not write it; it
        /// holds nine entries.
        /// </summary>
        public static CompareMode[] modes = new CompareMode[] { CompareMode.none ,CompareMode.none ,CompareMode.none ,CompareMode.value ,
                                                                CompareMode.percent ,CompareMode.percent ,CompareMode.value ,CompareMode.none ,
                                                                CompareMode.none };
    }
}
