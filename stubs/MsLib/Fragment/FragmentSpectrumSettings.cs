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

		/// <summary>Settings without a name, for reading them from a parameter file.</summary>
		public FragmentSpectrumSettings() : this(null, 0, 0, true, false, false, false, false, false)
		{
		}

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

		/// <summary>
		/// How far the measured m/z lies from the computed one (measured minus computed), in ppm
		/// of the measured m/z or in Dalton.
		/// </summary>
		public static double CalcDeviation(MsLib.Enums.Unit unit, double computed, double measured)
		{
			return unit == MsLib.Enums.Unit.Ppm ? (measured - computed) / measured * 1e6 : measured - computed;
		}

		/// <summary>
		/// The size of CalcDeviation.
		/// </summary>
		public static double CalcAbs(MsLib.Enums.Unit unit, double computed, double measured)
		{
			return Math.Abs(CalcDeviation(unit, computed, measured));
		}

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
