/*
 * Parses the text of a liquid-chromatography method into numbers. The constructor looks up each
 * named section ("Gradient:", "Sample pickup:", "Sample loading:", "Pre-column equilibration:",
 * "Analytical column equilibration:") and reads the lines below it until an empty line. Each
 * lookup starts from the beginning of the text, so the sections may come in any order. An absent
 * section leaves its fields at 0, or leaves the gradient arrays at null. Values are read with
 * double.TryParse under the current culture, so a value that cannot be parsed becomes 0.
 */
using System;
using System.Collections.Generic;

namespace Rawfiles {
	public class ChromatographyMethod {
		public readonly string method;

		/// <summary>
		/// Sample pickup values, read from the "Volume" and "Flow" lines of that section, using the
		/// text after the first ':'.
		/// </summary>
		public readonly double samplePickupVolume;
		public readonly double samplePickupFlow;

		/// <summary>
		/// Sample loading values, read from the "Volume", "Flow" and "Max. pressure" lines of that
		/// section.
		/// </summary>
		public readonly double sampleLoadingVolume;
		public readonly double sampleLoadingFlow;
		public readonly double sampleLoadingMaxPressure;

		public readonly double preColumnEquilibrationVolume;
		public readonly double preColumnEquilibrationFlow;
		public readonly double preColumnEquilibrationMaxPressure;

		public readonly double analyticalColumnEquilibrationVolume;
		public readonly double analyticalColumnEquilibrationFlow;
		public readonly double analyticalColumnEquilibrationMaxPressure;

		/// <summary>
		/// Parallel arrays with one entry per gradient row: start time, duration, flow and mixture
		/// B. They stay null when the text has no "Gradient:" header.
		/// </summary>
		public readonly double[] gradientTime;
		public readonly double[] gradientDuration;
		public readonly double[] gradientFlow;
		public readonly double[] gradientMixtureB;

		public ChromatographyMethod(string method) {
			this.method = method;
			int pos = method.IndexOf("Gradient:");
			// Skips the header and one more character, taken as its line break, so pos lands on
			// the first line of the block. A missing header keeps pos at -1, so the loop is
			// skipped.
			pos += pos == -1 ? 0 : "Gradient:".Length+1;
			List<string> gradients = new List<string>();
			string s;
			while (pos != -1) {
				// Each line runs from pos up to the next '\n', so every line read here must be
				// followed by a '\n' in the text.
				s = this.method.Substring(pos, this.method.IndexOf('\n', pos) - pos);
				// An empty line ends the gradient block. The first collected line is a column
				// header, so row j comes from gradients[j + 1], giving Count - 1 rows (or none).
				if (s == "") {
					gradientTime = new double[Math.Max(0, gradients.Count - 1)];
					gradientDuration = new double[Math.Max(0, gradients.Count - 1)];
					gradientFlow = new double[Math.Max(0, gradients.Count - 1)];
					gradientMixtureB = new double[Math.Max(0, gradients.Count - 1)];
					for (int j = 0; j < gradients.Count - 1; j++) {
						// Each row needs at least four space-separated tokens. For example, "10:00
						// 2:00 0.3 35" gives time 10 and duration 2 (the part before each ':'),
						// then flow 0.3 and B 35.
						string[] sa = gradients[j + 1].Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
						double.TryParse(sa[0].Substring(0, sa[0].IndexOf(':')).Trim(), out gradientTime[j]);
						double.TryParse(sa[1].Substring(0, sa[1].IndexOf(':')).Trim(), out gradientDuration[j]);
						double.TryParse(sa[2].Trim(), out gradientFlow[j]);
						double.TryParse(sa[3].Trim(), out gradientMixtureB[j]);
					}
					break;
				}
				// Advances past the raw line and its '\n' before trimming, so leading spaces are
				// counted in the step.
				pos += s.Length + 1;
				gradients.Add(s.Trim());
			}
			pos = method.IndexOf("Sample pickup:");
			pos += pos == -1 ? 0 : "Sample pickup:".Length+1;
			while (pos != -1) {
				s = this.method.Substring(pos, this.method.IndexOf('\n', pos) - pos);
				if (s == "") break;
				pos+=s.Length+1;
				s = s.Trim();
				// Lines are matched by prefix after trimming, and lines with other prefixes are
				// ignored.
				if (s.StartsWith("Volume")) {
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out samplePickupVolume);
				} else if (s.StartsWith("Flow")) {
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out samplePickupFlow);
				}
			}
			pos = method.IndexOf("Sample loading:");
			pos += pos == -1 ? 0 : "Sample loading:".Length+1;
			while (pos != -1) {
				s = this.method.Substring(pos, this.method.IndexOf('\n', pos) - pos);
				if (s == "") break;
				pos += s.Length + 1;
				s = s.Trim();
				if (s.StartsWith("Volume")) {
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out sampleLoadingVolume);
				} else if (s.StartsWith("Flow")) {
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out sampleLoadingFlow);
				} else if (s.StartsWith("Max. pressure")) {
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out sampleLoadingMaxPressure);
				}
			}
			pos = method.IndexOf("Pre-column equilibration:");
			pos += pos == -1 ? 0 : "Pre-column equilibration:".Length+1;
			while (pos != -1) {
				s = this.method.Substring(pos, this.method.IndexOf('\n', pos) - pos);
				if (s == "") break;
				pos += s.Length + 1;
				s = s.Trim();
				if (s.StartsWith("Volume")) {
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out preColumnEquilibrationVolume);
				} else if (s.StartsWith("Flow")) {
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out preColumnEquilibrationFlow);
				} else if (s.StartsWith("Max. pressure")) {
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out preColumnEquilibrationMaxPressure);
				}
			}
			pos = method.IndexOf("Analytical column equilibration:");
			pos += pos == -1 ? 0 : "Analytical column equilibration:".Length+1;
			while (pos != -1) {
				s = this.method.Substring(pos, this.method.IndexOf('\n', pos) - pos);
				// This is the last section, so returning here ends the constructor.
				if (s == "") return;
				pos += s.Length + 1;
				s = s.Trim();
				if (s.StartsWith("Volume")) {
					analyticalColumnEquilibrationVolume = Double.NaN;
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out analyticalColumnEquilibrationVolume);
				} else if (s.StartsWith("Flow")) {
					analyticalColumnEquilibrationFlow = Double.NaN;
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out analyticalColumnEquilibrationFlow);
				} else if (s.StartsWith("Max. pressure")) {
					analyticalColumnEquilibrationMaxPressure = Double.NaN;
					double.TryParse(s.Substring(s.IndexOf(':') + 1).Trim(), out analyticalColumnEquilibrationMaxPressure);
				}
			}
		}
	}
}
