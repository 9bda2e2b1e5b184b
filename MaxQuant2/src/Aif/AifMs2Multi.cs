/*
 * Holds a group of fragment peaks (parallel m/z and intensity arrays, amino acid counts, index,
 * scan count) and tracks its linked MS1 objects the same way as AifMs2IsoPeak. The static
 * MassMatch is the m/z check both classes use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MsLib.Data;
using Utils.Util;

namespace MaxQuant2.Aif
{
    internal class AifMs2Multi:IDisposable
    {
        /// <summary>
        /// A set, so linking the same MS1 object twice keeps one entry.
        /// </summary>
        private HashSet<AifMs1Multi> ms1Sil = new HashSet<AifMs1Multi>();
        internal double[] Mz { get; private set; }
        internal float[] Intensities { get; private set; }
        internal int[] AaCounts { get; private set; }
        internal int Index { get; private set; }
        internal int Nscans { get; private set; }

        internal AifMs2Multi(double[] mz, float[] intens, int index, int[] aacounts, int nscans)
        {
            Mz = mz;
            Intensities = intens;
            Index = index;
            AaCounts = aacounts;
            Nscans = nscans;
        }

        internal void Add(AifMs1Multi ms1Sil1)
        {
            ms1Sil.Add(ms1Sil1);
        }

        /// <summary>
        /// Other links are recorded in recalc by Index and asked to drop this group, then the set
        /// is reset to hold ms1S alone.
        /// </summary>
        internal void Remove1(AifMs1Multi ms1S, HashSet<int> recalc)
        {
            foreach (var sil in ms1Sil.Where(sil => !sil.Equals(ms1S)))
            {
                recalc.Add(sil.Index);
                sil.Remove(this);
            }
            ms1Sil.Clear();
            ms1Sil.Add(ms1S);
        }

        internal void Remove2(AifMs1Multi ms1S)
        {
            ms1Sil.Remove(ms1S);
        }

        /// <summary>
        /// True as soon as any one of this group's m/z values matches; an empty Mz array gives
        /// false.
        /// </summary>
        internal bool MassMatch(double[] matchedMz, Tolerance tolerance)
        {
            foreach (var mz in Mz)
            {
                if (MassMatch(mz, matchedMz, tolerance))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the single entry chosen by ArrayUtil.GetClosestIndex is tested against the
        /// tolerance, so no other entry of matchedMz can make the match succeed.
        /// </summary>
        internal static bool MassMatch(double mz1, double[] matchedMz, Tolerance tolerance)
        {
            // Without this guard an empty array would leave no index to read.
            if (matchedMz.Length == 0)
            {
                return false;
            }
            int idx = ArrayUtil.GetClosestIndex(matchedMz, mz1, false);
            return tolerance.Matches(matchedMz[idx], mz1);
        }

        public void Dispose()
        {
            ms1Sil.Clear();
            ms1Sil = null;
        }
    }
}
