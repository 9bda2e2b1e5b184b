/*
 * Holds one MS/MS scan's quality-control values and renders them as a tab-separated row against a
 * static column registry shared by all instances. Header, Properties and Types are parallel lists
 * that AddColumn extends together, skipping any title already registered, so one index names the
 * same column in all three. Init registers twelve fixed columns and is called by GetHeader and
 * both lookups, which makes repeated calls harmless. ToString reads Properties in registration
 * order and fetches each value through GetObjectByProperty, so the registered columns alone decide
 * what a row contains.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BasicLib.Util;

namespace MaxQuant2.QcModel.Tables
{
    public class Ms2Entry
    {
        /// <summary>
        /// Static and created on first read, so every Ms2Entry shares one column list. The three
        /// lists must keep equal length and order.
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
        /// The raw file and scan number are fixed at construction and have no public setter.
        /// </summary>
        public Int32 Scannumber { get; private set; }

        public String Rawfile { get; private set; }

        public Double RetentionTime { get; set; }

        public Double TotalIonCurrent { get; set; }

        public Int32 NumIons { get; set; }

        public Boolean MaxOut { get; set; }

        public Double BasePeakIntensity { get; set; }

        public Double IonInjectTime { get; set; }

        public Int32 ScanEvent { get; set; }

        /// <summary>
        /// The constructor does not set LockMass to NaN, so an unset value prints as 0.
        /// </summary>
        public Double LockMass { get; set; }

        public String ActivationType { get; set; }

        public Double Score { get; set; }

        /// <summary>
        /// Resolution, the two intensities and the two peak percentages are not registered by Init
        /// but do have cases in GetObjectByProperty. A caller can register them with AddColumn
        /// under these exact property names, and ToString will then print them.
        /// </summary>
        public Int32 Resolution { get; set; }

        public Single IntensityBelow { get; set; }

        public Single IntensityAbove { get; set; }

        public Double PeakPercentageBelow { get; set; }

        public Double PeakPercentageAbove { get; set; }


        public Ms2Entry(String rawfile, Int32 scannumber)
        {
            this.Rawfile = rawfile;
            this.Scannumber = scannumber;
        }

        /// <summary>
        /// Duplicates are detected by title only, so a repeated title is ignored whatever property
        /// or type accompanies it.
        /// </summary>
        public static void AddColumn(String title, String property, Type type)
        {
            if(Header.Contains(title)) return;

            Header.Add(title);
            Properties.Add(property);
            Types.Add(type);
        }

        /// <summary>
        /// This order is the column order of GetHeader and of every printed row.
        /// </summary>
        public static void Init()
        {
            AddColumn("Raw file", "Rawfile", typeof(string));
            AddColumn("Scan Number", "Scannumber", typeof(int));
            AddColumn("ScanEvent", "ScanEvent", typeof(int));
            AddColumn("Activation Type", "ActivationType", typeof(string));
            AddColumn("BP Intensity", "BasePeakIntensity", typeof(double));
            AddColumn("Retentiontime [min]", "RetentionTime", typeof(double));
            AddColumn("TIC", "TotalIonCurrent", typeof(double));
            AddColumn("Ion Injection Time [ms]", "IonInjectTime", typeof(double));
            AddColumn("Has Maxed Out", "MaxOut", typeof(bool));
            AddColumn("ions/spectrum", "NumIons", typeof(int));
            AddColumn("LockMass", "LockMass", typeof(double));
            AddColumn("Score", "Score", typeof(double));
        }

        public static IList<String> GetHeader()
        {
            Init();

            return Header;
        }

        /// <summary>
        /// For example, "Score" matches Properties at index 11 and returns "Score", and "Activation
        /// Type" misses Properties, matches Header at index 3 and is returned unchanged; anything
        /// else gives null.
        /// </summary>
        public static String GetColumnName(String property)
        {
            Init();

            int index = ArrayUtils.IndexOf(Properties, property);
            if(index == -1) index = ArrayUtils.IndexOf(Header, property);
            return index == -1 ? null : Header[index];
        }

        /// <summary>
        /// Looks in Properties only, so a title such as "TIC" gives null.
        /// </summary>
        public static Type GetColumnType(String property)
        {
            Init();

            int index = ArrayUtils.IndexOf(Properties, property);
            return index == -1 ? null : Types[index];
        }

        /// <summary>
        /// Does not call Init, so columns must be registered beforehand; a registered property with
        /// no case in GetObjectByProperty makes this throw.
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
        /// The name must match the registered property string exactly, case included, or an
        /// exception is thrown.
        /// </summary>
        protected Object GetObjectByProperty(String property)
        {
            switch(property)
            {
                case "Scannumber": return this.Scannumber;
                case "Rawfile": return this.Rawfile;
                case "RetentionTime": return this.RetentionTime;
                case "TotalIonCurrent": return this.TotalIonCurrent;
                case "NumIons": return this.NumIons;
                case "MaxOut": return this.MaxOut;
                case "BasePeakIntensity": return this.BasePeakIntensity;
                case "IonInjectTime": return this.IonInjectTime;
                case "ScanEvent": return this.ScanEvent;
                case "LockMass": return this.LockMass;
                case "ActivationType": return this.ActivationType;
                case "Score": return this.Score;
                case "Resolution": return this.Resolution;
                case "IntensityBelow": return this.IntensityBelow;
                case "IntensityAbove": return this.IntensityAbove;
                case "PeakPercentageBelow": return this.PeakPercentageBelow;
                case "PeakPercentageAbove": return this.PeakPercentageAbove;
            }
            throw new Exception("Could not find property: " + property);
        }
    }
}
