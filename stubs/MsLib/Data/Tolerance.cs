// Stand-in for MsLib.Data.Tolerance of the maker's library, which can't be had: how far a measured
// mass may lie from a computed one, in ppm of the measured mass or in Dalton.
using System;
using MsLib.Enums;

namespace MsLib.Data
{
	public class Tolerance
	{
		/// <summary>A tolerance of 0 ppm, for reading one from a parameter file.</summary>
		public Tolerance() : this(0, Unit.Ppm)
		{
		}

		public Tolerance(double value, Unit unit)
		{
			Value = value;
			Unit = unit;
		}

		/// <summary>
		/// The unit given by name: "ppm" (in any case) or else Dalton.
		/// </summary>
		public Tolerance(double value, string unit) : this(value, string.Equals(unit, "ppm", StringComparison.OrdinalIgnoreCase) ? Unit.Ppm : Unit.Da)
		{
		}

		/// <summary>
		/// A tolerance in ppm.
		/// </summary>
		public Tolerance(double value) : this(value, Unit.Ppm)
		{
		}

		public double Value { get; set; }
		public Unit Unit { get; set; }

		/// <summary>
		/// The largest deviation allowed from the given mass in Dalton.
		/// </summary>
		public double Delta(double mass)
		{
			return Unit == Unit.Ppm ? Value * 1e-6 * mass : Value;
		}

		/// <summary>
		/// Whether the computed value lies within the tolerance of the measured one.
		/// </summary>
		public bool Matches(double computed, double measured)
		{
			double bound = Unit == Unit.Ppm ? Value * 1e-6 * measured : Value;
			return Math.Abs(computed - measured) <= bound;
		}
	}
}
