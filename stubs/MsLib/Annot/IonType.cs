// Stand-in for MsLib.Annot.IonType of the maker's library, which can't be had: the kinds of
// fragment series (a, b, c from the N-terminus; x, y, z from the C-terminus) and the precursor, and
// the computation of their singly charged ions for a peptide.
using MsLib.Annot.Ions;
using MsLib.Data;
using MsLib.Mol;

namespace MsLib.Annot
{
	public class IonType
	{
		private static readonly double massCO = MolUtil.CalcMonoMass("CO");
		private static readonly double massNH3 = MolUtil.CalcMonoMass("NH3");

		public static readonly IonType A = new IonType("a", true, false, -massCO);
		public static readonly IonType B = new IonType("b", true, false, 0);
		public static readonly IonType C = new IonType("c", true, false, massNH3);
		public static readonly IonType X = new IonType("x", false, true, MolUtil.MassWater + massCO - 2 * MolUtil.MassH);
		public static readonly IonType Y = new IonType("y", false, true, MolUtil.MassWater);
		public static readonly IonType Z = new IonType("z", false, true, MolUtil.MassWater - massNH3 + MolUtil.MassH);
		public static readonly IonType Parent = new ParentIon();

		/// <param name="offset">The neutral mass of an ion beyond the residues it holds.</param>
		protected IonType(string name, bool nTerminal, bool cTerminal, double offset)
		{
			Name = name;
			IsNTerminal = nTerminal;
			IsCTerminal = cTerminal;
			Offset = offset;
		}

		public string Name { get; }
		public bool IsNTerminal { get; }
		public bool IsCTerminal { get; }
		protected double Offset { get; }

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// The singly charged ions of the series of the peptide: pa[i] holds the ion of i residues,
		/// pa[0] stays null. With loss, each of them that holds S, T, E or D has lost water from the
		/// first of those instead, and the others are null.
		/// </summary>
		public static void GetSeries(IonType iontype, string sequence, PeptideModificationState fixMods,
			PeptideModificationState varMods, bool loss, out PeakAnnotation[] pa)
		{
			pa = iontype.GetIons(sequence, fixMods, varMods);
			for (int i = 0; loss && i < pa.Length; i++)
			{
				if (pa[i] == null) continue;
				string s = pa[i].GetSequence(sequence);
				int p = s.IndexOfAny(new[] {'S', 'T', 'E', 'D'});
				pa[i] = p < 0 ? null : new LossPeakAnnotation(pa[i], new NeutralLossLib("H2O", s[p].ToString()));
			}
		}

		protected virtual PeakAnnotation[] GetIons(string sequence, PeptideModificationState fixMods, PeptideModificationState varMods)
		{
			PeakAnnotation[] pa = new PeakAnnotation[sequence.Length];
			for (int i = 1; i < sequence.Length; i++)
			{
				int start = IsNTerminal ? 0 : sequence.Length - i;
				pa[i] = new MsmsPeakAnnotation(this, i, ResidueMass(sequence, start, start + i, fixMods, varMods) + Offset, 1);
			}
			return pa;
		}

		/// <summary>
		/// The residues from start up to, but not including, end with their modifications, and the
		/// modification of each terminus that the range reaches.
		/// </summary>
		protected static double ResidueMass(string sequence, int start, int end, PeptideModificationState fixMods,
			PeptideModificationState varMods)
		{
			double mass = 0;
			for (int i = start; i < end; i++)
			{
				mass += AminoAcid.AaMonoMasses[sequence[i]];
			}
			foreach (PeptideModificationState mods in new[] {fixMods, varMods})
			{
				for (int i = start; i < end; i++)
				{
					mass += DeltaMass(mods.GetModificationAt(i));
				}
				if (start == 0) mass += DeltaMass(mods.NTermModification);
				if (end == sequence.Length) mass += DeltaMass(mods.CTermModification);
			}
			return mass;
		}

		private static double DeltaMass(ushort modification)
		{
			return modification == ushort.MaxValue ? 0 : Tables.ModificationList[modification].DeltaMass;
		}
	}
}
