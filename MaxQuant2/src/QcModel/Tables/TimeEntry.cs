/*
 * Holds one time point of a three-column table (time, MS2 scan count and identification count) and
 * prints it as a tab-separated row. It uses the same shared static registry pattern as the other
 * entry types. AddColumn fills the parallel Header, Properties and Types lists, Init registers the
 * three columns, and ToString prints the values in registration order through GetObjectByProperty.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BasicLib.Util;

namespace MaxQuant2.QcModel.Tables
{
    public class TimeEntry
    {
	    /// <summary>
	    /// Static and created on first read; the three lists must stay equal in length so one index
	    /// describes one column.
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
	    /// There is no constructor, so all three values start at 0 until set.
	    /// </summary>
	    public Double Time { get; set; }

        public Int32 Identifications { get; set; }

        public Int32 MsMs { get; set; }
        
        public static void AddColumn(String title, String property, Type type)
        {
            if(Header.Contains(title)) return;

            Header.Add(title);
            Properties.Add(property);
            Types.Add(type);
        }

        /// <summary>
        /// The printed order is Time, MsMs, Identifications, which differs from the declaration
        /// order of the properties.
        /// </summary>
        public static void Init()
        {
            AddColumn("Time [min]", "Time", typeof(double));
	        AddColumn("MS2 Scans/min", "MsMs", typeof(int));
	        AddColumn("Identifications/min", "Identifications", typeof(int));
        }

        public static IList<String> GetHeader()
        {
            Init();

            return Header;
        }

        /// <summary>
        /// For example, "MsMs" returns "MS2 Scans/min", and the title "MS2 Scans/min" returns
        /// itself through the Header fallback; other strings give null.
        /// </summary>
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
        /// Gives an empty row until Init, GetHeader or a lookup has registered the columns.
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
        /// Only the three registered names resolve; any other name throws.
        /// </summary>
        protected Object GetObjectByProperty(String property)
        {
            switch(property)
            {
                case "Time": return this.Time;
                case "Identifications": return this.Identifications;
                case "MsMs": return this.MsMs;
            }
            throw new Exception("Could not find property: " + property);
        }
    }
}
