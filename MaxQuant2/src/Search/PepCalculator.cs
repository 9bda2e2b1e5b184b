/*
 * Collects counts of correct and incorrect identifications, bucketed by modification count and by
 * a cleavage code, and turns them into a multiplicative factor. Calls must run in order: Add for
 * every training case, then Finish once to fix the largest trustworthy bucket of each kind, then
 * GetValue, which clamps larger inputs to those buckets.
 */
using System.Collections.Generic;
using BasicLib.Util;
using MsLib.Data;
using MsLib.Fragment;
using MsLib.Search;
using System;
using MsLib.Mol;

namespace MaxQuant2.Search{
    public class PepCalculator
    {
        private readonly Dictionary<int, int> nmodCorrectCount = new Dictionary<int, int>();
        private readonly Dictionary<int, int> nmodIncorrectCount = new Dictionary<int, int>();
        private readonly Dictionary<int, int> ncleaveCorrectCount = new Dictionary<int, int>();
        private readonly Dictionary<int, int> ncleaveIncorrectCount = new Dictionary<int, int>();
        private const int minCount = 10;
        private int maxNmod;
        private int maxNcleave;

        /// <summary>
        /// The factor is min(incorrect/correct, 1) for the modification bucket times the same for
        /// the cleavage bucket; for example, 5/20 = 0.25 times a capped 30/10 gives 0.25. Both
        /// clamped keys must have been seen by Add.
        /// </summary>
        public double GetValue(int nmods, bool consecutiveCleave, int ncleave){
            int tryCleave = CalcNcleaveStored(ncleave, consecutiveCleave);
            nmods = Math.Min(nmods, maxNmod);
            tryCleave = Math.Min(tryCleave, maxNcleave);
            return Math.Min((nmodIncorrectCount[nmods] / (double)nmodCorrectCount[nmods]), 1) * Math.Min((ncleaveIncorrectCount[tryCleave] / (double)ncleaveCorrectCount[tryCleave]), 1);
        }

        public void Add(bool correct, int nmods, bool consecutiveCleave, int ncleave){
            int tryCleave = CalcNcleaveStored(ncleave, consecutiveCleave);
            if(!nmodCorrectCount.ContainsKey(nmods)){
                nmodCorrectCount.Add(nmods, 0);
                nmodIncorrectCount.Add(nmods, 0);
            }
            if(!ncleaveCorrectCount.ContainsKey(tryCleave)){
                ncleaveCorrectCount.Add(tryCleave, 0);
                ncleaveIncorrectCount.Add(tryCleave, 0);
            }
            if(correct){
                nmodCorrectCount[nmods]++;
                ncleaveCorrectCount[tryCleave]++;
            }else{
                nmodIncorrectCount[nmods]++;
                ncleaveIncorrectCount[tryCleave]++;
            }
        }

        /// <summary>
        /// Maps inputs to distinct keys: 0 → 0, 1 consecutive → 1, 1 non-consecutive → 2, and n ≥ 2
        /// → n + 1 (so 2 → 3).
        /// </summary>
        private static int CalcNcleaveStored(int ncleave, bool consecutiveCleave){
            if(ncleave == 0){
                return 0;
            }
            if(ncleave == 1){
                return consecutiveCleave ? 1 : 2;
            }
            return ncleave + 1;
        }

        /// <summary>
        /// Walks the sorted keys and stops at the first one with fewer than minCount incorrect
        /// cases or a gap in the keys; for example, keys 0, 1, 2, 4 stop at 4 and give 2. Needs at
        /// least one Add beforehand.
        /// </summary>
        public void Finish(){
            int[] nmods = nmodCorrectCount.GetKeys();
            Array.Sort(nmods);
            maxNmod = nmods[0];
            bool set = false;
            for(int i = 1; i < nmods.Length; i++){
                if(nmodIncorrectCount[nmods[i]] < minCount || nmods[i] > nmods[i - 1] + 1){
                    maxNmod = nmods[i - 1];
                    set = true;
                    break;
                }
            }
            if(!set){
                maxNmod = nmods[nmods.Length - 1];
            }
            int[] ncleaveKeys = ncleaveCorrectCount.GetKeys();
            Array.Sort(ncleaveKeys);
            maxNcleave = ncleaveKeys[0];
            set = false;
            for(int i = 1; i < ncleaveKeys.Length; i++){
                if(ncleaveIncorrectCount[ncleaveKeys[i]] < minCount || ncleaveKeys[i] > ncleaveKeys[i - 1] + 1){
                    maxNcleave = ncleaveKeys[i - 1];
                    set = true;
                    break;
                }
            }
            if(!set){
                maxNcleave = ncleaveKeys[ncleaveKeys.Length - 1];
            }
        }
    }
}
