/*
 * Holds one SIM scan's quality-control values with a fixed column layout kept in three public
 * static arrays rather than a growable registry. header, properties and types are parallel, so
 * position i in each describes the same column. ToString prints the fields in that same order, so
 * no initialisation step is needed. The lookups search properties first and fall back to header.
 */
using System;
using BasicLib.Util;

namespace MaxQuant2.QcModel.Tables
{
    public class SimEntry
    {
		
        /// <summary>
        /// Each array has twelve entries. Adding or reordering a column means changing all three
        /// arrays and ToString together, because the shared index is the only link between them.
        /// </summary>
        public static String[] header = {
                                            "Raw file", "Scan Number", "ScanEvents", "BP Intensity", "Cycle Time [ms]", "Identified MS/MS [%]", 
                                            "Retentiontime [min]", "TIC", "Ion Injection Time [ms]", "Has Maxed Out", "ions/spectrum", "LockMass" };
        public static String[] properties = {
	                                            "Rawfile", "Scannumber", "ScanEvents", "BasePeakIntensity", "CycleTime", "Ids", 
                                                "RetentionTime", "TotalIonCurrent", "IonInjectTime", "MaxOut", "NumIons", "LockMass"
                                            };
        public static Type[] types = {
	                                        typeof(string), typeof(int), typeof(int), typeof(double), typeof(double), typeof(double), typeof(double),
	                                        typeof(double), typeof(double), typeof(bool), typeof(int), typeof(float)
                                        };


        /// <summary>
        /// LockMass and Cycle start as NaN, so they print as NaN until set.
        /// </summary>
        public SimEntry(String rawfile, Int32 scannumber)
        {
            this.Rawfile = rawfile;
            this.Scannumber = scannumber;
            this.LockMass = Double.NaN;
            this.Cycle = Double.NaN;
        }

        public Int32 Scannumber { get; private set; }

        public String Rawfile { get; private set; }

        public Double BasePeakIntensity { get; set; }

        public Double TotalIonCurrent { get; set; }

        public Int32 NumIons { get; set; }

        /// <summary>
        /// NL, Resolution and TopX appear neither in the printed row nor in the column arrays.
        /// </summary>
        public Double NL { get; set; }

        public Double RetentionTime { get; set; }

        public Double IonInjectTime { get; set; }

        public Boolean MaxOut { get; set; }

        public Double Cycle { get; set; }

        public Int32 ScanEvents { get; set; }

        public Double LockMass { get; set; }

        public Double Ids { get; set; }

        public Int32 Resolution { get; set; }

        public Int32 TopX { get; set; }

        /// <summary>
        /// The argument order mirrors header, which keeps each value under its title.
        /// </summary>
        public override String ToString()
        {
            return StringUtils.Concat("\t",
                                      this.Rawfile,
                                      this.Scannumber,
                                      this.ScanEvents,
                                      this.BasePeakIntensity,
                                      this.Cycle,
                                      this.Ids,
                                      this.RetentionTime,
                                      this.TotalIonCurrent,
                                      this.IonInjectTime,
                                      this.MaxOut,
                                      this.NumIons,
                                      this.LockMass
                );
        } 
        
        /// <summary>
        /// Returns the whole header as one tab-joined string.
        /// </summary>
        public static String GetHeader()
        {
	        return StringUtils.Concat("\t", header);
        }

        /// <summary>
        /// Array.IndexOf gives -1 when nothing matches. For example, "CycleTime" is found at index
        /// 4 and returns "Cycle Time [ms]", and the title "TIC" misses properties but is found in
        /// header at index 7.
        /// </summary>
        public static String GetColumnName(String property)
        {
            int index = Array.IndexOf(properties, property);
            if(index == -1) index = Array.IndexOf(header, property);
            return index == -1 ? null : header[index];
        }

        /// <summary>
        /// Searches properties only; a title returns null.
        /// </summary>
        public static Type GetColumnType(String property)
        {
            int index = Array.IndexOf(properties, property);
            return index == -1 ? null : types[index];
        }
    }
}
