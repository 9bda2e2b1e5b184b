/*
 * Enumerates elemental formulas whose theoretical mass, or m/z when a charge is set, lies within a
 * tolerance of a measured value, then filters them by ring-and-double-bond equivalents and an
 * optional nitrogen rule. The constructor fixes the element list, tolerance, unit, rule and RDB
 * limits. Calc builds a range of counts for each element and combines them from the last element
 * backward into full count vectors. It tests each vector against the mass, collects hits in a
 * shared set that Results exposes, and finally refills that set ordered by absolute mass
 * difference.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using BasicLib.Util;
using MsLib.Mol;

namespace MaxQuant2.Forms
{
    public class ElementalComposition
    {
        readonly double bound;
        readonly int charge;
        readonly List<Element> elements;
        readonly double maxRDB;
        readonly double minRDB;
        readonly NitrogenRule option;
        readonly HashSet<Composition> result;
        readonly BoundUnit unit;

        /// <summary>
        /// RDBLimits needs at least two entries: index 0 is the lowest and index 1 the highest
        /// accepted RDB, both inclusive.
        /// </summary>
        public ElementalComposition(List<Element> elements, double bound, BoundUnit unit, NitrogenRule option,
            double[] RDBLimits, int charge)
        {
            this.elements = elements;
            this.bound = bound;
            this.unit = unit;
            this.option = option;
            this.charge = charge;
            minRDB = RDBLimits[0];
            maxRDB = RDBLimits[1];

            result = new HashSet<Composition>();
        }

        public HashSet<Composition> Results
        {
            get { return result; }
        }

        public IEnumerable Elements
        {
            get { return elements; }
        }

        #region calculation

        public void Calc(double mass)
        {
            // One ascending array of candidate counts per element, indexed like elements.
            var numOfElements = new int[elements.Count][];

            for (int i = 0; i < elements.Count; i++)
            {
                var element = elements[i];
                int min = element.Min;
                int max = element.Max;

                // Lowers the upper count until its mass is no more than 1.1 times the target. For
                // a mass-12 element with Max 100 and target 120 it stops at 11, since 11*12 = 132
                // is not above 132, which gives counts 0..11 when Min is 0.
                for (; max*element.IsotopicMass > 1.1*mass; max--)
                {
                }

                // Clamped to zero, so an element whose Min is above the reduced max gets no
                // candidates, and no combinations are built for it.
                int length = Math.Max(0, max - min + 1);
                numOfElements[i] = new int[length];

                for (int j = 0; j < length; j++)
                {
                    numOfElements[i][j] = min + j;
                }
            }

            // Holds the count tails for the elements after i; each pass prepends element i's
            // counts to every surviving tail.
            int[][] numOfElementsUnder = null;

            var numOfElementsUnderNew = new List<int[]>();
            for (int i = numOfElements.Length - 1; i >= 0; i--)
            {
                int meN = numOfElements[i].Length;

                if (numOfElementsUnder == null)
                {
                    // At the last element there is no tail yet, so meN null placeholders stand in;
                    // they are never read because the k loop below starts past the end of the
                    // array.
                    numOfElementsUnder = new int[meN][];
                }

                numOfElementsUnderNew.Clear();

                for (int j = 0; j < numOfElementsUnder.Length; j++)
                {
                    for (int s = 0; s < meN; s++)
                    {
                        var eNum = new int[elements.Count];
                        eNum[i] = numOfElements[i][s];
                        int count = 0;
                        for (int k = i + 1; k < numOfElements.Length && count < numOfElementsUnder[j].Length; k++)
                        {
                            eNum[k] = numOfElementsUnder[j][count];
                            count++;
                        }

                        double theo = CalcTheoreticalMass(eNum, elements.ToArray());
                        // Copied before the charge adjustment so the stored tail keeps neutral
                        // counts for the next element's pass.
                        var tailNum = (int[]) eNum.Clone();
                        if (charge > 0)
                        {
                            theo = MolUtil.ConvertToMz(theo, charge);
                            // Adds one hydrogen per charge to the reported formula only; theo was
                            // already converted by ConvertToMz, and the tail copy stays unchanged.
                            for (int k = 0; k < elements.Count; k++)
                            {
                                if (elements[k].Symbol == "H")
                                {
                                    eNum[k] += charge;
                                    break;
                                }
                            }
                        }
                        double diff = mass - theo;
                        if (unit == BoundUnit.amu)
                        {
                            diff = CalcAMU(mass, theo);
                        }
                        else if (unit == BoundUnit.mmu)
                        {
                            diff = CalcMMU(mass, theo);
                        }
                        else if (unit == BoundUnit.ppm)
                        {
                            diff = CalcPPM(mass, theo);
                        }
                        if (InTolerance(unit, mass, theo, bound))
                        {
                            double RDB = CalcUnsaturation(eNum, elements.ToArray());
                            var composition = new Composition(eNum, elements, theo, diff);

                            if (InUnsaturation(RDB)
                                && CalcNitrogenRule(composition.GetCountOfElement("N"), theo, option))
                            {
                                composition.Unsaturation = RDB;
                                result.Add(composition);
                            }
                        }

                        // Counts for element i rise with s, so once the mass passes 1.1 times the
                        // target the remaining counts for this tail are skipped and no tails are
                        // kept for them.
                        if (theo > 1.1*mass)
                        {
                            break;
                        }

                        if (i > 0)
                        {
                            numOfElementsUnderNew.Add(ArrayUtils.SubArray(tailNum, i, numOfElements.Length));
                        }
                    }
                }

                numOfElementsUnder = numOfElementsUnderNew.ToArray();
            }

            var compositions = ArrayUtils.ToArray(result);
            // Groups hits by absolute difference so exact ties share one key instead of clashing
            // in the sorted list.
            var goodDiffs = new SortedList<double, List<Composition>>();

            for (int i = 0; i < result.Count; i++)
            {
                double diff = Math.Abs(compositions[i].Diff);

                if (goodDiffs.ContainsKey(diff))
                {
                    var list = goodDiffs[diff];
                    list.Add(compositions[i]);
                }
                else
                {
                    var list = new List<Composition>();
                    goodDiffs.Add(diff, list);
                    list.Add(compositions[i]);
                }
            }

            // Hits from earlier Calc calls stay in the set and are re-added here with the new
            // ones, in ascending order of absolute difference.
            result.Clear();

            foreach (var key in goodDiffs.Keys)
            {
                double diff = key;
                foreach (Composition composition in goodDiffs[diff])
                {
                    result.Add(composition);
                }
            }
        }

        private bool InUnsaturation(double unsaturation)
        {
            if (minRDB <= unsaturation && unsaturation <= maxRDB)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Nominal mass parity must match the parity of the nitrogen count: even needs even mass
        /// and even N, odd needs odd mass and odd N, both accepts either case and none skips the
        /// test. Math.Round rounds halves to even, so 122.5 counts as 122.
        /// </summary>
        private static bool CalcNitrogenRule(int numOfNitrogen, double theoMass, NitrogenRule option)
        {
            if (option == NitrogenRule.none)
            {
                return true;
            }
            if (option == NitrogenRule.even || option == NitrogenRule.both)
            {
                if (Math.Round(theoMass, 0)%2 == 0 && numOfNitrogen%2 == 0)
                {
                    return true;
                }
            }
            if (option == NitrogenRule.odd || option == NitrogenRule.both)
            {
                if (Math.Round(theoMass, 0)%2 != 0 && numOfNitrogen%2 != 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static double CalcTheoreticalMass(int[] eNum, Element[] elements)
        {
            double theoretical = 0;

            for (int i = 0; i < eNum.Length; i++)
            {
                theoretical += eNum[i]*elements[i].IsotopicMass;
            }

            return theoretical;
        }

        private static double CalcAMU(double measured, double theoretical)
        {
            return measured - theoretical;
        }

        /// <summary>
        /// Returns NaN for a zero theoretical mass, which fails the &lt;= test in InTolerance;
        /// 500.001 against 500 gives 2 ppm.
        /// </summary>
        private static double CalcPPM(double measured, double theoretical)
        {
            if (theoretical == 0)
            {
                return double.NaN;
            }
            return 1.0*Math.Pow(10, 6)*(measured - theoretical)/theoretical;
        }

        private static double CalcMMU(double measured, double theoretical)
        {
            return Math.Pow(10, 3)*CalcAMU(measured, theoretical);
        }

        /// <summary>
        /// RDB = 1 + half the sum of count*(valence-2). For C6H6 with valences 4 and 1, 6*2 +
        /// 6*(-1) = 6, so RDB = 4. Calc passes counts that already include the charge hydrogens.
        /// </summary>
        private static double CalcUnsaturation(int[] eNum, Element[] elements)
        {
            double bindingAbility = 0;

            for (int i = 0; i < eNum.Length; i++)
            {
                bindingAbility += eNum[i]*(elements[i].Valence - 2);
            }

            return 1 + (0.5*bindingAbility);
        }

        /// <summary>
        /// Any unit other than ppm, amu or mmu throws.
        /// </summary>
        private static bool InTolerance(BoundUnit unit, double measured, double theoretical, double bound)
        {
            if (unit == BoundUnit.ppm)
            {
                return Math.Abs(CalcPPM(measured, theoretical)) <= bound;
            }
            if (unit == BoundUnit.amu)
            {
                return Math.Abs(CalcAMU(measured, theoretical)) <= bound;
            }
            if (unit == BoundUnit.mmu)
            {
                return Math.Abs(CalcMMU(measured, theoretical)) <= bound;
            }
            throw new Exception("Problems with Limiting mass");
        }

        #endregion
    }
}
