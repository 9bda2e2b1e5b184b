/*
 * Adds a read-ahead cache to RawFileAif: a miss clears the cache and loads up to 200 consecutive
 * MS2 spectra starting at the requested index.
 */
using System.Collections.Generic;
using MsLib.Data;

namespace MaxQuant2.Data
{
    public class RawFileAifBuffered : RawFileAif
    {
        private const int capacity = 200;
        private readonly Dictionary<int,Spectrum> map = new Dictionary<int, Spectrum>();
        public RawFileAifBuffered(Rawfiles.RawFileLayer rawFile) : base(rawFile)
        {
        }

        public override Spectrum GetSpectrum(int j)
        {
            if (!map.ContainsKey(j))
            {
                map.Clear();
                // Example: j = 450 with 500 MS2 scans loads 450 to 499; an index at or past
                // Ms2Count loads nothing, so the lookup throws KeyNotFoundException.
                int end = System.Math.Min(j + capacity, rawFile.Ms2Count);
                for (int jj = j; jj < end; jj++)
                {
                    map.Add(jj, rawFile.GetMs2Spectrum(jj, false));
                }
            }
            return map[j];
        }
    }
}
