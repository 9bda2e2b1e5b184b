// Stand-in for MsLib.Data.PeptideModificationState of the maker's library, which can't be had: the
// modification at each residue and at both termini of a peptide, as indices into
// MsLib.Mol.Tables.ModificationList; ushort.MaxValue stands for none.
namespace MsLib.Data
{
	public class PeptideModificationState
	{
		public PeptideModificationState(int length)
		{
			Modifications = new ushort[length];
			for (int i = 0; i < length; i++)
			{
				Modifications[i] = ushort.MaxValue;
			}
			NTermModification = ushort.MaxValue;
			CTermModification = ushort.MaxValue;
		}

		public ushort[] Modifications { get; set; }
		public ushort NTermModification { get; set; }
		public ushort CTermModification { get; set; }

		public int Length
		{
			get { return Modifications.Length; }
		}

		/// <summary>
		/// The modification at the residue, or ushort.MaxValue where there is none or the position
		/// lies outside the peptide.
		/// </summary>
		public ushort GetModificationAt(int index)
		{
			return index >= 0 && index < Modifications.Length ? Modifications[index] : ushort.MaxValue;
		}

		/// <summary>
		/// Reads the text form of ToString: the N-terminal modification, those of the residues and
		/// the C-terminal one, separated by commas, with an empty field where there is none.
		/// </summary>
		public PeptideModificationState(string text) : this(text.Split(',').Length - 2)
		{
			string[] fields = text.Split(',');
			NTermModification = ParseField(fields[0]);
			for (int i = 0; i < Modifications.Length; i++)
			{
				Modifications[i] = ParseField(fields[i + 1]);
			}
			CTermModification = ParseField(fields[fields.Length - 1]);
		}

		private static ushort ParseField(string field)
		{
			return field.Length == 0 ? ushort.MaxValue : ushort.Parse(field);
		}

		private static string FieldOf(ushort modification)
		{
			return modification == ushort.MaxValue ? "" : modification.ToString();
		}

		public override string ToString()
		{
			var fields = new System.Collections.Generic.List<string> {FieldOf(NTermModification)};
			foreach (ushort m in Modifications)
			{
				fields.Add(FieldOf(m));
			}
			fields.Add(FieldOf(CTermModification));
			return string.Join(",", fields);
		}

		public void Write(System.IO.BinaryWriter writer)
		{
			writer.Write(Modifications.Length);
			foreach (ushort m in Modifications)
			{
				writer.Write(m);
			}
			writer.Write(NTermModification);
			writer.Write(CTermModification);
		}

		public static PeptideModificationState Read(System.IO.BinaryReader reader)
		{
			var state = new PeptideModificationState(reader.ReadInt32());
			for (int i = 0; i < state.Modifications.Length; i++)
			{
				state.Modifications[i] = reader.ReadUInt16();
			}
			state.NTermModification = reader.ReadUInt16();
			state.CTermModification = reader.ReadUInt16();
			return state;
		}

		/// <summary>
		/// Every modification of the peptide, the termini first, ushort.MaxValue left out.
		/// </summary>
		private System.Collections.Generic.IEnumerable<ushort> All()
		{
			if (NTermModification != ushort.MaxValue) yield return NTermModification;
			if (CTermModification != ushort.MaxValue) yield return CTermModification;
			foreach (ushort m in Modifications)
			{
				if (m != ushort.MaxValue) yield return m;
			}
		}

		private static bool IsLabel(ushort m)
		{
			return MsLib.Mol.Tables.ModificationList[m].ModificationType == MsLib.Mol.ModificationType.Label;
		}

		/// <summary>
		/// How many residues and termini are modified.
		/// </summary>
		public int Count
		{
			get { return System.Linq.Enumerable.Count(All()); }
		}

		/// <summary>
		/// How many residues and termini carry a modification that is no label.
		/// </summary>
		public int CountNonlabel
		{
			get { return System.Linq.Enumerable.Count(All(), m => !IsLabel(m)); }
		}

		/// <summary>
		/// For each modification that is no label and the residue it sits on, how often it occurs;
		/// a terminal modification counts with the residue at that end.
		/// </summary>
		public System.Collections.Generic.Dictionary<System.Tuple<ushort, char>, int> CountNonlabels(string sequence)
		{
			var result = new System.Collections.Generic.Dictionary<System.Tuple<ushort, char>, int>();
			for (int i = -1; i <= Modifications.Length; i++)
			{
				ushort m = i < 0 ? NTermModification : i == Modifications.Length ? CTermModification : Modifications[i];
				if (m == ushort.MaxValue || IsLabel(m)) continue;
				var key = System.Tuple.Create(m, sequence[System.Math.Max(0, System.Math.Min(i, sequence.Length - 1))]);
				int old;
				result.TryGetValue(key, out old);
				result[key] = old + 1;
			}
			return result;
		}

		/// <summary>
		/// A copy with the label modifications taken away.
		/// </summary>
		public PeptideModificationState RemoveLabelModifications()
		{
			var result = new PeptideModificationState(Length);
			for (int i = 0; i < Length; i++)
			{
				result.Modifications[i] = Modifications[i] == ushort.MaxValue || IsLabel(Modifications[i]) ? ushort.MaxValue : Modifications[i];
			}
			result.NTermModification = NTermModification == ushort.MaxValue || IsLabel(NTermModification) ? ushort.MaxValue : NTermModification;
			result.CTermModification = CTermModification == ushort.MaxValue || IsLabel(CTermModification) ? ushort.MaxValue : CTermModification;
			return result;
		}

		/// <summary>
		/// The modifications that are no label: those the search found on the peptide.
		/// </summary>
		public PeptideModificationState GetTrueModifications()
		{
			return RemoveLabelModifications();
		}

		public PeptideModificationCounts ProjectToCounts()
		{
			var counts = new PeptideModificationCounts();
			foreach (ushort m in All())
			{
				counts.Add(m);
			}
			return counts;
		}

		/// <summary>
		/// The state of the reversed decoy peptide: the residues between the first and the last
		/// change places as the sequence does (see the decoy's Revert), the termini stay.
		/// </summary>
		public PeptideModificationState Revert()
		{
			var result = new PeptideModificationState(Length);
			for (int i = 0; i < Length; i++)
			{
				result.Modifications[i] = i == 0 || i == Length - 1 ? Modifications[i] : Modifications[Length - 1 - i];
			}
			result.NTermModification = NTermModification;
			result.CTermModification = CTermModification;
			return result;
		}

		/// <summary>
		/// The fixed modifications of the sequence: each residue that one sits on gets it.
		/// </summary>
		public static PeptideModificationState FillFixedModifications(string sequence, System.Collections.Generic.IDictionary<char, ushort> fixedMods)
		{
			var result = new PeptideModificationState(sequence.Length);
			for (int i = 0; i < sequence.Length; i++)
			{
				ushort m;
				if (fixedMods.TryGetValue(sequence[i], out m)) result.Modifications[i] = m;
			}
			return result;
		}

		/// <summary>
		/// Puts each fixed modification on the residues of the sequence it sits on, and a terminal one
		/// on its terminus; one of the protein's terminus only where the peptide stands there.
		/// </summary>
		public void ApplyFixedModifications(System.Collections.Generic.IList<MsLib.Mol.Modification> mods, string sequence, bool proteinNterm, bool proteinCterm)
		{
			foreach (MsLib.Mol.Modification mod in mods)
			{
				for (int i = 0; i < sequence.Length && i < Length; i++)
				{
					if (mod.SiteLetters.IndexOf(sequence[i]) >= 0) Modifications[i] = mod.Index;
				}
				if (mod.AaCount > 0) continue;
				bool protein = mod.Position == MsLib.Enums.ModificationPosition.ProteinNterm || mod.Position == MsLib.Enums.ModificationPosition.ProteinCterm;
				if (mod.IsNterminal && (!protein || proteinNterm)) NTermModification = mod.Index;
				if (mod.IsCterminal && (!protein || proteinCterm)) CTermModification = mod.Index;
			}
		}

		/// <summary>
		/// The summed mass change of all modifications.
		/// </summary>
		public double GetDeltaMass()
		{
			double d = 0;
			foreach (ushort m in All())
			{
				d += MsLib.Mol.Tables.ModificationList[m].DeltaMass;
			}
			return d;
		}

		/// <summary>
		/// The modifications of the residues, termini left out.
		/// </summary>
		public ushort[] GetAllInternalModifications()
		{
			return System.Array.FindAll(Modifications, m => m != ushort.MaxValue);
		}

		/// <summary>
		/// The label modifications among the peptide's own and those of the fixed modifications
		/// (fixedMods) that are labels and sit on its residues.
		/// </summary>
		public PeptideModificationState GetLabelModifications(ushort[] fixedMods, string sequence)
		{
			var result = new PeptideModificationState(Length);
			for (int i = 0; i < Length; i++)
			{
				if (Modifications[i] != ushort.MaxValue && IsLabel(Modifications[i])) result.Modifications[i] = Modifications[i];
			}
			foreach (MsLib.Mol.Modification mod in MsLib.Mol.Modification.FromIndices(fixedMods ?? new ushort[0]))
			{
				if (mod.ModificationType != MsLib.Mol.ModificationType.Label) continue;
				for (int i = 0; i < sequence.Length && i < Length; i++)
				{
					if (mod.SiteLetters.IndexOf(sequence[i]) >= 0) result.Modifications[i] = mod.Index;
				}
			}
			return result;
		}

		public void Dispose()
		{
			Modifications = new ushort[0];
		}
	}
}
