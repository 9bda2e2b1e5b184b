// Stand-in for MsLib.Data.LabelModification of the maker's library, which can't be had: a stable
// isotope label of an amino acid ("Arg10" is arginine with six 13C and four 15N), one of the
// labels of Tables, with the residue it sits on.
using MsLib.Mol;

namespace MsLib.Data
{
	public class LabelModification
	{
		private readonly Modification modification;

		private LabelModification(Modification modification)
		{
			this.modification = modification;
		}

		public string Name
		{
			get { return modification.Name; }
		}

		public char Aa
		{
			get { return modification.Sites[0].Aa; }
		}

		/// <summary>
		/// The label of this name, or null where none is known.
		/// </summary>
		public static LabelModification GetLabelByName(string name)
		{
			Modification m;
			return Tables.LabelModifications.TryGetValue(name, out m) ? new LabelModification(m) : null;
		}

		/// <summary>
		/// The amino acid that the label of this name sits on.
		/// </summary>
		public static AminoAcid GetAminoAcidFromLabel(string label)
		{
			return AminoAcid.FromLetter(GetLabelByName(label).Aa);
		}
	}
}
