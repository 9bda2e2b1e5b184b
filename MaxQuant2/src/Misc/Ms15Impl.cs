/*
 * Splits the MS2 scans of one raw file into separate .mrf files, one per distinct precursor mass,
 * each holding two spectra per scan event. When the first two scans differ in energy, scans are
 * taken as consecutive pairs and written as they are; otherwise each scan is cut in two, the peaks
 * inside the precursor isolation window forming the low-energy spectrum and the rest the
 * high-energy one, with the total ion current divided in the same ratio.
 */
using System;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Worker;
using Rawfiles;

namespace MaxQuant2.Misc
{
    public static class Ms15Impl
    {
        public static void DoWork(string filepath, string outputFolder)
        {
            string baseName = CalcBasename(filepath, outputFolder);
            Run run = new Run(filepath);
            RawFileLayer rfl = run.GetPosLayer().RawFileLayer;

            // generate information (masses, ...)
            int len = rfl.Ms2Count;
            double[] precMasses = new double[len];
            double[] precWidths = new double[len];
            float[][] energies = rfl.Ms2Energies;
            float[] rts = rfl.Ms2Rt;
            float[] tics = rfl.Ms2Tic;

            // Different energies on the first two scans mean scans come in pairs, one per bin;
            // this needs at least two scans. Two unknown (NaN) energies count as the same.
            bool isBins = !energies[0][0].Equals(energies[1][0]);

            for (int i = 0; i < len; i++)
            {
                precMasses[i] = rfl.GetMs2ParentMz(i)[0];
                precWidths[i] = rfl.GetMs2IsolationWidth(i);
            }

            double[] masses = GetAllCenterMasses(precMasses, isBins);
            // In pair mode numScans counts pairs: 7 scans give 3, and the last unpaired scan is
            // left out.
            int numScans = isBins ? precMasses.Length / 2 : precMasses.Length;
            int step = isBins ? 2 : 1;

            // get mass ranges
            double mz10 = 0;
            double mz11 = 0;
            // Scan 0's mass range is used for every first spectrum and scan 1's for every second,
            // in both modes.
            rfl.GetMs2MassRange(0, out mz10, out mz11);
            double mz20 = 0;
            double mz21 = 0;
            rfl.GetMs2MassRange(1, out mz20, out mz21);

            int[] indices = new int[numScans];
            for (int i = 0; i < numScans; i++)
            {
                // masses was built from these same values, so the binary search finds an exact
                // position: precMasses {400, 400, 600, 600} in pair mode give masses {400, 600}
                // and indices {0, 1}.
                indices[i] = Array.BinarySearch(masses, precMasses[i*step]);
            }

            double[] rawMasses = null;
            float[] rawIntens = null;
            for (int i = 0; i < masses.Length; i++)
            {
                // With base out/run the files are out/run0.mrf, out/run1.mrf and so on, numbered
                // by sorted precursor mass.
                string outputFile = baseName + i + ".mrf";
                MaxQuantRawFileWriter writer = new MaxQuantRawFileWriter();
                writer.InitWriter(outputFile);

                if (isBins)
                {
                    // Each output file walks all scan events and keeps those whose precursor mass
                    // belongs to this file.
                    for (int j = 0; j < indices.Length; j++)
                    {
                        if (indices[j] == i)
                        {
                            // first bin
                            rfl.GetMs2SpectrumArray(2 * j, false, out rawMasses, out rawIntens);

                            // Pair j occupies scans 2j and 2j+1; each spectrum keeps its own
                            // scan's retention time and ion current, and the two calls differ in
                            // mass range and one flag.
                            writer.AddSpectrum(j, 0, rawMasses, rawIntens, mz10, mz11,
                                rts[2*j], tics[2*j], new double[0], 1000d, false, true,
                                MsLib.Fragment.FragmentationTypeEnum.Unknown, MsLib.Enums.MassAnalyzerEnum.FTMS);
                            rfl.GetMs2SpectrumArray(2 * j + 1, false, out rawMasses, out rawIntens);

                            // second bin
                            writer.AddSpectrum(j, 0, rawMasses, rawIntens, mz20, mz21, 
                                rts[2*j + 1], tics[2*j + 1], new double[0], 1000d, true,
                                true, MsLib.Fragment.FragmentationTypeEnum.Unknown, MsLib.Enums.MassAnalyzerEnum.FTMS);
                        }
                    }
                }
                else
                {
                    for (int j = 0; j < indices.Length; j++)
                    {
                        if (indices[j] == i)
                        {
                            rfl.GetMs2SpectrumArray(j, false, out rawMasses, out rawIntens);

                            // split down the middle
                            double[] fullMasses;
                            float[] fullIntensities;
                            float ticFraction;
                            // The window is the precursor m/z plus or minus the full isolation
                            // width. Split zeroes the in-window intensities inside rawIntens
                            // itself, so the second spectrum written below carries only the
                            // out-of-window peaks.
                            Split(rawMasses, rawIntens,
                                out fullMasses, out fullIntensities, precMasses[j] - precWidths[j], precMasses[j] + precWidths[j], out ticFraction);

                            // low energy
                            writer.AddSpectrum(j, 0, fullMasses, fullIntensities, mz10, mz11,
                                rts[j], tics[j] * ticFraction, new double[0], 1000d, false, true,
                                MsLib.Fragment.FragmentationTypeEnum.Unknown, MsLib.Enums.MassAnalyzerEnum.FTMS);

                            // high energy
                            
                            writer.AddSpectrum(j, 0, rawMasses, rawIntens, mz20, mz21,
                                rts[j], tics[j] * (1-ticFraction), new double[0], 1000d, true,
                                true, MsLib.Fragment.FragmentationTypeEnum.Unknown, MsLib.Enums.MassAnalyzerEnum.FTMS);
                        }
                    }
                }

                writer.FinishWriting();
            }

            run.DeepDispose();
        }

        /// <summary>
        /// Copies peaks strictly inside (minMass, maxMass) to the out arrays, zeroes them in
        /// intensities and returns their share of the total: intensities {10, 30, 60} with only the
        /// middle peak inside give ticFraction 0.3. If all intensities sum to zero the fraction is
        /// NaN.
        /// </summary>
        private static void Split(System.Collections.Generic.IList<double> masses, System.Collections.Generic.IList<float> intensities,
            out double[] fullMasses, out float[] fullIntensities, double minMass, double maxMass, out float ticFraction)
        {
            System.Collections.Generic.List<double> fullMassList = new System.Collections.Generic.List<double>();
            System.Collections.Generic.List<float> fullIntensityList = new System.Collections.Generic.List<float>();

            // loop masses, check whether in search window, set intensity to zero if member
            float totalIntens = 0;
            float isol = 0;
            for (int i = 0; i < masses.Count; i++)
            {
                totalIntens += intensities[i];

                if (masses[i] > minMass && masses[i] < maxMass)
                {
                    fullMassList.Add(masses[i]);
                    fullIntensityList.Add(intensities[i]);
                    isol += intensities[i];

                    intensities[i] = 0;
                }
            }

            fullMasses = fullMassList.ToArray();
            fullIntensities = fullIntensityList.ToArray();

            ticFraction = isol / totalIntens;
        }

        private static string CalcBasename(string filepath, string folder)
        {
            // The file name without its extension, in the folder: d/run.raw in folder out gives
            // out/run.
            return System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(filepath));
        }

        /// <summary>
        /// Returns the distinct precursor masses, taking every second entry when separate is true,
        /// sorted ascending; only exactly equal values collapse, so near-equal masses end up in
        /// separate files.
        /// </summary>
        private static double[] GetAllCenterMasses(System.Collections.Generic.IList<double> cm, bool separate)
        {
            System.Collections.Generic.HashSet<double> massHash = new System.Collections.Generic.HashSet<double>();

            int step = separate ? 2 : 1;
            for (int i = 0; i < cm.Count; i += step)
            {
                massHash.Add(cm[i]);
            }
            double[] ret = massHash.ToArray();
            Array.Sort(ret);
            return ret;
        }

    }
}
