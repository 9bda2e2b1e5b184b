// Stand-in for MsLib.Mol.Tables of the maker's library, which can't be had: the known modifications,
// by index and by name. The list holds common modifications, with the mass change of their formulas.
using System.Collections.Generic;

namespace MsLib.Mol
{
	public static class Tables
	{
		/// <summary>
		/// The modifications, each at the position of its Index.
		/// </summary>
		public static readonly Modification[] ModificationList;

		public static readonly Dictionary<string, Modification> Modifications = new Dictionary<string, Modification>();

		static Tables()
		{
			string[][] table =
			{
				new[] {"Oxidation (M)", "O"}, new[] {"Carbamidomethyl (C)", "C2H3NO"},
				new[] {"Acetyl (Protein N-term)", "C2H2O"}, new[] {"Phospho (STY)", "HPO3"},
				new[] {"Deamidation (NQ)", "O", "NH"}, new[] {"Amidated (Protein C-term)", "NH", "O"}
			};
			ModificationList = new Modification[table.Length];
			for (int i = 0; i < table.Length; i++)
			{
				double delta = MolUtil.CalcMonoMass(table[i][1]) - (table[i].Length > 2 ? MolUtil.CalcMonoMass(table[i][2]) : 0);
				ModificationList[i] = new Modification(table[i][0], (ushort) i, delta);
				Modifications.Add(table[i][0], ModificationList[i]);
			}
		}

		/// <summary>
		/// The known proteases by name.
		/// </summary>
		public static readonly Dictionary<string, Enzyme> Enzymes = new Dictionary<string, Enzyme>
		{
			{"Trypsin/P", new Enzyme("Trypsin/P", "KR", "", "")}, {"Trypsin", new Enzyme("Trypsin", "KR", "", "P")},
			{"LysC/P", new Enzyme("LysC/P", "K", "", "")}, {"LysC", new Enzyme("LysC", "K", "", "P")},
			{"ArgC", new Enzyme("ArgC", "R", "", "P")}, {"GluC", new Enzyme("GluC", "E", "", "P")},
			{"AspN", new Enzyme("AspN", "", "D", "")}, {"LysN", new Enzyme("LysN", "", "K", "")},
			{"Chymotrypsin+", new Enzyme("Chymotrypsin+", "FLMWY", "", "P")}, {"Chymotrypsin", new Enzyme("Chymotrypsin", "FWY", "", "P")}
		};

		/// <summary>
		/// The protease of the name, in any case; an unknown name throws a KeyNotFoundException.
		/// </summary>
		public static Enzyme ToEnzyme(string name)
		{
			foreach (Enzyme e in Enzymes.Values)
			{
				if (string.Equals(e.Name, name, System.StringComparison.OrdinalIgnoreCase)) return e;
			}
			throw new KeyNotFoundException("Unknown enzyme: " + name);
		}

		public static Enzyme[] ToEnzymes(IList<string> names)
		{
			Enzyme[] result = new Enzyme[names.Count];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = ToEnzyme(names[i]);
			}
			return result;
		}

		public static Modification[] ToModifications(IList<string> names)
		{
			return Modification.FromStrings(names);
		}

		public static Modification[] ToModifications(IList<ushort> indices)
		{
			Modification[] result = new Modification[indices.Count];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = ModificationList[indices[i]];
			}
			return result;
		}
	}
}
