// Stand-in for MsLib.Annot.LossPeakAnnotation of the maker's library, which can't be had: an ion
// that has lost a neutral molecule, possibly after earlier losses.
using System.Collections.Generic;
using MsLib.Data;

namespace MsLib.Annot
{
	public class LossPeakAnnotation : PeakAnnotation
	{
		/// <summary>
		/// The loss's Count becomes the number of times the same loss from the same residue has
		/// been taken, this one included.
		/// </summary>
		public LossPeakAnnotation(PeakAnnotation parent, NeutralLossLib loss) : base(parent.Mass - loss.Mass, parent.Charge)
		{
			Parent = parent;
			IonType = parent.IonType;
			Index = parent.Index;
			NeutralLossLevel = parent.NeutralLossLevel + 1;
			NeutralLosses = new List<NeutralLossLib>();
			if (parent is LossPeakAnnotation)
			{
				NeutralLosses.AddRange(((LossPeakAnnotation) parent).NeutralLosses);
			}
			loss.Count = 1 + NeutralLosses.FindAll(x => x.Formula == loss.Formula && x.By == loss.By).Count;
			NeutralLosses.Add(loss);
		}

		/// <summary>
		/// The ion before this loss.
		/// </summary>
		public PeakAnnotation Parent { get; }

		/// <summary>
		/// All losses from the series ion on, this one last.
		/// </summary>
		public List<NeutralLossLib> NeutralLosses { get; }

		public int NeutralLossCount
		{
			get { return NeutralLosses.Count; }
		}

		/// <summary>
		/// Stores the ion it lost from and the last loss.
		/// </summary>
		public override void Write(System.IO.BinaryWriter writer)
		{
			writer.Write(Parent is LossPeakAnnotation ? 1 : 0);
			Parent.Write(writer);
			writer.Write(NeutralLosses[NeutralLosses.Count - 1].Formula);
			writer.Write(NeutralLosses[NeutralLosses.Count - 1].By);
		}

		public override string GetSequence(string peptideSequence)
		{
			return Parent.GetSequence(peptideSequence);
		}

		public override bool ContainsModification(PeptideHit hit)
		{
			return Parent.ContainsModification(hit);
		}

		internal override string Label
		{
			get { return Parent.Label + "-" + NeutralLosses[NeutralLosses.Count - 1].Formula; }
		}
	}
}
