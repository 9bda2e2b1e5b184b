/*
 * Keeps a growing table of detected peaks and isotope clusters as parallel lists indexed by entry,
 * plus per-SILAC-cluster lists of member entry indices and amino-acid counts. AddPeak appends one
 * unclustered peak, AddIso appends one isotope cluster represented by one member peak picked from
 * intens, and AddSilac appends one entry per isotope cluster and then records the group. SortMe
 * reorders every per-entry list by monoisotopic m/z; MatchIsotope and MatchSilac then scan the m/z
 * window around a query and filter it by charge, retention time and, for SILAC, label and
 * amino-acid counts. Write and the file constructor store and restore the same tab-separated
 * layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BasicLib.Util;
using MaxQuant2.Features;
using MsLib.Mol;

namespace MaxQuant2.Realtime
{
    public class RealTimePeakList
    {
        /// <summary>
        /// Set once SortMe has run, so a later call returns at once without reordering again.
        /// </summary>
        private bool sorted = false;
        /// <summary>
        /// Every list from here to _uid holds one value per entry and must stay the same length,
        /// because all of them are read with one shared index and reordered together by SortMe.
        /// </summary>
        private List<double> mzs = new List<double>();
        private List<double> monoisotopicMzs = new List<double>();
        private List<float> mzerr = new List<float>();
        private List<int> charge = new List<int>();
        private List<int> silacIndex = new List<int>();
        private List<int> whichSilac = new List<int>();
        private List<bool> sequenced = new List<bool>();
        private List<bool> marked = new List<bool>();
        private List<int> sequenceCount = new List<int>();
        private List<float> startTime = new List<float>();
        private List<float> endTime = new List<float>();
        private List<float> maxTime = new List<float>();
        private List<float> maxIntensity = new List<float>();
        private List<int> isoPatternPos = new List<int>();
        private List<int> msmsScanID = new List<int>();
        private List<int> _uid = new List<int>();

        /// <summary>
        /// One element per SILAC cluster, holding the entry indices of its isotope clusters and its
        /// amino-acid counts; an entry's silacIndex points into both lists.
        /// </summary>
        private readonly List<int[]> isoIndices = new List<int[]>();
        private readonly List<int[]> aaCounts = new List<int[]>();

        public RealTimePeakList()
        {
        }

        /// <summary>
        /// Reads the layout Write produces: an entry count, then one tab-separated row per entry,
        /// then a SILAC cluster count followed by two lines per cluster.
        /// </summary>
        public RealTimePeakList(string filename)
        {
            StreamReader reader = new StreamReader(filename);
            string line = reader.ReadLine();
            int count = int.Parse(line.Trim());
            for (int i = 0; i < count; i++)
            {
                line = reader.ReadLine();
                string[] s = line.Split('\t');
                mzs.Add(double.Parse(s[0]));
                monoisotopicMzs.Add(double.Parse(s[1]));
                mzerr.Add(float.Parse(s[2]));
                charge.Add(int.Parse(s[3]));
                silacIndex.Add(int.Parse(s[4]));
                whichSilac.Add(int.Parse(s[5]));
                sequenced.Add(bool.Parse(s[6]));
                marked.Add(bool.Parse(s[7]));
                msmsScanID.Add(int.Parse(s[8]));
                startTime.Add(float.Parse(s[9]));
                endTime.Add(float.Parse(s[10]));
                maxTime.Add(float.Parse(s[11]));
                maxIntensity.Add(float.Parse(s[12]));
                isoPatternPos.Add(int.Parse(s[13]));
                // The uid column is optional, so rows with only 14 columns get -1.
                if (s.Length > 14) _uid.Add(int.Parse(s[14]));
                else _uid.Add(-1);
                sequenceCount.Add(0);
            }
            // sequenceCount is not stored in the file, so after loading every entry starts at 0.
            line = reader.ReadLine();
            // The second section gives the SILAC cluster count, then for each cluster one line of
            // entry indices and one line of amino-acid counts.
            count = int.Parse(line.Trim());
            for (int i = 0; i < count; i++)
            {
                line = reader.ReadLine();
                string[] s = line.Split('\t');
                int[] items = new int[s.Length];
                for (int j = 0; j < items.Length; j++)
                {
                    items[j] = int.Parse(s[j]);
                }
                isoIndices.Add(items);

                line = reader.ReadLine();
                // An empty amino-acid line yields an empty array instead of parsing a single empty
                // field.
                s = line.Length == 0 ? new string[0] : line.Split('\t');
                items = new int[s.Length];
                for (int j = 0; j < items.Length; j++)
                {
                    items[j] = int.Parse(s[j]);
                }
                aaCounts.Add(items);
            }
            reader.Close();
        }

        /// <summary>
        /// One per SILAC cluster recorded by AddSilac or read from file.
        /// </summary>
        public int SilacCount => isoIndices.Count;
        /// <summary>
        /// Total entries, counting clusters and single peaks alike.
        /// </summary>
        public int IsoCount => mzs.Count;

        public int GetMsmsScanNumber(int i)
        {
            return msmsScanID[i];
        }

        /// <summary>
        /// Applies the same permutation a, computed from monoisotopicMzs, to each per-entry list so
        /// that columns stay aligned; isoIndices and aaCounts are not reordered.
        /// </summary>
        public void SortMe()
        {
            if (sorted) return;
            int[] a = monoisotopicMzs.ToArray().Order();
            mzs = mzs.SubList(a);
            monoisotopicMzs = monoisotopicMzs.SubList(a);
            mzerr = mzerr.SubList(a);
            charge = charge.SubList(a);
            silacIndex = silacIndex.SubList(a);
            whichSilac = whichSilac.SubList(a);
            sequenced = sequenced.SubList(a);
            marked = marked.SubList(a);
            sequenceCount = sequenceCount.SubList(a);
            msmsScanID = msmsScanID.SubList(a);
            startTime = startTime.SubList(a);
            endTime = endTime.SubList(a);
            maxTime = maxTime.SubList(a);
            maxIntensity = maxIntensity.SubList(a);
            isoPatternPos = isoPatternPos.SubList(a);
            _uid = _uid.SubList(a);
            sorted = true;
        }

        public void Write(string filename)
        {
            Write(filename, new RealTimePeak[0]);
        }

        /// <summary>
        /// Writes the entry count, then one 15-column row per entry in the column order the file
        /// constructor parses, then the SILAC count and two lines per cluster; sequenceCount is not
        /// written.
        /// </summary>
        public void Write(string filename, RealTimePeak[] peaks)
        {
            StreamWriter writer = new StreamWriter(filename);
            writer.WriteLine(mzs.Count);
            var uids = new HashSet<int>();
            for (int i = 0; i < mzs.Count; i++)
            {
                StringBuilder line = new StringBuilder();
                line.Append(mzs[i]);
                line.Append("\t" + monoisotopicMzs[i]);
                line.Append("\t" + mzerr[i]);
                line.Append("\t" + charge[i]);
                line.Append("\t" + silacIndex[i]);
                line.Append("\t" + whichSilac[i]);
                line.Append("\t" + sequenced[i]);
                line.Append("\t" + marked[i]);
                line.Append("\t" + msmsScanID[i]);
                line.Append("\t" + startTime[i]);
                line.Append("\t" + endTime[i]);
                line.Append("\t" + maxTime[i]);
                line.Append("\t" + maxIntensity[i]);
                line.Append("\t" + isoPatternPos[i]);
                line.Append("\t" + _uid[i]);
                if (_uid[i] != -1) uids.Add(_uid[i]);

                writer.WriteLine(line.ToString());
            }
            writer.WriteLine(isoIndices.Count);
            for (int i = 0; i < isoIndices.Count; i++)
            {
                writer.WriteLine(StringUtils.Concat("\t", isoIndices[i]));
                writer.WriteLine(StringUtils.Concat("\t", aaCounts[i]));
            }
            writer.Close();
        }

        /// <summary>
        /// Appends one entry per isotope cluster in ics, all sharing the same silacIndex, and then
        /// records the group's entry indices and amino-acid counts.
        /// </summary>
        public void AddSilac(RealTimeSilacCluster sc, RealTimeIsotopeCluster[] ics, double[] mz, float[] mzErr,
            RealTimePeak[] peaks, float[] intens, List<double> times, int[] isoStart, RealTimeTargetingMode targeting)
        {
            int[] input = new int[ics.Length];
            for (int i = 0; i < input.Length; i++)
            {
                // Each AddIso call appends exactly one entry, so mzs.Count + i is the index the
                // i-th cluster will receive; for example, 40 existing entries and three clusters
                // give 40, 41 and 42.
                input[i] = mzs.Count + i;
            }
            for (int i = 0; i < ics.Length; i++)
            {
                RealTimeIsotopeCluster ic = ics[i];
                // isoIndices.Count is read before the Add below, so it equals the index this SILAC
                // cluster will occupy in isoIndices and aaCounts.
                AddIso(ic, isoIndices.Count, i, mz, mzErr, peaks, intens, times, isoStart[i], targeting);
            }
            isoIndices.Add(input);
            aaCounts.Add(sc.AaCounts);
        }

        /// <summary>
        /// Appends one entry for an isotope cluster, taking m/z, error, times and intensity from a
        /// single chosen member and the sequenced, uid and MSMS flags from the members as a group.
        /// </summary>
        public void AddIso(RealTimeIsotopeCluster ic, int silacInd, int whichSil, double[] mz, float[] mzErr, RealTimePeak[] peaks, float[] intens,
            List<double> times, int isoStartPos, RealTimeTargetingMode targeting)
        {
            // bestPeakTempInd is a position within ic.Members; bestPeakInd maps it back to an
            // index into mz, mzErr and peaks.
            var intsnew = intens.SubArray(ic.Members);
            int bestPeakTempInd = intsnew.MaxInd();
            int bestPeakInd = ic.Members[bestPeakTempInd];

            mzs.Add(mz[bestPeakInd]);
            // Shifts the chosen peak's m/z back to the monoisotope: the difference is computed for
            // mz times charge at isotope position isoStartPos + bestPeakTempInd and then divided
            // by charge; for example, isoStartPos 0 with the second member chosen gives position
            // 1.
            monoisotopicMzs.Add(mz[bestPeakInd] - MolUtil.GetAverageDifferenceToMonoisotope(mz[bestPeakInd] * ic.Charge, isoStartPos + bestPeakTempInd) / ic.Charge);
            mzerr.Add(mzErr[bestPeakInd]);
            charge.Add(ic.Charge);
            silacIndex.Add(silacInd);
            whichSilac.Add(whichSil);
            bool seq = false;
            // sequenced becomes true as soon as any member has been sequenced.
            foreach (int temp in ic.Members)
                if (peaks[temp].Sequenced)
                {
                    seq = true;
                    break;
                }

            sequenced.Add(seq);

            // Uid and MSMS scan number both come from the first member in ic.Members order that
            // has one, and stay -1 otherwise.
            int uid = -1;
            foreach (int temp in ic.Members)
                if (peaks[temp].Uid != -1)
                {
                    uid = peaks[temp].Uid;
                    break;
                }
            _uid.Add(uid);

            int msmsScanId = -1;
            foreach (int temp in ic.Members)
                if (peaks[temp].MsmsScanNumber != -1)
                {
                    msmsScanId = peaks[temp].MsmsScanNumber;
                    break;
                }
            msmsScanID.Add(msmsScanId);
            // In Sequenced targeting mode an entry starts marked only when some member was
            // sequenced and an MSMS scan number was found; in every other mode it starts unmarked.
            if (targeting == RealTimeTargetingMode.Sequenced)
            {
                marked.Add(seq && msmsScanId != -1);
            }
            else
            {
                marked.Add(false);
            }
            sequenceCount.Add(0);
            // Times come from the chosen peak alone; its FirstScanIndex and LastScanIndex index
            // into times.
            startTime.Add((float)times[peaks[bestPeakInd].FirstScanIndex]);
            endTime.Add((float)times[peaks[bestPeakInd].LastScanIndex]);
            RealTimePeak peak = peaks[bestPeakInd];
            double timePoint;
            float maxint = peak.GetMaxIntensity(times, out timePoint);
            maxTime.Add((float)timePoint);
            maxIntensity.Add(maxint);
            isoPatternPos.Add(isoStartPos + bestPeakTempInd);
        }

        /// <summary>
        /// Appends an unclustered peak whose charge, silacIndex, whichSilac and isoPatternPos are
        /// all -1 and whose m/z and monoisotopic m/z are both the center mass; the charge of -1
        /// lets MatchIsotope accept it for any query charge.
        /// </summary>
        public void AddPeak(RealTimePeak peak, List<double> times)
        {
            double timePoint;
            float maxint = peak.GetMaxIntensity(times, out timePoint);
            mzs.Add(peak.CenterMass);
            monoisotopicMzs.Add(peak.CenterMass);
            mzerr.Add((float)peak.MzError);
            charge.Add(-1);
            silacIndex.Add(-1);
            whichSilac.Add(-1);
            sequenced.Add(peak.Sequenced);
            marked.Add(peak.Marked);
            sequenceCount.Add(peak.SequenceCount);
            msmsScanID.Add(peak.Uid);
            startTime.Add((float)times[peak.FirstScanIndex]);
            endTime.Add((float)times[peak.LastScanIndex]);
            maxTime.Add((float)timePoint);
            maxIntensity.Add(maxint);
            isoPatternPos.Add(-1);
            _uid.Add(peak.Uid);
        }

        // 
        // Getters
        //
        public int[] GetIsoIndices(int index) { return isoIndices[index]; }
        public double GetMz(int index) { return mzs[index]; }
        public double GetMonoMz(int index) { return monoisotopicMzs[index]; }
        public float GetMzErr(int index) { return mzerr[index]; }
        public int GetCharge(int index) { return charge[index]; }
        public int GetSilacIndex(int index) { return silacIndex[index]; }
        public int GetWhichSilac(int index) { return whichSilac[index]; }
        public bool GetSequenced(int index) { return sequenced[index]; }
        public void SetSequenced(int index, bool b) { sequenced[index] = b; }
        public int GetSequenceCount(int index) { return sequenceCount[index]; }
        public void SetSequenceCount(int index, int count) { sequenceCount[index] = count; }
        public bool GetMarked(int index) { return marked[index]; }
        public void SetMarked(int index, bool b) { marked[index] = b; }
        public int GetMsMsScanId(int index) { return msmsScanID[index]; }
        public void SetMsmsScanId(int index, int id) { msmsScanID[index] = id; }
        public float GetStartTime(int index) { return startTime[index]; }
        public float GetEndTime(int index) { return endTime[index]; }
        public float GetMaxTime(int index) { return maxTime[index]; }
        public float GetMaxIntensity(int index) { return maxIntensity[index]; }
        public int GetIsoPatternPos(int index) { return isoPatternPos[index]; }
        public int[] GetAaCounts(int index) { return aaCounts[index]; }
        public int GetUid(int index) { return _uid[index]; }
        public void SetUid(int index, int uid) { _uid[index] = uid; }

        /// <summary>
        /// Returns the entries whose monoisotopic m/z lies within massPpmTol ppm of monoMz, whose
        /// charge equals charge or is -1, and whose retention time passes the fixed window and the
        /// optional dynamic window; the contiguous index scan relies on the m/z order that SortMe
        /// sets.
        /// </summary>
        public int[] MatchIsotope(double monoMz, int charge, float maxTime, double massPpmTol, float timeTol, RealTimeExtrapolator extrapolator, bool matchBeginning, bool dynamicTimeWindow)
        {
            // Half-width of the window in m/z: for example, 10 ppm at 500 gives 0.005, so the
            // window runs from 499.995 to 500.005.
            double mlow = massPpmTol * monoMz * 1e-6;
            double minMz = monoMz - mlow;
            double maxMz = monoMz + mlow;

            int minIndex = monoisotopicMzs.CeilIndex(minMz);
            int maxIndex = monoisotopicMzs.FloorIndex(maxMz);
            // A -1 from either lookup, or crossed indices, means no entry falls in the window, so
            // an empty array is returned.
            if (minIndex == -1 || maxIndex == -1 || minIndex > maxIndex)
            {
                return new int[0];
            }
            List<int> matching = new List<int>();
            for (int i = minIndex; i <= maxIndex; i++)
            {
                // Check precursor charge
                if (this.charge[i] != -1 && this.charge[i] != charge) continue;

                // Check retention time
                double timePoint = matchBeginning ? startTime[i] : this.maxTime[i];
                // With matchBeginning the entry's start time is compared instead of its apex time;
                // for example, a timeTol of 1 rejects a difference of 1.2.
                if (Math.Abs(timePoint - maxTime) > timeTol) continue;
                
                // When the extrapolator has means at this time and dynamicTimeWindow is on, the
                // signed difference must also lie within LastMean minus lower and LastMean plus
                // upper, with the bounds scaled by 2 for start times and by 1.2 for apex times;
                // for example, LastMean 0.1 and LastUpper 0.5 at the apex reject differences above
                // 0.7.
                if (extrapolator.HasMeans(maxTime) && dynamicTimeWindow)
                {
                    var upper = extrapolator.LastUpper*(matchBeginning ? 2 : 1.2);
                    if (timePoint-maxTime > extrapolator.LastMean + upper) continue;

                    var lower = extrapolator.LastLower * (matchBeginning ? 2 : 1.2);
                    if (timePoint - maxTime < extrapolator.LastMean - lower) continue;
                }
                matching.Add(i);
            }
            return matching.ToArray();
        }

        /// <summary>
        /// Uses the same m/z window and time tests as MatchIsotope, but the charge must equal ch
        /// exactly, so AddPeak entries (charge -1) match only when ch is -1; an entry must also
        /// share whichSil, and its SILAC cluster's amino-acid counts must equal aaC.
        /// </summary>
        public int[] MatchSilac(double monoMz, int ch, int whichSil, float maxT, int[] aaC, double massPpmTol, float timeTol, RealTimeExtrapolator extrapolator, bool matchBeginning, bool dynamicTimeWindow)
        {
            double mlow = massPpmTol * monoMz * 1e-6;
            double minMz = monoMz - mlow;
            double maxMz = monoMz + mlow;

            int minIndex = monoisotopicMzs.CeilIndex(minMz);
            int maxIndex = monoisotopicMzs.FloorIndex(maxMz);
            if (minIndex == -1 || maxIndex == -1 || minIndex > maxIndex)
            {
                return new int[0];
            }
            List<int> matching = new List<int>();
            for (int i = minIndex; i <= maxIndex; i++)
            {
                if (charge[i] != ch) continue;

                double timePoint = matchBeginning ? startTime[i] : maxTime[i];

                // check retention time
                if (Math.Abs(timePoint - maxT) > timeTol) continue;
                
                if (extrapolator.HasMeans(maxT) && dynamicTimeWindow)
                {
                    var upper = extrapolator.LastUpper;
                    if (matchBeginning) upper *= 2;
                    else upper *= 1.2;
                    if (timePoint - maxT > extrapolator.LastMean + upper) continue;

                    var lower = extrapolator.LastLower;
                    if (matchBeginning) lower *= 2;
                    else lower *= 1.2;
                    if (timePoint - maxT < extrapolator.LastMean - lower) continue;
                }

                if (whichSilac[i] != whichSil) continue;

                bool ok = true;
                // silacIndex[i] selects the cluster's counts, and only the first aaC.Length values
                // are compared, so ac must be at least that long.
                var ac = aaCounts[silacIndex[i]];
                for (int j = 0; j < aaC.Length; j++)
                    if (aaC[j] != ac[j])
                    {
                        ok = false;
                        break;
                    }
                if (!ok) continue;
                matching.Add(i);
            }
            return matching.ToArray();
        }

        /// <summary>
        /// Returns the candidate whose monoisotopic m/z is nearest monoMz. A single candidate is
        /// returned without comparison, an empty array gives -1, and ties keep the earlier
        /// candidate because the test is strict; for example, monoMz 500.0 with candidates at
        /// 500.003 and 499.998 picks the second.
        /// </summary>
        public int GetBestCandidate(double monoMz, int[] candidates)
        {
            if (candidates.Length == 1)
            {
                return candidates[0];
            }
            double bestmz = double.MaxValue;
            int bestind = -1;
            foreach (int ind in candidates)
            {
                var dist = Math.Abs(monoMz - monoisotopicMzs[ind]);
                if (dist < bestmz)
                {
                    bestmz = dist;
                    bestind = ind;
                }
            }
            return bestind;
        }

        public bool IsSequenced(int index)
        {
            return sequenced[index];
        }

        public bool IsMarked(int index)
        {
            return marked[index];
        }
    }
}
