/*
 * Reads Q Exactive method text, laid out as lines ending in CR LF, into two scan events: a full MS
 * event and a data-dependent MS/MS event with HCD activation. Parse first walks line by line from
 * the "Full MS" heading to the "dd-MS² / dd-SIM" heading. It then walks from that heading to a
 * line starting with "Setup". It fills one ScanEventQEx per section from lines that begin with
 * known labels and appends both to the caller's list in that order. MinSignalRequired is not
 * stored but derived from the parsed AGC target and underfill ratio.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Rawfiles
{
    public sealed class ScanEventQEx : ScanEvent
    {
        #region minSignalRequired

        public override double MinSignalRequired
        {
            // Underfill ratio is read only in the MS/MS section, so for the full MS event
            // UnderfillRatio stays 0 and this returns 0.
            get
            {
                // The minimum signal is derived from the AGC target and the underfill ratio. For
                // example, a target of 100000 with a ratio of 1 (percent) gives 1000.
                return Target*UnderfillRatio/100.0;
            }
        }

        #endregion

        #region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ScanEventQEx"/> class.
		/// </summary>
		/// <param name="scanEventNumber">The scan event number.</param>
		public ScanEventQEx(int scanEventNumber)
		{
            // Parse passes the list count plus one, so with an empty list the full MS event gets 1
            // and the MS/MS event 2.
            ScanEventNumber = scanEventNumber;
		}

		#endregion

        #region Methods

		/// <summary>
        /// Parses the specified method.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <param name="title">The title.</param>
        /// <param name="scanEvents">The scan events.</param>
        /// <param name="scanEventInfo">The scan event info.</param>
        public static void Parse(String method, String title, IList<ScanEvent> scanEvents, out string scanEventInfo)
		{
            // This parser never fills scanEventInfo, so callers receive null from it.
            scanEventInfo = null;
		    Regex regex;
            // If the heading is absent, IndexOf gives -1, the first IndexOf or Substring call
            // throws, the loop ends at once, and an event holding only ScanType and ActivationType
            // is still added.
            int posInSection = method.IndexOf("Full MS");
		    ScanEventQEx seQEx = new ScanEventQEx(scanEvents.Count + 1){ScanType = "MS", ActivationType = "Full"};
            while (true)
            {
                string line;
                try
                {
                    // Takes the text up to the next carriage return; once none is left, IndexOf
                    // gives -1, the length turns negative and the caught exception ends the loop,
                    // so a last line with no carriage return is not read.
                    line = method.Substring(posInSection, method.IndexOf('\r', posInSection) - posInSection);
                }
                catch (Exception)
                {
                    break;
                }
                // Adds two to step over the CR LF pair, using the untrimmed length so leading
                // spaces are passed too; a 19-character line at position 100 moves the position to
                // 121.
                posInSection += line.Length + 2;
                line = line.Trim();
                // Stops before the MS/MS heading so its labels do not reach the full MS event.
                if (line.StartsWith("dd-MS² / dd-SIM"))
                {
                    break;
                }
                float value;
                if (line.StartsWith("Resolution"))
                {
                    // float.TryParse here uses the current culture and default styles, which allow
                    // exponents and thousands separators; an unparsable value leaves Res
                    // unchanged.
                    if (float.TryParse(line.Substring(("Resolution").Length + 1).Trim(), out value))
                    {
                        seQEx.Res = value;
                    }
                }
                if (line.StartsWith("AGC target"))
                {
                    // "AGC target" and "Resolution" are both ten characters, so this offset of 11
                    // skips the label and one separator. Example: "AGC target 3e6" gives 3000000,
                    // and the cast drops any fraction.
                    if (float.TryParse(line.Substring(("Resolution").Length + 1).Trim(), out value))
                    {
                        seQEx.Target = (int)value;
                    }
                }
                if (line.StartsWith("Scan range"))
                {
                    regex = new Regex(@"([\d]+) to ([\d]+) m/z");
                    // Keeps the whole matched text, such as "300 to 1650 m/z", not the separate
                    // numbers; with no match it stores an empty string.
                    seQEx.MassRange = regex.Match(line).Value;
                }
                if (line.StartsWith("Maximum IT"))
                {
                    regex = new Regex(@"([\d]+) ms");
                    // Only whole digits before " ms" are captured, so "Maximum IT 50 ms" gives 50;
                    // with no match the empty group fails to parse and MaxFilltime is left as it
                    // was.
                    if (float.TryParse(regex.Match(line).Groups[1].Value, out value))
                    {
                        seQEx.MaxFilltime = value;
                    }
                }
            }
            scanEvents.Add(seQEx);
            posInSection = method.IndexOf("dd-MS² / dd-SIM");
            // A fresh event, so MS/MS settings start from defaults rather than from the full MS
            // values.
            seQEx = new ScanEventQEx(scanEvents.Count + 1){ScanType = "MS/MS", ActivationType = "HCD"};
            while (true)
            {
                string line;
                try
                {
                    line = method.Substring(posInSection, method.IndexOf('\r', posInSection) - posInSection);
                }
                catch (Exception)
                {
                    break;
                }
                posInSection += line.Length + 2;
                line = line.Trim();
                // The section ends at the "Setup" heading; each line is tested against every label
                // below, and at most one matches because no label is a prefix of another.
                if (line.StartsWith("Setup"))
                {
                    break;
                }
                if (line.StartsWith("Resolution"))
                {
                    float value;
                    if (float.TryParse(line.Substring(("Resolution").Length + 1).Trim(), out value))
                    {
                        seQEx.Res = value;
                    }
                }
                if (line.StartsWith("AGC target"))
                {
                    float value;
                    if (float.TryParse(line.Substring(("Resolution").Length + 1).Trim(), out value))
                    {
                        seQEx.Target = (int)value;
                    }
                }
                if (line.StartsWith("TopN"))
                {
                    int value;
                    if (int.TryParse(line.Substring(("TopN").Length + 1).Trim(), out value))
                    {
                        seQEx.TopN = value;
                    }
                }
                if (line.StartsWith("MSX count"))
                {
                    int value;
                    if (int.TryParse(line.Substring(("MSX count").Length + 1).Trim(), out value))
                    {
                        seQEx.MSX = value;
                    }
                }
                if (line.StartsWith("Isolation window"))
                {
                    regex = new Regex(@"([\d\.]+) m/z");
                    double value;
                    if (double.TryParse(regex.Match(line).Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        // Read with the invariant culture and rounded to one decimal place, so
                        // "Isolation window 1.64 m/z" gives 1.6.
                        seQEx.IsolationWidth = Math.Round(value, 1);
                    }
                }
                if (line.StartsWith("Fixed first mass"))
                {
                    double value;
                    if (double.TryParse(line.Substring(("Fixed first mass").Length + 1).Trim(), out value))
                    {
                        seQEx.FtFirstMass = value;
                    }
                }
                if (line.StartsWith("NCE"))
                {
                    float value;
                    if (float.TryParse(line.Substring(("NCE").Length + 1).Trim(), out value))
                    {
                        seQEx.NormalizedCollisionEnergy = value;
                    }
                }
                if (line.StartsWith("Maximum IT"))
                {
                    regex = new Regex(@"([\d]+) ms");
                    float value;
                    if (float.TryParse(regex.Match(line).Groups[1].Value, out value))
                    {
                        seQEx.MaxFilltime = value;
                    }
                }
                if (line.StartsWith("Underfill ratio"))
                {
                    // Example: "Underfill ratio 1.0 %" gives 1, which with Target feeds
                    // MinSignalRequired.
                    regex = new Regex(@"([\d\.]+) %");
                    float value;
                    if (float.TryParse(regex.Match(line).Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        seQEx.UnderfillRatio = value;
                    }
                }
                if (line.StartsWith("Intensity threshold"))
                {
                    float value;
                    if (float.TryParse(line.Substring(("Intensity threshold").Length + 1).Trim(), out value))
                    {
                        seQEx.IntensityThreshold = value;
                    }
                }
                if (line.StartsWith("Default charge state"))
                {
                    int value;
                    if (int.TryParse(line.Substring(("Default charge state").Length + 1).Trim(), out value))
                    {
                        seQEx.DefaultChargeState = value;
                    }
                }
            }
            // Added even when the MS/MS section was missing, so a call that completes adds two
            // events.
            scanEvents.Add(seQEx);
		}

		#endregion
    }
}
