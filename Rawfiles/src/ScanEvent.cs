/*
 * Holds the settings of one scan event from an instrument method as overridable properties, and
 * turns a method's text into a list of such events plus run-level values. Parse picks a parser by
 * searching the text for marker strings. It lets ScanEventQEx, ScanEventXml or ScanEventVelos
 * append events to the caller's list, then pulls run time, start delay, tune file and lock-mass
 * state out with regular expressions. Shared patterns run first and the chosen instrument's
 * patterns run last, so a match of the latter overwrites the former.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BasicLib.Util;

namespace Rawfiles
{
    /// <summary>
	/// Represents general information about a scan.
	/// </summary>
	/// <remarks>
	/// This is a union of information that can be gleaned from XML,
	/// <see cref="ScanEventVelos"/>, and <see cref="ScanEventQEx"/>.
	/// </remarks>
	public abstract class ScanEvent
	{
		#region Fields and associated properties

		#region filterLine
		public virtual string FilterLine { get; set; }
		#endregion

		#region defaultChargeState
        public virtual int DefaultChargeState { get; set; }
		#endregion

		#region ftFirstMass
        public virtual double FtFirstMass { get; set; }
		#endregion

		#region normalizedCollisionEnergy
        public virtual float NormalizedCollisionEnergy { get; set; }
		#endregion

		#region scanTypeString
        public virtual string ScanType { get; set; }
		#endregion

		#region analyzer
        public virtual string Analyzer { get; set; }
		#endregion

		#region res
        public virtual float Res { get; set; }
		#endregion

		#region topN
        public virtual int TopN { get; set; }
		#endregion

		#region msx
        public virtual int MSX { get; set; }
		#endregion

		#region target
        public virtual int Target { get; set; }
		#endregion

		#region massRange
        public virtual string MassRange { get; set; }
		#endregion

		#region minSignalRequired
        /// <summary>
        /// Stored here; ScanEventQEx instead computes it from Target and UnderfillRatio.
        /// </summary>
        public virtual double MinSignalRequired { get; set; }
		#endregion

		#region scanEventNumber
        /// <summary>
        /// ScanEventQEx sets this to the list count plus one, a 1-based position in the event list.
        /// </summary>
        public virtual int ScanEventNumber { get; set; }
		#endregion

		#region isolationWidth
        public virtual double IsolationWidth { get; set; }
		#endregion

		#region info
        public virtual string Info { get; set; }
		#endregion

		#region activationType
        public virtual string ActivationType { get; set; }
		#endregion

        public virtual float MaxFilltime { get; set; }

        public virtual float IntensityThreshold { get; set; }

        public virtual float UnderfillRatio { get; set; }

		#endregion

        /// <summary>
        /// Source name passed to Logger for the warnings Parse writes.
        /// </summary>
        private const string classname = "ScanEvent";

        /// <summary>
		/// Parses the Method info from an ICompoundFile method.
		/// </summary>
        /// <param name="method">The method.</param>
		/// <param name="scanEvents">The scan events.</param>
		/// <param name="instrument">The instrument.</param>
		/// <param name="msRunTime">The ms run time.</param>
		/// <param name="startDelay">The start delay.</param>
		/// <param name="tuneMethod">The tune method.</param>
		/// <param name="lockMasses">if set to <c>true</c> [lock masses].</param>
		/// <param name="scanEventInfo">The scan event info.</param>
		public static void Parse(String method, IList<ScanEvent> scanEvents, out string instrument,
            out double msRunTime, out double startDelay, out string tuneMethod, out bool lockMasses,
            out string scanEventInfo)
        {
            // NaN marks a run time or start delay that no pattern supplied; each out value keeps
            // its default unless a later match replaces it.
            msRunTime = double.NaN;
            startDelay = double.NaN;
            tuneMethod = null;
            lockMasses = false;
            instrument = null;
            string msRunTimePattern, tuneMethodPattern;
                    // Contains is ordinal and case-sensitive, and the branches are tried in order,
                    // so text holding both "Q Exactive" and "?xml" goes to the Q Exactive parser.
                    if (method.Contains("Q Exactive"))
                    {
                        instrument = "Q Exactive";
                        msRunTimePattern = @"Method duration[\s]*([0-9\.]+)";
                        tuneMethodPattern = @"Base Tunefile (.+)";
                        // ScanEventQEx.Parse does not read its title argument; it finds its
                        // sections by fixed headings.
                        ScanEventQEx.Parse(method, "Event", scanEvents, out scanEventInfo);
                    }
                    else if (method.Contains("?xml"))
                    {
                        instrument = "?xml";
                        msRunTimePattern = @"<Length .*>([0-9\.]+)</Length>";
                        tuneMethodPattern = @"<InitialTuneFile>(.+)</InitialTuneFile>";
                        ScanEventXml.Parse(method, null, scanEvents, out scanEventInfo);
                    }
                    else
                    {
                        // "LTQ VELOS" and "LTQ Orbitrap XL" are tested before the bare "LTQ",
                        // which would match them too. "LTQ XL" and plain "LTQ" both map to "LTQ
                        // Orbitrap XL", and text with none of these leaves instrument null but is
                        // still parsed as Velos text.
                        if (method.Contains("LTQ VELOS"))
                        {
                            instrument = "LTQ VELOS";
                        }
                        else if (method.Contains("LTQ Orbitrap XL"))
                        {
                            instrument = "LTQ Orbitrap XL";
                        }
                        else if (method.Contains("LTQ XL"))
                        {
                            instrument = "LTQ Orbitrap XL";
                        }
                        else if (method.Contains("LTQ"))
                        {
                            instrument = "LTQ Orbitrap XL";
                        }
                        // Example: "MS Run Time (min): 120.00" captures "120.00", giving 120.
                        msRunTimePattern = @"MS Run Time \(min\): ([0-9\.]+)";
                        tuneMethodPattern = @"Tune Method: (.*)";
                        ScanEventVelos.Parse(method, "Scan Event Details:", scanEvents, out scanEventInfo);
                    }
            // Shared patterns apply to every instrument, and only the first match in the text is
            // read; for example "Acquisition time 90.5 min" captures "90.5".
            var regex = new Regex("Acquisition time[\\s]*([0-9\\.]+)[\\smin]*");
            if (regex.IsMatch(method))
            {
                // If the captured text does not parse, TryParse writes 0, not NaN, into msRunTime.
                double.TryParse(regex.Match(method).Groups[1].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out msRunTime);
            }
            regex = new Regex("Start delay[\\s]*([0-9\\.]+)[\\smin]*");
            if (regex.IsMatch(method))
            {
                double.TryParse(regex.Match(method).Groups[1].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out startDelay);
            }
            // The dot does not match a newline but does match the carriage return before it, which
            // Trim then removes.
            regex = new Regex("Tune file[\\s]*(.*)");
            if (regex.IsMatch(method))
            {
                tuneMethod = regex.Match(method).Groups[1].Value.Trim();
            }
            regex = new Regex("Lock masses[\\s]*(On|Off)");
            if (regex.IsMatch(method))
            {
                // The pattern only admits On or Off, so this is true exactly for On; without a
                // match the value stays false.
                lockMasses = regex.Match(method).Groups[1].Value.Trim() != "Off";
            }

            // Applied after the shared patterns, so for Q Exactive text holding both "Acquisition
            // time 90" and "Method duration 100" the result is 100.
            var regex1 = new Regex(msRunTimePattern);
            if (regex1.IsMatch(method))
            {
                double.TryParse(regex1.Match(method).Groups[1].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out msRunTime);
            }
            else
            {
                // Only a warning: msRunTime keeps whatever the shared pattern found, or NaN.
                Logger.Warn(classname, "MS Run Time was not found in the instrument method.");
            }
            regex1 = new Regex(tuneMethodPattern);
            if (regex1.IsMatch(method))
            {
                tuneMethod = regex1.Match(method).Groups[1].Value.Trim();
            }
            else
            {
                // tuneMethod likewise keeps the shared "Tune file" value, or null.
                Logger.Warn(classname, "Tune Method was not found in the instrument method.");
            }
        }


        #region Constructors

		/// <summary>
		/// Prevents a default instance of the <see cref="ScanEvent"/> class from being 
		/// created.  This is an Abstract class.
		/// </summary>
		protected ScanEvent() {}

		#endregion
	}
}
