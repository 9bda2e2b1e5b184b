// Stand-in for MsLib.Annot.Ions.ParentIon of the maker's library, which can't be had: the precursor
// as an ion type, holding the whole peptide.
using MsLib.Data;
using MsLib.Mol;

namespace MsLib.Annot.Ions
{
	public class ParentIon : IonType
	{
		public ParentIon() : base("Parent", false, false, MolUtil.MassWater)
		{
		}

		/// <summary>
		/// The singly charged precursor, as the only element.
		/// </summary>
		protected override PeakAnnotation[] GetIons(string sequence, PeptideModificationState fixMods, PeptideModificationState varMods)
		{
			return new PeakAnnotation[]
			{
				new MsmsPeakAnnotation(this, sequence.Length, ResidueMass(sequence, 0, sequence.Length, fixMods, varMods) + Offset, 1)
			};
		}
	}
}
