/*
 * Learns a posterior error probability cutoff for each modification group from labelled PEPs and
 * rescales PEPs against the largest group. The constructor counts entries per key and pools groups
 * too small to stand alone. For each group, or for the pool, it finds the PEP at which false hits
 * first exceed 1% of true ones, then divides every cutoff by the smallest. CorrectPep maps a PEP
 * through the ratio of the largest group's cutoff to its own group's cutoff.
 */
using System;
using System.Collections.Generic;
using BasicLib.Num;
using BasicLib.Util;

namespace MaxQuant2.Search
{
    public class PepCorrectionCombined
    {
        /// <summary>
        /// Groups with fewer entries than this are pooled by GetToBeMerged.
        /// </summary>
        const int minCounts = 10;
        public const double fdr = 0.01;
        private readonly Dictionary<Tuple<ModificationKey, short>, double> pepLimits;
        readonly Tuple<ModificationKey, short> largest;

        /// <summary>
        /// peps, correct and modificationKeys are parallel lists, so index i in each describes the
        /// same entry.
        /// </summary>
        public PepCorrectionCombined(IList<double> peps, IList<bool> correct,
            IList<Tuple<ModificationKey, short>> modificationKeys)
        {
            var modCounts = CalcMods(modificationKeys);
            HashSet<Tuple<ModificationKey, short>> toBeMerged = GetToBeMerged(modCounts);

            pepLimits = new Dictionary<Tuple<ModificationKey, short>, double>();
            foreach (Tuple<ModificationKey, short> key in modCounts.Keys)
            {
                Tuple<ModificationKey, short> mk = key;

                if (!toBeMerged.Contains(mk))
                {
                    pepLimits[mk] = CalcLimit(peps, correct, modificationKeys, mk);
                }
            }

            double pepLimitSum = CalcLimitMerged(peps, correct, modificationKeys, toBeMerged);
            foreach (Tuple<ModificationKey, short> key in toBeMerged)
            {
                Tuple<ModificationKey, short> mk = key;
                pepLimits[mk] = pepLimitSum;
            }

            // Dividing by the smallest cutoff makes it 1; CorrectPep uses only ratios of cutoffs,
            // so this scaling leaves its output unchanged.
            double min = ArrayUtils.Min(ArrayUtils.GetValues(pepLimits));
            Tuple<ModificationKey, short>[] keys = ArrayUtils.GetKeys(pepLimits);

            foreach (Tuple<ModificationKey, short> key in keys)
            {
                Tuple<ModificationKey, short> mk = key;
                pepLimits[mk] /= min;
            }

            largest = GetLargestGroup(modCounts);
        }

        /// <summary>
        /// On a tie in counts, the first key met during dictionary enumeration wins.
        /// </summary>
        private static Tuple<ModificationKey, short> GetLargestGroup(
            Dictionary<Tuple<ModificationKey, short>, int> modCounts)
        {
            int max = -1;
            Tuple<ModificationKey, short> largest = null;
            foreach (Tuple<ModificationKey, short> key in modCounts.Keys)
            {
                if (modCounts[key] > max)
                {
                    max = modCounts[key];
                    largest = key;
                }
            }
            return largest;
        }

        private static HashSet<Tuple<ModificationKey, short>> GetToBeMerged(
            Dictionary<Tuple<ModificationKey, short>, int> modCounts)
        {
            var toBeMerged = new HashSet<Tuple<ModificationKey, short>>();
            foreach (Tuple<ModificationKey, short> key in modCounts.Keys)
            {
                Tuple<ModificationKey, short> mk = key;
                if (modCounts[mk] < minCounts)
                {
                    toBeMerged.Add(mk);
                }
            }

            // Pooling stops once the small groups together reach minCounts or every group is
            // small; otherwise the smallest remaining group joins the pool. For counts A 50, B 4,
            // C 3 the pool B+C holds 7, so A is added and all three share one cutoff.
            int count = 0;
            foreach (Tuple<ModificationKey, short> key in toBeMerged)
            {
                Tuple<ModificationKey, short> mk = key;
                count += modCounts[mk];
            }

            if (count >= minCounts)
            {
                return toBeMerged;
            }

            if (modCounts.Count == toBeMerged.Count)
            {
                return toBeMerged;
            }

            var min = int.MaxValue;
            Tuple<ModificationKey, short> minInfo = null;

            foreach (Tuple<ModificationKey, short> key in modCounts.Keys)
            {
                Tuple<ModificationKey, short> mk = key;
                if (toBeMerged.Contains(mk))
                {
                    continue;
                }
                int minNew = modCounts[mk];
                if (minNew < min)
                {
                    min = minNew;
                    minInfo = mk;
                }
            }

            if (minInfo != null)
            {
                toBeMerged.Add(minInfo);
            }
            return toBeMerged;
        }

        private static Dictionary<Tuple<ModificationKey, short>, int> CalcMods(
            IEnumerable<Tuple<ModificationKey, short>> modificationKeys)
        {
            // Keys count together when Tuple equality holds, that is, when both items compare
            // equal.
            var modCounts = new Dictionary<Tuple<ModificationKey, short>, int>();
            foreach (Tuple<ModificationKey, short> key in modificationKeys)
            {
                Tuple<ModificationKey, short> mk = key;
                if (!modCounts.ContainsKey(mk))
                {
                    modCounts.Add(mk, 0);
                }
                modCounts[mk]++;
            }
            return modCounts;
        }

        /// <summary>
        /// With a group cutoff of 2 and a largest-group cutoff of 1, a PEP of 0.1 becomes 0.05, so
        /// a PEP at the group's own cutoff maps to the largest group's cutoff. mk must be a key
        /// seen by the constructor.
        /// </summary>
        public double CorrectPep(double pep, Tuple<ModificationKey, short> mk)
        {
            if (pepLimits == null || pepLimits.Count == 0)
            {
                return pep;
            }
            return pep/pepLimits[mk]*pepLimits[largest];
        }

        private static double CalcLimit(IList<double> peps, IList<bool> correct,
            IList<Tuple<ModificationKey, short>> modificationKeys,
            Tuple<ModificationKey, short> key)
        {
            Tuple<ModificationKey, short> tmk = key;
            var pepsNew = new List<double>();
            var correctNew = new List<bool>();

            for (int i = 0; i < peps.Count; i++)
            {
                if (modificationKeys[i].Equals(tmk))
                {
                    pepsNew.Add(peps[i]);
                    correctNew.Add(correct[i]);
                }
            }

            return CalcLimit(pepsNew.ToArray(), correctNew.ToArray());
        }

        private static double CalcLimitMerged(IList<double> peps, IList<bool> correct,
            IList<Tuple<ModificationKey, short>> modificationKeys,
            ICollection<Tuple<ModificationKey, short>> toBeMerged)
        {
            var pepsNew = new List<double>();
            var correctNew = new List<bool>();

            for (int i = 0; i < peps.Count; i++)
            {
                if (toBeMerged.Contains(modificationKeys[i]))
                {
                    pepsNew.Add(peps[i]);
                    correctNew.Add(correct[i]);
                }
            }

            return CalcLimit(pepsNew.ToArray(), correctNew.ToArray());
        }

        /// <summary>
        /// Reorders the PEPs with ArrayUtils.Order, keeping each label with its PEP, then walks
        /// them until false hits exceed fdr times true hits and returns 0.9999 times that PEP. With
        /// 99 true entries and then one false, 1 &gt; 0.99 triggers at the false entry. If the rate
        /// is never exceeded, it returns 1.0001 times the last PEP.
        /// </summary>
        private static double CalcLimit(double[] peps, bool[] correct)
        {
            int[] order = ArrayUtils.Order(peps);
            peps = ArrayUtils.SubArray(peps, order);
            correct = ArrayUtils.SubArray(correct, order);

            int countTrue = 0, countFalse = 0;
            for (int i = 0; i < peps.Length; i++)
            {
                if (correct[i])
                {
                    countTrue++;
                }
                else
                {
                    countFalse++;
                }
                if (countFalse > countTrue*fdr)
                {
                    return peps[i]*0.9999;
                }
            }

            return peps[peps.Length - 1]*1.0001;
        }
    }
}
