/*
 * Holds fixed controller type codes and the text labels of tune, status log and scan trailer
 * entries, and reads a typed value out of a string dictionary keyed by those labels. GetValue
 * tries the exact label first, then the label without colons and surrounding spaces, and returns a
 * sentinel for missing numeric entries.
 */
using System;
using System.Collections.Generic;

namespace Rawfiles
{
    public static class RawfileConstants
    {
        /// <summary>
        /// Controller type codes; -1 marks that no device is present, and the others count up from
        /// 0.
        /// </summary>
        public static readonly int CONTROLLER_NO_DEVICE = -1;
        public static readonly int CONTROLLER_MS = 0;
        public static readonly int CONTROLLER_ANALOG = 1;
        public static readonly int CONTROLLER_AD_CARD = 2;
        public static readonly int CONTROLLER_PDA = 3;
        public static readonly int CONTROLLER_UV = 4;

        /* 
         * Tune Data Header 
         */

        public static readonly string TUNE_LBL_FTMS_FULL_AGCTARGET = "FTMS Full AGC Target:";

        /// <summary>
        /// Labels keep their trailing colon and units text exactly, since GetValue looks them up as
        /// given before trying a shortened form.
        /// </summary>
        public static readonly string TUNE_LBL_FTMS_FULL_MAXIONTIME = "FTMS Full Max Ion Time (ms):";

        public static readonly string TUNE_LBL_FTMS_MSN_AGCTARGET = "FTMS MSn AGC Target:";

        public static readonly string TUNE_LBL_FTMS_MSN_MAXIONTIME = "FTMS MSn Max Ion Time (ms):";

        public static readonly string TUNE_LBL_IONTRAP_FULL_AGCTARGET = "Ion Trap Full AGC Target:";

        public static readonly string TUNE_LBL_IONTRAP_FULL_MAXIONTIME = "Ion Trap Full Max Ion Time (ms):";

        public static readonly string TUNE_LBL_IONTRAP_MSN_AGCTARGET = "Ion Trap MSn AGC Target:";

        public static readonly string TUNE_LBL_IONTRAP_MSN_MAXIONTIME = "Ion Trap MSn Max Ion Time (ms):";

        public static readonly string TUNE_LBL_CAPILLARY_TEMP = "Capillary Temp (C):";

        public static readonly string TUNE_LBL_VOLTAGE = "Source Voltage (kV):";

        public static readonly string TUNE_LBL_CURRENT = "Source Current (uA):";

        /* 
         * Status Log Header 
         */
        public static readonly string STATUS_LBL_RETENTIONTIME = "RT";

        /// <summary>
        /// Status labels share their text with the matching tune labels, so one key string works in
        /// either dictionary.
        /// </summary>
        public static readonly string STATUS_LBL_CAPILLARY_TEMP = "Capillary Temp (C):";

        public static readonly string STATUS_LBL_VOLTAGE = "Source Voltage (kV):";

        public static readonly string STATUS_LBL_CURRENT = "Source Current (uA):";

        public static readonly string STATUS_LBL_VACCUM_OK = "Vacuum OK:";

        /* 
         * Scan Info Trailer 
         */
        public static readonly string TRAILER_LBL_BASE_PEAK_INTENSITY = "Base Peak Intensity:";

        public static readonly string TRAILER_LBL_IONINJECTTIME = "Ion Injection Time (ms):";

        public static readonly string TRAILER_LBL_MONOMZ = "Monoisotopic M/Z:";

        public static readonly string TRAILER_LBL_CHARGE = "Charge State:";

        public static readonly string TRAILER_LBL_FT_ANALYZER_SETTING = "FT Analyzer Settings:";

        public static readonly string TRAILER_LBL_SCAN_EVENT = "Scan Event:";

        public static readonly string TRAILER_LBL_RESOLUTION = "FT Resolution:";

        public static readonly string TRAILER_LBL_MULTIPLE = "Multiple Injection:";

        public static readonly string TRAILER_LBL_AGC = "AGC:";

        public static readonly string TRAILER_LBL_INTENSE_COMP_FACTOR = "Intens Comp Factor:";

        public static readonly string TRAILER_LBL_EM_INTENSE_COMP = "EM Intens Comp:";

        public static readonly string TRAILER_LBL_CTCD_COMP = "CTCD Comp:";

        public static readonly string TRAILER_LBL_RAW_OV_FT_T = "RawOvFtT:";

        public static readonly string TRAILER_LBL_AGC_FILL = "AGC Fill:";

        /// <summary>
        /// Throws if dictionary or key is null, or if the stored text cannot be converted to type,
        /// such as a FormatException for "abc" as double.
        /// </summary>
        public static object GetValue(Dictionary<string, string> dictionary, string key, Type type)
        {
            if (dictionary.ContainsKey(key))
                return Convert.ChangeType(dictionary[key], type);

            // Lets entries stored without the colon still match, e.g. "Charge State:" becomes
            // "Charge State".
            key = key.Replace(":", "").Trim();

            // A missing double or float gives NaN and a missing Int32 gives Int32.MinValue, so
            // callers can tell absent values from real zeros.
            if (dictionary.ContainsKey(key))
                return Convert.ChangeType(dictionary[key], type);
            else if (type == typeof(double))
                return double.NaN;
            else if (type == typeof(float))
                return float.NaN;
            else if (type == typeof(Int32))
                return Int32.MinValue;

            // For any other type, converting null returns null for reference types such as string
            // and throws InvalidCastException for value types such as bool.
            return Convert.ChangeType(null, type);
        }
    }
}
