// Stand-in for MsLib.Data.ModifiedPeptideSet (maker's library, not available): every peptide of
// a peptide set with every way of putting up to maxNmods variable modifications on it (by number,
// not by place), ordered by mass, to look up the candidates of a precursor mass.
using System;
using System.Collections.Generic;
using MsLib.Mol;

namespace MsLib.Data
{
    public class ModifiedPeptideSet
    {
        private readonly DatabaseModifiedPeptide[] peptides;
        private readonly double[] masses;

        public ModifiedPeptideSet(PeptideSet peptideSet, IList<Modification> fixedMods, IList<Modification> variableMods, int maxNmods, double maxMass)
        {
            var list = new List<DatabaseModifiedPeptide>();
            for (long i = 0; i < peptideSet.Count; i++)
            {
                var peptide = new Peptide(peptideSet.GetSequence(i));
                peptide.ApplyFixedModifications(fixedMods);
                double baseMass = peptide.MonoIsotopicMass;
                var sites = new int[variableMods.Count];
                for (int m = 0; m < sites.Length; m++)
                {
                    Modification mod = variableMods[m];
                    sites[m] = mod.AaCount == 0 ? 1 : 0;
                    foreach (char c in peptide.Sequence)
                    {
                        if (mod.SiteLetters.IndexOf(c) >= 0) sites[m]++;
                    }
                }
                Enumerate(i, baseMass, variableMods, sites, 0, new int[variableMods.Count], maxNmods, maxMass, list);
            }
            list.Sort((a, b) => a.Mass.CompareTo(b.Mass));
            peptides = list.ToArray();
            masses = Array.ConvertAll(peptides, p => p.Mass);
        }

        private static void Enumerate(long index, double mass, IList<Modification> mods, int[] sites, int m, int[] counts, int left,
            double maxMass, List<DatabaseModifiedPeptide> result)
        {
            if (m == mods.Count)
            {
                if (mass > maxMass) return;
                var types = new List<ushort>();
                var n = new List<int>();
                for (int k = 0; k < counts.Length; k++)
                {
                    if (counts[k] == 0) continue;
                    types.Add(mods[k].Index);
                    n.Add(counts[k]);
                }
                result.Add(new DatabaseModifiedPeptide(index, mass, types.ToArray(), n.ToArray()));
                return;
            }
            for (int c = 0; c <= Math.Min(left, sites[m]); c++)
            {
                counts[m] = c;
                Enumerate(index, mass + c * mods[m].DeltaMass, mods, sites, m + 1, counts, left - c, maxMass, result);
            }
            counts[m] = 0;
        }

        /// <summary>
        /// Reads the set that Write saved.
        /// </summary>
        public ModifiedPeptideSet(string path)
        {
            using (var reader = new System.IO.BinaryReader(System.IO.File.OpenRead(path)))
            {
                peptides = new DatabaseModifiedPeptide[reader.ReadInt32()];
                for (int i = 0; i < peptides.Length; i++)
                {
                    long index = reader.ReadInt64();
                    double mass = reader.ReadDouble();
                    var types = new ushort[reader.ReadInt32()];
                    var counts = new int[types.Length];
                    for (int k = 0; k < types.Length; k++)
                    {
                        types[k] = reader.ReadUInt16();
                        counts[k] = reader.ReadInt32();
                    }
                    peptides[i] = new DatabaseModifiedPeptide(index, mass, types, counts);
                }
            }
            masses = Array.ConvertAll(peptides, p => p.Mass);
        }

        public void Write(string path)
        {
            using (var writer = new System.IO.BinaryWriter(System.IO.File.Create(path)))
            {
                writer.Write(peptides.Length);
                foreach (DatabaseModifiedPeptide p in peptides)
                {
                    writer.Write(p.PeptideIndex);
                    writer.Write(p.Mass);
                    writer.Write(p.ModificationTypes.Length);
                    for (int k = 0; k < p.ModificationTypes.Length; k++)
                    {
                        writer.Write(p.ModificationTypes[k]);
                        writer.Write(p.ModificationCounts[k]);
                    }
                }
            }
        }

        public int Count
        {
            get { return peptides.Length; }
        }

        /// <summary>
        /// The modified peptides whose mass lies from min to max.
        /// </summary>
        public DatabaseModifiedPeptide[] GetPeptidesInRange(double min, double max)
        {
            int start = Array.BinarySearch(masses, min);
            if (start < 0) start = ~start;
            while (start > 0 && masses[start - 1] >= min) start--;
            var result = new List<DatabaseModifiedPeptide>();
            for (int i = start; i < masses.Length && masses[i] <= max; i++) result.Add(peptides[i]);
            return result.ToArray();
        }
    }
}
