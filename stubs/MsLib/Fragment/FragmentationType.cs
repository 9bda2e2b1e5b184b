// Stand-in for MsLib.Fragment.FragmentationType of the maker's library, which can't be had: a way
// of fragmenting precursor ions, known by its name.
using System;
using System.Collections.Generic;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Mol;

namespace MsLib.Fragment
{
	public class FragmentationType
	{
		public string Name { get; }

		private FragmentationType(string name, FragmentationTypeEnum value, int index, IonType nIons, IonType cIons)
		{
			Name = name;
			EnumValue = value;
			Index = index;
			NTermIons = nIons;
			CTermIons = cIons;
		}

		public static readonly FragmentationType cid = new FragmentationType("CID", FragmentationTypeEnum.CID, 0, IonType.B, IonType.Y);
		public static readonly FragmentationType hcd = new FragmentationType("HCD", FragmentationTypeEnum.HCD, 2, IonType.B, IonType.Y);
		public static readonly FragmentationType etd = new FragmentationType("ETD", FragmentationTypeEnum.ETD, 1, IonType.C, IonType.Z);
		public static readonly FragmentationType pqd = new FragmentationType("PQD", FragmentationTypeEnum.PQD, 3, IonType.B, IonType.Y);
		public static readonly FragmentationType unknown = new FragmentationType("Unknown", FragmentationTypeEnum.Unknown, 4, IonType.B, IonType.Y);

		/// <summary>
		/// Every fragmentation type, each at the position of its Index, which is the code that
		/// RawFileUtil.FragmentationTypeEnumToInt gives it.
		/// </summary>
		public static readonly FragmentationType[] AllTypes = {cid, etd, hcd, pqd, unknown};

		public FragmentationTypeEnum EnumValue { get; }
		public int Index { get; }

		/// <summary>
		/// How the MS/MS scans of this type are marked in maps: whether they are shown, and with
		/// which symbol, size (pixels) and colour, for identified and unidentified scans apart.
		/// </summary>
		public bool SymbolVisibleIdentified { get; set; } = true;
		public bool SymbolVisibleUnidentified { get; set; } = true;
		public BasicLib.Symbol.SymbolType SymbolTypeIdentified { get; set; } = BasicLib.Symbol.SymbolType.filledSquare;
		public BasicLib.Symbol.SymbolType SymbolTypeUnidentified { get; set; } = BasicLib.Symbol.SymbolType.square;
		public int SymbolSizeIdentified { get; set; } = 5;
		public int SymbolSizeUnidentified { get; set; } = 5;
		public System.Drawing.Color SymbolColorIdentified { get; set; } = System.Drawing.Color.Blue;
		public System.Drawing.Color SymbolColorUnidentified { get; set; } = System.Drawing.Color.DarkGray;

		/// <summary>
		/// The series the N-terminal and the C-terminal fragments of this type belong to.
		/// </summary>
		public IonType NTermIons { get; } = IonType.B;
		public IonType CTermIons { get; } = IonType.Y;

		/// <summary>
		/// The type of the name, in any case; unknown for a name that is none of them.
		/// </summary>
		public static FragmentationType FromName(string name)
		{
			foreach (FragmentationType t in AllTypes)
			{
				if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) return t;
			}
			return unknown;
		}

		public static FragmentationType FromEnum(FragmentationTypeEnum value)
		{
			foreach (FragmentationType t in AllTypes)
			{
				if (t.EnumValue == value) return t;
			}
			return unknown;
		}

		public static FragmentationTypeEnum ToEnum(FragmentationType type)
		{
			return type == null ? FragmentationTypeEnum.Unknown : type.EnumValue;
		}

		/// <summary>
		/// The m/z of the fragments of the peptide the spectrum is matched against, with the annotation
		/// of each. Fragments of both series are given with charge 1, and with charge 2 where
		/// higherCharges is set and the precursor has more than two charges; with water or ammonia a
		/// fragment holding S, T, E, D (water) or R, K, N, Q (ammonia) also appears after that loss.
		/// dependence[i] is the position of the fragment a loss came from, -1 for the others; with
		/// dependentLosses a loss only counts where its fragment matched (see AndromedaScore).
		/// fixedMasses add to each residue of fixedMassesAas, and the terminal modifications to the
		/// first and last fragment residue.
		/// </summary>
		public double[] GetQueryMasses(string sequence, PeptideModificationState fixedMods, PeptideModificationState varMods,
			int charge, out PeakAnnotation[] annotations, out int[] dependence, bool nTermIons = true, bool cTermIons = true,
			bool higherCharges = true, bool includeWater = true, bool includeAmmonia = true, bool dependentLosses = true,
			double[] fixedMasses = null, char[] fixedMassesAas = null, Modification fixedNtermMod = null, Modification fixedCtermMod = null)
		{
			fixedMods = fixedMods ?? new PeptideModificationState(sequence.Length);
			varMods = varMods ?? new PeptideModificationState(sequence.Length);
			var masses = new List<double>();
			var annots = new List<PeakAnnotation>();
			var dep = new List<int>();
			int maxCharge = higherCharges && charge > 2 ? 2 : 1;
			foreach (IonType ionType in new[] {nTermIons ? NTermIons : null, cTermIons ? CTermIons : null})
			{
				if (ionType == null) continue;
				PeakAnnotation[] series;
				IonType.GetSeries(ionType, sequence, fixedMods, varMods, false, out series);
				foreach (PeakAnnotation ion in series)
				{
					if (ion == null) continue;
					double extra = 0;
					string part = ion.GetSequence(sequence);
					for (int i = 0; fixedMasses != null && i < fixedMasses.Length; i++)
					{
						foreach (char c in part)
						{
							if (c == fixedMassesAas[i]) extra += fixedMasses[i];
						}
					}
					if (ion.IsNTerminal && fixedNtermMod != null) extra += fixedNtermMod.DeltaMass;
					if (ion.IsCTerminal && fixedCtermMod != null) extra += fixedCtermMod.DeltaMass;
					for (int z = 1; z <= maxCharge; z++)
					{
						var charged = new MsmsPeakAnnotation(ion.IonType, ion.Index, ion.Mass + extra, z);
						int parent = masses.Count;
						masses.Add(charged.Mz);
						annots.Add(charged);
						dep.Add(-1);
						if (includeWater && part.IndexOfAny(new[] {'S', 'T', 'E', 'D'}) >= 0)
						{
							AddLoss(charged, "H2O", part, new[] {'S', 'T', 'E', 'D'}, parent, masses, annots, dep);
						}
						if (includeAmmonia && part.IndexOfAny(new[] {'R', 'K', 'N', 'Q'}) >= 0)
						{
							AddLoss(charged, "NH3", part, new[] {'R', 'K', 'N', 'Q'}, parent, masses, annots, dep);
						}
					}
				}
			}
			annotations = annots.ToArray();
			dependence = dep.ToArray();
			return masses.ToArray();
		}

		private static void AddLoss(PeakAnnotation ion, string formula, string part, char[] by, int parent,
			List<double> masses, List<PeakAnnotation> annots, List<int> dep)
		{
			var loss = new LossPeakAnnotation(ion, new NeutralLossLib(formula, part[part.IndexOfAny(by)].ToString()));
			masses.Add(loss.Mz);
			annots.Add(loss);
			dep.Add(parent);
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
