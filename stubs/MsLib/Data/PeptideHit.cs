// Stand-in for MsLib.Data.PeptideHit of the maker's library, which can't be had: a peptide matched
// to a spectrum, with its charge and its fixed and variable modifications.
using System;

namespace MsLib.Data
{
	public class PeptideHit
	{
		public PeptideHit(string sequence, int charge)
		{
			Sequence = sequence;
			Charge = charge;
		}

		public string Sequence { get; set; }
		public int Charge { get; set; }
		public PeptideModificationState FixMods { get; set; }
		public PeptideModificationState VarMods { get; set; }

		/// <summary>
		/// How long the expert annotation of the hit took.
		/// </summary>
		public TimeSpan ExpertTime { get; set; }

		/// <summary>
		/// Two hits are equal where sequence, charge and both modification states are, so that
		/// fragment masses computed for one serve the other.
		/// </summary>
		public override bool Equals(object obj)
		{
			PeptideHit other = obj as PeptideHit;
			return other != null && other.Sequence == Sequence && other.Charge == Charge &&
			       Equals(other.FixMods?.ToString(), FixMods?.ToString()) && Equals(other.VarMods?.ToString(), VarMods?.ToString());
		}

		public override int GetHashCode()
		{
			return (Sequence + "|" + Charge + "|" + FixMods + "|" + VarMods).GetHashCode();
		}
	}
}
