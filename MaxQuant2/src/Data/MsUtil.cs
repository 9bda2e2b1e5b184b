using System;
using System.IO;
using System.Text;
using MsLib.Data;
using MsLib.Mol;

namespace MaxQuant2.Data
{
    /// <summary>
    /// Names of the files written for a raw file, and the text form of modified sequences.
    /// </summary>
    public static class MsUtil
    {
        /// <summary>
        /// The base of the paths of the files written for a raw file: its name in the folder named
        /// after the raw file path without its extension, e.g. "C:\data\run1.raw" gives
        /// "C:\data\run1\run1".
        /// </summary>
        public static string CalcBasePath(string rawFilePath)
        {
            int slash = rawFilePath.LastIndexOfAny(new[] { '\\', '/' });
            int dot = rawFilePath.LastIndexOf('.');
            string folder = dot > slash ? rawFilePath.Substring(0, dot) : rawFilePath;
            return folder + "\\" + folder.Substring(slash + 1);
        }

        /// <summary>The base path of the positive-mode layer of a raw file.</summary>
        public static string CalcBasePathPos(string rawFilePath)
        {
            string folder;
            return PeakList.CalcLayerPath(CalcBasePath(rawFilePath), true, out folder);
        }

        /// <summary>The file that holds the number of precursors found in a raw file.</summary>
        public static string GetNumPrecusorFile(string rawFilePath)
        {
            return Path.ChangeExtension(rawFilePath, ".numprec");
        }

        /// <summary>The text with every character that a file name can't hold replaced by '_'.</summary>
        public static string ReplaceBadCharacters(string name)
        {
            var sb = new StringBuilder(name);
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                sb.Replace(c, '_');
            }
            return sb.Replace('\\', '_').Replace('/', '_').Replace(':', '_').ToString();
        }

        /// <summary>
        /// The sequence between underscores with the modifications in brackets after the residue
        /// or terminus they sit on, e.g. "_(Acetyl (Protein N-term))PEPM(Oxidation (M))IDE_".
        /// </summary>
        public static string GetModifiedSequence(string sequence, PeptideModificationState mods)
        {
            var sb = new StringBuilder("_");
            if (mods != null)
            {
                AppendModification(sb, mods.NTermModification);
            }
            for (int i = 0; i < sequence.Length; i++)
            {
                sb.Append(sequence[i]);
                if (mods != null)
                {
                    AppendModification(sb, mods.GetModificationAt(i));
                }
            }
            if (mods != null)
            {
                AppendModification(sb, mods.CTermModification);
            }
            return sb.Append('_').ToString();
        }

        private static void AppendModification(StringBuilder sb, ushort mod)
        {
            if (mod != ushort.MaxValue && mod < Tables.ModificationList.Length)
            {
                sb.Append('(').Append(Tables.ModificationList[mod].Name).Append(')');
            }
        }
    

        /// <summary>
        /// The intensities of the MS1 (ms), MS/MS (msms) or SIM (sim) scans of a raw file binned onto a
        /// grid of yCount retention time rows, from yMin in steps of yStep, and xCount m/z columns,
        /// from xMin in steps of xStep. A cell holds the highest intensity that falls into it, and
        /// each scan also fills the blur rows on either side of its own. Times (and the masses of
        /// MS1 scans) are recalibrated with the peak list when asked to and a peak list is given.
        /// </summary>
        public static float[,] GetValuesOnGrid(Rawfiles.RawFileLayer rawFile, PeakListLayer peakList, double yMin,
            double yStep, int yCount, double xMin, double xStep, int xCount, int blur, VisibleData visibleData,
            bool recalMasses, bool recalTimes)
        {
            float[,] values = new float[Math.Max(0, yCount), Math.Max(0, xCount)];
            if (rawFile == null || yCount <= 0 || xCount <= 0) return values;
            int count = visibleData == VisibleData.ms ? rawFile.Ms1Count :
                visibleData == VisibleData.sim ? rawFile.SimCount : rawFile.Ms2Count;
            for (int scan = 0; scan < count; scan++)
            {
                double[] masses;
                float[] intensities;
                float time;
                if (visibleData == VisibleData.ms)
                {
                    time = rawFile.GetMs1Time(scan);
                    rawFile.GetMs1SpectrumArray(scan, out masses, out intensities);
                    if (recalMasses && peakList != null && peakList.ScanDependentCalibration != null)
                    {
                        masses = MaxQuant2.Search.MsmsPreparationUtil.Recalibrate(new MsLib.Data.Spectrum(masses, intensities), rawFile,
                            peakList, scan, peakList.ScanDependentCalibration[scan]).masses;
                    }
                }
                else if (visibleData == VisibleData.sim)
                {
                    time = rawFile.GetSimTime(scan);
                    rawFile.GetSimSpectrumArray(scan, out masses, out intensities);
                }
                else
                {
                    time = rawFile.GetMs2Time(scan);
                    rawFile.GetMs2SpectrumArray(scan, false, out masses, out intensities);
                }
                if (recalTimes && peakList != null) time = peakList.GetCalibratedRtFromRt(time);
                int row = (int)Math.Floor((time - yMin) / yStep);
                if (row + blur < 0 || row - blur >= yCount || masses == null) continue;
                for (int k = 0; k < masses.Length; k++)
                {
                    int col = (int)Math.Floor((masses[k] - xMin) / xStep);
                    if (col < 0 || col >= xCount) continue;
                    for (int r = Math.Max(0, row - blur); r <= Math.Min(yCount - 1, row + blur); r++)
                    {
                        if (intensities[k] > values[r, col]) values[r, col] = intensities[k];
                    }
                }
            }
            return values;
        }
    }
}
