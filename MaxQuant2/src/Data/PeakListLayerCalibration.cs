/*
 * Serves the peak list of one raw file: it looks up which peak or isotope cluster an MS/MS scan
 * points to, computes multiplet masses and mass errors, and maps retention times between raw and
 * calibrated MS1 scales by linear interpolation in both directions. Most lookup tables (scan maps,
 * retention times, quartile medians, MS/MS matches) are loaded lazily by the matching Read* method
 * on first use, and each method checks for null again afterwards. GetNextPeakInds and ReadPeaks
 * work as a pair: the first picks peak indices of whole multiplets in sorted order, and the second
 * streams the binary data file from its start and keeps only those peaks. ReadPeaks and
 * CorrectMasses share dataReader and rewind it, and CorrectMasses leaves it closed and null so
 * that the next read reopens the rewritten file. Dispose disposes or drops every table and reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Data;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Features;
using MaxQuant2.Search;
using Utils.Num;

namespace MaxQuant2.Data
{
    ///<summary>Low-level repository for peak lists of one raw file.
    ///Provides functions for accessing
    ///<list type="bullet">
    ///    <item><description>the peaks.</description></item>
    ///    <item><description>isotope clusters.</description></item>
    ///    <item><description>The multiplets internally assembled from the clusters.</description></item>
    ///    <item><description>The number of peaks that were transferred during an MS/MS.</description></item>
    ///    <item><description>The peaks matched to MS/MS.</description></item>
    ///    <item><description>The retention times.</description></item>
    ///    <item><description>The mass calibration.</description></item>
    ///    <item><description>Data for backing up and restoring the object with all results.</description></item>
    ///</list>
    ///</summary>
    public partial class PeakListLayer
    {
        /// <summary>
        /// Returns the whole per-precursor array for a scan, the same array the two-argument
        /// overload indexes into. The map is loaded through ReadScanInfoIso on first call. The
        /// result is null if loading leaves the map null or the scan number is not a key.
        /// </summary>
        public int[] GetIsotopeIndexForMsmsScanNumber(int scanNumber)
        {
            if (msmsScanNumberToIsotopeIndex == null) ReadScanInfoIso();
            if (msmsScanNumberToIsotopeIndex == null) return null;
            return msmsScanNumberToIsotopeIndex.ContainsKey(scanNumber) ? msmsScanNumberToIsotopeIndex[scanNumber] : null;
        }

        /// <summary>
        /// Same lookup narrowed to one precursor position. -1 is returned in three cases: the map
        /// could not be loaded, the scan is unknown, or precursor is not below the array length.
        /// </summary>
        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            if (msmsScanNumberToIsotopeIndex == null) ReadScanInfoIso();
            if (msmsScanNumberToIsotopeIndex == null) return -1;
            if (!msmsScanNumberToIsotopeIndex.ContainsKey(scanNumber)) return -1;
            var arr = msmsScanNumberToIsotopeIndex[scanNumber];
            return precursor < arr.Length ? arr[precursor] : -1;
        }

        /// <summary>
        /// Same pattern against the separate Sim map, loaded by ReadScanInfoIsoSim. Loading either
        /// map does not fill the other.
        /// </summary>
        public int GetIsotopeIndexForMsmsScanNumberSim(int scanNumber, int precursor)
        {
            if (msmsScanNumberToIsotopeIndexSim == null) ReadScanInfoIsoSim();
            if (msmsScanNumberToIsotopeIndexSim == null) return -1;
            if (!msmsScanNumberToIsotopeIndexSim.ContainsKey(scanNumber)) return -1;
            var arr = msmsScanNumberToIsotopeIndexSim[scanNumber];
            return precursor < arr.Length ? arr[precursor] : -1;
        }

        /// <summary>
        /// Peak-index counterpart of the isotope lookup above, with the same -1 cases. It uses its
        /// own map, loaded by ReadScanInfoPeak.
        /// </summary>
        public int GetPeakIndexForMsmsScanNumber(int scanNumber, int precursor)
        {
            if (msmsScanNumberToPeakIndex == null) ReadScanInfoPeak();
            if (msmsScanNumberToPeakIndex == null) return -1;
            if (!msmsScanNumberToPeakIndex.ContainsKey(scanNumber)) return -1;
            var arr = msmsScanNumberToPeakIndex[scanNumber];
            return precursor < arr.Length ? arr[precursor] : -1;
        }

        /// <summary>
        /// Sim counterpart of the peak-index lookup, backed by msmsScanNumberToPeakIndexSim and
        /// ReadScanInfoPeakSim.
        /// </summary>
        public int GetPeakIndexForMsmsScanNumberSim(int scanNumber, int precursor)
        {
            if (msmsScanNumberToPeakIndexSim == null) ReadScanInfoPeakSim();
            if (msmsScanNumberToPeakIndexSim == null) return -1;
            if (!msmsScanNumberToPeakIndexSim.ContainsKey(scanNumber)) return -1;
            var arr = msmsScanNumberToPeakIndexSim[scanNumber];
            return precursor < arr.Length ? arr[precursor] : -1;
        }


        /// <summary>
        /// Delegates to the multiplet, passing the layer's MassErrorNormalization setting so all
        /// callers get errors on the same scale.
        /// </summary>
        public double GetMultipletMassError(int id)
        {
            return GetMultiplet(id).GetMassError(MassErrorNormalization);
        }

        /// <summary>
        /// Same as above but evaluates the error for a caller-supplied mass instead of the
        /// multiplet's own.
        /// </summary>
        internal double GetMultipletMassError(int id, double mass)
        {
            return GetMultiplet(id).GetMassError(MassErrorNormalization, mass);
        }

        /// <summary>Masses: id, id_L, id_M, id_H</summary>
        public double GetMultipletMass(int id, int index)
        {
            // The result is the calibrated multiplet mass shifted by the offset stored for the
            // requested member. For example, a calibrated mass of 1000.0 and MassDiffs[index] of
            // 8.0 give 1008.0. An index outside MassDiffs throws.
            var calibratedMass = GetCalibratedMultipletMass(id);
            var multiplet = GetMultiplet(id);
            return calibratedMass + multiplet.MassDiffs[index];
        }

        /// <summary>Masses: id, id_L, id_M, id_H</summary>
        public double GetMultipletMassSim(int id, int index)
        {
            // Mirrors GetMultipletMass but takes both the calibrated mass and the offsets from the
            // Sim multiplet set.
            var calibratedMass = GetCalibratedMultipletMassSim(id);
            var multiplet = GetMultipletSim(id);
            return calibratedMass + multiplet.MassDiffs[index];
        }

        public void SetRawInfo(int[] ms2ScanNumbersIn, float[] ms1RtIn, float[] ms2RtIn)
        {
            // Keeps references to the raw arrays, but the corrected arrays start as clones, so
            // later calibration can replace or edit them without touching the raw times. Both time
            // arrays must be non-null, since Clone is called on them.
            ms2ScanNumbers = ms2ScanNumbersIn;
            ms1Rt = ms1RtIn;
            ms1RtCorrected = (float[])ms1Rt.Clone();
            ms2Rt = ms2RtIn;
            ms2RtCorrected = (float[])ms2Rt.Clone();
        }

        internal void SetCalibratedRt(float[] newRt)
        {
            // newRt is matched to ms1Rt index by index, so it must not be longer than ms1Rt. Each
            // entry of deltat is the shift of one MS1 scan. For example, ms1Rt {10, 20} and newRt
            // {10.5, 19} give deltat {0.5, -1}.
            if (ms1Rt == null) ReadMzrtInfo();
            var deltat = new float[newRt.Length];
            for (int i = 0; i < deltat.Length; i++)
            {
                deltat[i] = newRt[i] - ms1Rt[i];
            }

            // MS2 times are shifted using the raw MS1 times and raw MS2 times, so this must run
            // before ms1RtCorrected is overwritten. Each MS2 time takes the delta of the MS1 index
            // that ArrayUtils.ClosestIndex returns for it.
            ms2RtCorrected = Apply(ms1Rt, deltat, ms2Rt);
            // Stores the caller's array itself, not a copy, so later changes to newRt by the
            // caller show up in CalibratedRt.
            ms1RtCorrected = newRt;
        }
        
        public float[] CalibratedRt
        {
            get
            {
                // Loads the raw and corrected MS1 times on first access and returns the live
                // corrected array, not a copy.
                if (ms1Rt == null) ReadMzrtInfo();
                return ms1RtCorrected;
            }
        }

        /// <summary>
        /// Shifts one time by the delta at the MS1 index returned by ClosestIndex. If that index
        /// falls outside deltat, for example a negative "not found" value, the time is returned
        /// unchanged.
        /// </summary>
        private static float Apply(float[] t, IList<float> deltat, float oldTime)
        {
            var ind = ArrayUtils.ClosestIndex(t, oldTime);
            return (ind >= 0 && ind < deltat.Count ? oldTime + deltat[ind] : oldTime);
        }
        /// <summary>
        /// Applies the single-time shift to every entry and returns a new array of the same length,
        /// leaving oldTimes untouched.
        /// </summary>
        private static float[] Apply(float[] t, IList<float> deltat, IList<float> oldTimes)
        {
            var res = new float[oldTimes.Count];
            for (int i = 0; i < oldTimes.Count; i++)
            {
                res[i] = Apply(t, deltat, oldTimes[i]);
            }
            return res;
        }

        public float GetCalibratedRtFromRt(float time)
        {
            // Reloads when either MS1 array is missing or empty. Both arrays are expected to be
            // index-aligned and ascending, because ms1Rt is binary-searched below.
            if (ms1Rt == null || ms1Rt.Length == 0 || ms1RtCorrected == null || ms1RtCorrected.Length == 0)
                ReadMzrtInfo();
            // With no corrected times even after loading, the mapping is the identity.
            if (ms1RtCorrected.Length == 0)
                return time;
            // Times outside the raw MS1 range are clamped to the first or last corrected time
            // instead of being extrapolated.
            if (time <= ms1Rt[0])
                return ms1RtCorrected[0];
            if (time >= ms1Rt[ms1Rt.Length - 1])
                return ms1RtCorrected[ms1Rt.Length - 1];
            // An exact hit returns the corrected time of that scan. Otherwise Array.BinarySearch
            // returns the bitwise complement of the first larger element's index, which gives i2 =
            // -ind-1 and i1 = i2-1, the two neighbouring scans.
            int ind = Array.BinarySearch(ms1Rt, time);
            if (ind >= 0)
                return ms1RtCorrected[ind];
            int i1 = -ind-2;
            int i2 = -ind-1;
            if (i1 < 0 || i1 >= ms1Rt.Length)
            {
                if (i2 < 0 || i2 >= ms1Rt.Length)
                    return ms1RtCorrected.Length > 0 ? ms1RtCorrected.Last() : float.NaN;
                else 
                    return ms1Rt[i2];
            }
            if (i2 < 0 || i2 >= ms1Rt.Length)
            {
                return ms1Rt[i2];
            }
            var t1 = ms1Rt[i1];
            var t2 = ms1Rt[i2];
            // Linear interpolation between the two neighbours' corrected times. Example: ms1Rt
            // {10, 20}, ms1RtCorrected {11, 19}, time 12 gives ind = -2, i1 = 0, i2 = 1, and the
            // result is (2*19 + 8*11)/10 = 12.6.
            return ((time - t1) * ms1RtCorrected[i2] + (t2 - time) * ms1RtCorrected[i1])/ (t2 - t1);
        }

        /// <summary>
        /// Inverse of GetCalibratedRtFromRt: it searches the corrected times and interpolates the
        /// raw ones, so ms1RtCorrected must be ascending for the binary search to be meaningful.
        /// </summary>
        public float GetDecalibratedRt(float time)
        {
            if (ms1Rt == null) ReadMzrtInfo();
            // Without corrected times there is nothing to invert, so the input is returned as is.
            if (ms1RtCorrected == null) return time;
            // Clamps to the first or last raw time outside the corrected range, matching the
            // clamping of the forward mapping.
            if (time <= ms1RtCorrected[0])
                return ms1Rt[0];
            if (time >= ms1RtCorrected[ms1RtCorrected.Length - 1])
                return ms1Rt[ms1Rt.Length - 1];
            int ind = Array.BinarySearch(ms1RtCorrected, time);
            if (ind >= 0)
                return ms1Rt[ind];
            int i1 = -ind-2;
            int i2 = -ind-1;

            var t1 = ms1RtCorrected[i1];
            var t2 = ms1RtCorrected[i2];
            // Same interpolation with the roles swapped. Example: corrected {11, 19}, raw {10,
            // 20}, time 12.6 gives (1.6*20 + 6.4*10)/8 = 12, which undoes the forward example
            // above.
            return ((time - t1) * ms1Rt[i2] + (t2 - time) * ms1Rt[i1]) / (t2 - t1);
        }

        internal void ReadPeaks(Dictionary<int, Peak> cache, int[] peakInds)
        {
            // Peaks are read from the start of the data file whether or not the reader was already
            // open, since an earlier read may have left the stream anywhere.
            if (dataReader == null) InitReader();
            else dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            for (var i = 0; i < PeakCount; i++)
            {
                // Every peak is deserialized, even unwanted ones, because reading it is what moves
                // the stream to the next record. peakInds must be sorted ascending for the binary
                // search.
                var pk = new Peak(dataReader);
                if (Array.BinarySearch(peakInds, i) < 0) continue;
                // Dictionary.Add throws if the cache already holds this index, so the cache must
                // not contain any of the requested indices beforehand.
                cache.Add(i, pk);
            }
        }
        /// <summary>
        /// Same sequential scan as the Dictionary overload, but fills a Cache instead.
        /// </summary>
        internal void ReadPeaks(Cache<int, Peak> cache, int[] peakInds)
        {
            if (dataReader == null)
                InitReader();
            else
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            for (var i = 0; i < PeakCount; i++)
            {
                var pk = new Peak(dataReader);
                if (Array.BinarySearch(peakInds, i) < 0) continue;
                cache.Add(i, pk);
            }
        }

        /// <summary>
        /// Collects the peak indices of consecutive multiplets starting at cacheEnd, taking whole
        /// multiplets only, and advances cacheEnd past each one it takes. Example: maxPeaks 10 and
        /// multiplets with 4, 5 and 3 peaks take the first two (9 peaks), stop because 12 would
        /// exceed 10, and move cacheEnd by 2. If the first multiplet alone exceeds maxPeaks, the
        /// result is empty and cacheEnd does not move.
        /// </summary>
        internal int[] GetNextPeakInds(ref int cacheEnd, int maxPeaks)
        {
            var ret = new List<int>();
            while (ret.Count < maxPeaks && cacheEnd < MultipletCount)
            {
                var nextPeakInds = GetPeakIndis(cacheEnd);
                if (nextPeakInds.Length + ret.Count <= maxPeaks)
                {
                    ret.AddRange(nextPeakInds);
                    cacheEnd++;
                }
                else break;
            }
            // Sorting is what ReadPeaks needs, since it binary-searches this array.
            ret.Sort();
            return ret.ToArray();
        }

        /// <summary>
        /// Concatenates the member peak indices of every isotope cluster of the multiplet, in
        /// cluster order. The result is not sorted.
        /// </summary>
        private int[] GetPeakIndis(int ind)
        {
            var ret = new List<int>();
            var m = GetMultiplet(ind);
            foreach (var cluster in m.IsotopeClusterIndices.Select(GetIsotopeCluster))
            {
                ret.AddRange(cluster.Members);
            }
            return ret.ToArray();
        }

        internal void GetRatioNorm10(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            // All three non-Aif variants test only Medians10 before loading. They therefore rely
            // on ReadQuartiles filling Medians20 and Medians21 in the same call. Each variant
            // passes one more than maxLabeledAa on to ReQuantification.GetRatioNorm.
            if (Medians10 == null) ReadQuartiles();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians10, counts, maxLabeledAa+1);
        }

        internal void GetRatioNorm20(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10 == null) ReadQuartiles();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians20, counts, maxLabeledAa+1);
        }

        internal void GetRatioNorm21(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10 == null) ReadQuartiles();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians21, counts, maxLabeledAa+1);
        }

        internal void GetRatioNorm10Aif(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            // The Aif variants likewise test only Medians10Aif and rely on ReadQuartilesAif to
            // fill Medians20Aif and Medians21Aif as well.
            if (Medians10Aif == null) ReadQuartilesAif();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians10Aif, counts, maxLabeledAa+1);
        }

        internal void GetRatioNorm20Aif(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10Aif == null) ReadQuartilesAif();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians20Aif, counts, maxLabeledAa+1);
        }

        internal void GetRatioNorm21Aif(float r, float intens, out float rnorm, int[] counts, int maxLabeledAa)
        {
            if (Medians10Aif == null) ReadQuartilesAif();
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians21Aif, counts, maxLabeledAa+1);
        }

        /// <summary>
        /// Disposes clusters, multiplets and median entries, closes the three data readers, clears
        /// the scan maps and drops every other reference, so the object holds no data afterwards.
        /// Each block checks for null first, except msms3D and pseudoMs3Full at the end. Those two
        /// are called unconditionally and must be non-null.
        /// </summary>
        public void Dispose()
        {
            int id;
            if (MsmsMatches != null)
            {
                for (int i = 0; i < MsmsMatches.Length; i++)
                {
                    MsmsMatches[i] = null;
                }
                MsmsMatches = null;
            }
            if (MsmsMatchesMultiplet != null)
            {
                for (int i = 0; i < MsmsMatchesMultiplet.Length; i++)
                {
                    MsmsMatchesMultiplet[i] = null;
                }
                MsmsMatchesMultiplet = null;
            }
            if (MsmsMatchesMultipletPrec != null)
            {
                for (int i = 0; i < MsmsMatchesMultipletPrec.Length; i++)
                {
                    MsmsMatchesMultipletPrec[i] = null;
                }
                MsmsMatchesMultipletPrec = null;
            }
            if (MsmsMatchesSim != null)
            {
                for (int i = 0; i < MsmsMatchesSim.Length; i++)
                {
                    MsmsMatchesSim[i] = null;
                }
                MsmsMatchesSim = null;
            }
            if (chargePairs != null)
            {
                for (int i = 0; i < chargePairs.Length; i++)
                {
                    chargePairs[i] = null;
                }
                chargePairs = null;
            }
            if (intensityCorrectionMz != null)
            {
                intensityCorrectionMz.Dispose();
                intensityCorrectionMz = null;
            }
            if (intensityCorrectionRt != null)
            {
                intensityCorrectionRt.Dispose();
                intensityCorrectionRt = null;
            }
            if (IsotopeClusters != null)
            {
                for (int i = 0; i < IsotopeClusters.Length; i++)
                {
                    if (IsotopeClusters[i] != null)
                    {
                        IsotopeClusters[i].Dispose();
                        IsotopeClusters[i] = null;
                    }
                }
                IsotopeClusters = null;
            }
            if (IsotopeClustersSim != null)
            {
                for (int i = 0; i < IsotopeClustersSim.Length; i++)
                {
                    if (IsotopeClustersSim[i] != null)
                    {
                        IsotopeClustersSim[i].Dispose();
                        IsotopeClustersSim[i] = null;
                    }
                }
                IsotopeClustersSim = null;
            }
            if (IsotopeClustersAif != null)
            {
                for (int i = 0; i < IsotopeClustersAif.Length; i++)
                {
                    if (IsotopeClustersAif[i] != null)
                    {
                        IsotopeClustersAif[i].Dispose();
                        IsotopeClustersAif[i] = null;
                    }
                }
                IsotopeClustersAif = null;
            }
            if (multiplets != null)
            {
                for (int i = 0; i < multiplets.Length; i++)
                {
                    if (multiplets[i] != null)
                    {
                        multiplets[i].Dispose();
                        multiplets[i] = null;
                    }
                }
                multiplets = null;
            }
            if (multipletsAif != null)
            {
                for (int i = 0; i < multipletsAif.Length; i++)
                {
                    if (multipletsAif[i] != null)
                    {
                        multipletsAif[i].Dispose();
                        multipletsAif[i] = null;
                    }
                }
                multipletsAif = null;
            }
            if (multipletsSim != null)
            {
                for (int i = 0; i < multipletsSim.Length; i++)
                {
                    if (multipletsSim[i] != null)
                    {
                        multipletsSim[i].Dispose();
                        multipletsSim[i] = null;
                    }
                }
                multipletsSim = null;
            }
            if (IsoClusterIdsByCharge != null)
            {
                for (int i = 0; i < IsoClusterIdsByCharge.Length; i++)
                {
                    IsoClusterIdsByCharge[i] = null;
                }
                IsoClusterIdsByCharge = null;
            }
            if (IsotopeClusterIdsByChargeSim != null)
            {
                for (int i = 0; i < IsotopeClusterIdsByChargeSim.Length; i++)
                {
                    IsotopeClusterIdsByChargeSim[i] = null;
                }
                IsotopeClusterIdsByChargeSim = null;
            }

            if (IsotopeClusterIdsByChargeAif != null)
            {
                for (int i = 0; i < IsotopeClusterIdsByChargeAif.Length; i++)
                {
                    IsotopeClusterIdsByChargeAif[i] = null;
                }
                IsotopeClusterIdsByChargeAif = null;
            }
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            if (dataReaderSim != null)
            {
                dataReaderSim.Close();
                dataReaderSim = null;
            }
            if (dataReaderAif != null)
            {
                dataReaderAif.Close();
                dataReaderAif = null;
            }
            if (msmsScanNumberToMultipletInfo != null)
            {
                // Keys are collected through ArrayUtils.GetKeys and each value is set to null
                // before the dictionary is cleared.
                foreach (int key in ArrayUtils.GetKeys(msmsScanNumberToMultipletInfo))
                {
                    id = key;
                    msmsScanNumberToMultipletInfo[id] = null;
                }
                msmsScanNumberToMultipletInfo.Clear();
                msmsScanNumberToMultipletInfo = null;
            }
            if (msmsScanNumberToPeakIndex != null)
            {
                msmsScanNumberToPeakIndex.Clear();
                msmsScanNumberToPeakIndex = null;
            }
            if (msmsScanNumberToIsotopeIndex != null)
            {
                msmsScanNumberToIsotopeIndex.Clear();
                msmsScanNumberToIsotopeIndex = null;
            }
            if (msmsScanNumberToMultipletInfoSim != null)
            {
                foreach (int key in ArrayUtils.GetKeys(msmsScanNumberToMultipletInfoSim))
                {
                    id = key;
                    msmsScanNumberToMultipletInfoSim[id] = null;
                }
                msmsScanNumberToMultipletInfoSim.Clear();
                msmsScanNumberToMultipletInfoSim = null;
            }
            if (msmsScanNumberToPeakIndexSim != null)
            {
                msmsScanNumberToPeakIndexSim.Clear();
                msmsScanNumberToPeakIndexSim = null;
            }
            if (msmsScanNumberToIsotopeIndexSim != null)
            {
                msmsScanNumberToIsotopeIndexSim.Clear();
                msmsScanNumberToIsotopeIndexSim = null;
            }
            // Plain references, including the file paths and the raw and corrected time arrays,
            // are simply set to null.
            version = null;
            CenterMz = null;
            Intensities = null;
            MinTimes = null;
            MaxTimes = null;
            FilePos = null;
            dataPath = null;
            dataPathSim = null;
            dataPathAif = null;
            isotopeClusterPath = null;
            isotopeClusterPathSim = null;
            isotopeClusterPathFull = null;
            quartilePath = null;
            quartilePathAif = null;
            quartilePathSim = null;
            IsotopeClusterIndices = null;
            MsmsMatches = null;
            IsotopeClusters = null;
            Multiplets = null;
            chargePairs = null;
            mzCalibrationParams = null;
            ms2ScanNumbers = null;
            ms1Rt = null;
            ms2Rt = null;
            ms1RtCorrected = null;
            ms2RtCorrected = null;
            IsoClusterIdsByCharge = null;
            scanDependentCalibration = null;
            aifParentMultipletInds = null;
            // For each median table, only non-null entries are disposed, then the table is cleared
            // and dropped.
            if (Medians10 != null)
            {
                foreach (int key in ArrayUtils.GetKeys(Medians10).Where(key => Medians10[key] != null))
                {
                    id = key;
                    Medians10[id].Dispose();
                    Medians10[id] = null;
                }
                Medians10.Clear();
                Medians10 = null;
            }
            if (Medians20 != null)
            {
                foreach (int key in ArrayUtils.GetKeys(Medians20).Where(key => Medians20[key] != null))
                {
                    id = key;
                    Medians20[id].Dispose();
                    Medians20[id] = null;
                }
                Medians20.Clear();
                Medians20 = null;
            }
            if (Medians21 != null)
            {
                foreach (int key in ArrayUtils.GetKeys(Medians21).Where(key => Medians21[key] != null))
                {
                    id = key;
                    Medians21[id].Dispose();
                    Medians21[id] = null;
                }
                Medians21.Clear();
                Medians21 = null;
            }
            if (Medians10Aif != null)
            {
                foreach (int key in ArrayUtils.GetKeys(Medians10Aif).Where(key => Medians10Aif[key] != null))
                {
                    id = key;
                    Medians10Aif[id].Dispose();
                    Medians10Aif[id] = null;
                }
                Medians10Aif.Clear();
                Medians10Aif = null;
            }
            if (Medians20Aif != null)
            {
                foreach (int key in ArrayUtils.GetKeys(Medians20Aif).Where(key => Medians20Aif[key] != null))
                {
                    id = key;
                    Medians20Aif[id].Dispose();
                    Medians20Aif[id] = null;
                }
                Medians20Aif.Clear();
                Medians20Aif = null;
            }
            if (Medians21Aif != null)
            {
                foreach (int key in ArrayUtils.GetKeys(Medians21Aif).Where(key => Medians21Aif[key] != null))
                {
                    id = key;
                    Medians21Aif[id].Dispose();
                    Medians21Aif[id] = null;
                }
                Medians21Aif.Clear();
                Medians21Aif = null;
            }
            if (Medians10Sim != null)
            {
                foreach (int key in ArrayUtils.GetKeys(Medians10Sim).Where(key => Medians10Sim[key] != null))
                {
                    id = key;
                    Medians10Sim[id].Dispose();
                    Medians10Sim[id] = null;
                }
                Medians10Sim.Clear();
                Medians10Sim = null;
            }
            if (Medians20Sim != null)
            {
                foreach (int key in ArrayUtils.GetKeys(Medians20Sim).Where(key => Medians20Sim[key] != null))
                {
                    id = key;
                    Medians20Sim[id].Dispose();
                    Medians20Sim[id] = null;
                }
                Medians20Sim.Clear();
                Medians20Sim = null;
            }
            if (Medians21Sim != null)
            {
                foreach (int key in ArrayUtils.GetKeys(Medians21Sim).Where(key => Medians21Sim[key] != null))
                {
                    id = key;
                    Medians21Sim[id].Dispose();
                    Medians21Sim[id] = null;
                }
                Medians21Sim.Clear();
                Medians21Sim = null;
            }
            msms3D.Dispose();
            pseudoMs3Full.Dispose();
        }
        internal int CountSequencedPeaks(out int multi)
        {
            // Loads MS/MS matches on first use. If they still cannot be loaded, both counts are 0.
            if (MsmsMatches == null) ReadMsmsMatches();
            if (MsmsMatches == null)
            {
                multi = 0;
                return 0;
            }
            int count = 0;
            multi = 0;
            // Counts peaks with at least one match and, in multi, those with more than one. Null
            // entries are skipped. Example: match lengths {0, 1, 3, null} give count 2 and multi
            // 1.
            for (int i = 0; i < PeakCount; i++)
            {
                var matches = MsmsMatches[i];
                if (matches == null) continue;
                if (matches.Length > 0)
                    count++;
                if (matches.Length > 1)
                    multi++;
            }
            return count;
        }
        /// <summary>
        /// Counts isotope clusters that have at least one MS/MS. multi counts clusters with more
        /// than one, and chargeGreaterOne counts matched clusters whose charge is above 1.
        /// MsmsMatches is loaded first and only used here as a check that matches exist.
        /// </summary>
        internal int CountSequencedIsos(out int multi, out int chargeGreaterOne)
        {
            if (MsmsMatches == null) ReadMsmsMatches();
            if (MsmsMatches == null)
            {
                multi = 0;
                chargeGreaterOne = 0;
                return 0;
            }
            int count = 0; multi = 0; chargeGreaterOne = 0;
            for (int i = 0; i < IsotopeClusterCount; i++)
            {
                var ids = GetMsmsIdsForIsotopeCluster(i);
                if (ids.Count > 0)
                {
                    count++;
                    var iso = GetIsotopeCluster(i);
                    if (iso.Charge > 1)
                        chargeGreaterOne++;
                }
                if (ids.Count > 1)
                    multi++;
            }
            return count;
        }
        /// <summary>
        /// Counts multiplets with at least one MS/MS and those with more than one. identified
        /// counts multiplets for which IsIdentified finds an identification in silIden for any of
        /// their MS/MS scans.
        /// </summary>
        internal int CountSequencedSils(Identifications silIden, out int multi, out int identified)
        {
            if (MsmsMatches == null) ReadMsmsMatches();
            if (MsmsMatches == null)
            {
                multi = 0; identified = 0;
                return 0;
            }
            var count = identified = multi = 0;
            for (int i = 0; i < MultipletCount; i++)
            {
                var ids = GetMsmsIdsForMultiplet(i);
                var prec = GetMsmsPrecForMultiplet(i);
                if (ids.Length > 0)
                    count++;
                if (ids.Length > 1)
                    multi++;
                if (IsIdentified(ids, prec, silIden))
                    identified++;
            }
            return count;
        }

        /// <summary>
        /// prec must be parallel to msmsIds, since prec[i] is the precursor for msmsIds[i]. Each
        /// MS2 index is converted to a scan number and looked up. The first non-negative index
        /// returns true, and an empty list returns false.
        /// </summary>
        private bool IsIdentified(IList<int> msmsIds, IList<byte> prec, Identifications silIden)
        {
            for (int i = 0; i < msmsIds.Count; i++)
            {
                int ind = msmsIds[i];
                int scanNumber = GetScanNumberFromMs2Index(ind);
                int idInd = silIden.GetIndexByScanNumber(scanNumber, prec[i]);
                if (idInd >= 0)
                    return true;
            }
            return false;
        }

        internal void SetTimeDependentMassCorrection(double[] corr)
        {
            // Only stores the array reference. Nothing is applied to the peaks here; CorrectMasses
            // takes its own array.
            scanDependentCalibration = corr;
        }

        /// <summary>
        /// Rewrites every peak with corrected masses into a temporary file and then replaces the
        /// data file with it. Peaks are always read from the start of the data file, whether the
        /// reader is opened here or already open.
        /// </summary>
        internal void CorrectMasses(double[] scanDependentCali, IRawFileLayer rawFile)
        {
            // Corrected peaks go to a separate file next to the data file, so the original stays
            // readable while it is being rewritten.
            string tmpName = dataPath + "_tmp1";
            var writer = FileUtils.GetBinaryWriter(tmpName);
            if (dataReader == null)
                InitReader();
            else
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            for (var i = 0; i < PeakCount; i++)
            {
                var pk = new Peak(dataReader);
                // Each peak corrects its own masses from the scan-dependent values and the raw
                // file, and is written back in the same order.
                pk.CorrectMasses(scanDependentCali, rawFile);
                pk.Write(writer);
            }
            // The writer is closed before the file swap so that all peaks are flushed to the
            // temporary file.
            writer.Close();
            // The open reader holds the data file and must be closed before File.Delete. Leaving
            // it null makes the next read reopen the rewritten file through InitReader.
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            // The old file is deleted first because File.Move does not overwrite an existing
            // destination.
            File.Delete(dataPath);
            File.Move(tmpName, dataPath);
        }
    }
}
