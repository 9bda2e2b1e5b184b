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
	}
}
