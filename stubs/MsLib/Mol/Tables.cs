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

		/// <summary>The names of the modifications that are not labels, in the order of the list.</summary>
		public static string[] GetNonlabelModifications()
		{
			return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(ModificationList,
				m => m.ModificationType != ModificationType.Label), m => m.Name));
		}

		/// <summary>The names of the labels (heavy amino acids), in the order of the list.</summary>
		public static string[] GetLabelModifications()
		{
			return System.Linq.Enumerable.ToArray(LabelModifications.Keys);
		}

		/// <summary>The isobaric labels (reporter-ion tags) by name; the list holds none.</summary>
		public static Dictionary<string, Modification> IsobaricLabelModifications
		{
			get { return new Dictionary<string, Modification>(); }
		}

		/// <summary>The names of the known proteases.</summary>
		public static string[] GetEnzymes()
		{
			return System.Linq.Enumerable.ToArray(Enzymes.Keys);
		}

		/// <summary>
		/// The modifications that are labels (heavy amino acids), by name.
		/// </summary>
		public static Dictionary<string, Modification> LabelModifications
		{
			get
			{
				Dictionary<string, Modification> result = new Dictionary<string, Modification>();
				foreach (Modification m in ModificationList)
				{
					if (m.ModificationType == ModificationType.Label) result.Add(m.Name, m);
				}
				return result;
			}
		}

		/// <summary>
		/// The rule that takes the accession from a FASTA header line of each file: the first word
		/// after the '>'.
		/// </summary>
		public static string[] GetParseRules(IList<string> fastaFiles)
		{
			string[] rules = new string[fastaFiles.Count];
			for (int i = 0; i < rules.Length; i++) rules[i] = ">([^ ]*)";
			return rules;
		}

		/// <summary>
		/// Whether the FASTA file is a database that the parse rules serve: with the one rule for
		/// every file, any file that exists.
		/// </summary>
		public static bool ContainsDatabase(string fastaFile)
		{
			return System.IO.File.Exists(fastaFile);
		}

		/// <summary>
		/// Whether the file's first line is a FASTA header from which the rule takes an accession.
		/// </summary>
		public static bool FileContainsParseRule(string fastaFile)
		{
			if (!System.IO.File.Exists(fastaFile)) return false;
			string first = System.Linq.Enumerable.FirstOrDefault(System.IO.File.ReadLines(fastaFile));
			return first != null && System.Text.RegularExpressions.Regex.Match(first, GetParseRules(new[] {fastaFile})[0]).Groups[1].Length > 0;
		}

		static Tables()
		{
			string[][] table =
			{
				new[] {"Oxidation (M)", "O"}, new[] {"Carbamidomethyl (C)", "C2H3NO"},
				new[] {"Acetyl (Protein N-term)", "C2H2O"}, new[] {"Phospho (STY)", "HPO3"},
				new[] {"Deamidation (NQ)", "O", "NH"}, new[] {"Amidated (Protein C-term)", "NH", "O"},
				new[] {"DSSO alkene (K)", "C3H2O"}, new[] {"DSSO thiol (K)", "C3H2OS"},
				new[] {"DSSO sulfenic acid (K)", "C3H4O2S"}, new[] {"DSSO mono-link (K)", "C6H8O4S"},
				new[] {"Arg6", "Cx6", "C6"}, new[] {"Arg10", "Cx6Nx4", "C6N4"}, new[] {"Lys4", "Hx4", "H4"},
				new[] {"Lys6", "Cx6", "C6"}, new[] {"Lys8", "Cx6Nx2", "C6N2"}
			};
			ModificationList = new Modification[table.Length];
			for (int i = 0; i < table.Length; i++)
			{
				double delta = MolUtil.CalcMonoMass(table[i][1]) - (table[i].Length > 2 ? MolUtil.CalcMonoMass(table[i][2]) : 0);
				ModificationList[i] = new Modification(table[i][0], (ushort) i, delta)
				{
					Composition = table[i][1] + (table[i].Length > 2 ? " - " + table[i][2] : "")
				};
				Modifications.Add(table[i][0], ModificationList[i]);
			}
		}

		/// <summary>
		/// The known cross-linkers that fall apart in MS/MS, by name.
		/// </summary>
		public static readonly Dictionary<string, LabileCrossLinker> LabileCrossLinkers = new Dictionary<string, LabileCrossLinker>
		{
			{"DSSO", new LabileCrossLinker("DSSO", MolUtil.CalcMonoMass("C6H6O3S"), "DSSO mono-link (K)", new[]
			{
				new LabileCrossLinkerLink("alkene-sulfenic acid", "DSSO alkene (K)", "DSSO sulfenic acid (K)"),
				new LabileCrossLinkerLink("alkene-thiol", "DSSO alkene (K)", "DSSO thiol (K)")
			})}
		};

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

		public static Enzyme[] ToEnzymes(this IList<string> names)
		{
			Enzyme[] result = new Enzyme[names.Count];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = ToEnzyme(names[i]);
			}
			return result;
		}

		/// <summary>
		/// The indices of the modifications of the names.
		/// </summary>
		public static ushort[] ToModificationIds(IList<string> names)
		{
			return Modification.FromStringsToInds(names);
		}

		public static ushort[] ToModificationIds(IList<Modification> mods)
		{
			ushort[] result = new ushort[mods.Count];
			for (int i = 0; i < result.Length; i++) result[i] = mods[i].Index;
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
