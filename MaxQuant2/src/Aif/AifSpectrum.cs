/*
 * Holds a fragment spectrum as eight parallel arrays, where index i of every array describes the
 * same peak, and offers two ways to thin it. RemoveRedundancies rewrites the arrays in place by
 * folding each peak into the last kept one when their masses match and their labels agree. TopX
 * builds a new spectrum that keeps only peaks ranking high within a mass window centred on each
 * peak. Extract is the shared step that picks the same indices from all eight arrays, so the
 * arrays must stay equal in length and aligned. Dispose drops every array, after which Count and
 * the getters fail.
 */
using System;
using System.Collections.Generic;
using BasicLib.Util;
using MsLib.Mol;

namespace MaxQuant2.Aif
{
   public
      class
      AifSpectrum :
      IDisposable
   {
      #region Fields

      /// <summary>
      /// TopXIndices reads the first and last entries as the lowest and highest mass, so this array
      /// is expected in ascending order.
      /// </summary>
      private double[] masses;
      private float[] intensities;
      private int[] weights;
      /// <summary>
      /// A value of -1 lets a peak merge with any neighbour in CanCombine; other values merge only
      /// with an equal value.
      /// </summary>
      private int[] multipletInds;
      /// <summary>
      /// Entries may be null; a merge keeps the first non-null value of the pair.
      /// </summary>
      private string[] aacounts;
      private float[] corrs;
      private bool[] isCharge1;
      private int[] fragmentLengths;

      #endregion

      #region Properties

      public double[] Masses
      {
         get => masses;
         private set => masses = value;
      }

      public
         float[]
         Intensities
      {
         get => intensities;
         private set => intensities = value;
      }

      public int[] Weights
      {
         get => weights;
         private set => weights = value;
      }

      public int[] MultipletInds
      {
         get => multipletInds;
         private set => multipletInds = value;
      }

      public string[] Aacounts
      {
         get => aacounts;
         private set => aacounts = value;
      }

      public float[] Corrs
      {
         get => corrs;
         private set => corrs = value;
      }

      public bool[] IsCharge1
      {
         get => isCharge1;
         private set => isCharge1 = value;
      }

      public int[] FragmentLengths
      {
         get => fragmentLengths;
         private set => fragmentLengths = value;
      }

      #endregion

      #region Construction

      /// <summary>
      /// The arrays are stored as given, with no copy, so the caller's later writes show through.
      /// Multiplet state comes before weight here, and Extract passes its arrays in that same
      /// order.
      /// </summary>
      public
         AifSpectrum(
            double[] masses,
            float[] intensities,
            int[] multipletState,
            int[] weight,
            string[] aacounts,
            float[] corr,
            bool[] isCharge1,
            int[] fragLengths
         )
      {
         Masses = masses;
         Intensities = intensities;
         MultipletInds = multipletState;
         Weights = weight;
         Aacounts = aacounts;
         Corrs = corr;
         IsCharge1 = isCharge1;
         FragmentLengths = fragLengths;
      }

      #endregion

      #region Functions

      public
         int
         Count
      {
         get
         {
            // Only Masses is measured, on the rule that all eight arrays share its length.
            return Masses.Length;
         }
      }

      /// <summary>
      /// A single left-to-right pass: each peak either merges into the last kept peak or starts a
      /// new one. Because the comparison uses the already merged mass, a chain of close peaks can
      /// collapse into one even when its ends lie further apart than the tolerance.
      /// </summary>
      public
         void
         RemoveRedundancies(
            double tolerance
         )
      {
         // The lists below are seeded with element 0, which would throw on an empty spectrum.
         if(Masses.Length == 0)
         {
            return;
         }

         List<double> masses = new List<double>();
         List<float> intensities = new List<float>();
         List<int> multipletState = new List<int>();
         List<int> weight = new List<int>();
         List<string> aacounts = new List<string>();
         List<float> corr = new List<float>();
         List<bool> isCharge1 = new List<bool>();
         List<int> fragLengths = new List<int>();
         masses.Add(Masses[0]);
         intensities.Add(Intensities[0]);
         multipletState.Add(MultipletInds[0]);
         weight.Add(Weights[0]);
         aacounts.Add(Aacounts[0]);
         corr.Add(Corrs[0]);
         isCharge1.Add(IsCharge1[0]);
         fragLengths.Add(FragmentLengths[0]);

         for(int i = 1; i < Masses.Length; i++)
         {
            // Aacounts is indexed by the multiplet list's count, which equals the count of every
            // other list because they all grow together.
            if
               (
                  MolUtil.MassMatch(
                     masses[masses.Count - 1],
                     Masses[i],
                     tolerance,
                     true
                  )
                  &&
                  CanCombine(
                     multipletState[multipletState.Count - 1],
                     MultipletInds[i],
                     aacounts[multipletState.Count - 1],
                     Aacounts[i]
                  )
               )
            {
               // Mass becomes the intensity-weighted mean. For example, 100.0 at intensity 1
               // merged with 100.002 at intensity 3 gives (100.0·1 + 100.002·3) / 4 = 100.0015,
               // and intensity 4.
               masses[masses.Count - 1] =
                  (masses[masses.Count - 1] * intensities[intensities.Count - 1] + Masses[i] * Intensities[i]) /
                  (intensities[intensities.Count - 1] + Intensities[i]);
               intensities[intensities.Count - 1] = intensities[intensities.Count - 1] + Intensities[i];
               // Weight, multiplet state, correlation and fragment length keep the larger value. A
               // charge-1 flag on either peak sets it on the merged one. Taking the maximum
               // multiplet state lets a -1 yield to a real state.
               weight[intensities.Count - 1] = Math.Max(weight[intensities.Count - 1], Weights[i]);
               multipletState[intensities.Count - 1] = Math.Max(multipletState[intensities.Count - 1], MultipletInds[i]);
               aacounts[intensities.Count - 1] = aacounts[intensities.Count - 1] ?? Aacounts[i];
               corr[intensities.Count - 1] = Math.Max(corr[intensities.Count - 1], Corrs[i]);
               isCharge1[intensities.Count - 1] = isCharge1[intensities.Count - 1] || IsCharge1[i];
               fragLengths[intensities.Count - 1] = Math.Max(fragLengths[intensities.Count - 1], FragmentLengths[i]);
            }
            else
            {
               masses.Add(Masses[i]);
               intensities.Add(Intensities[i]);
               multipletState.Add(MultipletInds[i]);
               weight.Add(Weights[i]);
               aacounts.Add(Aacounts[i]);
               corr.Add(Corrs[i]);
               isCharge1.Add(IsCharge1[i]);
               fragLengths.Add(FragmentLengths[i]);
            }
         }

         // The arrays are replaced only after the pass, so the loop reads unchanged input
         // throughout.
         Masses = masses.ToArray();
         Intensities = intensities.ToArray();
         MultipletInds = multipletState.ToArray();
         Weights = weight.ToArray();
         Aacounts = aacounts.ToArray();
         Corrs = corr.ToArray();
         IsCharge1 = isCharge1.ToArray();
         FragmentLengths = fragLengths.ToArray();
      }

      /// <summary>
      /// Intensities serve as the ranking values. The result is a new spectrum, and this one is
      /// left unchanged.
      /// </summary>
      public
         AifSpectrum
         TopX(
            int topX,
            double window
         )
      {
         int[] inds = TopXIndices(topX, window, Intensities);
         return Extract(inds);
      }

      public
         AifSpectrum Extract(
            int[] inds
         )
      {
         // The indices are applied in the given order to all eight arrays, so the new spectrum
         // stays aligned.
         return
            new AifSpectrum(
               ArrayUtils.SubArray(
                  Masses,
                  inds
               ),
               ArrayUtils.SubArray(
                  Intensities,
                  inds
               ),
               ArrayUtils.SubArray(
                  MultipletInds,
                  inds
               ),
               ArrayUtils.SubArray(
                  Weights,
                  inds
               ),
               ArrayUtils.SubArray(
                  Aacounts,
                  inds
               ),
               ArrayUtils.SubArray(
                  Corrs,
                  inds
               ),
               ArrayUtils.SubArray(
                  IsCharge1,
                  inds
               ),
               ArrayUtils.SubArray(
                  FragmentLengths,
                  inds
               )
            );
      }

      /// <summary>
      /// Peak i is kept when fewer than topX other peaks in the window centred on its mass are
      /// strictly brighter. Indices come out in ascending order because i only grows.
      /// </summary>
      private
         int[]
         TopXIndices(
            int topx,
            double window,
            IList<float> yvals
         )
      {
         // Only when there are more than X peaks
         if(Masses.Length <= topx)
         {
            return ArrayUtils.ConsecutiveInts(Masses.Length);
         }

         double halfwindow = window / 2.0;
         List<int> inds = new List<int>();

         double minmass = Masses[0];
         double maxmass = Masses[Masses.Length - 1];

         for(int i = 0; i < Count; i++)
         {
            double mass = Masses[i];
            int startwindowindex = ArrayUtils.CeilIndex(Masses, mass - halfwindow);
            int endwindowindex = ArrayUtils.FloorIndex(Masses, mass + halfwindow);
            // The limit starts fresh for each peak, because the edge cuts below change it for that
            // peak only.
            int topX = topx;

            // Near the spectrum edges the window extends past the data, so the allowed count
            // shrinks by the overhang, as a fraction of the window, times topx. For example, an
            // overhang of half the window with topx 4 lowers the limit by 2. The limit can reach
            // zero or go negative, which drops every peak there.
            if(mass - halfwindow < minmass)
            {
               topX -= (int)Math.Round((minmass - (mass - halfwindow)) / window * topx);
            }

            if(mass + halfwindow > maxmass)
            {
               topX -= (int)Math.Round(((mass + halfwindow) - maxmass) / window * topx);
            }


            // count the intensities high of the window
            float myintensity = yvals[i];
            // Equal intensities are not counted. With topx 3, a peak that has two brighter
            // neighbours is kept, and one that has three is dropped.
            int counter = 0;
            for(int j = startwindowindex; j <= endwindowindex; j++)
            {
               if(j == i)
               {
                  continue;
               }

               if(yvals[j] > myintensity)
               {
                  counter++;
               }
            }

            if(counter < topX)
            {
               inds.Add(i);
            }
         }

         return inds.ToArray();
      }

      /// <summary>
      /// A -1 state on either side allows the merge regardless of amino-acid counts. Otherwise the
      /// states and the aacount strings must both be equal.
      /// </summary>
      private
         static bool
         CanCombine(
            int labelState1,
            int labelState2,
            IEquatable<string> aacount1,
            string aacount2
         )
      {
         if(labelState1 == -1 || labelState2 == -1)
         {
            return true;
         }

         return labelState1 == labelState2 && aacount1.Equals(aacount2);
      }

      public double GetMass(int i) => Masses[i];

      public float GetIntensity(int i) => Intensities[i];

      public int GetMultipletState(int i) => MultipletInds[i];

      public int GetWeight(int i) => Weights[i];

      public string GetAacounts(int i) => Aacounts[i];

      /// <summary>
      /// Clears the array references only. The object remains, but any later call that reads an
      /// array fails.
      /// </summary>
      public void Dispose()
      {
         Masses = null;
         Intensities = null;
         Weights = null;
         MultipletInds = null;
         Aacounts = null;
         Corrs = null;
         IsCharge1 = null;
         FragmentLengths = null;
      }

      public float GetCorrelation(int i) => Corrs[i];

      #endregion
   }
}
