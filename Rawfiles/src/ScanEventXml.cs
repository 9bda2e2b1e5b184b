/*
 * Reads scan events stored as XML fragments in an instrument method and exposes their elements
 * through the common ScanEvent properties. Parse cuts out each ScanEvent element in turn and
 * deserializes it into a ScanEventXml through XmlSerialization. The overriding getters then turn
 * raw fields, such as Master_id, the fragmentation energies and the isolation bounds, into the
 * scan type, activation type, isolation width and other derived values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using BasicLib.Util;

namespace Rawfiles {
    /// <summary>
    /// XmlRoot and XmlAttribute map the ScanEvent element and its id attribute onto this class.
    /// </summary>
    [Serializable]
    [DebuggerStepThrough]
    [XmlRoot(ElementName = "ScanEvent", IsNullable = false)]
    [XmlType(AnonymousType = true)]
    public class ScanEventXml : ScanEvent {
        /// <summary>
        /// Id
        /// </summary>
        [XmlAttribute("id")]
        public int Id { get; set; }

        /// <summary>
        /// Isolation_low
        /// </summary>
        [XmlElement("Isolation_low")]
        public double Isolation_low { get; set; }

        /// <summary>
        /// Isolation_high
        /// </summary>
        [XmlElement("Isolation_high")]
        public double Isolation_high { get; set; }

        /// <summary>
        /// Resolution
        /// </summary>
        [XmlElement("Resolution")]
        public float Resolution { get; set; }

        /// <summary>
        /// AGC_target
        /// </summary>
        [XmlElement("AGC_target")]
        public int AGC_target { get; set; }

        /// <summary>
        /// Underfill_ratio
        /// </summary>
        [XmlElement("Underfill_ratio")]
        public float Underfill_ratio { get; set; }

        /// <summary>
        /// Repeat_count
        /// </summary>
        [XmlElement("Repeat_count")]
        public int Repeat_count { get; set; }

        /// <summary>
        /// Depend_count
        /// </summary>
        [XmlElement("Depend_count")]
        public int Depend_count { get; set; }

        /// <summary>
        /// Default_charge_state
        /// </summary>
        [XmlElement("Default_charge_state")]
        public int Default_charge_state { get; set; }

        /// <summary>
        /// DD_first_mass
        /// </summary>
        [XmlElement("DD_first_mass")]
        public double DD_first_mass { get; set; }

        /// <summary>
        /// Fragmentation_HCD
        /// </summary>
        [XmlElement("Fragmentation_HCD")]
        public double HCD { get; set; }

        /// <summary>
        /// CID
        /// </summary>
        [XmlElement("Fragmentation_CID")]
        public double CID { get; set; }

        /// <summary>
        /// Fragmentation_ETD
        /// </summary>
        [XmlElement("Fragmentation_ETD")]
        public double ETD { get; set; }

        /// <summary>
        /// Fragmentation_Source
        /// </summary>
        [XmlElement("Fragmentation_Source")]
        public float Fragmentation_Source { get; set; }

        /// <summary>
        /// Master_id
        /// </summary>
        [XmlElement("Master_id")]
        public int Master_id { get; set; }

        /// <summary>
        /// First_mass
        /// </summary>
        [XmlElement("First_mass")]
        public int First_mass { get; set; }

        /// <summary>
        /// Last_mass
        /// </summary>
        [XmlElement("Last_mass")]
        public int Last_mass { get; set; }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create instances.
        /// </summary>
        public ScanEventXml() { }

        /// <summary>
        /// Each span from a "&lt;ScanEvent" start to the next closing tag is taken as one fragment.
        /// It is encoded with Encoding.Default, deserialized, and appended in document order.
        /// scanEventInfo is always set to null.
        /// </summary>
        public static void Parse(string method, string title, IList<ScanEvent> scanEvents, out string scanEventInfo) {
            scanEventInfo = null;
            int position = 0;
            while (method.IndexOf("<ScanEvent", position) > -1) {
                int start = method.IndexOf("<ScanEvent", position);
                int end = method.IndexOf("</ScanEvent>", start) + "</ScanEvent>".Length;
                string xml = method.Substring(start, end - start);
                // Moving the search start to the end of the fragment makes the next search begin
                // after it.
                position = end;
                Stream stream = new MemoryStream(Encoding.Default.GetBytes(xml));
                ScanEventXml scanEvent = (ScanEventXml) XmlSerialization.DeserializeObject(stream, typeof(ScanEventXml));
                scanEvents.Add(scanEvent);
            }
        }

        public override int ScanEventNumber
        {
            get { return Id; }
        }

        public override string ActivationType
        {
            // Returns Full for MS scans. Otherwise it returns the first of HCD, CID and ETD with a
            // positive energy, or empty if none is positive. Example: Master_id 3, HCD 0 and CID
            // 35 give MS/MS and therefore CID.
            get { return ScanType == "MS" ? "Full" : HCD > 0 ? "HCD" : CID > 0 ? "CID" : ETD > 0 ? "ETD" : ""; }
        }

        public override double MinSignalRequired
        {
            get
            {
                // Example: an AGC target of 1000000 and an underfill ratio of 0.01 give 10000.
                return AGC_target*Underfill_ratio;
            }
        }

        public override double IsolationWidth
        {
            // Example: bounds of 399.2 and 401.2 give 2.0; equal or reversed bounds give NaN.
            get { return Isolation_high > Isolation_low ? Isolation_high - Isolation_low : double.NaN; }
        }
        public override string ScanType
        {
            // Any nonzero master id marks the event as dependent on another scan.
            get { return Master_id != 0 ? "MS/MS" : "MS"; }
        }

        public override string Analyzer
        {
            get { return "FTMS"; }
        }

        public override string MassRange
        {
            // Empty when Last_mass is 0; otherwise the two bounds joined by a dash, for example
            // 350-1800.
            get { return Last_mass == 0 ? "" : string.Format("{0}-{1}", First_mass, Last_mass); }
        }

        public override int Target
        {
            get { return AGC_target; }
        }

        public override float Res
        {
            get { return Resolution; }
        }

        public override int TopN
        {
            get { return Repeat_count; }
        }

        public override int MSX
        {
            get { return Depend_count; }
        }

        public override float NormalizedCollisionEnergy
        {
            get { return Fragmentation_Source; }
        }

        public override string Info
        {
            // TopN 10 with MSX 1 gives "Top10", and MSX 2 appends " MSX2". TopN 0 with MSX 1 gives
            // an empty string.
            get { return (TopN > 0 ? "Top" + TopN : "") + (MSX > 1 ? " MSX" + MSX : ""); }
        }

        public override int DefaultChargeState { get { return Default_charge_state; } }

        public override double FtFirstMass { get { return DD_first_mass; } }

        public override float UnderfillRatio { get { return Underfill_ratio; } }

    }
}
