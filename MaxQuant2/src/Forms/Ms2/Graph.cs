/*
 * Holds the peaks of a fragment spectrum plot together with a parallel list of keys, one per peak
 * at the same index, which AddPeak uses to merge repeated peaks. A new key appends a peak, while a
 * known key only adds the spectrum id and scan number to the existing peak. SetMassRange sets an
 * m/z window, and PeakList returns the peaks inside it, cached until the range or the peaks
 * change. Sort reorders both lists together by key and renumbers each peak's Index. The mass
 * properties give axis limits and fall back to the full peak range when no window is set.
 */
using System.Collections.Generic;
using System.Linq;
using BasicLib.Util;
using Utils;

namespace MaxQuant2.Forms.Ms2
{
    public class Graph
    {
        /// <summary>
        /// NaN means no window limit. Every comparison with NaN is false, so PeakList then starts
        /// at index 0 and runs to the end, and MinMz and MaxMz use the padded data range.
        /// </summary>
        private double xMin = double.NaN;
        private double xMax = double.NaN;

        private List<Ms2Peak> temp;
        /// <summary>
        /// keys[i] belongs to peakList[i]. AddPeak and Sort grow or reorder both lists together.
        /// </summary>
        private List<double> keys = new List<double>();
        private List<Ms2Peak> peakList = new List<Ms2Peak>();

        public List<Ms2Peak> PeakList
        {
            get
            {
                // The windowed list is cached; SetMassRange and every change to the peaks clear it.
                if (temp != null && temp.Count > 0)
                {
                    return temp;
                }

                // The scan stops at the first peak above xMax, so the window matches the range
                // only when peakList is in ascending m/z order. For example, peaks 100, 200, 300,
                // 400 with range 150 to 350 give tmpmin 1 and tempmax 3, which selects 200 and
                // 300. If no peak reaches xMin, the start stays at 0. An empty window is not
                // reused as a cache and is recomputed on every call.
                int tmpmin = 0;
                int tempmax = peakList.Count;
                bool minSet = false;

                for (int i = 0; i < peakList.Count; i++)
                {
                    if (peakList[i].Mz >= xMin && tmpmin == 0 && !minSet)
                    {
                        tmpmin = i;
                        minSet = true;
                    }
                    if (peakList[i].Mz > xMax)
                    {
                        tempmax = i;
                        break;
                    }

                }

                // The window runs from tmpmin up to, but not including, tempmax.
                temp = peakList.SubArray(tmpmin, tempmax).ToList();

                return temp;
            }

            // Replacing the list leaves keys unchanged, while AddPeak and Sort index peakList by
            // position in keys.
            set { peakList = value; temp = null; }
        }

        /// <summary>
        /// Returns -1 only when peakList is null; otherwise it counts the windowed peaks, not all
        /// peaks.
        /// </summary>
        public int Count { get { return (peakList == null) ? -1 : PeakList.Count(); } }
        /// <summary>
        /// MinMass and MaxMass span all peaks, while MaxIntensity looks only at the current window.
        /// </summary>
        public double MinMass { get { return (peakList == null || peakList.Count == 0) ? double.NaN : peakList.Min(x => x.Mz); } }
        public double MaxMass { get { return (peakList == null || peakList.Count == 0) ? double.NaN : peakList.Max(x => x.Mz); } }
        public double MaxIntensity { get { return (peakList == null || peakList.Count == 0) ? double.NaN : PeakList.Max(x => x.Intensity); } }

        /// <summary>
        /// Without a set range, the data span is padded by 50 on each side, so peaks from 200 to
        /// 1500 give 150 to 1550.
        /// </summary>
        public double MinMz { get { return double.IsNaN(xMin) ? MinMass - 50 : xMin; } }
        public double MaxMz { get { return double.IsNaN(xMax) ? MaxMass + 50 : xMax; } }

        private bool ContainsMass(double mass)
        {
            return keys.Contains(mass);
        }

        /// <summary>
        /// Keys are compared for exact double equality, so only identical keys merge.
        /// </summary>
        public void AddPeak(double key, double mass, float intensity, int spectrumId, string scannumber)
        {
            if (ContainsMass(key))
            {
                AddSpectrumId(key, spectrumId);
                AddScannumber(key, scannumber);
            }
            else
            {
                peakList.Add(new Ms2Peak(mass, intensity, spectrumId, scannumber));
                keys.Add(key);
                temp = null;
            }
        }

        /// <summary>
        /// Peaks added this way carry spectrum id 0 and scan number "0".
        /// </summary>
        public void AddPeak(double key, double mass, float intensity)
        {
            AddPeak(key, mass, intensity, 0, "0");
        }

        /// <summary>
        /// Adds the id only if the peak does not already list it; an unknown key is ignored.
        /// </summary>
        private void AddSpectrumId(double key, int spectrumId)
        {
            int index = keys.IndexOf(key);

            if (index < 0)
            {
            }
            else if (!peakList[index].SpectrumIds.Contains(spectrumId))
            {
                peakList[index].SpectrumIds.Add(spectrumId);
            }
        }

        private void AddScannumber(double key, string scannumber)
        {
            int index = keys.IndexOf(key);

            if (index < 0)
            {
            }
            else if (!peakList[index].Scannumbers.Contains(scannumber))
            {
                peakList[index].Scannumbers.Add(scannumber);
            }
        }

        /// <summary>
        /// Gives the m/z values of the windowed peaks, or null instead of an empty list when there
        /// are no peaks at all.
        /// </summary>
        public IList<double> masses { get { return (peakList == null || peakList.Count == 0) ? null : PeakList.Select(x => x.Mz).ToList(); } }

        /// <summary>
        /// Empties both lists and the cache; the range set by SetMassRange is kept.
        /// </summary>
        public void Dispose()
        {
            peakList.Clear();
            keys.Clear();
            temp = null;
        }

        public void Sort()
        {
            // Order returns the permutation that sorts keys. Applying it to both lists keeps them
            // paired, and each peak's Index is then set to its new position, which Draw shows as
            // the peak number.
            var index = keys.Order();

            keys = keys.SubArray(index).ToList();
            peakList = peakList.SubArray(index).ToList();
            temp = null;

            for (int i = 0; i < peakList.Count; i++)
            {
                peakList[i].Index = i;
            }
        }

        public void SetMassRange(double min, double max)
        {
            xMin = min;
            xMax = max;
            temp = null;
        }
    }
}
