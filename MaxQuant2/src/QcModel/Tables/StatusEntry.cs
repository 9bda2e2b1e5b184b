/*
 * Holds a status row for one scan: three fixed values plus any number of named values added at run
 * time. The fixed columns come from Init. The first time an entry receives an unknown key,
 * AddValue registers it in the static registry, so the shared column list is the union of the keys
 * seen by all entries. AddValue and GetObjectByProperty both normalise keys by removing colons and
 * trimming, so " Lock mass: " and "Lock mass" address the same value. ToString prints every
 * registered column in order, looking each one up through GetObjectByProperty.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BasicLib.Util;

namespace MaxQuant2.QcModel.Tables
{
    public class StatusEntry
    {
        /// <summary>
        /// Static and created on first read, so columns added through AddValue by one entry become
        /// columns of every entry.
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
        /// The fixed values are private and reachable only through GetObjectByProperty and
        /// AddValue.
        /// </summary>
        private String Rawfile { get; set; }

        private Int32 Scannumber { get; set; }

        private Double Retentiontime { get; set; }

        /// <summary>
        /// Per-entry values for columns added at run time, keyed by the normalised name.
        /// </summary>
        private readonly Dictionary<String, Object> objects = new Dictionary<String, Object>();

        public StatusEntry(String rawfile, Int32 scannumber, Double rt)
        {
            this.Rawfile = rawfile;
            this.Scannumber = scannumber;
            this.Retentiontime = rt;
        }

        /// <summary>
        /// Duplicates are detected by title. For runtime columns the title and the property are the
        /// same normalised key.
        /// </summary>
        public static void AddColumn(String title, String property, Type type)
        {
            if(Header.Contains(title)) return;

            Header.Add(title);
            Properties.Add(property);
            Types.Add(type);
        }

        public static void Init()
        {
            AddColumn("Raw file", "Rawfile", typeof(string));
            AddColumn("Scan number", "Scannumber", typeof(int));
            AddColumn("Retentiontime [min]", "Retentiontime", typeof(double));
        }

        public static IList<String> GetHeader()
        {
            Init();

            return Header;
        }

        public static String GetColumnName(String property)
        {
            Init();

            int index = ArrayUtils.IndexOf(Properties, property);
            if(index == -1) index = ArrayUtils.IndexOf(Header, property);
            return index == -1 ? null : Header[index];
        }

        public static Type GetColumnType(String property)
        {
            Init();

            int index = ArrayUtils.IndexOf(Properties, property);
            return index == -1 ? null : Types[index];
        }

        /// <summary>
        /// Columns are shared, so this throws if another entry registered a key that this entry
        /// never received; every entry needs a value for each added column before printing. The
        /// fixed columns appear only once Init has run.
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
        /// The fixed names are checked before the dictionary, so a runtime value stored under one
        /// of them can never be returned in its place.
        /// </summary>
        public Object GetObjectByProperty(String property)
        {
            property = property.Replace(":", "").Trim();
            switch(property)
            {
                case "Scannumber": return this.Scannumber;
                case "Rawfile": return this.Rawfile;
                case "Retentiontime": return this.Retentiontime;
            }
            if(this.objects.ContainsKey(property)) return this.objects[property];
            throw new Exception("Could not find property: " + property);
        }

        public void AddValue(String property, Object value)
        {
            property = property.Replace(":", "").Trim();
            switch(property)
            {
                // Each cast needs the exact boxed type; for example, a boxed Int64 passed for
                // Scannumber throws InvalidCastException.
                case "Scannumber": this.Scannumber = (int) value; return;
                case "Rawfile": this.Rawfile = (string) value; return;
                case "Retentiontime": this.Retentiontime = (double) value; return;
            }

            // When a key first appears, its column type is taken from this value's runtime type,
            // so the value must not be null then. Later values of another type are stored as
            // given, and the assignment below also updates existing keys.
            if(!this.objects.ContainsKey(property))
            {
                AddColumn(property, property, value.GetType());
                this.objects.Add(property, value);
            }
            this.objects[property] = value;
        }
    }
}
