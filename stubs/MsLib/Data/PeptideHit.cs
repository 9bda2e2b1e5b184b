// Stand-in for MsLib.Data.PeptideHit of the maker's library, which can't be had: a peptide matched
// to a spectrum, with its charge and its fixed and variable modifications.
using System;
using System.Collections.Generic;

namespace MsLib.Data
{
	public class PeptideHit
	{
		public PeptideHit(string sequence, int charge)
		{
			Sequence = sequence;
			Charge = charge;
		}

		/// <summary>
		/// The hit of a search result: its best peptide's charge, score and variable
		/// modifications, and the fixed modifications (by name) on the residues they apply to.
		/// </summary>
		public PeptideHit(string sequence, MsmsHit hit, string[] fixedModifications) : this(sequence, hit.Charge)
		{
			MsmsHit = hit;
			Score = hit.Score;
			VarMods = hit.TrueModifications;
			FixMods = new PeptideModificationState(sequence.Length);
			Dictionary<char, ushort> byAa = MsLib.Mol.Modification.ToDictionary(MsLib.Mol.Modification.FromStrings(fixedModifications));
			for (int i = 0; i < sequence.Length; i++)
			{
				ushort m;
				if (byAa.TryGetValue(sequence[i], out m)) FixMods.Modifications[i] = m;
			}
			MsLib.Mol.Modification nterm, cterm;
			MsLib.Mol.Modification.GetTerminalModifications(fixedModifications, out nterm, out cterm);
			if (nterm != null) FixMods.NTermModification = nterm.Index;
			if (cterm != null) FixMods.CTermModification = cterm.Index;
		}

		public MsmsHit MsmsHit { get; set; }

		/// <summary>
		/// Tells the hits of the shown spectra apart (annotations refer to it).
		/// </summary>
		public int PeptideId { get; set; }
		public double Mass { get; set; }
		public double Score { get; set; }
		public bool Visible { get; set; } = true;
		public string[] ProteinIDs { get; set; }
		public string[] ProteinNames { get; set; }
		public string[] GeneNames { get; set; }

		/// <summary>
		/// Lets go of the search result and the protein data.
		/// </summary>
		public void Dispose()
		{
			MsmsHit = null;
			ProteinIDs = ProteinNames = GeneNames = null;
		}

		public string Sequence { get; set; }
		public int Charge { get; set; }
		public PeptideModificationState FixMods { get; set; }
		public PeptideModificationState VarMods { get; set; }

		/// <summary>
		/// How long the expert annotation of the hit took.
		/// </summary>
		public TimeSpan ExpertTime { get; set; }

		/// <summary>
		/// Two hits are equal where sequence, charge and both modification states are, so that
		/// fragment masses computed for one serve the other.
		/// </summary>
		public override bool Equals(object obj)
		{
			PeptideHit other = obj as PeptideHit;
			return other != null && other.Sequence == Sequence && other.Charge == Charge &&
			       Equals(other.FixMods?.ToString(), FixMods?.ToString()) && Equals(other.VarMods?.ToString(), VarMods?.ToString());
		}

		public override int GetHashCode()
		{
			return (Sequence + "|" + Charge + "|" + FixMods + "|" + VarMods).GetHashCode();
		}
	}
}
