// Stand-in for MsLib.Annot.SideChainPeakAnnotation of the maker's library, which can't be had: an
// ion of the side chain of an amino acid, cut from its backbone.
using MsLib.Data;

namespace MsLib.Annot
{
	public class SideChainPeakAnnotation : PeakAnnotation
	{
		public SideChainPeakAnnotation(SideChain sideChain, int charge) : base(sideChain.Mass, charge)
		{
			SideChain = sideChain;
		}

		public SideChain SideChain { get; }

		/// <summary>
		/// A side chain holds no whole residue.
		/// </summary>
		public override string GetSequence(string peptideSequence)
		{
			return null;
		}

		public override bool ContainsModification(PeptideHit hit)
		{
			return false;
		}

		internal override string Label
		{
			get { return "Sc(" + SideChain.Formula + ")"; }
		}
	}
}
