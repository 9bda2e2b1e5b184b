// Stand-in for MsLib.Annot.ImmoniumPeakAnnotation of the maker's library, which can't be had: the
// immonium ion of one amino acid.
using MsLib.Annot.Ions;
using MsLib.Data;

namespace MsLib.Annot
{
	public class ImmoniumPeakAnnotation : PeakAnnotation
	{
		public ImmoniumPeakAnnotation(ImmoniumIon ion, int charge) : base(ion.Mass, charge)
		{
			Ion = ion;
		}

		public ImmoniumIon Ion { get; }

		public override string GetSequence(string peptideSequence)
		{
			return Ion.AminoAcid.Letter.ToString();
		}

		public override bool ContainsModification(PeptideHit hit)
		{
			return false;
		}

		internal override string Label
		{
			get { return "Im(" + Ion.AminoAcid.Letter + ")"; }
		}
	}
}
