// Stand-in for MsLib.Annot.DiagnosticPeakAnnotation (maker's library, not available): a peak
// explained by the marker ion of a modification on a residue.
using MsLib.Data;
using MsLib.Mol;

namespace MsLib.Annot
{
	public class DiagnosticPeakAnnotation : PeakAnnotation
	{
		public DiagnosticPeakAnnotation(ushort modInd, char aa, double mass, int charge) : base(mass, charge)
		{
			ModInd = modInd;
			Aa = aa;
		}

		/// <summary>
		/// The modification, as its index in Tables.ModificationList.
		/// </summary>
		public ushort ModInd { get; }

		public char Aa { get; }

		public override string GetSequence(string peptideSequence)
		{
			return Aa.ToString();
		}

		public override bool ContainsModification(PeptideHit hit)
		{
			return true;
		}

		internal override string Label
		{
			get { return Tables.ModificationList[ModInd].Name + "-" + Aa; }
		}
	}
}
