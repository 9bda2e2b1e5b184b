// Stand-in for MsLib.Fragment.FragmentSpectrumSettings of the maker's library, which can't be had:
// how the peaks of fragment spectra are matched.
using System;
using MsLib.Data;
using MsLib.Enums;

namespace MsLib.Fragment
{
	public class FragmentSpectrumSettings : ICloneable
	{
		/// <summary>
		/// How far a peak may lie from a computed fragment m/z.
		/// </summary>
		public Tolerance Tolerance { get; set; }

		public FragmentSpectrumSettings(string name, int topx, double tolerance, bool inPpm, bool deisotope,
			bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses)
		{
			Name = name;
			Topx = topx;
			Tolerance = new Tolerance(tolerance, inPpm ? MsLib.Enums.Unit.Ppm : MsLib.Enums.Unit.Da);
			Deisotope = deisotope;
			HigherCharges = higherCharges;
			IncludeWater = includeWater;
			IncludeAmmonia = includeAmmonia;
			DependentLosses = dependentLosses;
		}

		/// <summary>
		/// The name of the mass analyzer the settings are for.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// How many of the most intense peaks are kept per 100 Da.
		/// </summary>
		public int Topx { get; set; }
		public bool Deisotope { get; set; }
		public bool HigherCharges { get; set; }
		public bool IncludeWater { get; set; }
		public bool IncludeAmmonia { get; set; }
		public bool DependentLosses { get; set; }

		public bool InPpm
		{
			get { return Tolerance.Unit == MsLib.Enums.Unit.Ppm; }
		}

		/// <summary>
		/// The unit of the tolerance as the scorers take it: "ppm" or "Da".
		/// </summary>
		public string Unit
		{
			get { return InPpm ? "ppm" : "Da"; }
		}

		/// <summary>
		/// A copy with its own tolerance.
		/// </summary>
		public object Clone()
		{
			var clone = (FragmentSpectrumSettings) MemberwiseClone();
			clone.Tolerance = new Tolerance(Tolerance.Value, Tolerance.Unit);
			return clone;
		}

		/// <summary>
		/// With higherResolution the match must lie within half the tolerance.
		/// </summary>
		public bool MassMatch(double m1, double m2, bool higherResolution)
		{
			if (!higherResolution) return MassMatch(m1, m2);
			return new Tolerance(Tolerance.Value / 2, Tolerance.Unit).Matches(m1, m2);
		}

		public bool MassMatch(double measured, double computed)
		{
			return Tolerance.Matches(measured, computed);
		}
	}
}
