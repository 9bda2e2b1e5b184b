// Stand-in for MsLib.Annot.Ions.ImmoniumIon of the maker's library, which can't be had: the immonium
// ion of an amino acid, its residue less CO.
using MsLib.Mol;

namespace MsLib.Annot.Ions
{
	public class ImmoniumIon
	{
		private ImmoniumIon(AminoAcid aa)
		{
			AminoAcid = aa;
			Mass = aa.MonoIsotopicMass - MolUtil.CalcMonoMass("CO");
		}

		public AminoAcid AminoAcid { get; }

		/// <summary>
		/// The neutral mass; the ion stands one proton above it.
		/// </summary>
		public double Mass { get; }

		/// <summary>
		/// The immonium ion of the amino acid named by its one-letter code, or null for an unknown name.
		/// </summary>
		public static ImmoniumIon FindImmoniumIon(string name)
		{
			AminoAcid aa = name != null && name.Length == 1 ? AminoAcid.FromLetter(name[0]) : null;
			return aa == null ? null : new ImmoniumIon(aa);
		}
	}
}
