/*
 * Runs de novo sequencing over every MS2 spectrum of one raw file named in a parameter file, and
 * writes up to two candidate sequences per spectrum to a file next to the run. Go builds one
 * SpecInfo per spectrum, then spreads Compute over threads by spectrum index. Each Compute call
 * fills that index's slot in the shared DenovoIdentifications arrays. Compute asks GetOptimalPath
 * for the best-scoring path, removes that path's nodes from the spectrum and searches again for a
 * second path. GetOptimalPath picks the label state, and GetBestPath seeds DenovoRecurrence with
 * every positively scored starting step.
 */
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Search;
using MsLib;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using System;
using System.Collections.Generic;
using Utils.Util;

namespace MaxQuant2.Denovo
{
    public class DenovoSequencing
    {
        public void Go(int fileIndex, int nthreads, string mqparFile)
        {
            var maxQuantParams = MaxQuantParams.Read(mqparFile);
            var runLayer = new Run(maxQuantParams.FilePaths[fileIndex]).GetPosLayer();

            var groupParams = maxQuantParams.GetGroupParamsForFile(fileIndex);
            var ds = new DenovoScores(groupParams, maxQuantParams.deNovoVarMods, 100.0, 0.035, maxQuantParams);

            var rawFileLayer = runLayer.RawFileLayer;
            var peakListLayer = runLayer.PeakListLayer;
            var msmsData = runLayer.MsmsData;

            var fragmentSpectrumSettings = maxQuantParams.msmsParams;

            var ms2Count = rawFileLayer.Ms2Count;
            // The result arrays are sized by the MS2 count, so index i of each array belongs to
            // spectrum i.
            var di = new DenovoIdentifications(runLayer.BasePath + ".tags", ms2Count);

            var enzymes = Tables.ToEnzymes(groupParams.enzymes);
            var enzymeMode = groupParams.enzymeMode;
            var multiplicity = groupParams.multiplicity;

            // These peak list tables are loaded before any SpecInfo is built from the layer.
            peakListLayer.ReadMultiplets();
            peakListLayer.ReadScanInfoMulti();
            peakListLayer.ReadIsotopeClusterIndices();

            // Each spectrum gets its own SpecInfo, which Compute later changes by removing nodes,
            // so no two threads share one.
            var si = new SpecInfo[ms2Count];

            for (var i = 0; i < ms2Count; i++)
                si[i] = new SpecInfo(rawFileLayer, peakListLayer, msmsData, fragmentSpectrumSettings, i);

            var distributor = new ThreadDistributor(nthreads, ms2Count, i =>
            {
                // Each task writes only slot i of every output array, and 100.0 is passed as
                // probNorm, which reaches intensity scoring and the recursion.
                Compute(si[i], ds, multiplicity, 100.0, enzymes, enzymeMode,
                out di.Score[i], out di.NormalizedScore[i], out di.Sequence[i], out di.NtermMass[i], out di.CtermMass[i],
                out di.Score2[i], out di.NormalizedScore2[i], out di.Sequence2[i], out di.NtermMass2[i], out di.CtermMass2[i]);
            });
            distributor.Start();

            di.Write();
        }

        static void Compute(SpecInfo si, DenovoScores ds, int multiplicity, double probNorm, Enzyme[] enzymes, EnzymeMode enzymeMode,
            out float scores, out float normScores, out string sequence, out double ntermMasses, out double ctermMasses,
            out float scores2, out float normScores2, out string sequence2, out double ntermMasses2, out double ctermMasses2)
        {

            // A spectrum with no fragment mass array gets zero scores, empty sequences and NaN
            // terminal masses for both results.
            if (si.fragmentMasses == null)
            {
                scores = 0;
                normScores = 0;
                sequence = "";
                ntermMasses = double.NaN;
                ctermMasses = double.NaN;
                sequence2 = "";
                scores2 = 0;
                normScores2 = 0;
                ntermMasses2 = double.NaN;
                ctermMasses2 = double.NaN;
                return;
            }

            int bestInd;
            var sp = GetOptimalPath(si, ds, multiplicity, out bestInd, probNorm, enzymes, enzymeMode);

            // The raw score is ten times the path total, and the normalized score divides it by
            // the peptide mass and scales it by 100. For example, a total of 3.5 on a 1400 Da
            // peptide gives 35 and 2.5. With no path both are 0.
            scores = sp != null ? (float)(10.0 * sp.TotalScore) : 0;
            normScores = (float)(scores / si.peptideMass * 100);
            // ds[bestInd] is read only when a path exists, because bestInd is -1 otherwise.
            sequence = sp != null ? sp.GetSequence(ds[bestInd]) : "";
            ntermMasses = sp != null ? sp.GetNTermMass(si) : double.NaN;
            ctermMasses = sp != null ? sp.GetCTermMass(si) : double.NaN;

            if (sp != null)
            {
                // Taking out the first path's nodes makes the second search use the remaining
                // peaks, so the two results differ.
                si.RemoveNodes(sp);

                var sp2 = GetOptimalPath(si, ds, multiplicity, out bestInd, probNorm, enzymes, enzymeMode);

                scores2 = sp2 != null ? (float)(10.0 * sp2.TotalScore) : 0;
                normScores2 = (float)(scores2 / si.peptideMass * 100);
                sequence2 = sp2 != null ? sp2.GetSequence(ds[bestInd]) : "";
                ntermMasses2 = sp2 != null ? sp2.GetNTermMass(si) : double.NaN;
                ctermMasses2 = sp2 != null ? sp2.GetCTermMass(si) : double.NaN;

            }
            else
            {
                sequence2 = "";
                scores2 = 0;
                normScores2 = 0;
                ntermMasses2 = double.NaN;
                ctermMasses2 = double.NaN;
            }
        }

        static SequencePath GetBestPath(SpecInfo si, DenovoScore ds, Enzyme[] enzymes, EnzymeMode enzymeMode, double probNorm)
        {
            // A spectrum without peaks, as one can be once the first path's nodes are removed,
            // has no path.
            if (si.fragmentMasses.Length == 0)
            {
                return null;
            }
            return GetBestPath(si, new PossibleSteps(si, ds), ds, enzymes, enzymeMode, probNorm);
        }

        static SequencePath GetBestPath(SpecInfo si, PossibleSteps ps, DenovoScore ds, Enzyme[] enzymes, EnzymeMode enzymeMode, double probNorm)
        {
            // The cache is new for each spectrum and label state and is shared by every recursion
            // started below.
            var cache = new Dictionary<Tuple<int, int>, int[][][]>();
            var dr = new DenovoRecurrence(ps, si, ds, enzymes, enzymeMode, probNorm, cache);

            // dr.Recur updates spBest by reference, so after all seeds it holds the best path
            // found from any of them. Only steps with a positive score start a search.
            SequencePath spBest = null;
            for (var i = 0; i < ps.firstOneSteps.Length; i++)
            {
                if (ps.firstOneStepScores[i] > 0)
                {
                    var sp = new SequencePath(ps.firstOneSteps[i], ps.firstOneStepScores[i], ps.firstOneStepTargets[i], ps.firstOneStepIsy[i], false);
                    dr.Recur(ref spBest, sp);
                }
            }

            // Two-step starting moves are marked with true when the path is built.
            for (var i = 0; i < ps.firstTwoSteps.Length; i++)
            {
                if (ps.firstTwoStepScores[i] > 0)
                {
                    var sp = new SequencePath(ps.firstTwoSteps[i], ps.firstTwoStepScores[i], ps.firstTwoStepTargets[i], ps.firstTwoStepIsy[i], true);
                    dr.Recur(ref spBest, sp);
                }
            }

            // Then paths that start at each fragment node n are tried, using that node's scored
            // one-step successors.
            for (var n = 0; n < si.fragmentMasses.Length; n++)
            {
                for (var i = 0; i < ps.oneSteps[n].Length; i++)
                {
                    if (ps.oneStepScores[n][i] > 0)
                    {
                        var sp = new SequencePath(n, ps.oneSteps[n][i], ps.oneStepScores[n][i], ps.oneStepTargets[n][i]);
                        dr.Recur(ref spBest, sp);
                    }
                }
            }

            return spBest;
        }

        static SequencePath GetOptimalPath(SpecInfo si, DenovoScores ds, int multiplicity, out int bestInd, double probNorm, Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            // Intensity scores and interfering peaks are recomputed on every call, so the second
            // search in Compute sees the spectrum after node removal.
            si.CalcIntensityScores(probNorm, 100.0);
            si.CalcInterferingPeaks();

            SequencePath spBest;
            // A known label index fixes which score set is used. Otherwise each of the
            // multiplicity label states is tried and the highest total wins, and the strict
            // comparison keeps the lower index on ties.
            if (si.labelIndex >= 0)
            {
                spBest = GetBestPath(si, ds[si.labelIndex], enzymes, enzymeMode, probNorm);
                bestInd = si.labelIndex;
            }
            else
            {
                spBest = null;
                var bestScore = double.MinValue;
                // If no label state yields a path, bestInd stays -1 and null is returned.
                bestInd = -1;
                for (var i = 0; i < multiplicity; i++)
                {
                    var sp = GetBestPath(si, ds[i], enzymes, enzymeMode, probNorm);
                    if (sp != null && sp.TotalScore > bestScore)
                    {
                        bestScore = sp.TotalScore;
                        bestInd = i;
                        spBest = sp;
                    }
                }
            }
            return spBest;
        }
    }
}
