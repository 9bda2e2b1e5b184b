// Stand-in for MsLib.Annot.MsmsPeakAnnotation of the maker's library, which can't be had: an ion of
// a fragment series (b, y, ...) or the precursor itself.
using MsLib.Data;

namespace MsLib.Annot
{
	public class MsmsPeakAnnotation : PeakAnnotation
	{
		/// <param name="index">The number of residues the ion holds.</param>
		public MsmsPeakAnnotation(IonType ionType, int index, double mass, int charge) : base(mass, charge)
		{
			IonType = ionType;
			Index = index;
		}

		public override string GetSequence(string peptideSequence)
		{
			if (IsNTerminal) return peptideSequence.Substring(0, Index);
			return IsCTerminal ? peptideSequence.Substring(peptideSequence.Length - Index) : peptideSequence;
		}

		public override bool ContainsModification(PeptideHit hit)
		{
			int n = hit.Sequence.Length;
			int start = IsCTerminal ? n - Index : 0;
			int end = IsNTerminal ? Index : n;
			foreach (PeptideModificationState mods in new[] {hit.FixMods, hit.VarMods})
			{
				for (int i = start; i < end; i++)
				{
					if (mods.GetModificationAt(i) != ushort.MaxValue) return true;
				}
				if (start == 0 && mods.NTermModification != ushort.MaxValue) return true;
				if (end == n && mods.CTermModification != ushort.MaxValue) return true;
			}
			return false;
		}

		internal override string Label
		{
			get { return IsNTerminal || IsCTerminal ? IonType.Name + Index : IonType.Name; }
		}
	}
}
