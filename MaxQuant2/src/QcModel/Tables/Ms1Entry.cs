/*
 * Holds one MS1 scan's quality-control values and prints them as a tab-separated row. The columns
 * come from a static registry that every instance shares. The registry is three parallel lists
 * (Header titles, Properties names and Types), and AddColumn extends all three together, so one
 * index addresses the same column in each. Init registers the fixed columns, and GetHeader and
 * both lookups call it first; because AddColumn skips titles already present, repeated calls add
 * nothing. ToString walks Properties in registration order and pulls each value through
 * GetObjectByProperty, so a row has no values until Init has run at least once.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BasicLib.Util;

namespace MaxQuant2.QcModel.Tables
{
    public class Ms1Entry
    {
        /// <summary>
        /// Static backing lists, created on first read by the properties below. Every Ms1Entry sees
        /// and grows the same ones, and they must stay equal in length so an index means the same
        /// column in each.
        /// </summary>
        private static IList<string> header;
        private static IList<string> properties;
        private static IList<Type> types;

        public static IList<string> Header
        {
            get { return header ?? (header = new List<string>()); }
            protected set { header = value; }
        }

        public static IList<string> Properties
        {
            get { return properties ?? (properties = new List<string>()); }
            protected set { properties = value; }
        }

        public static IList<Type> Types
        {
            get { return types ?? (types = new List<Type>()); }
            protected set { types = value; }
        }


        /// <summary>
        /// XmlSerializer leaves Scannumber and Rawfile out of its output, but ToString still prints
        /// both as the first two columns.
        /// </summary>
        [XmlIgnore]
        public Int32 Scannumber { get; set; }

        [XmlIgnore]
        public String Rawfile { get; set; }

        public Double BasePeakIntensity { get; set; }

        public Double TotalIonCurrent { get; set; }

        public Int32 NumIons { get; set; }

        /// <summary>
        /// NL, Resolution and TopX are not registered by Init and have no case in
        /// GetObjectByProperty, so they never appear in a row.
        /// </summary>
        public Double NL { get; set; }

        public Double RetentionTime { get; set; }

        public Double IonInjectTime { get; set; }

        public Boolean MaxOut { get; set; }

        public Double CycleTime { get; set; }

        public Int32 ScanEvents { get; set; }

        public Double LockMass { get; set; }

        public Int32 Resolution { get; set; }

        public Int32 TopX { get; set; }


        /// <summary>
        /// LockMass and CycleTime start as NaN instead of 0, so a row shows NaN for them until a
        /// value is assigned.
        /// </summary>
        public Ms1Entry(String rawfile, Int32 scannumber)
        {
            this.Rawfile = rawfile;
            this.Scannumber = scannumber;
            this.LockMass = Double.NaN;
            this.CycleTime = Double.NaN;
        }

        /// <summary>
        /// Duplicates are detected by title only: a second call with a known title is ignored even
        /// if its property or type differs, which is what makes Init safe to call repeatedly.
        /// </summary>
        public static void AddColumn(String title, String property, Type type)
        {
            if(Header.Contains(title)) return;

            Header.Add(title);
            Properties.Add(property);
            Types.Add(type);
        }

        /// <summary>
        /// The registration order here becomes the column order of both GetHeader and ToString.
        /// </summary>
        public static void Init()
        {
            AddColumn("Raw file", "Rawfile", typeof(string));
            AddColumn("Scan Number", "Scannumber", typeof(int));
            AddColumn("Number of ScanEvents", "ScanEvents", typeof(int));
            AddColumn("BP Intensity", "BasePeakIntensity", typeof(double));
            AddColumn("Cycle Time [ms]", "CycleTime", typeof(double));
            AddColumn("Retentiontime [min]", "RetentionTime", typeof(double));
            AddColumn("TIC", "TotalIonCurrent", typeof(double));
            AddColumn("Ion Injection Time [ms]", "IonInjectTime", typeof(double));
            AddColumn("Has Maxed Out", "MaxOut", typeof(bool));
            AddColumn("ions/spectrum", "NumIons", typeof(int));
            AddColumn("LockMass", "LockMass", typeof(float));
        }

        public static IList<String> GetHeader()
        {
            Init();

            return Header;
        }

        /// <summary>
        /// Accepts a property name or a title. For example, "TotalIonCurrent" matches Properties at
        /// index 6 and returns "TIC", while "TIC" misses Properties, matches Header at index 6 and
        /// returns itself; any other string yields null.
        /// </summary>
        public static String GetColumnName(String property)
        {
            Init();

            int index = ArrayUtils.IndexOf(Properties, property);
            if(index == -1) index = ArrayUtils.IndexOf(Header, property);
            return index == -1 ? null : Header[index];
        }

        /// <summary>
        /// Unlike GetColumnName, this matches property names only, so passing a title such as "TIC"
        /// returns null.
        /// </summary>
        public static Type GetColumnType(String property)
        {
            Init();

            int index = ArrayUtils.IndexOf(Properties, property);
            return index == -1 ? null : Types[index];
        }

        /// <summary>
        /// Does not call Init itself; with an empty registry the loop adds nothing, so the row
        /// carries no values.
        /// </summary>
        public override String ToString()
        {
            List<Object> list = new List<Object>();
			foreach(String prop in Properties)
			{
				list.Add(this.GetObjectByProperty(prop));
			}
			String str =  StringUtils.Concat("\t", list);
			list.Clear();
			return str;
        }


        /// <summary>
        /// Maps a registered property name to its current value. Any name without a case here
        /// throws, including one registered through AddColumn.
        /// </summary>
        protected Object GetObjectByProperty(String property)
        {
            switch(property)
            {
                case "Rawfile": return this.Rawfile;
                case "Scannumber": return this.Scannumber;
                case "ScanEvents": return this.ScanEvents;
                case "BasePeakIntensity": return this.BasePeakIntensity;
                case "CycleTime" : return this.CycleTime;
                case "RetentionTime": return this.RetentionTime;
                case "TotalIonCurrent": return this.TotalIonCurrent;
                case "IonInjectTime": return this.IonInjectTime;
                case "MaxOut": return this.MaxOut;
                case "NumIons": return this.NumIons;
                case "LockMass": return this.LockMass;
            }
            throw new Exception("Could not find property: " + property);
        }
    }
}
