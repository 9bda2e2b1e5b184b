// Stand-in for MsLib.Mol.Tables of the maker's library, which can't be had: the known modifications,
// by index and by name. The list holds common modifications, with the mass change of their formulas,
// and the iTRAQ and TMT isobaric labels.
using System.Collections.Generic;
using MsLib.Annot;
using MsLib.Enums;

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
				m => m.ModificationType == ModificationType.Normal), m => m.Name));
		}

		/// <summary>The names of the labels (heavy amino acids), in the order of the list.</summary>
		public static string[] GetLabelModifications()
		{
			return System.Linq.Enumerable.ToArray(LabelModifications.Keys);
		}

		/// <summary>The isobaric labels (reporter-ion tags) by name.</summary>
		public static Dictionary<string, Modification> IsobaricLabelModifications
		{
			get
			{
				Dictionary<string, Modification> result = new Dictionary<string, Modification>();
				foreach (Modification m in ModificationList)
				{
					if (m.ModificationType == ModificationType.IsobaricLabel) result.Add(m.Name, m);
				}
				return result;
			}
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
			// The isobaric labels: the name, the formula of the tag, then each channel's nominal
			// reporter mass and the formula of its reporter ion less a proton (Cx is 13C, Nx 15N).
			// Each channel sits on the peptide's N-terminus and on lysine.
			string[][] isobaric =
			{
				new[] {"iTRAQ4plex", "C4Cx3H12NNxO", "114", "C5CxH12N2", "115", "C5CxH12NNx", "116", "C4Cx2H12NNx", "117", "C3Cx3H12NNx"},
				new[] {"iTRAQ8plex", "C7Cx7H24N3NxO3", "113", "C6H12N2", "114", "C5CxH12N2", "115", "C5CxH12NNx", "116", "C4Cx2H12NNx",
					"117", "C3Cx3H12NNx", "118", "C3Cx3H12Nx2", "119", "C2Cx4H12Nx2", "121", "Cx6H12Nx2"},
				new[] {"TMT2plex", "C11CxH20N2O2", "126", "C8H15N", "127", "C7CxH15N"},
				new[] {"TMT6plex", "C8Cx4H20NNxO2", "126", "C8H15N", "127", "C8H15Nx", "128", "C6Cx2H15N", "129", "C6Cx2H15Nx",
					"130", "C4Cx4H15N", "131", "C4Cx4H15Nx"}
			};
			List<Modification> list = new List<Modification>();
			for (int i = 0; i < table.Length; i++)
			{
				double delta = MolUtil.CalcMonoMass(table[i][1]) - (table[i].Length > 2 ? MolUtil.CalcMonoMass(table[i][2]) : 0);
				list.Add(new Modification(table[i][0], (ushort) i, delta)
				{
					Composition = table[i][1] + (table[i].Length > 2 ? " - " + table[i][2] : "")
				});
			}
			foreach (string[] label in isobaric)
			{
				foreach (string spec in new[] {"Nter", "Lys"})
				{
					for (int j = 2; j < label.Length; j += 2)
					{
						ModificationSite site = new ModificationSite(spec == "Lys" ? 'K' : '-');
						site.diagnostic_collection = new[] {new NeutralLossLib(label[j + 1], spec == "Lys" ? "K" : "-")};
						list.Add(new Modification(label[0] + "-" + spec + label[j], (ushort) list.Count, MolUtil.CalcMonoMass(label[1]),
							spec == "Lys" ? ModificationPosition.Anywhere : ModificationPosition.AnyNterm, site) {Composition = label[1]});
					}
				}
			}
			ModificationList = list.ToArray();
			foreach (Modification m in ModificationList)
			{
				Modifications.Add(m.Name, m);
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
