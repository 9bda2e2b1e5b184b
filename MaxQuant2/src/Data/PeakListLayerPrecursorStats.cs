/*
 * Allocates per-scan statistic arrays and other per-file data on a peak list, then hands them to a
 * matching Write method. The precursor statistics form jagged arrays: the outer index is the MS2
 * scan, and the inner length is that scan's precursor count from the raw file. The class also
 * stores calibration splines and mass traces, reads and builds complexity data, and drives the
 * ordered writing of peak tables for full, SIM and all-ion-fragmentation scans. Calibration
 * matrices are accumulated by streaming peaks from a data reader that is opened on demand and
 * closed afterwards.
 */
using System;
using System.Threading;
using System.Reflection;
using BasicLib.Util;
using Rawfiles;
using MaxQuant2.Basic;
using MaxQuant2.Features;
using Utils.Num;
using MaxQuant2.Work;

namespace MaxQuant2.Data
{
    public partial class PeakListLayer
    {
        /// <summary>
        /// Builds three parallel jagged arrays with identical shapes, one row per MS2 scan and one
        /// slot per precursor of that scan.
        /// </summary>
        public void FillIntensityPercentage(RawFileLayer rawFile)
        {
            IntensityFractionsWindow = new float[rawFile.Ms2Count][];
            IntensityFractionsTotal = new float[rawFile.Ms2Count][];
            BasePeakFractions = new float[rawFile.Ms2Count][];
            for (int i = 0; i < IntensityFractionsWindow.Length; i++)
            {
                int count = rawFile.GetPrecursorCount(i);
                IntensityFractionsWindow[i] = new float[count];
                IntensityFractionsTotal[i] = new float[count];
                BasePeakFractions[i] = new float[count];
            }

            // No fractions are computed here, so every written value is the float default of zero,
            // unlike the NaN-filled arrays further down.
            WriteIntensityFractions();
        }

        /// <summary>
        /// Follows the same pattern and array shapes as FillIntensityPercentage. The three
        /// below-precursor and remaining-precursor arrays stay at zero when written.
        /// </summary>
        public void FillRemainPrecursorPercentage(RawFileLayer rawFile)
        {
            FractionsPeakBelowPrecursor = new float[rawFile.Ms2Count][];
            FractionsIntensityBelowPrecursor = new float[rawFile.Ms2Count][];
            FractionsIntensityRemainPrecursor = new float[rawFile.Ms2Count][];
            for (int i = 0; i < rawFile.Ms2Count; i++)
            {
                int count = rawFile.GetPrecursorCount(i);
                FractionsPeakBelowPrecursor[i] = new float[count];
                FractionsIntensityBelowPrecursor[i] = new float[count];
                FractionsIntensityRemainPrecursor[i] = new float[count];
            }

            WriteRemainPrecursorPercentage();
        }

        /// <summary>
        /// Sizes the array by IsotopeClusterCount, one entry per isotope cluster. NaN marks each
        /// entry as not yet measured.
        /// </summary>
        public void FillIntensityPercentageMs()
        {
            IntensityFractionsMs = new float[IsotopeClusterCount];
            for (int i = 0; i < IntensityFractionsMs.Length; i++)
            {
                IntensityFractionsMs[i] = float.NaN;
            }

            WriteIntensityFractionsMs();
        }

        /// <summary>
        /// Every array is stored on the peakList argument, not on this instance, and the write is
        /// called on peakList.
        /// </summary>
        public void FillPrecursorIntensity(RawFileLayer rawFile, PeakListLayer peakList)
        {
            // This array is flat, holding one scan number per MS2 scan, while the four arrays
            // below are jagged with one value per precursor.
            peakList.PrecursorFullScanNumbers = new int[rawFile.Ms2Count];
            peakList.PrecursorIntensities = new float[rawFile.Ms2Count][];
            peakList.PrecursorApexFractions = new float[rawFile.Ms2Count][];
            peakList.PrecursorApexOffsets = new int[rawFile.Ms2Count][];
            peakList.PrecursorApexOffsetsTime = new float[rawFile.Ms2Count][];
            for (int i = 0; i < rawFile.Ms2Count; i++)
            {
                int count = rawFile.GetPrecursorCount(i);

                peakList.PrecursorIntensities[i] = new float[count];
                // The value -1 stands for no precursor full scan assigned yet. The precursor
                // intensity, fraction and offset slots stay at zero.
                peakList.PrecursorFullScanNumbers[i] = -1;

                peakList.PrecursorApexFractions[i] = new float[count];
                peakList.PrecursorApexOffsets[i] = new int[count];
                peakList.PrecursorApexOffsetsTime[i] = new float[count];
            }

            peakList.WritePrecursorData();
        }

        /// <summary>
        /// The array lengths come from this instance's PeakCountSim and PeakCount, but the arrays
        /// are stored on peakList. When peakList is a different layer, its arrays follow this
        /// layer's peak counts.
        /// </summary>
        public void FillIonCount(RawFileLayer rawFile, PeakListLayer peakList)
        {
            peakList.IonCountSims = new double[PeakCountSim];
            peakList.IonCountFullScans = new double[PeakCount];

            // The loop bounds read peakList's arrays, the same arrays the writes go to.
            for (int i = 0; i < peakList.IonCountSims.Length; i++)
            {
                peakList.IonCountSims[i] = double.NaN;
            }

            for (int i = 0; i < peakList.IonCountFullScans.Length; i++)
            {
                peakList.IonCountFullScans[i] = double.NaN;
            }
            // WriteIonCountData is called on peakList, whose arrays were just filled.
            peakList.WriteIonCountData();
        }

        /// <summary>
        /// Every one of the nranges slots references the same spline instance, so all ranges share
        /// one calibration curve. With nranges of zero, an empty array is written.
        /// </summary>
        public void Recalibrate2(int nranges, CubicSpline cs)
        {
            mzCalibrationParams = new CubicSpline[nranges];
            for (int i = 0; i < nranges; i++)
            {
                mzCalibrationParams[i] = cs;
            }
            WriteNormParams();
        }

        /// <summary>
        /// Needs at least three points to fit a spline. With fewer, for example two m/z values, it
        /// returns the spline built by CubicSpline(0) without calling CalcSpline.
        /// </summary>
        public static CubicSpline GetSpline(double[] mz, double[] dmmz)
        {
            CubicSpline cs;
            if (mz.Length < 3)
            {
                cs = new CubicSpline(0);
            }
            else
            {
                cs = new CubicSpline(mz, dmmz, 0, 0);
                cs.CalcSpline();
            }
            return cs;
        }

        /// <summary>
        /// Reads AifParentMultipletInds directly, so an index outside the array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public int GetAifParentIndex(int i)
        {
            return AifParentMultipletInds[i];
        }

        public static void CalcComplexityDataMain(int index, string mqparFile, string infoFolder, bool runOnCluster, int ncores, int nfiles)
        {
            // Seeding with the index gives each index its own sleep of 0 to 299 ms, which staggers
            // the start times of parallel calls.
            Random rnd = new Random(index);
            System.Threading.Thread.Sleep(rnd.Next(300));

            if (ncores < 2)
            {
                CalcComplexityData(index, mqparFile);
            }
            else
            {
                int lastFileInd = nfiles;
                int ncores2 = ncores;
                // Limits the core count to the files that remain. For example, index 8 with 4
                // cores and 10 files gives ncores2 = 2.
                if (index + ncores2 > lastFileInd)
                {
                    ncores2 = lastFileInd - index;
                }
                ComplexityCalculator2 cc2 = new ComplexityCalculator2(mqparFile, index, ncores2, infoFolder, runOnCluster);
                cc2.Start();
                
            }
        }

        /// <summary>
        /// Builds complexity data for a single file index and writes it right away. The single-core
        /// branch above takes this path.
        /// </summary>
        public static void CalcComplexityData(int fileIndex, string mqparFile)
        {
            ComplexityData cd = new ComplexityData(fileIndex, mqparFile);
            cd.Write();
        }
        public ComplexityData GetComplexityData()
        {
            // Reads the data from the file named by basePath plus ".compl".
            string path = this.basePath + ".compl";
            ComplexityData cd = new ComplexityData(path);
            cd.Read();
            return cd;
        }

        /// <summary>
        /// Keeps a reference to the caller's array rather than a copy, then writes it.
        /// </summary>
        public void SetMassTrace(double[] trace)
        {
            this.massTrace = trace;

            WriteMassTrace();
        }

        public void SetMassTraceFull(double[] trace)
        {
            this.massTraceFull = trace;

            WriteMassTraceFull();
        }

        /// <summary>
        /// SetRawInfo runs first, followed by the full-scan, SIM and optional AIF tables in that
        /// order. Within each group, the file positions are written before the position array is
        /// set to null.
        /// </summary>
        public void Write2(LcmsRunType lcmsRunType, RawFileLayer rawFile, string name, BasicGroupParams param)
        {
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "SetRawInfo " + name);
            SetRawInfo(rawFile.Ms2ScanNumbers, rawFile.Ms1Rt, rawFile.Ms2Rt);
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteMinTimes " + name);
            WriteMinTimes();
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteMaxTimes " + name);
            WriteMaxTimes();
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteFilePos " + name);
            WriteFilePos();
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteCenterMz " + name);
            WriteCenterMz();
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteIntensities " + name);
            WriteIntensities();
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteCount " + name);
            WriteCount();
            // Releases the full-scan file positions once they have been written.
            FilePos = null;

            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteMinTimesSim " + name);
            WriteMinTimesSim();
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteMaxTimesSim " + name);
            WriteMaxTimesSim();
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteFilePosSim " + name);
            WriteFilePosSim();
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteCenterMzSim " + name);
            WriteCenterMzSim();
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteIntensitiesSim " + name);
            WriteIntensitiesSim();
            Logger.Debug(MethodInfo.GetCurrentMethod().ReflectedType.Name, "WriteCountSim " + name);
            WriteCountSim();
            FilePosSim = null;

            // AIF tables are only written for all-ion-fragmentation runs.
            if (lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                WriteMinTimesAif();
                WriteMaxTimesAif();
                WriteFilePosAif();
                WriteCenterMzAif();
                WriteIntensitiesAif();
                WriteCountAif();
                FilePosAif = null;
            }

            // The nested MS/MS and pseudo-MS3 layers write last, using the same raw file, name and
            // parameters.
            msms3D.Write2(rawFile, name, param);
            pseudoMs3Full.Write2(rawFile, name, param);
        }

        /// <summary>
        /// Each Peak is constructed from the shared reader, one per PeakCount, and adds its terms
        /// into a, b and valid, so the totals cover all peaks.
        /// </summary>
        internal void CalcCalibrationMatrix(double[,] a, double[] b, bool[] valid)
        {
            if (this.dataReader == null)
            {
                this.InitReader();
            }
            for (int i = 0; i < this.PeakCount; i++)
            {
                Peak p = new Peak(this.dataReader);
                p.CalcCalibrationMatrix(a, b, valid);
            }
            // Closes and clears the reader even if it was already open before this call.
            if (this.dataReader != null)
            {
                this.dataReader.Close();
                this.dataReader = null;
            }
        }
    }
}
