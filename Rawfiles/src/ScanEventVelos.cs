/*
 * Parses the plain-text scan-event listing of an instrument method into ScanEventVelos objects.
 * Parse walks the text line by line, starting at the title. A line with a number and a colon opens
 * a new event, and the rest of that line is assigned to FilterLine. That setter at once runs
 * ParseFilterLine, which derives the analyzer, scan type, resolution, mass range and AGC target.
 * The keyed lines that follow fill in the other settings of the current event, until a blank line
 * ends the listing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Utils.Util;

namespace Rawfiles {
    public sealed class ScanEventVelos : ScanEvent {
        private string filterLine;

        internal ScanEventVelos() { }

        public override string FilterLine {
            get { return filterLine; }
            // Each assignment re-derives the dependent properties from the new text; a null or
            // empty value leaves them unchanged.
            set { filterLine = value; ParseFilterLine(); }
        }

        public string Cv { get; set; }

        /// <summary>
        /// Appends the parsed events to scanEvents. scanEventInfo returns the last "Scan Event N
        /// repeated for top M peaks." sentence seen, or null if there was none. The title must
        /// occur in method, and every line that is read must end in '\r'.
        /// </summary>
        public static void Parse(string method, string title, IList<ScanEvent> scanEvents, out string scanEventInfo) {
            scanEventInfo = null;
            var position = method.IndexOf(title);
            ScanEventVelos scanEventNew = new ScanEventVelos();
            string line = null;
            while (true) {
                // On the first pass line is still null, so the line at the title is read in place.
                // Later passes skip the current line plus two characters, a CR LF pair, before
                // reading the next line.
                if (line != null) {
                    line = method.Substring(position, method.IndexOf('\r', position) - position);
                    position += line.Length + 2;
                }
                // An empty line, meaning two line breaks in a row, ends the listing.
                if ((line = method.Substring(position, method.IndexOf('\r', position) - position)).Length == 0) {
                    break;
                }
                line = line.Trim();
                var reg = new Regex(@"([\d]+):(.*)");
                int num;
                if (reg.IsMatch(line)) {
                    // A header line closes the current event only if that event already has a
                    // number. The first header therefore fills the initial object instead of
                    // adding an empty one.
                    if (scanEventNew.ScanEventNumber != 0) {
                        scanEvents.Add(scanEventNew);
                        scanEventNew = new ScanEventVelos();
                    }
                    if (int.TryParse(reg.Match(line).Groups[1].Value.Trim(), out num)) {
                        scanEventNew.ScanEventNumber = num;
                    }
                    scanEventNew.FilterLine = reg.Match(line).Groups[2].Value.Trim();
                } else {
                    if (line.StartsWith("CV =")) {
                        // Substring skips the prefix and the one character after it, so "CV = -45"
                        // yields "-45".
                        scanEventNew.Cv = line.Substring("CV =".Length + 1).Trim();
                    } else if (line.StartsWith("Activation Type:")) {
                        scanEventNew.ActivationType = line.Substring("Activation Type:".Length + 1).Trim();
                    } else if (line.StartsWith("Default Charge State:")) {
                        if (int.TryParse(line.Substring("Default Charge State:".Length + 1).Trim(), out num)) {
                            scanEventNew.DefaultChargeState = num;
                        }
                    } else {
                        double d;
                        if (line.StartsWith("Min. Signal Required:")) {
                            if (double.TryParse(line.Substring("Min. Signal Required:".Length + 1).Trim(), out d)) {
                                scanEventNew.MinSignalRequired = d;
                            }
                        } else if (line.StartsWith("FT first mass value:")) {
                            if (double.TryParse(line.Substring("FT first mass value:".Length + 1).Trim(), out d)) {
                                scanEventNew.FtFirstMass = d;
                            }
                        } else if (line.StartsWith("Isolation Width:")) {
                            if (double.TryParse(line.Substring("Isolation Width:".Length + 1).Trim(), out d)) {
                                scanEventNew.IsolationWidth = d;
                            }
                        } else if (line.StartsWith("Normalized Coll. Energy:")) {
                            float f;
                            if (float.TryParse(line.Substring("Normalized Coll. Energy:".Length + 1).Trim(), out f)) {
                                scanEventNew.NormalizedCollisionEnergy = f;
                            }
                        }
                    }
                    // This check runs on every non-header line, including the keyed ones. Group 2
                    // is the peak count, so "Scan Event 2 repeated for top 10 peaks." sets TopN to
                    // 10 on the current event.
                    reg = new Regex("Scan Event ([\\d]+) repeated for top ([\\d]+) peaks.");
                    if (reg.IsMatch(line)) {
                        scanEventInfo = reg.Match(line).Value.Trim();
                        if (int.TryParse(reg.Match(line).Groups[2].Value.Trim(), out num)) {
                            scanEventNew.TopN = num;
                        }
                    }
                }
            }
            // The event being filled when the blank line is reached is added even if no header
            // gave it a number.
            scanEvents.Add(scanEventNew);

        }

        /// <summary>
        /// Fields not found in the text keep their previous values, except Analyzer and ScanType,
        /// which are always reassigned.
        /// </summary>
        private void ParseFilterLine() {
            if (string.IsNullOrEmpty(FilterLine)) {
                return;
            }
            if (FilterLine.StartsWith("ITMS")) {
                Analyzer = "Itms";
            } else if (FilterLine.StartsWith("FTMS")) {
                Analyzer = "Ftms";
            } else {
                Analyzer = "Unknown";
            }
            // Order matters: a line containing both MS/MS and SIM is classed as MS/MS. Only the
            // fallback MS case sets ActivationType to Full.
            if (FilterLine.Contains("MS/MS")) {
                ScanType = "MS/MS";
            } else if (FilterLine.Contains("SIM")) {
                ScanType = "SIM";
            } else if (FilterLine.Contains("MS3")) {
                ScanType = "MS3";
            } else {
                ScanType = "MS";
                ActivationType = "Full";
            }
            // The bracketed part is a character set, so any run of r, e, s, | or R before '='
            // matches, which covers both "r=" and "res=".
            var reg = new Regex("[res|R]+=([0-9\\.\\,]+)");
            if (reg.IsMatch(FilterLine)) {
                Res = StringUtil.ToSingle(reg.Match(FilterLine).Groups[1].Value);
            }
            reg = new Regex("([2nd|3rd|4th|5th|6th|7th|8th|9th|10th|11th|12th]*) [M|m]ost intense ion from \\([0-9]\\)");
            if (reg.IsMatch(FilterLine)) {
                Info = reg.Match(FilterLine).Value;
            }
            reg = new Regex(@"\[([\d\.]+ - [\d\.]+)\]");
            if (reg.IsMatch(FilterLine)) {
                MassRange = reg.Match(FilterLine).Groups[1].Value.Trim();
            }
            // This check comes after the bracket form, so an o(...) range overrides a [...] range
            // when both appear.
            reg = new Regex(@"o\(([\d\.\s]+-[\d\.\s]+)\)");
            if (reg.IsMatch(FilterLine)) {
                MassRange = reg.Match(FilterLine).Groups[1].Value.Trim();
            }
            reg = new Regex(@"AGC=([0-9\.\,]+)");
            if (reg.IsMatch(FilterLine)) {
                Target = Int32.Parse(reg.Match(FilterLine).Groups[1].Value.Trim());
            }
        }
    }
}
