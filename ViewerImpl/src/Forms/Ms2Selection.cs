/*
 * Tracks which MS/MS scan precursors are selected in a raw file layer, in one of two modes. Single
 * mode holds one scan index and precursor index pair, where an index of -1 means nothing is
 * selected. Multi mode marks selected pairs in a jagged flag array sized from the layer. Select
 * picks the mode from its modifier flags and input count. The step methods move a single selection
 * through precursors and scans, and GetSelection reads either mode back as an ordered list that
 * the other methods build on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rawfiles;

namespace ViewerImpl.Forms {
    public class Ms2Selection {
        /// <summary>
        /// Indexed first by MS/MS scan, then by precursor; only read while multiSelect is true, and
        /// set to null whenever single mode is entered.
        /// </summary>
        private bool[][] ms2Selection;
        private bool multiSelect;

        /// <summary>
        /// Holds -1 for an empty single selection, which Any and GetSelection test for.
        /// </summary>
        private int singleSelectMs2Index;
        private byte singleSelectMs2Precursor;

        public void SelectFirstScan(RawFileLayer rfl) {
            multiSelect = false;
            ms2Selection = null;

            // A layer without MS/MS scans has no first one: nothing is selected then. With no raw
            // file loaded there is no layer, and the first scan is selected as before.
            singleSelectMs2Index = rfl == null ? 0 : Math.Min(0, rfl.Ms2Count - 1);
            singleSelectMs2Precursor = 0;
        }

        public void SelectLastScan(RawFileLayer rfl) {
            multiSelect = false;
            ms2Selection = null;

            singleSelectMs2Index = rfl.Ms2Count - 1;
            singleSelectMs2Precursor = (byte) (rfl.GetPrecursorCount(singleSelectMs2Index) - 1);
        }

        public void SelectNextScan(RawFileLayer rfl) {
            if (!Any()) {
                SelectFirstScan(rfl);
            } else {
                // GetSelection lists pairs in scan then precursor order, so in multi mode stepping
                // starts from the lowest selected pair.
                Tuple<int, byte> selection = GetSelection()[0];
                int ms2Index = selection.Item1;
                byte precursorIndex = selection.Item2;

                multiSelect = false;
                ms2Selection = null;

                // Steps through the precursors of one scan before moving on; for example (4, 2) in
                // a scan with three precursors goes to (5, 0).
                if (precursorIndex < rfl.GetPrecursorCount(ms2Index) - 1) {
                    singleSelectMs2Index = ms2Index;
                    singleSelectMs2Precursor = (byte) (precursorIndex + 1);
                } else {
                    // Clamped so the index never passes the layer's last MS/MS scan.
                    singleSelectMs2Index = Math.Min(ms2Index + 1, rfl.Ms2Count - 1);
                    singleSelectMs2Precursor = 0;
                }
            }
        }

        public void SelectPreviousScan(RawFileLayer rfl) {
            if (!Any()) {
                SelectFirstScan(rfl);
            } else {
                Tuple<int, byte> selection = GetSelection()[0];
                int ms2Index = selection.Item1;
                byte precursorIndex = selection.Item2;

                multiSelect = false;
                ms2Selection = null;

                if (precursorIndex > 0) {
                    singleSelectMs2Index = ms2Index;
                    singleSelectMs2Precursor = (byte) (precursorIndex - 1);
                } else {
                    // Moving back across a scan boundary lands on the last precursor of the
                    // earlier scan; the index is clamped at 0.
                    singleSelectMs2Index = Math.Max(ms2Index - 1, 0);
                    singleSelectMs2Precursor = (byte) (rfl.GetPrecursorCount(singleSelectMs2Index) - 1);
                }
            }
        }

        public bool Select(List<Tuple<int, byte>> indexPrecursorPairs, bool add, bool toggle, RawFileLayer rfl) {
            // A plain selection of zero or one pair stays in single mode; modifiers or several
            // pairs switch to multi mode.
            if (indexPrecursorPairs == null || (!add && !toggle && indexPrecursorPairs.Count <= 1)) {
                if (!multiSelect && indexPrecursorPairs != null && indexPrecursorPairs.Count > 0) {
                    // Returns false only when the requested pair is already the single selection,
                    // letting callers skip redrawing.
                    if (singleSelectMs2Index == indexPrecursorPairs[0].Item1 && singleSelectMs2Precursor == indexPrecursorPairs[0].Item2) {
                        return false;
                    }
                }

                multiSelect = false;
                ms2Selection = null;
                if (indexPrecursorPairs == null || indexPrecursorPairs.Count == 0) {
                    singleSelectMs2Index = -1;
                    return true;
                } else {
                    singleSelectMs2Index = indexPrecursorPairs[0].Item1;
                    singleSelectMs2Precursor = indexPrecursorPairs[0].Item2;
                    return true;
                }
            }
            // Coming from single mode the flag array is null, so EnsureSelection starts empty and
            // the former single pair is not carried into the multi selection.
            multiSelect = true;

            bool newMultiSelection = EnsureSelection(rfl);
            // A freshly made array is already all false, so only a reused array needs clearing
            // when not adding.
            if (!add && !newMultiSelection) {
                ClearSelectionMulti();
            }

            foreach (Tuple<int, byte> indexPrecursorPair in indexPrecursorPairs) {
                int ms2Index = indexPrecursorPair.Item1;
                byte precursorIndex = indexPrecursorPair.Item2;

                // Pairs with scan index -1 stand for no scan and are skipped.
                if (ms2Index == -1) {
                    continue;
                }

                if (toggle) {
                    // Toggle flips each pair, so a pair listed twice ends unchanged.
                    ms2Selection[ms2Index][precursorIndex] = !ms2Selection[ms2Index][precursorIndex];
                } else {
                    ms2Selection[ms2Index][precursorIndex] = true;
                }
            }

            return true;
        }

        public List<Tuple<int, byte>> GetSelection() {
            if (!multiSelect) {
                return singleSelectMs2Index < 0
                    ? new List<Tuple<int, byte>>()
                    : new List<Tuple<int, byte>> {
                        new Tuple<int, byte>(singleSelectMs2Index, singleSelectMs2Precursor)
                    };
            }

            List<Tuple<int, byte>> result = new List<Tuple<int, byte>>();
            if (ms2Selection == null) {
                return result;
            }

            for (int i = 0; i < ms2Selection.Length; i++) {
                for (int j = 0; j < ms2Selection[i].Length; j++) {
                    if (ms2Selection[i][j]) { result.Add(new Tuple<int, byte>(i, (byte) j)); }
                }
            }

            return result;
        }

        internal void ClearSelection() {
            multiSelect = false;
            ms2Selection = null;
            singleSelectMs2Index = -1;
        }


        /// <summary>
        /// Resets the flags in place, keeping the array sized for the layer.
        /// </summary>
        private void ClearSelectionMulti() {
            foreach (bool[] subSelection in ms2Selection) {
                for (int i = 0; i < subSelection.Length; i++) {
                    subSelection[i] = false;
                }
            }
        }

        /// <summary>
        /// Filters the current selection to pairs whose scan time and precursor m/z both lie inside
        /// the inclusive bounds.
        /// </summary>
        public List<Tuple<int, byte>> GetSelectionInRectangle(double minMass, double maxMass, float minRt, float maxRt, RawFileLayer rfl) {
            List<Tuple<int, byte>> selection = GetSelection();
            List<Tuple<int, byte>> result = new List<Tuple<int, byte>>();

            foreach (Tuple<int, byte> s in selection) {
                float time = rfl.GetMs2Time(s.Item1);
                if (time < minRt || time > maxRt) { continue; }

                double[] mzs = rfl.GetMs2ParentMz(s.Item1);
                // A precursor index past the scan's parent m/z array has no mass to test and is
                // dropped.
                if (s.Item2 >= mzs.Length) { continue; }
                double mz = mzs[s.Item2];
                if (mz < minMass || mz > maxMass) { continue; }

                result.Add(s);
            }

            return result;
        }


        public void SelectInRectangle(double minMass, double maxMass, float minRt, float maxRt, bool add, bool toggle, RawFileLayer rfl) {
            List<Tuple<int, byte>> indexPrecursorPairs = rfl.GetMs2InRectangle(minMass, maxMass, minRt, maxRt);
            // A rectangle holding one precursor with no modifiers becomes a single selection; an
            // empty one with no modifiers clears the selection.
            Select(indexPrecursorPairs, add, toggle, rfl);
        }


        /// <summary>
        /// If this object did not have a selection yet, it will create an empty selection.
        /// </summary>
        /// <returns>True if a new selection was made</returns>
        private bool EnsureSelection(RawFileLayer rfl) {
            if (ms2Selection == null) {
                // The array size is fixed from the layer when created; pair indices passed to
                // Select must lie within it.
                ms2Selection = new bool[rfl.Ms2Count][];
                for (int i = 0; i < ms2Selection.Length; i++) {
                    ms2Selection[i] = new bool[rfl.GetPrecursorCount(i)];
                }
                return true;
            }
            return false;
        }

        public bool Any() {
            if (multiSelect) {
                // In multi mode the array is never null, since Select calls EnsureSelection right
                // after setting multiSelect.
                foreach (bool[] subSelection in ms2Selection) {
                    foreach (bool b in subSelection) {
                        if (b) {
                            return true;
                        }
                    }
                }
                return false;
            }
            return singleSelectMs2Index >= 0;
        }
    }
}
