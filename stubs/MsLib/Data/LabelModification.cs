// Stand-in for MsLib.Data.LabelModification of the maker's library, which can't be had: the stable
// isotope labels of amino acids ("Arg10" is arginine with six 13C and four 15N), by name, with
// the residue they label and the mass they add.
using System;
using MsLib.Mol;

namespace MsLib.Data
{
	public class LabelModification
	{
		private const double c13 = 1.0033548378;
		private const double n15 = 0.9970348934;
		private const double h2 = 1.0062767603;

		private static readonly LabelModification[] labels =
		{
			new LabelModification("Arg6", 'R', 6 * c13), new LabelModification("Arg10", 'R', 6 * c13 + 4 * n15),
			new LabelModification("Lys4", 'K', 4 * h2), new LabelModification("Lys6", 'K', 6 * c13),
			new LabelModification("Lys8", 'K', 6 * c13 + 2 * n15)
		};

		private LabelModification(string name, char aa, double deltaMass)
		{
			Name = name;
			Aa = aa;
			DeltaMass = deltaMass;
		}

		public string Name { get; }
		public char Aa { get; }
		public double DeltaMass { get; }

		/// <summary>
		/// The label of this name, or null where none is known.
		/// </summary>
		public static LabelModification GetLabelByName(string name)
		{
			return Array.Find(labels, l => l.Name == name);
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
