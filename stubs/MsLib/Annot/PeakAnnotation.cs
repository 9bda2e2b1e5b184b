// Stand-in for MsLib.Annot.PeakAnnotation of the maker's library, which can't be had: what explains
// a peak of a fragment spectrum, with the neutral mass, charge and m/z of that ion.
using System;
using System.Text;
using MsLib.Data;
using MsLib.Mol;

namespace MsLib.Annot
{
	public abstract class PeakAnnotation : ICloneable
	{
		protected PeakAnnotation(double mass, int charge)
		{
			Mass = mass;
			Charge = charge;
			Mz = MolUtil.ConvertToMz(mass, charge);
		}

		public double Mass { get; set; }
		public double Mz { get; set; }
		public int Charge { get; set; }

		/// <summary>
		/// The series of a series ion or of the ion it lost from; null for other ions.
		/// </summary>
		public IonType IonType { get; protected set; }

		/// <summary>
		/// The number of residues of a series ion.
		/// </summary>
		public int Index { get; protected set; }

		/// <summary>
		/// How many neutral losses lie between the ion and its series ion.
		/// </summary>
		public int NeutralLossLevel { get; protected set; }

		/// <summary>
		/// How strongly the annotation provider believes in the ion; NaN where it gave no score.
		/// </summary>
		public double Score { get; set; } = double.NaN;

		public bool IsNTerminal
		{
			get { return IonType != null && IonType.IsNTerminal; }
		}

		public bool IsCTerminal
		{
			get { return IonType != null && IonType.IsCTerminal; }
		}

		/// <summary>
		/// The residues of the peptide that the ion holds, or null where it holds none.
		/// </summary>
		public abstract string GetSequence(string peptideSequence);

		/// <summary>
		/// Whether a residue or terminus that the ion holds is modified in the peptide hit.
		/// </summary>
		public abstract bool ContainsModification(PeptideHit hit);

		/// <summary>
		/// The name of the ion without its charge.
		/// </summary>
		internal abstract string Label { get; }

		/// <summary>
		/// Stores the ion for MsLib.Data.MsmsHit.ReadAnnotation: its series name, index, mass and charge.
		/// </summary>
		public virtual void Write(System.IO.BinaryWriter writer)
		{
			writer.Write(IonType == null ? "" : IonType.Name);
			writer.Write(Index);
			writer.Write(Mass);
			writer.Write(Charge);
		}

		/// <summary>
		/// Two annotations are equal where they are of one kind and name the same ion at one charge.
		/// </summary>
		public override bool Equals(object obj)
		{
			return obj != null && obj.GetType() == GetType() && obj.ToString() == ToString();
		}

		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

		public object Clone()
		{
			return MemberwiseClone();
		}

		public override string ToString()
		{
			return Charge > 1 ? Label + "(" + Charge + "+)" : Label;
		}

		/// <summary>
		/// The texts of the annotations.
		/// </summary>
		public static string[] ToStrings(System.Collections.Generic.IList<PeakAnnotation> annotations)
		{
			string[] result = new string[annotations.Count];
			for (int i = 0; i < result.Length; i++) result[i] = annotations[i].ToString();
			return result;
		}

		/// <summary>
		/// The letters, each modified one followed by its modification in brackets.
		/// </summary>
		protected static string SequenceLabel(char[] letters, Modification[] mods)
		{
			StringBuilder s = new StringBuilder();
			for (int i = 0; i < letters.Length; i++)
			{
				s.Append(letters[i]);
				if (mods[i] != null) s.Append("(" + mods[i].Name + ")");
			}
			return s.ToString();
		}
	}
}
