// Stand-in for MsLib.Mol.Modification of the maker's library, which can't be had: a modification
// of a residue or terminus, with its name, its index in Tables.ModificationList and its mass change.
using System.Collections.Generic;
using MsLib.Enums;

namespace MsLib.Mol
{
	public class Modification
	{
		public Modification(string name, ushort index, double deltaMass)
		{
			Name = name;
			Index = index;
			DeltaMass = deltaMass;
		}

		/// <summary>
		/// A modification whose one site and position its name doesn't tell: an isobaric label.
		/// </summary>
		public Modification(string name, ushort index, double deltaMass, ModificationPosition position, ModificationSite site)
			: this(name, index, deltaMass)
		{
			this.position = position;
			this.site = site;
		}

		private readonly ModificationPosition? position;
		private readonly ModificationSite site;

		public string Name { get; }
		public ushort Index { get; }
		public double DeltaMass { get; }

		/// <summary>
		/// The short name shown in modified sequences: the first two letters of the name in lower
		/// case ("Oxidation (M)" gives "ox").
		/// </summary>
		public string Abbreviation
		{
			get { return Name.Substring(0, System.Math.Min(2, Name.Length)).ToLowerInvariant(); }
		}

		/// <summary>
		/// The formula the modification adds (and, after " - ", the one it removes).
		/// </summary>
		public string Composition { get; set; }

		/// <summary>
		/// The letters of the residues it may sit on, as Sites has them.
		/// </summary>
		public char[] GetSiteArray()
		{
			string letters = SiteLetters;
			return letters.Length == 0 ? new[] {'-'} : letters.ToCharArray();
		}

		public string Title
		{
			get { return Name; }
		}

		/// <summary>
		/// A label (its name starts with "Arg", "Lys", "Leu" or "ICAT" and names a heavy form, such as
		/// "Arg10") or an ordinary modification.
		/// </summary>
		public ModificationType ModificationType
		{
			get { return site != null ? ModificationType.IsobaricLabel : System.Text.RegularExpressions.Regex.IsMatch(Name, "^(Arg|Lys|Leu|Ile|DimethLys|DimethNter|ICAT|Ala|Pro)[0-9]") ? ModificationType.Label : ModificationType.Normal; }
		}

		/// <summary>
		/// The residues the modification may sit on, the letters in brackets at the end of its name
		/// ("Phospho (STY)" gives "STY"); a label names its residue first ("Arg10" gives "R"). Empty for
		/// a modification of a terminus alone.
		/// </summary>
		public string SiteLetters
		{
			get
			{
				if (site != null) return site.Aa == '-' ? "" : site.Aa.ToString();
				if (ModificationType == ModificationType.Label)
				{
					AminoAcid aa = System.Array.Find(AminoAcid.AminoAcids, x => Name.StartsWith(x.Abbreviation));
					return aa == null ? "" : aa.Letter.ToString();
				}
				int open = Name.LastIndexOf('(');
				int close = Name.LastIndexOf(')');
				if (open < 0 || close < open) return "";
				string inner = Name.Substring(open + 1, close - open - 1);
				foreach (char c in inner)
				{
					if (c < 'A' || c > 'Z') return "";
				}
				return inner;
			}
		}

		/// <summary>
		/// The sites of the residues it may sit on; a terminal modification that may sit on any residue
		/// has the one site '-'.
		/// </summary>
		public ModificationSite[] Sites
		{
			get
			{
				if (site != null) return new[] {site};
				string letters = SiteLetters;
				if (letters.Length == 0) return new[] {new ModificationSite('-')};
				ModificationSite[] sites = new ModificationSite[letters.Length];
				for (int i = 0; i < sites.Length; i++) sites[i] = new ModificationSite(letters[i]);
				return sites;
			}
		}

		public int AaCount
		{
			get { return SiteLetters.Length; }
		}

		public char GetAaAt(int index)
		{
			return SiteLetters[index];
		}

		/// <summary>Whether the modification sits on the N-terminus, so that it is searched as a step of its own.</summary>
		public bool IsNterminalStep
		{
			get { return IsNterminal; }
		}

		/// <summary>Whether the modification sits on the C-terminus, so that it is searched as a step of its own.</summary>
		public bool IsCterminalStep
		{
			get { return IsCterminal; }
		}

		/// <summary>
		/// For an isobaric label, the percentages of its reporter ion found 2 and 1 Da below and 1
		/// and 2 Da above the reporter mass (isotope impurities); 0 for other modifications.
		/// </summary>
		public double ReporterCorrectionM2 { get; set; }
		public double ReporterCorrectionM1 { get; set; }
		public double ReporterCorrectionP1 { get; set; }
		public double ReporterCorrectionP2 { get; set; }

		public bool IsNterminal
		{
			get { return position.HasValue ? position == ModificationPosition.AnyNterm || position == ModificationPosition.ProteinNterm : Name.Contains("N-term"); }
		}

		public bool IsCterminal
		{
			get { return position.HasValue ? position == ModificationPosition.AnyCterm || position == ModificationPosition.ProteinCterm : Name.Contains("C-term"); }
		}

		public bool IsInternal
		{
			get { return !IsNterminal && !IsCterminal; }
		}

		public ModificationPosition Position
		{
			get
			{
				if (position.HasValue) return position.Value;
				bool protein = Name.Contains("Protein");
				if (IsNterminal) return protein ? ModificationPosition.ProteinNterm : ModificationPosition.AnyNterm;
				if (IsCterminal) return protein ? ModificationPosition.ProteinCterm : ModificationPosition.AnyCterm;
				return ModificationPosition.Anywhere;
			}
		}

		public static Modification[] FromIndices(IList<ushort> indices)
		{
			return Tables.ToModifications(indices);
		}

		/// <summary>The names of the modifications.</summary>
		public static string[] ToStrings(IList<Modification> mods)
		{
			string[] result = new string[mods.Count];
			for (int i = 0; i < result.Length; i++) result[i] = mods[i].Name;
			return result;
		}

		/// <summary>
		/// The modifications of the names; an unknown name throws a KeyNotFoundException.
		/// </summary>
		public static Modification[] FromStrings(IList<string> names)
		{
			Modification[] result = new Modification[names.Count];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = Tables.Modifications[names[i]];
			}
			return result;
		}

		/// <summary>
		/// The indices of the modifications of the names; an unknown name throws.
		/// </summary>
		public static ushort[] FromStringsToInds(IList<string> names)
		{
			ushort[] result = new ushort[names.Count];
			for (int i = 0; i < result.Length; i++) result[i] = Tables.Modifications[names[i]].Index;
			return result;
		}

		/// <summary>
		/// Those of the indexed modifications that sit on residues, not on a terminus.
		/// </summary>
		public static ushort[] GetInternalModifications(IList<ushort> indices)
		{
			List<ushort> result = new List<ushort>();
			foreach (ushort i in indices)
				if (Tables.ModificationList[i].IsInternal) result.Add(i);
			return result.ToArray();
		}

		/// <summary>
		/// Each residue that one of the (fixed) modifications sits on, with the index of that
		/// modification; where two sit on one residue, the last one wins.
		/// </summary>
		public static Dictionary<char, ushort> ToDictionary(IList<Modification> mods)
		{
			Dictionary<char, ushort> result = new Dictionary<char, ushort>();
			foreach (Modification mod in mods)
			{
				for (int i = 0; i < mod.AaCount; i++)
				{
					result[mod.GetAaAt(i)] = mod.Index;
				}
			}
			return result;
		}

		/// <summary>
		/// The residues that more than one of the named modifications sits on.
		/// </summary>
		public static HashSet<char> GetConflictingAas(IList<string> names)
		{
			HashSet<char> seen = new HashSet<char>();
			HashSet<char> result = new HashSet<char>();
			foreach (Modification mod in FromStrings(names))
			{
				foreach (char aa in mod.SiteLetters)
				{
					if (!seen.Add(aa)) result.Add(aa);
				}
			}
			return result;
		}

		/// <summary>
		/// For each residue that more than one of the named (fixed) modifications sits on, the summed
		/// mass change those modifications put on it.
		/// </summary>
		public static Dictionary<char, double> GetConflictingModMasses(IList<string> names)
		{
			Dictionary<char, double> result = new Dictionary<char, double>();
			HashSet<char> conflicts = GetConflictingAas(names);
			foreach (Modification mod in FromStrings(names))
			{
				foreach (char aa in mod.SiteLetters)
				{
					if (!conflicts.Contains(aa)) continue;
					double old;
					result.TryGetValue(aa, out old);
					result[aa] = old + mod.DeltaMass;
				}
			}
			return result;
		}

		/// <summary>
		/// Sets nterm and cterm to the named modifications that sit on the peptide's N- and
		/// C-terminus alone; those not found stay as they are.
		/// </summary>
		/// <summary>
		/// The named modifications that sit on the peptide's N- and C-terminus alone, null where none.
		/// </summary>
		public static void GetTerminalModifications(string[] names, out Modification nterm, out Modification cterm)
		{
			GetTerminalModifications(FromStrings(names), out nterm, out cterm);
		}

		public static void GetTerminalModifications(IList<Modification> mods, out Modification nterm, out Modification cterm)
		{
			nterm = null;
			cterm = null;
			foreach (Modification mod in mods)
			{
				if (mod.AaCount > 0) continue;
				if (mod.IsNterminal) nterm = mod;
				else if (mod.IsCterminal) cterm = mod;
			}
		}

		public static void GetTerminalModifications(IList<string> names, ref Modification nterm, ref Modification cterm)
		{
			foreach (Modification mod in FromStrings(names))
			{
				if (mod.AaCount > 0) continue;
				if (mod.IsNterminal) nterm = mod;
				else if (mod.IsCterminal) cterm = mod;
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
