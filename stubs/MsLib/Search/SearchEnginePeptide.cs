// Stand-in for MsLib.Search.SearchEnginePeptide (maker's library, not available): one candidate
// peptide of a search query, with its score, masses, modifications and the proteins it occurs in.
// Its text form is the one the search engine writes per hit: sequence, score, mass, mass error,
// modifications (see PeptideModificationState.ToString), the quoted protein accessions separated
// by ";" and, optionally, the charge, all separated by tabs.
using System;
using System.Collections.Generic;
using System.IO;
using MsLib.Data;
using MsLib.Mol;

namespace MsLib.Search
{
    public class SearchEnginePeptide : IDisposable
    {
        public SearchEnginePeptide(string sequence, PeptideModificationState modifications, int[] proteinIndex,
            double mass, float score, int charge)
        {
            Sequence = sequence;
            Modifications = modifications ?? new PeptideModificationState(sequence.Length);
            ProteinIndex = proteinIndex ?? new int[0];
            Mass = mass;
            Score = score;
            Charge = charge;
            Pep = double.NaN;
        }

        /// <summary>
        /// Reads a line of the search engine's output; a protein the set does not know gets index -1,
        /// and without a protein set every index stays 0.
        /// </summary>
        public SearchEnginePeptide(string line, ProteinSet proteinSet)
        {
            string[] split = line.Split('\t');
            Sequence = split[0];
            Score = (float) double.Parse(split[1], System.Globalization.CultureInfo.InvariantCulture);
            Mass = double.Parse(split[2], System.Globalization.CultureInfo.InvariantCulture);
            DeltaMass = (float) double.Parse(split[3], System.Globalization.CultureInfo.InvariantCulture);
            Modifications = split[4].Length == 0 ? new PeptideModificationState(Sequence.Length) : new PeptideModificationState(split[4]);
            string[] proteins = split[5].Trim('"').Split(new[] {"\";\""}, StringSplitOptions.None);
            ProteinIndex = new int[proteins.Length];
            if (proteinSet != null)
            {
                for (int i = 0; i < proteins.Length; i++)
                {
                    ProteinIndex[i] = proteinSet.GetIndex(proteins[i]);
                }
            }
            Charge = split.Length > 6 && split[6].Length > 0 ? int.Parse(split[6]) : 0;
            Pep = double.NaN;
        }

        public SearchEnginePeptide(BinaryReader reader)
        {
            Sequence = reader.ReadString();
            Score = reader.ReadSingle();
            Mass = reader.ReadDouble();
            DeltaMass = reader.ReadSingle();
            Charge = reader.ReadInt32();
            Pep = reader.ReadDouble();
            ProteinIndex = new int[reader.ReadInt32()];
            for (int i = 0; i < ProteinIndex.Length; i++)
            {
                ProteinIndex[i] = reader.ReadInt32();
            }
            Modifications = PeptideModificationState.Read(reader);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Sequence);
            writer.Write(Score);
            writer.Write(Mass);
            writer.Write(DeltaMass);
            writer.Write(Charge);
            writer.Write(Pep);
            writer.Write(ProteinIndex.Length);
            foreach (int index in ProteinIndex)
            {
                writer.Write(index);
            }
            Modifications.Write(writer);
        }

        public string Sequence { get; private set; }
        public float Score { get; set; }

        /// <summary>
        /// The monoisotopic mass of the modified peptide.
        /// </summary>
        public double Mass { get; set; }

        /// <summary>
        /// Measured minus computed mass.
        /// </summary>
        public float DeltaMass { get; set; }

        public int Charge { get; set; }

        /// <summary>
        /// The posterior error probability; NaN until it has been computed.
        /// </summary>
        public double Pep { get; set; }

        public int[] ProteinIndex { get; private set; }
        public PeptideModificationState Modifications { get; set; }

        public double MassErrorPpm
        {
            get { return DeltaMass / Mass * 1e6; }
        }

        /// <summary>
        /// Whether the peptide occurs in a protein that is no decoy.
        /// </summary>
        public bool IsForward(ProteinSet proteinSet)
        {
            foreach (int index in ProteinIndex)
            {
                if (index >= 0 && !proteinSet.Get(index).Decoy)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The modifications the search placed, labels left out.
        /// </summary>
        public PeptideModificationState GetTrueModifications()
        {
            return Modifications.GetTrueModifications();
        }

        public string[] GetProteinIds(ProteinSet proteinSet)
        {
            var result = new List<string>();
            foreach (int index in ProteinIndex)
            {
                if (index >= 0)
                {
                    result.Add(proteinSet.GetName(index));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Whether every modification is one the modification table knows.
        /// </summary>
        public bool ValidModifications()
        {
            foreach (ushort m in Modifications.Modifications)
            {
                if (m != ushort.MaxValue && m >= Tables.ModificationList.Length) return false;
            }
            return (Modifications.NTermModification == ushort.MaxValue || Modifications.NTermModification < Tables.ModificationList.Length) &&
                   (Modifications.CTermModification == ushort.MaxValue || Modifications.CTermModification < Tables.ModificationList.Length);
        }

        /// <summary>
        /// Whether the peptide holds as many of each labelled amino acid as the multiplet says
        /// (aaCounts[i] for allAas[i]); amino acids that several labels share are not checked.
        /// </summary>
        public bool FitsAaCounts(char[] allAas, int[] aaCounts, ICollection<char> conflictAas)
        {
            for (int i = 0; i < allAas.Length && i < aaCounts.Length; i++)
            {
                if (conflictAas.Contains(allAas[i])) continue;
                int n = 0;
                foreach (char c in Sequence)
                {
                    if (c == allAas[i]) n++;
                }
                if (n != aaCounts[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Which label state the peptide is in: 0 for the light one, else the first of the label sets
        /// (labels[k] for state k) whose every label sits on each residue it may sit on; -1 where the
        /// modifications fit no state.
        /// </summary>
        public int CalcLabelIndex(char[] aas, int multiplicity, string[][] labels)
        {
            for (int k = 0; k < multiplicity && k < labels.Length; k++)
            {
                bool fits = true;
                var onResidue = new Dictionary<char, ushort>();
                foreach (Modification label in Modification.FromStrings(labels[k]))
                {
                    foreach (char aa in label.SiteLetters) onResidue[aa] = label.Index;
                }
                for (int i = 0; i < Sequence.Length && fits; i++)
                {
                    ushort m = Modifications.GetModificationAt(i);
                    bool isLabel = m != ushort.MaxValue && Tables.ModificationList[m].ModificationType == ModificationType.Label;
                    ushort expected;
                    bool labelled = onResidue.TryGetValue(Sequence[i], out expected);
                    fits = labelled ? isLabel && m == expected : !isLabel;
                }
                if (fits) return k;
            }
            return -1;
        }

        public void Dispose()
        {
            Sequence = null;
            ProteinIndex = null;
            if (Modifications != null)
            {
                Modifications.Dispose();
                Modifications = null;
            }
        }
    }
}
