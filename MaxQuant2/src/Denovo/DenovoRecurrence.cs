/*
 * Finds the highest-scoring sequence path by depth-first recursion over the step tables in
 * PossibleSteps. Starting from a path's last node, Recur extends a clone of the path by every
 * one-step transition and, while the internal two-step count is below the limit, by every two-step
 * transition, then recurses on each. Terminal steps whose target equals the current node are also
 * tried, but those finished paths are only scored and are not extended further. Every candidate
 * with a positive LastScore is rescored with CalcAdditionalScores and compared against the single
 * best path that the caller passes by reference.
 */
using System;
using System.Collections.Generic;
using MsLib.Enums;
using MsLib.Mol;

namespace MaxQuant2.Denovo
{
    public class DenovoRecurrence
    {
        /// <summary>
        /// Two-step extensions are tried only while the path's InternalTwoStepCount is below this
        /// value; at a count of 3, only one-step and terminal steps are explored from that node.
        /// </summary>
        private const int maxInternalTwoStepCount = 3;
        
        private readonly SpecInfo si;
        private readonly PossibleSteps ps;
        private readonly DenovoScore ds;
        private readonly Enzyme[] enzymes;
        private readonly EnzymeMode enzymeMode;
        private readonly double probNorm;
        /// <summary>
        /// The caller's cache is held by reference and handed to every CalcAdditionalScores call.
        /// </summary>
        private readonly Dictionary<Tuple<int, int>, int[][][]> indexCache;

        public DenovoRecurrence(PossibleSteps ps, SpecInfo si, DenovoScore ds,
            Enzyme[] enzymes, EnzymeMode enzymeMode, double probNorm, Dictionary<Tuple<int, int>, int[][][]> indexCache)
        {
            this.si = si;
            this.ps = ps;
            this.ds = ds;
            this.enzymes = enzymes;
            this.enzymeMode = enzymeMode;
            this.probNorm = probNorm;
            this.indexCache = indexCache;
        }

        /// <summary>
        /// bestPath may start as null; the first scored path replaces it, and later paths replace
        /// it only with a strictly greater TotalScore, so on a tie the earlier path is kept.
        /// </summary>
        public void Recur(ref SequencePath bestPath, SequencePath path)
        {
            // Every intermediate path that has a positive last step score is itself a candidate,
            // not just paths that reach a terminal step.
            if (path.LastScore > 0)
            {
                path.CalcAdditionalScores(si, ps, ds, indexCache, enzymes, enzymeMode, probNorm);

                if (bestPath == null || path.TotalScore > bestPath.TotalScore)
                {
                    bestPath = path;
                }
            }

            int lastNode = path.LastNode;
            for (int i = 0; i < ps.oneSteps[lastNode].Length; i++)
            {
                // A clone is made for each branch because path itself is extended again by the
                // later loops.
                SequencePath newPath = (SequencePath)path.Clone();
                newPath.Add(ps.oneSteps[lastNode][i], ps.oneStepScores[lastNode][i], ps.oneStepTargets[lastNode][i], false);
                Recur(ref bestPath, newPath);
            }

            if (path.InternalTwoStepCount < maxInternalTwoStepCount)
            {
                for (int i = 0; i < ps.twoSteps[lastNode].Length; i++)
                {
                    SequencePath newPath = (SequencePath)path.Clone();
                    newPath.Add(ps.twoSteps[lastNode][i], ps.twoStepScores[lastNode][i], ps.twoStepTargets[lastNode][i], true);
                    Recur(ref bestPath, newPath);
                }
            }

            for (int i = 0; i < ps.lastOneSteps.Length; i++)
            {
                if (path.LastNode == ps.lastOneStepTargets[i])
                {
                    // Once the path has a start, a terminal step is allowed only if its isy flag
                    // equals the path's IsYStart.
                    if (path.HasStart && path.IsYStart != ps.lastOneStepIsy[i]) continue;

                    SequencePath newPath = (SequencePath)path.Clone();
                    newPath.AddLast(ps.lastOneSteps[i], ps.lastOneStepScores[i],
                           ps.lastOneStepTargets[i], ps.lastOneStepIsy[i], false);
                    // Finished paths are scored here and are not passed to Recur again.
                    if (newPath.LastScore > 0)
                    {
                        newPath.CalcAdditionalScores(si, ps, ds, indexCache, enzymes, enzymeMode, probNorm);

                        if (bestPath == null || newPath.TotalScore > bestPath.TotalScore)
                        {
                            bestPath = newPath;
                        }
                    }
                }
            }

            for (int i = 0; i < ps.lastTwoSteps.Length; i++)
            {
                if (path.LastNode == ps.lastTwoStepTargets[i])
                {
                    if (path.HasStart && path.IsYStart != ps.lastTwoStepIsy[i]) continue;

                    SequencePath newPath = (SequencePath)path.Clone();
                    newPath.AddLast(ps.lastTwoSteps[i], ps.lastTwoStepScores[i],
                           ps.lastTwoStepTargets[i], ps.lastTwoStepIsy[i], true);

                    if (newPath.LastScore > 0)
                    {
                        newPath.CalcAdditionalScores(si, ps, ds, indexCache, enzymes, enzymeMode, probNorm);

                        if (bestPath == null || newPath.TotalScore > bestPath.TotalScore)
                        {
                            bestPath = newPath;
                        }
                    }
                }
            }
        }
    }
}
