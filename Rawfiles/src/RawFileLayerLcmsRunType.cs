/*
 * Keeps per-scan metadata for one run of scans as parallel arrays that share a scan index, and
 * answers lookups by index, by scan number and by retention time. An instance is either built
 * empty with only its owning layer and raw file, or filled from a BinaryReader in the exact field
 * order that Write emits, so the two must change together. Spectra are not stored here; they are
 * fetched from the raw file by the scan number found at a given index. Links to MS1 scans combine
 * this object's PrevMs1Index with the layer's Ms1ScanNumbers, Ms1Rt and Ms1Count.
 */
namespace Rawfiles
{
    using BasicLib.Util;
    using MsLib.Data;
    using MsLib.Enums;
    using MsLib.Fragment;
    using System;
    using System.IO;
    using System.Windows.Forms;

    public class RawFileLayerLcmsRunType
    {
        private RawFile _rawFile;
        private RawFileLayer _rawFileLayer;
        /// <summary>
        /// _minMass, _maxMass and _isoWidth hold one value per scan index, read through
        /// GetMassRange and GetIsolationWidth, whereas MassMin and MassMax are single run-wide
        /// values.
        /// </summary>
        internal double[] _maxMass;
        internal double[] _minMass;
        internal double[] _isoWidth;
        /// <summary>
        /// SigType, FragmentationTypes and _analyzer are serialized as a count followed by
        /// RawFileUtil int codes, not as raw enum values.
        /// </summary>
        internal MassAnalyzerEnum[] _analyzer;
        public SignalType[] SigType;
        public FragmentationTypeEnum[][] FragmentationTypes;
        internal int[] _regions;

        /// <summary>
        /// Leaves every array null, so the lookups below only work after the arrays have been
        /// assigned.
        /// </summary>
        public RawFileLayerLcmsRunType(RawFileLayer rawFileLayer, RawFile rawFile)
        {
            this._rawFile = rawFile;
            this._rawFileLayer = rawFileLayer;
        }

        /// <summary>
        /// Consumes the stream in the same order Write produces it; reading one field out of place
        /// would shift every later value in the stream.
        /// </summary>
        public RawFileLayerLcmsRunType(BinaryReader reader, RawFileLayer rawFileLayer, RawFile rawFile)
        {
            this._rawFile = rawFile;
            this._rawFileLayer = rawFileLayer;
            this.ScanNumbers = FileUtils.ReadInt32Array(reader);
            this._regions = FileUtils.ReadInt32Array(reader);
            this.PrevMs1Index = FileUtils.ReadInt32Array(reader);
            this.Rt = FileUtils.ReadSingleArray(reader);
            this.MixtureB = FileUtils.ReadSingleArray(reader);
            this.IonInjectionTimes = FileUtils.ReadSingleArray(reader);
            this.BasepeakIntensities = FileUtils.ReadSingleArray(reader);
            this.ElapsedTimes = FileUtils.ReadSingleArray(reader);
            this.Energies = FileUtils.Read2DFloatArray(reader);
            this.Sid = FileUtils.ReadFloatArray(reader);
            this.Mz = FileUtils.ReadDoubleArray(reader);
            this.Charge = FileUtils.ReadInt32Array(reader);
            this.ParentMz = FileUtils.Read2DDoubleArray(reader);
            this.MonoisotopicMz = FileUtils.Read2DDoubleArray(reader);
            this.Tic = FileUtils.ReadSingleArray(reader);
            this._minMass = FileUtils.ReadDoubleArray(reader);
            this._maxMass = FileUtils.ReadDoubleArray(reader);
            this._isoWidth = FileUtils.ReadDoubleArray(reader);
            this.Resolution = FileUtils.ReadInt32Array(reader);
            this.IntenseCompFactor = FileUtils.ReadDoubleArray(reader);
            this.EmIntenseComp = FileUtils.ReadDoubleArray(reader);
            this.RawOvFtT = FileUtils.ReadDoubleArray(reader);
            this.AgcFill = FileUtils.ReadFloatArray(reader);
            this.MassMin = reader.ReadDouble();
            this.MassMax = reader.ReadDouble();
            // The three enum arrays follow as length-prefixed lists of int codes, with
            // FragmentationTypes nested as one list per scan.
            int num = reader.ReadInt32();
            this.FragmentationTypes = new FragmentationTypeEnum[num][];
            for (int i = 0; i < num; i++)
            {
                int num2 = reader.ReadInt32();
                this.FragmentationTypes[i] = new FragmentationTypeEnum[num2];
                for (int j = 0; j < num2; j++)
                {
                    int num3 = reader.ReadInt32();
                    this.FragmentationTypes[i][j] = RawFileUtil.IntToFragmentationTypeEnum(num3);
                }
            }
            num = reader.ReadInt32();
            this.SigType = new SignalType[num];
            for (int k = 0; k < num; k++)
            {
                int num5 = reader.ReadInt32();
                this.SigType[k] = RawFileUtil.IntToSignalType(num5);
            }
            num = reader.ReadInt32();
            this._analyzer = new MassAnalyzerEnum[num];
            for (int m = 0; m < num; m++)
            {
                int num7 = reader.ReadInt32();
                this._analyzer[m] = RawFileUtil.IntToMassAnalyzerEnum(num7);
            }
        }

        /// <summary>
        /// Emits fields in the order the reading constructor consumes them, so any field added here
        /// needs a matching read at the same position.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            FileUtils.Write(this.ScanNumbers, writer);
            FileUtils.Write(this._regions, writer);
            FileUtils.Write(this.PrevMs1Index, writer);
            FileUtils.Write(this.Rt, writer);
            FileUtils.Write(this.MixtureB, writer);
            FileUtils.Write(this.IonInjectionTimes, writer);
            FileUtils.Write(this.BasepeakIntensities, writer);
            FileUtils.Write(this.ElapsedTimes, writer);
            FileUtils.Write(this.Energies, writer);
            FileUtils.Write(this.Sid, writer);
            FileUtils.Write(this.Mz, writer);
            FileUtils.Write(this.Charge, writer);
            FileUtils.Write(this.ParentMz, writer);
            FileUtils.Write(this.MonoisotopicMz, writer);
            FileUtils.Write(this.Tic, writer);
            FileUtils.Write(this._minMass, writer);
            FileUtils.Write(this._maxMass, writer);
            FileUtils.Write(this._isoWidth, writer);
            FileUtils.Write(this.Resolution, writer);
            FileUtils.Write(this.IntenseCompFactor, writer);
            FileUtils.Write(this.EmIntenseComp, writer);
            FileUtils.Write(this.RawOvFtT, writer);
            FileUtils.Write(this.AgcFill, writer);
            writer.Write(this.MassMin);
            writer.Write(this.MassMax);
            // Each enum value is written as its RawFileUtil int code, and the reader maps it back
            // through the matching IntTo conversion.
            writer.Write(this.FragmentationTypes.Length);
            foreach (FragmentationTypeEnum[] enumArray in this.FragmentationTypes)
            {
                writer.Write(enumArray.Length);
                foreach (FragmentationTypeEnum enum2 in enumArray)
                {
                    writer.Write(RawFileUtil.FragmentationTypeEnumToInt(enum2));
                }
            }
            writer.Write(this.SigType.Length);
            foreach (SignalType type in this.SigType)
            {
                writer.Write(RawFileUtil.SignalTypeToInt(type));
            }
            writer.Write(this._analyzer.Length);
            foreach (MassAnalyzerEnum enum3 in this._analyzer)
            {
                writer.Write(RawFileUtil.MassAnalyzerEnumToInt(enum3));
            }
        }

        /// <summary>
        /// Drops the array references so they can be reclaimed; lookups that touch a cleared array
        /// after this call meet null.
        /// </summary>
        public void Dispose()
        {
            this.PrevMs1Index = null;
            this.ScanNumbers = null;
            this._regions = null;
            this.Rt = null;
            this.MixtureB = null;
            this.Mz = null;
            this.Charge = null;
            this.IonInjectionTimes = null;
            this.ElapsedTimes = null;
            this.Energies = null;
            this.Sid = null;
            this.ParentMz = null;
            this.MonoisotopicMz = null;
            this.FragmentationTypes = null;
            this.Tic = null;
            this.SigType = null;
            this._minMass = null;
            this._maxMass = null;
            this.Resolution = null;
        }

        public double[] Mz { get; protected internal set; }

        public int[] Charge { get; protected internal set; }

        public float[] Rt { get; protected internal set; }

        public float[] MixtureB { get; protected internal set; }

        public float[] IonInjectionTimes { get; protected internal set; }

        public float[] BasepeakIntensities { get; protected internal set; }

        public float[] ElapsedTimes { get; protected internal set; }

        public float[] Sid { get; protected internal set; }

        public float[][] Energies { get; protected internal set; }

        public double[][] ParentMz { get; protected internal set; }

        public double[][] MonoisotopicMz { get; protected internal set; }

        public float[] Tic { get; protected internal set; }

        public double MassMin { get; protected internal set; }

        public double MassMax { get; protected internal set; }

        public int[] Resolution { get; protected internal set; }

        public double[] IntenseCompFactor { get; protected internal set; }

        public double[] EmIntenseComp { get; protected internal set; }

        public double[] RawOvFtT { get; protected internal set; }

        public float[] AgcFill { get; protected internal set; }

        public int[] PrevMs1Index { get; protected internal set; }

        public int[] ScanNumbers { get; protected internal set; }

        public int[] RegionIndices { get; protected internal set; }

        /// <summary>
        /// Count is the length of ScanNumbers, and EndTime uses it to find the last two retention
        /// times.
        /// </summary>
        public int Count
        {
            get
            {
                return this.ScanNumbers.Length;
            }
        }

        /// <summary>
        /// Extrapolates half a scan interval before the first scan: 1.5·t0 − 0.5·t1 equals t0 − (t1
        /// − t0)/2. With Rt = [10, 12] this gives 15 − 6 = 9. An empty run yields 0.
        /// </summary>
        public float StartTime
        {
            get
            {
                return ((this.Rt.Length < 1) ? 0f : ((1.5f * this.GetTime(0)) - (0.5f * this.GetTime(1))));
            }
        }

        /// <summary>
        /// Mirrors StartTime at the far end: with last two times 12 and 14, 1.5·14 − 0.5·12 = 15.
        /// An empty run yields 1, so its span is 0 to 1.
        /// </summary>
        public float EndTime
        {
            get
            {
                return ((this.Rt.Length < 1) ? 1f : ((1.5f * this.GetTime(this.Count - 1)) - (0.5f * this.GetTime(this.Count - 2))));
            }
        }

        public FragmentationTypeEnum[] GetFragmentationType(int index)
        {
            return this.FragmentationTypes[index];
        }

        /// <summary>
        /// Maps a retention time to the nearest scan index, or returns -1 for NaN, infinity, an
        /// empty run or a time outside the padded StartTime to EndTime range. Array.BinarySearch
        /// needs Rt sorted ascending.
        /// </summary>
        public int GetIndexFromRt(float rt)
        {
            if ((float.IsNaN(rt) || float.IsInfinity(rt)) || (this.Rt.Length == 0))
            {
                return -1;
            }
            if ((rt < this.StartTime) || (rt > this.EndTime))
            {
                return -1;
            }
            // Clamping both ends first means a miss from the binary search falls strictly between
            // two entries, so both neighbours used below exist.
            if (rt <= this.Rt[0])
            {
                return 0;
            }
            if (rt >= this.Rt[this.Rt.Length - 1])
            {
                return (this.Rt.Length - 1);
            }
            int index = Array.BinarySearch<float>(this.Rt, rt);
            if (index >= 0)
            {
                return index;
            }
            // A miss returns the complement of p, the position of the first larger entry (p =
            // -index - 1). The code picks p - 1 when rt lies below the midpoint of Rt[p-1] and
            // Rt[p], else p, so an exact midpoint goes to the later scan. With Rt = [1, 2, 3] and
            // rt = 2.4, index is -3, p is 2, and 4.8 < 5 returns 1.
            if (((2f * rt) < (this.Rt[-index - 1] + this.Rt[-index - 2])))
            {
                return (-index - 2);
            }
            return (-index - 1);
        }

        public int GetScanNumberFromIndex(int index)
        {
            return this.ScanNumbers[index];
        }

        /// <summary>
        /// Matches exactly: ScanNumbers must be sorted ascending for the binary search, and a scan
        /// number that is not present gives -1.
        /// </summary>
        public int GetIndexFromScanNumber(int scanNumber)
        {
            int index = Array.BinarySearch<int>(this.ScanNumbers, scanNumber);
            if (index < 0)
            {
                return -1;
            }
            else
            {
                return index;
            }
        }

        /// <summary>
        /// Reads the spectrum from the raw file on demand, using the scan number stored at index.
        /// </summary>
        public void GetSpectrumArray(int index, bool readCentroids, out double[] masses, out float[] intensities)
        {
            this._rawFile.GetSpectrum(this.ScanNumbers[index], readCentroids, out masses, out intensities);
        }

        public SignalType GetSignalType(int index)
        {
            return this.SigType[index];
        }

        public MassAnalyzerEnum GetMassAnalyzer(int index)
        {
            return this._analyzer[index];
        }

        public void GetMassRange(int index, out double minMass, out double maxMass)
        {
            minMass = this._minMass[index];
            maxMass = this._maxMass[index];
        }

        /// <summary>
        /// An out-of-range index gives 0.0 rather than an exception; otherwise the first parent m/z
        /// recorded for the scan is returned.
        /// </summary>
        public double GetParentMz(int index)
        {
            if ((index >= this.ParentMz.Length) || (index < 0))
            {
                return 0.0;
            }
            return this.ParentMz[index][0];
        }

        /// <summary>
        /// Uses the same bounds rule as GetParentMz, applied to MonoisotopicMz.
        /// </summary>
        public double GetMonoisotopicMz(int index)
        {
            if ((index >= this.MonoisotopicMz.Length) || (index < 0))
            {
                return 0.0;
            }
            return this.MonoisotopicMz[index][0];
        }

        /// <summary>
        /// Reads the spectrum once, hands it back through the out parameter so the caller need not
        /// read it again, and passes it with min, max and count to
        /// RawFileLayer.CalcBinMinMaxInSpectrum.
        /// </summary>
        public double[][] GetSpectrumOnGrid(int index, bool readCentroids, double min, double max, int count, out Spectrum spectrum)
        {
            spectrum = this.GetSpectrum(index, readCentroids);
            return RawFileLayer.CalcBinMinMaxInSpectrum(min, max, count, spectrum);
        }

        /// <summary>
        /// Reads the full spectrum just to report its own MinMass and MaxMass, which are separate
        /// from the stored per-scan range that GetMassRange returns.
        /// </summary>
        public void GetSpectrumMinMax(int index, bool readCentroids, out double min, out double max)
        {
            Spectrum spectrum = this.GetSpectrum(index, readCentroids);
            min = spectrum.MinMass;
            max = spectrum.MaxMass;
        }

        public Spectrum GetSpectrum(int index, bool readCentroids)
        {
            double[] numArray;
            float[] singleArray;
            this.GetSpectrumArray(index, readCentroids, out numArray, out singleArray);
            return new Spectrum(numArray, singleArray);
        }

        /// <summary>
        /// For each scan, takes the position ArrayUtils.FloorIndex gives for its scan number within
        /// the layer's Ms1ScanNumbers, steps back scanOffset positions and clamps at 0. With a
        /// position of 3 and a scanOffset of 5 the result is max(0, -2) = 0.
        /// </summary>
        public int[] GetIndToMs1Ind(int scanOffset)
        {
            int[] array = this._rawFileLayer.Ms1ScanNumbers;
            int[] numArray2 = this.ScanNumbers;
            int[] numArray3 = new int[numArray2.Length];
            for (int i = 0; i < numArray2.Length; i++)
            {
                int element = numArray2[i];
                numArray3[i] = Math.Max(0, (ArrayUtils.FloorIndex<int>(array, element) - scanOffset));
            }
            return numArray3;
        }

        /// <summary>
        /// Chooses between the MS1 scan at PrevMs1Index[i] and the next MS1 scan by retention-time
        /// distance, keeping the earlier one on a tie. If their Ms1Rt values are 10 and 11 and
        /// Rt[i] is 10.6, the distances 0.6 and 0.4 select the later one.
        /// </summary>
        public int GetClosestMs1IndForInd(int i)
        {
            int index = this.PrevMs1Index[i];
            // The last MS1 scan has no successor to compare against, so it is returned as it is.
            if (index == (this._rawFileLayer.Ms1Count - 1))
            {
                return index;
            }
            int num2 = index + 1;
            float a = this._rawFileLayer.Ms1Rt[index];
            float num4 = this._rawFileLayer.Ms1Rt[num2];
            float num5 = this.Rt[i];
            if (Math.Abs((float)(a - num5)) > Math.Abs((float)(num4 - num5)))
            {
                return num2;
            }
            return index;
        }

        /// <summary>
        /// Counts how many scan numbers this scan lies after its preceding MS1 scan: MS1 scan 100
        /// and this scan 103 give 3. An MS1 index outside the layer's array gives -1.
        /// </summary>
        public int GetScanEventNumberForInd(int ind)
        {
            int index = this.PrevMs1Index[ind];
            int num2 = this.ScanNumbers[ind];
            if ((index >= 0) && (index < this._rawFileLayer.Ms1ScanNumbers.Length))
            {
                int num3 = this._rawFileLayer.Ms1ScanNumbers[index];
                return (num2 - num3);
            }
            return -1;
        }

        /// <summary>
        /// Reads four per-scan diagnostic values at one index, so all four arrays must cover that
        /// index.
        /// </summary>
        public void GetDiagnosticData(int index, out double intenseCompFactor, out double emIntenseComp, out double rawOvFtT, out float agcFill)
        {
            intenseCompFactor = this.IntenseCompFactor[index];
            emIntenseComp = this.EmIntenseComp[index];
            rawOvFtT = this.RawOvFtT[index];
            agcFill = this.AgcFill[index];
        }

        /// <summary>
        /// An out-of-range index gives NaN rather than an exception.
        /// </summary>
        public float GetTime(int index)
        {
            if ((index < 0) || (index >= this.Rt.Length))
            {
                return float.NaN;
            }
            return this.Rt[index];
        }

        /// <summary>
        /// NaN means no isolation widths were loaded. When widths are present, the array is indexed
        /// directly by scan index.
        /// </summary>
        public double GetIsolationWidth(int index)
        {
            if (this._isoWidth == null)
            {
                return double.NaN;
            }
            return this._isoWidth[index];
        }

        /// <summary>
        /// Uses the same NaN rule for a missing array; otherwise takes ArrayUtils.Max over all the
        /// stored widths.
        /// </summary>
        public double GetMaxIsolationWidth()
        {
            if (this._isoWidth == null)
            {
                return double.NaN;
            }
            return ArrayUtils.Max(this._isoWidth);
        }

        /// <summary>
        /// Boundaries are midpoints to neighbouring scans, with the padded run start and end at the
        /// edges. The last index takes EndTime as its upper bound.
        /// </summary>
        public float[] GetTimeSpan(int index)
        {
            // With Rt = [10, 12, 14], index 1 spans [11, 13], index 0 spans [StartTime = 9, 11]
            // and index 2 spans [13, EndTime = 15].
            float num = ((index > 0) ? (0.5f * (this.Rt[index] + this.Rt[index - 1])) : this.StartTime);
            float num2 = ((index < (this.Count - 1)) && (index >= 0)) ? (0.5f * (this.Rt[index] + this.Rt[index + 1])) : this.EndTime;
            return new float[] { num, num2 };
        }

        /// <summary>
        /// Builds a new jagged array of RawFileUtil int codes on every access, using the same codes
        /// that Write stores.
        /// </summary>
        public int[][] FragTypes
        {
            get
            {
                int[][] numArray = new int[this.FragmentationTypes.Length][];
                for (int i = 0; i < numArray.Length; i++)
                {
                    numArray[i] = new int[this.FragmentationTypes[i].Length];
                    for (int j = 0; j < numArray[i].Length; j++)
                    {
                        numArray[i][j] = RawFileUtil.FragmentationTypeEnumToInt(this.FragmentationTypes[i][j]);
                    }
                }
                return numArray;
            }
        }

        /// <summary>
        /// Builds a new array on each access, sized by FragmentationTypes.Length, by calling
        /// GetScanEventNumberForInd for each position.
        /// </summary>
        public int[] ScanEventNumbers
        {
            get
            {
                int[] numArray = new int[this.FragmentationTypes.Length];
                for (int i = 0; i < numArray.Length; i++)
                {
                    numArray[i] = this.GetScanEventNumberForInd(i);
                }
                return numArray;
            }
        }

        /// <summary>
        /// Returns a fresh array of RawFileUtil int codes for the analyzers, using the same codes
        /// that Write stores.
        /// </summary>
        public int[] MassAnalyzers
        {
            get
            {
                int[] numArray = new int[this._analyzer.Length];
                for (int i = 0; i < numArray.Length; i++)
                {
                    numArray[i] = RawFileUtil.MassAnalyzerEnumToInt(this._analyzer[i]);
                }
                return numArray;
            }
        }

        /// <summary>
        /// Takes the index ArrayUtils.ClosestIndex finds in Rt and returns NaN when that index is
        /// negative, so MixtureB must line up with Rt.
        /// </summary>
        public float GetMixtureBFromRt(float retentionTime)
        {
            int index = ArrayUtils.ClosestIndex(this.Rt, retentionTime);
            if (index < 0)
            {
                return float.NaN;
            }
            return this.MixtureB[index];
        }

        public int GetRegionIndex(int i)
        {
            return this._regions[i];
        }
    }
}
