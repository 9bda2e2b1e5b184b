/*
 * Holds a protein group while it is assembled, and writes it to or reads it back from a binary
 * stream. Write and the reader constructor use the same layout: three string lists in order
 * (protein ids, peptide sequences, razor peptides), each stored as an Int32 count followed by that
 * many strings. Razor peptides are kept in a set, so marking a sequence twice counts once.
 */
using System.Collections.Generic;
using System.IO;

namespace MaxQuant2.ProteinTasks
{
    /// <summary>
    /// A protein group during assembly: its protein ids (leading protein first), the sequences of
    /// its peptides, and which of those are razor peptides of this group.
    /// </summary>
    public class TmpProteinGroup
    {
        private readonly HashSet<string> razorPeptides = new HashSet<string>();

        public string[] ProteinIds { get; private set; }
        public string[] PeptideSequences { get; private set; }

        public TmpProteinGroup(string[] proteinIds, string[] peptideSequences)
        {
            ProteinIds = proteinIds;
            PeptideSequences = peptideSequences;
        }

        public TmpProteinGroup(BinaryReader reader)
        {
            ProteinIds = ReadStrings(reader);
            PeptideSequences = ReadStrings(reader);
            // The razor list is read last, matching the order Write uses; reading the lists out of
            // order would misparse the stream.
            razorPeptides.UnionWith(ReadStrings(reader));
        }

        public int CountRazors
        {
            get { return razorPeptides.Count; }
        }

        public void SetRazorPeptide(string sequence)
        {
            // Adding a sequence already present changes nothing; the sequence is not checked
            // against PeptideSequences.
            razorPeptides.Add(sequence);
        }

        /// <summary>
        /// The summed scores of the group's peptides that have one.
        /// </summary>
        public double GetScore(IDictionary<string, double> pepSeq2Score)
        {
            double score = 0;
            foreach (string seq in PeptideSequences)
            {
                double s;
                // Sequences without a score add nothing, so a group with no scored peptides gets
                // 0; a sequence listed twice is counted twice.
                if (pepSeq2Score.TryGetValue(seq, out s)) score += s;
            }
            return score;
        }

        public void Write(BinaryWriter writer)
        {
            WriteStrings(ProteinIds, writer);
            WriteStrings(PeptideSequences, writer);
            // The set is copied to an array in its enumeration order; reading rebuilds a set, so
            // that order does not matter.
            WriteStrings(new List<string>(razorPeptides).ToArray(), writer);
        }

        private static void WriteStrings(string[] items, BinaryWriter writer)
        {
            writer.Write(items.Length);
            foreach (string s in items) writer.Write(s);
        }

        private static string[] ReadStrings(BinaryReader reader)
        {
            string[] items = new string[reader.ReadInt32()];
            for (int i = 0; i < items.Length; i++) items[i] = reader.ReadString();
            return items;
        }
    }
}
