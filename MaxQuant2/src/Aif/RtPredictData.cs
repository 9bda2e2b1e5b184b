/*
 * Predicts a peptide retention time from residue and modification counts with a fitted regression
 * model, and accepts an observed time within a fixed tolerance of the prediction.
 */
using Utils.Num.OldRegression;
using System;
using System.Collections.Generic;
using MsLib.Mol;
using MsLib.Data;

namespace MaxQuant2.Aif
{
    public class RtPredictData
    {
        readonly int count;
        readonly Dictionary<char, Dictionary<ushort, int>> map = new Dictionary<char, Dictionary<ushort, int>>();
        readonly AbstractRegressionModel qcc;
        readonly double rtTol;

        public RtPredictData(Dictionary<char, Dictionary<ushort, int>> map, int count, AbstractRegressionModel qcc, double rtTol)
        {
            this.map = map;
            this.count = count;
            this.qcc = qcc;
            this.rtTol = rtTol;
        }

        /// <summary>
        /// Counts each residue and modification pair into its map column, then evaluates qcc on the
        /// vector. Unmodified PEPTIDE puts 2 in both the P and E columns. A pair missing from map
        /// throws KeyNotFoundException.
        /// </summary>
        public double Predict(string sequence, PeptideModificationState mods)
        {
            double[] testData = new double[count];
            for (int i = 0; i < sequence.Length; i++)
            {
                char aa = sequence[i];
                ushort modInd = mods.GetModificationAt(i);
                int ind = map[aa][modInd];
                testData[ind]++;
            }
            return qcc.Test(testData);
        }

        /// <summary>
        /// The tolerance is inclusive: an rt of 30.5 against a prediction of 30.0 passes with rtTol
        /// 0.5.
        /// </summary>
        public bool IsValid(string sequence, PeptideModificationState mods, double rt)
        {
            double rt2 = Predict(sequence, mods);
            return Math.Abs(rt - rt2) <= rtTol;
        }
    }
}
