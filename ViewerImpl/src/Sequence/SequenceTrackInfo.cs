/*
 * Holds a protein sequence together with the peptides mapped onto it, and turns them into one
 * brush per residue for the sequence track, colored by how specific each peptide is.
 */
using System.Collections.Generic;
using System.Drawing;
using BasicLib.Util;

namespace ViewerImpl.Sequence
{
    public class SequenceTrackInfo
    {
        private string sequence;

        private readonly int[] pepStarts;
        private readonly int[] pepLengths;
        private readonly bool[] uniqueGroup;
        private readonly bool[] uniqueProtein;
        private readonly bool[] razor;

        public string Sequence
        {
            get { return sequence; }
            set { sequence = value; }
        }

        public SequenceTrackInfo(string sequence, IList<int> pepStarts, IList<int> pepLengths, IList<bool> uniqueGroup, IList<bool> uniqueProtein, IList<bool> razor)
        {
            this.Sequence = sequence;

            // One permutation, taken from sorting the starts, is applied to all five lists, so
            // each peptide's length and flags stay at the same index as its start.
            int[] order = ArrayUtils.Order(pepStarts);
            this.pepStarts = ArrayUtils.SubArray(pepStarts, order);
            this.pepLengths = ArrayUtils.SubArray(pepLengths, order);
            this.uniqueGroup = ArrayUtils.SubArray(uniqueGroup, order);
            this.uniqueProtein = ArrayUtils.SubArray(uniqueProtein, order);
            this.razor = ArrayUtils.SubArray(razor, order);
        }

        /// <summary>
        /// Returns one brush per residue, null where no peptide covers it. The passes run from
        /// least to most specific, and later passes overwrite earlier ones. So a residue covered by
        /// both a shared non-razor peptide (OrangeRed) and a protein-unique one (Green) ends up
        /// green.
        /// </summary>
        public Brush[] GetBrushes()
        {
            Brush[] result = new Brush[Sequence.Length];

            for (int i = 0; i < pepStarts.Length; i++)
            {
                if (!uniqueGroup[i] && !razor[i])
                    Fill(result, pepStarts[i], pepLengths[i], Brushes.OrangeRed);
            }
            for (int i = 0; i < pepStarts.Length; i++)
            {
                if (!uniqueGroup[i] && razor[i])
                    Fill(result, pepStarts[i], pepLengths[i], Brushes.Red);
            }
            for (int i = 0; i < pepStarts.Length; i++)
            {
                if (uniqueGroup[i] && !uniqueProtein[i])
                    Fill(result, pepStarts[i], pepLengths[i], Brushes.Blue);
            }
            for (int i = 0; i < pepStarts.Length; i++)
            {
                if (uniqueGroup[i] && uniqueProtein[i])
                    Fill(result, pepStarts[i], pepLengths[i], Brushes.Green);
            }

            return result;
        }

        /// <summary>
        /// Starts are 0-based residue indices, and pepStart + pepLength must not exceed the
        /// sequence length.
        /// </summary>
        private static void Fill(IList<Brush> result, int pepStart, int pepLength, Brush brush)
        {
            for (int i = pepStart; i < pepStart + pepLength; i++)
                result[i] = brush;
        }
    }
}
