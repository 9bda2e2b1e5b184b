using System.Collections.Generic;
using MsLib.Data;

namespace MaxQuant2.Data
{
    public class RawFileFullScanBuffered : RawFileFullScan
    {
        /// <summary>
        /// Number of consecutive spectra that are kept in the cache upon read
        /// Or, the size of the buffer
        /// </summary>
        private const int capacity = 200;
        /// <summary>
        /// Key: index of spectrum in the raw file
        /// Value: spectrum
        /// </summary>
        private readonly Dictionary<int, Spectrum> map = new Dictionary<int, Spectrum>();
        public RawFileFullScanBuffered(Rawfiles.RawFileLayer rawFile) : base(rawFile)
        {
        }

        /// <summary>
        /// On a miss, the cache is cleared and refilled with up to capacity consecutive spectra
        /// starting at j. With 500 MS1 scans, reading j=450 loads 450..499, since end = min(650,
        /// 500) = 500. Reading 449 afterwards reloads 449..499. Forward reads hit the cache, while
        /// any backward step rereads a whole block.
        /// </summary>
        public override Spectrum GetSpectrum(int j)
        {
            if (!map.ContainsKey(j))
            {
                map.Clear();
                int end = System.Math.Min(j + capacity, layer.Ms1Count);
                for (int jj = j; jj < end; jj++)
                {
                    map.Add(jj, layer.GetMs1Spectrum(jj));
                }
            }
            return map[j];
        }
    }
}
