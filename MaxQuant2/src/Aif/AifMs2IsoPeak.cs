/*
 * Holds one fragment peak's m/z, intensity, index and scan count, and the set of MS1 objects
 * linked to it. Remove1 and Remove2 prune those links, and MassMatch reuses the static check in
 * AifMs2Multi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MsLib.Data;

namespace MaxQuant2.Aif
{
    internal class AifMs2IsoPeak:IDisposable
    {
        private HashSet<AifMs1Multi> ms1Sil = new HashSet<AifMs1Multi>();
        internal double Mz { get; private set; }
        internal float Intensity { get; private set; }
        internal int Index { get; private set; }
        internal int Nscans { get; private set; }

        internal AifMs2IsoPeak(double mz, float intens, int index, int nscans)
        {
            Mz = mz;
            Intensity = intens;
            Index = index;
            Nscans = nscans;
        }

        internal void Add(AifMs1Multi ms1Sil1)
        {
            ms1Sil.Add(ms1Sil1);
        }

        /// <summary>
        /// Leaves ms1S as the only link: each other linked MS1 object has its Index put in recalc
        /// and is told to drop this peak. ms1S is added even if it was not linked before.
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

        internal bool MassMatch(double[] matchedMz, Tolerance tolerance)
        {
            return AifMs2Multi.MassMatch(Mz, matchedMz, tolerance);
        }

        public void Dispose()
        {
            ms1Sil.Clear();
            ms1Sil = null;
        }
    }
}
