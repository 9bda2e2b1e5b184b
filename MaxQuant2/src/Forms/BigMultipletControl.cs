using System.Collections.Generic;
using System.Linq;
using MsLib.Data;

namespace MaxQuant2.Forms
{
    /// <summary>
    /// What the multiplet controls share about the labels they offer.
    /// </summary>
    public static class BigMultipletControl
    {
        /// <summary>
        /// For each label that shares its amino acid with others, the indices of those others: one
        /// channel can carry only one label of an amino acid, so checking one unchecks them.
        /// </summary>
        public static Dictionary<int, int[]> CreateDeselectionMap(LabelModification[] labels)
        {
            Dictionary<int, int[]> map = new Dictionary<int, int[]>();
            for (int i = 0; i < labels.Length; i++)
            {
                int[] others = Enumerable.Range(0, labels.Length).Where(j => j != i && labels[j].Aa == labels[i].Aa).ToArray();
                if (others.Length > 0) map.Add(i, others);
            }
            return map;
        }
    }
}
