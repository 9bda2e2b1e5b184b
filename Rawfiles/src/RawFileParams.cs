/*
 * Holds three boolean options that are saved to and loaded from an XML file, with element names
 * fixed by the XmlElement attributes and reading and writing done through BasicLib's
 * XmlSerialization helper.
 */
namespace Rawfiles
{
    using MsLib.Fragment;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Xml.Serialization;

    [Serializable, DebuggerStepThrough, XmlType(AnonymousType=true), XmlRoot(ElementName="RawFileParams", IsNullable=false)]
    public class RawFileParams
    {
        [XmlElement("IgnoreMs2")]
        public bool IgnoreMs2 = false;
        [XmlElement("TreatSimAsFull")]
        public bool TreatSimAsFull = false;
        [XmlElement("AccessMetaData")]
        public bool AccessMetaData = true;

        /// <summary>
        /// Returns null when the name is null or no such file exists, so in that case callers must
        /// supply their own settings.
        /// </summary>
        public static RawFileParams Read(string filename)
        {
            if ((filename != null) && File.Exists(filename))
            {
                return (RawFileParams) BasicLib.Util.XmlSerialization.DeserializeObject(filename, typeof(RawFileParams));
            }
            return null;
        }

        public void Write(string filename)
        {
            BasicLib.Util.XmlSerialization.SerializeObject(this, filename);
        }
    }
}
