// Stand-in for MsLib.Fragment.FragmentSeries of the maker's library, which can't be had: the
// singly charged a, b, c (N-terminal) and x, y, z (C-terminal) fragment ions of a peptide, from the
// summed residue masses of its N- and C-terminal pieces. Element k of a series is the ion of k + 1
// residues.
using MsLib.Annot;
using MsLib.Data;
using MsLib.Mol;

namespace MsLib.Fragment
{
	public static class FragmentSeries
	{
		private static readonly double massCO = MolUtil.CalcMonoMass("CO");
		private static readonly double massNH3 = MolUtil.CalcMonoMass("NH3");

		/// <summary>
		/// Element k: the residues 0 to k with their modifications, and the N-terminal one.
		/// </summary>
		public static double[] GetNtermMasses(string sequence, PeptideModificationState fixMods, PeptideModificationState varMods)
		{
			double[] m = new double[sequence.Length];
			double sum = Delta(fixMods, varMods, -1);
			for (int i = 0; i < sequence.Length; i++)
			{
				sum += AminoAcid.AaMonoMasses[sequence[i]] + Delta(fixMods, varMods, i);
				m[i] = sum;
			}
			return m;
		}

		/// <summary>
		/// Element k: the last k + 1 residues with their modifications, and the C-terminal one.
		/// </summary>
		public static double[] GetCtermMasses(string sequence, PeptideModificationState fixMods, PeptideModificationState varMods)
		{
			double[] m = new double[sequence.Length];
			double sum = Delta(fixMods, varMods, sequence.Length);
			for (int k = 0; k < sequence.Length; k++)
			{
				int i = sequence.Length - 1 - k;
				sum += AminoAcid.AaMonoMasses[sequence[i]] + Delta(fixMods, varMods, i);
				m[k] = sum;
			}
			return m;
		}

		public static void GetASeries(double[] ntermMasses, ref PeakAnnotation[] series)
		{
			series = Series(IonType.A, ntermMasses, -massCO);
		}

		public static void GetBSeries(double[] ntermMasses, ref PeakAnnotation[] series)
		{
			series = Series(IonType.B, ntermMasses, 0);
		}

		public static void GetCSeries(double[] ntermMasses, ref PeakAnnotation[] series)
		{
			series = Series(IonType.C, ntermMasses, massNH3);
		}

		public static void GetXSeries(double[] ctermMasses, ref PeakAnnotation[] series)
		{
			series = Series(IonType.X, ctermMasses, MolUtil.MassWater + massCO - 2 * MolUtil.MassH);
		}

		public static void GetYSeries(double[] ctermMasses, ref PeakAnnotation[] series)
		{
			series = Series(IonType.Y, ctermMasses, MolUtil.MassWater);
		}

		public static void GetZSeries(double[] ctermMasses, ref PeakAnnotation[] series)
		{
			series = Series(IonType.Z, ctermMasses, MolUtil.MassWater - massNH3 + MolUtil.MassH);
		}

		/// <summary>
		/// The ions of all pieces but the whole peptide.
		/// </summary>
		private static PeakAnnotation[] Series(IonType type, double[] masses, double offset)
		{
			PeakAnnotation[] series = new PeakAnnotation[System.Math.Max(0, masses.Length - 1)];
			for (int k = 0; k < series.Length; k++)
			{
				series[k] = new MsmsPeakAnnotation(type, k + 1, masses[k] + offset, 1);
			}
			return series;
		}

		/// <summary>
		/// The mass the modifications add at a position (-1 and the length for the termini).
		/// </summary>
		private static double Delta(PeptideModificationState fixMods, PeptideModificationState varMods, int position)
		{
			double d = 0;
			foreach (PeptideModificationState mods in new[] { fixMods, varMods })
			{
				if (mods == null) continue;
				ushort m = position < 0 ? mods.NTermModification : position >= mods.Length ? mods.CTermModification :
					mods.GetModificationAt(position);
				if (m != ushort.MaxValue) d += Tables.ModificationList[m].DeltaMass;
			}
			return d;
		}
	}
}
