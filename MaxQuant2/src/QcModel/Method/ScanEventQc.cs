/*
 * Holds the settings of one instrument scan event for quality control, built either from a
 * Rawfiles.ScanEvent or by XML deserialization under the element name ScanEvent. Numeric settings
 * start as NaN, and three of them are exposed as invariant-culture strings, so an unset value is
 * written as an empty element and reads back as NaN. Compare reports by name which settings differ
 * between two events, while Equals and GetHashCode work over one shared set of fields. The
 * IComparer implementation orders events by ScanTypeNumber, and RawIndizies condenses the
 * collected indices into a range string.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Serialization;
using System.Diagnostics;
using BasicLib.Util;
using System.Globalization;

namespace MaxQuant2.QcModel.Method
{
    [Serializable]
    [XmlRoot(ElementName = "ScanEvent", IsNullable = false)]
    [DebuggerStepThrough]
    [XmlType(AnonymousType = true)]
    public class ScanEventQc : IComparer
    {
        /// <summary>
        /// NaN marks a value that neither the raw event nor the XML supplied; the string properties
        /// below turn NaN into an empty string.
        /// </summary>
        private double firstMass = double.NaN;

        /// <summary>
        /// Defaults to "No"; the raw-event constructor assigns the same value instead of reading
        /// one from the event.
        /// </summary>
        private string lockMass = "No";
        private int microScans;
        private float resolution = float.NaN;
        private double minSignal = double.NaN;
        private double collisionEnergy = double.NaN;
        private double isolationWidth = double.NaN;
        private float maxFilltime = float.NaN;
        /// <summary>
        /// Backing list for Indizies, created on first access by its getter.
        /// </summary>
        private List<int> indizies;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances while reading
        /// XML.
        /// </summary>
        public ScanEventQc()
        {
            MassRange = null;
        }

        public ScanEventQc(Rawfiles.ScanEvent scanEvent)
        {
            ScanTypeNumber = scanEvent.ScanEventNumber;
            // Stored upper-cased, or empty when missing, so the switch below and later comparisons
            // see one casing.
            ActivationType = !string.IsNullOrEmpty(scanEvent.ActivationType) ? scanEvent.ActivationType.ToUpper() : "";
            MinSignal = scanEvent.MinSignalRequired;
            // These fields are assigned directly, bypassing the string setters, so a NaN from the
            // raw event stays NaN instead of going through parsing.
            collisionEnergy = scanEvent.NormalizedCollisionEnergy;
            isolationWidth = scanEvent.IsolationWidth;
            firstMass = scanEvent.FtFirstMass;
            LockMass = "No";

            ScanType = scanEvent.ScanType;
            // When the raw event has no scan type, it is inferred from the activation type: FULL
            // gives MS; CID, HCD and ETD give MS/MS; any other value leaves ScanType null.
            if (scanEvent.ScanType == null)
            {
                switch (ActivationType.ToUpper())
                {
                    case ("FULL"):
                        ScanType = "MS";
                        break;
                    case ("CID"):
                        ScanType = "MS/MS";
                        break;
                    case "HCD":
                        ScanType = "MS/MS";
                        break;
                    case "ETD":
                        ScanType = "MS/MS";
                        break;
                }
            }

            Analyzer = scanEvent.Analyzer;
            Resolution = scanEvent.Res;
            Info = scanEvent.Info;
            MassRange = scanEvent.MassRange;
            Target = scanEvent.Target;
            MaxFilltime = scanEvent.MaxFilltime;
        }

        #region Properties

        [XmlElement("LockMass")]
        public string LockMass
        {
            get { return lockMass; }
            set { lockMass = value; }
        }

        [XmlElement("Info")]
        public string Info { get; set; }

        [XmlElement("MicroScans")]
        public int MicroScans
        {
            get { return microScans; }
            set { microScans = value; }
        }

        [XmlElement("ScanTypeNumber")]
        public int ScanTypeNumber { get; set; }

        [XmlElement("ScanType")]
        public string ScanType { get; set; }

        [XmlElement("MassAnalyzer")]
        public string Analyzer { get; set; }

        [XmlElement("ActivationType")]
        public string ActivationType { get; set; }

        [XmlElement("Resolution")]
        public float Resolution
        {
            get { return resolution; }
            set { resolution = value; }
        }

        [XmlElement("Target")]
        public int Target { get; set; }

        [XmlElement("MinSignal")]
        public double MinSignal
        {
            get { return minSignal; }
            set { minSignal = value; }
        }

        [XmlElement("MaxFilltime")]
        public float MaxFilltime
        {
            get { return maxFilltime; }
            set { maxFilltime = value; }
        }

        [XmlElement("CollisionEnergy")]
        public string CollisionEnergy
        {
            // Returns an empty string for NaN; otherwise uses the invariant culture, so 35.5 is
            // written as "35.5" whatever the thread culture is.
            get { return double.IsNaN(collisionEnergy) ? "" : collisionEnergy.ToString(CultureInfo.InvariantCulture); }
            set
            {
                // A null or empty value is ignored and the earlier number is kept (NaN by
                // default), so an empty XML element round-trips to NaN; non-numeric text makes
                // double.Parse throw.
                if (!string.IsNullOrEmpty(value))
                {
                    collisionEnergy = double.Parse(value, CultureInfo.InvariantCulture);
                }
            }
        }

        [XmlElement("IsolationWidth")]
        public string IsolationWidth
        {
            // Same NaN-to-empty formatting and parse rules as CollisionEnergy.
            get { return double.IsNaN(isolationWidth) ? "" : isolationWidth.ToString(CultureInfo.InvariantCulture); }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    isolationWidth = double.Parse(value, CultureInfo.InvariantCulture);
                }
            }
        }

        [XmlElement("FirstMass")]
        public string FirstMass
        {
            get { return double.IsNaN(firstMass) ? "" : firstMass.ToString(CultureInfo.InvariantCulture); }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    firstMass = double.Parse(value, CultureInfo.InvariantCulture);
                }
            }
        }

        [XmlElement("MassRange")]
        public string MassRange { get; set; }

        /// <summary>
        /// Left out of XML; the getter never returns null because it creates an empty list on
        /// demand.
        /// </summary>
        [XmlIgnore]
        public List<int> Indizies
        {
            get { return indizies ?? (indizies = new List<int>()); }
            set { indizies = value; }
        }

        [XmlIgnore]
        public string RawIndizies
        {
            // Walks the sorted distinct values, starting a range at the first value or after a gap
            // and closing it at a gap or at the last value. For 1,2,3,5,6,9 this gives
            // "1-3;5-6;9", for 1,3,4 it gives "1-1;3-4", and an empty list gives "".
            get
            {
                string rawIndizies = "";
                // Sorting changes the stored list in place, so reading this property reorders
                // Indizies.
                Indizies.Sort();
                var distinct = ArrayUtils.UniqueValues(Indizies);
                for (int i = 0; i < distinct.Length; i++)
                {
                    if (i == 0)
                    {
                        rawIndizies = distinct[i].ToString(CultureInfo.InvariantCulture);
                    }
                    else if (distinct[i] - distinct[i - 1] == 1)
                    {
                        // Inside a run of consecutive values, nothing is written until the run
                        // ends at a gap or at the last value.
                        if (i == distinct.Length - 1)
                        {
                            rawIndizies += "-" + distinct[i];
                        }
                    }
                    else
                    {
                        // A gap closes the current range at the previous value and starts a new
                        // one at this value.
                        rawIndizies += "-" + (distinct[i - 1] + ";" + distinct[i]);
                    }
                }
                return rawIndizies;
            }
        }

        #endregion

        /// <summary>
        /// Collects the names of the properties that differ from element2 and returns true only
        /// when none differ. The three string-backed numbers are compared in their formatted form,
        /// so two NaN values match as empty strings. MassRange and the indices are not compared.
        /// LockMass, Info, Analyzer and ActivationType of this instance must be non-null, because
        /// their Equals is called on them.
        /// </summary>
        public bool Compare(ScanEventQc element2, out List<string> difference)
        {
            difference = new List<string>();
            if (!LockMass.Equals(element2.LockMass))
            {
                difference.Add("LockMass");
            }
            if (!Info.Equals(element2.Info))
            {
                difference.Add("Info");
            }
            if (!MicroScans.Equals(element2.MicroScans))
            {
                difference.Add("MicroScans");
            }
            if (!ScanTypeNumber.Equals(element2.ScanTypeNumber))
            {
                difference.Add("ScanTypeNumber");
            }
            if (!Equals(ScanType, element2.ScanType))
            {
                difference.Add("ScanType");
            }
            if (!MicroScans.Equals(element2.MicroScans))
            {
                difference.Add("MicroScans");
            }
            if (!Analyzer.Equals(element2.Analyzer))
            {
                difference.Add("Analyzer");
            }
            if (!ActivationType.Equals(element2.ActivationType))
            {
                difference.Add("ActivationType");
            }
            if (!Resolution.Equals(element2.Resolution))
            {
                difference.Add("Resolution");
            }
            if (!Target.Equals(element2.Target))
            {
                difference.Add("Target");
            }
            if (!MinSignal.Equals(element2.MinSignal))
            {
                difference.Add("MinSignal");
            }
            if (!MaxFilltime.Equals(element2.MaxFilltime))
            {
                difference.Add("MaxFilltime");
            }
            if (!CollisionEnergy.Equals(element2.CollisionEnergy))
            {
                difference.Add("CollisionEnergy");
            }
            if (!IsolationWidth.Equals(element2.IsolationWidth))
            {
                difference.Add("IsolationWidth");
            }
            if (!FirstMass.Equals(element2.FirstMass))
            {
                difference.Add("FirstMass");
            }
            // Sorting orders the names alphabetically, whatever the order of the checks above.
            difference.Sort();

            return difference.Count == 0;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so an instance of a derived type never equals a
            // ScanEventQc.
            if (obj.GetType() != typeof(ScanEventQc)) return false;
            return Equals((ScanEventQc)obj);
        }

        public bool Equals(ScanEventQc other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Double and float Equals treat NaN as equal to NaN, unlike ==, so two events with the
            // same unset values compare equal. MassRange and the indices are left out, as in
            // Compare.
            return other.firstMass.Equals(firstMass) && Equals(other.lockMass, lockMass) && other.microScans == microScans && other.resolution.Equals(resolution) && other.minSignal.Equals(minSignal) && other.collisionEnergy.Equals(collisionEnergy) && other.isolationWidth.Equals(isolationWidth) && other.maxFilltime.Equals(maxFilltime) && Equals(other.Info, Info) && other.ScanTypeNumber == ScanTypeNumber && Equals(other.ScanType, ScanType) && Equals(other.Analyzer, Analyzer) && Equals(other.ActivationType, ActivationType) && other.Target.Equals(Target);
        }

        public override int GetHashCode()
        {
            // Hashes the same fields as Equals, so equal events produce equal hash codes. Each
            // step multiplies the running value by 397 and XORs in the next field, and null
            // strings contribute 0.
            var hashCode = firstMass.GetHashCode();
            hashCode = (hashCode * 397) ^ (lockMass != null ? lockMass.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ microScans;
            hashCode = (hashCode * 397) ^ resolution.GetHashCode();
            hashCode = (hashCode * 397) ^ minSignal.GetHashCode();
            hashCode = (hashCode * 397) ^ collisionEnergy.GetHashCode();
            hashCode = (hashCode * 397) ^ isolationWidth.GetHashCode();
            hashCode = (hashCode * 397) ^ maxFilltime.GetHashCode();
            hashCode = (hashCode * 397) ^ (Info != null ? Info.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ ScanTypeNumber;
            hashCode = (hashCode * 397) ^ (ScanType != null ? ScanType.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Analyzer != null ? Analyzer.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (ActivationType != null ? ActivationType.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ Target.GetHashCode();
            return hashCode;
        }


        /// <summary>
        /// Orders events by ScanTypeNumber alone for non-generic sorting. Both arguments must be
        /// ScanEventQc instances, or the cast throws.
        /// </summary>
        public int Compare(object x, object y)
        {
            return ((ScanEventQc)x).ScanTypeNumber.CompareTo(((ScanEventQc)y).ScanTypeNumber);
        }
    }
}
