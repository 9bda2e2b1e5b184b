/*
 * Keeps a peak list's per-peak index arrays on disk as binary files, one file per array, in three
 * parallel sets: the plain set, the Sim set and the Aif set. Each Write method creates its file
 * from the current field, and each matching Read method refills the field, so a pair must put
 * values in the same order and with the same element types. Most Read methods return quietly when
 * the file is missing and leave the field as it was, so callers test for null and load on demand.
 * GetPeaksInRectangle does this for times and m/z and then filters peaks by an m/z and time
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Num;
using BasicLib.Util;
using MaxQuant2.Search;
using Rawfiles;

namespace MaxQuant2.Data {
    public partial class PeakListLayer {
        /// <summary>
        /// Fills four retention-time arrays, each stored as an Int32 count followed by that many
        /// single floats, in the order ms1Rt, ms2Rt, ms1RtCorrected, ms2RtCorrected. WriteMzrtInfo
        /// uses the same order. If the file is missing, all four fields keep their previous values.
        /// </summary>
        private void ReadMzrtInfo() {
            if (!File.Exists(mzrtInfoPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(mzrtInfoPath);
            var count = reader.ReadInt32();
            ms1Rt = new float[count];
            for (var i = 0; i < ms1Rt.Length; i++) {
                ms1Rt[i] = reader.ReadSingle();
            }
            // The count is reused for each block, so a wrong count in one block shifts every block
            // after it.
            count = reader.ReadInt32();
            ms2Rt = new float[count];
            for (var i = 0; i < ms2Rt.Length; i++) {
                ms2Rt[i] = reader.ReadSingle();
            }
            count = reader.ReadInt32();
            ms1RtCorrected = new float[count];
            for (var i = 0; i < ms1RtCorrected.Length; i++) {
                ms1RtCorrected[i] = reader.ReadSingle();
            }
            count = reader.ReadInt32();
            ms2RtCorrected = new float[count];
            for (var i = 0; i < ms2RtCorrected.Length; i++) {
                ms2RtCorrected[i] = reader.ReadSingle();
            }
            reader.Close();
        }

        /// <summary>
        /// Maps an MS2 index to its scan number and reads the scan-number file on the first call,
        /// when the array is still null. There is no range check, so an index outside the array
        /// throws IndexOutOfRangeException.
        /// </summary>
        internal int GetScanNumberFromMs2Index(int ms2Index) {
            if (ms2ScanNumbers == null) {
                ReadScanNumber();
            }
            return ms2ScanNumbers[ms2Index];
        }

        /// <summary>
        /// Stores the caller's arrays by reference, not copies, so later changes through either
        /// reference are seen by both. peakCount comes only from centerMz1.Length, which means all
        /// five arrays are expected to have that length, but the method does not check this.
        /// </summary>
        internal void SetIndexData(double[] centerMz1, float[] intensities1, float[] minTimes1, float[] maxTimes1,
            long[] filePos1) {
            peakCount = centerMz1.Length;
            CenterMz = centerMz1;
            Intensities = intensities1;
            MinTimes = minTimes1;
            MaxTimes = maxTimes1;
            FilePos = filePos1;
        }

        /// <summary>
        /// Same as SetIndexData for the Sim set. peakCountSim comes from the m/z array's length.
        /// </summary>
        internal void SetIndexDataSim(double[] centerMzSim1, float[] intensitiesSim1, float[] minTimesSim1,
            float[] maxTimesSim1, long[] filePosSim1) {
            peakCountSim = centerMzSim1.Length;
            CenterMzSim = centerMzSim1;
            IntensitiesSim = intensitiesSim1;
            MinTimesSim = minTimesSim1;
            MaxTimesSim = maxTimesSim1;
            FilePosSim = filePosSim1;
        }

        /// <summary>
        /// Same as SetIndexData for the Aif set. The parameter names say Full, but the values go
        /// into the Aif fields and peakCountAif.
        /// </summary>
        internal void SetIndexDataAif(double[] centerMzFull1, float[] intensitiesFull1, float[] minTimesFull1,
            float[] maxTimesFull1, long[] filePosFull1) {
            peakCountAif = centerMzFull1.Length;
            CenterMzAif = centerMzFull1;
            IntensitiesAif = intensitiesFull1;
            MinTimesAif = minTimesFull1;
            MaxTimesAif = maxTimesFull1;
            FilePosAif = filePosFull1;
        }

        /// <summary>
        /// Each single-array reader follows one pattern: if the file is missing it returns and
        /// leaves the field unchanged, which may be null. Otherwise it replaces the field with the
        /// array decoded by the FileUtils reader whose type matches the writer used in
        /// WriteCenterMz.
        /// </summary>
        internal void ReadCenterMz() {
            if (!File.Exists(centerMzPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(centerMzPath);
            CenterMz = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        internal void ReadIntensities() {
            if (!File.Exists(intensityPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(intensityPath);
            Intensities = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        internal void ReadMinTimes() {
            if (!File.Exists(minTimesPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(minTimesPath);
            MinTimes = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        internal void ReadMaxTimes() {
            if (!File.Exists(maxTimesPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(maxTimesPath);
            MaxTimes = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        /// <summary>
        /// Cluster indices are Int32 values, so this file must have been written from an int array.
        /// </summary>
        internal void ReadIsotopeClusterIndices() {
            if (!File.Exists(isotopeClusterIndicesPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(isotopeClusterIndicesPath);
            IsotopeClusterIndices = FileUtils.ReadInt32Array(reader);
            reader.Close();
        }

        /// <summary>
        /// File positions are Int64 values, so offsets past the 2 GB range fit.
        /// </summary>
        internal void ReadFilePos() {
            if (!File.Exists(filePosPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(filePosPath);
            FilePos = FileUtils.ReadInt64Array(reader);
            reader.Close();
        }

        /// <summary>
        /// The Sim readers from here on are the plain readers pointed at the Sim path fields, and
        /// they skip missing files in the same way.
        /// </summary>
        internal void ReadCenterMzSim() {
            if (!File.Exists(centerMzPathSim)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(centerMzPathSim);
            CenterMzSim = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        internal void ReadIntensitiesSim() {
            if (!File.Exists(intensityPathSim)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(intensityPathSim);
            IntensitiesSim = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        internal void ReadMinTimesSim() {
            if (!File.Exists(minTimesPathSim)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(minTimesPathSim);
            MinTimesSim = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        internal void ReadMaxTimesSim() {
            if (!File.Exists(maxTimesPathSim)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(maxTimesPathSim);
            MaxTimesSim = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        internal void ReadIsotopeClusterIndicesSim() {
            if (!File.Exists(isotopeClusterIndicesPathSim)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(isotopeClusterIndicesPathSim);
            IsotopeClusterIndicesSim = FileUtils.ReadInt32Array(reader);
            reader.Close();
        }

        internal void ReadFilePosSim() {
            if (!File.Exists(filePosPathSim)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(filePosPathSim);
            FilePosSim = FileUtils.ReadInt64Array(reader);
            reader.Close();
        }

        /// <summary>
        /// The Aif readers repeat the same pattern on the Aif path fields.
        /// </summary>
        internal void ReadCenterMzAif() {
            if (!File.Exists(centerMzPathAif)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(centerMzPathAif);
            CenterMzAif = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        internal void ReadIntensitiesAif() {
            if (!File.Exists(intensityPathAif)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(intensityPathAif);
            IntensitiesAif = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        internal void ReadMinTimesAif() {
            if (!File.Exists(minTimesPathAif)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(minTimesPathAif);
            MinTimesAif = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        internal void ReadMaxTimesAif() {
            if (!File.Exists(maxTimesPathAif)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(maxTimesPathAif);
            MaxTimesAif = FileUtils.ReadFloatArray(reader);
            reader.Close();
        }

        internal void ReadIsotopeClusterIndicesAif() {
            if (!File.Exists(isotopeClusterIndicesPathAif)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(isotopeClusterIndicesPathAif);
            IsotopeClusterIndicesAif = FileUtils.ReadInt32Array(reader);
            reader.Close();
        }

        internal void ReadFilePosAif() {
            if (!File.Exists(filePosPathAif)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(filePosPathAif);
            FilePosAif = FileUtils.ReadInt64Array(reader);

            reader.Close();
        }

        /// <summary>
        /// The writers open their target path and write the whole current array. They do not check
        /// for null first, so the field must be set, for example through SetIndexData or the
        /// matching reader.
        /// </summary>
        public void WriteCenterMz() {
            var writer = FileUtils.GetBinaryWriter(centerMzPath);
            FileUtils.Write(CenterMz, writer);
            writer.Close();
        }

        /// <summary>
        /// Stores only the number of peaks, taken from CenterMz.Length. A separate file therefore
        /// holds the peak count, which can be read without loading the m/z array.
        /// </summary>
        public void WriteCount() {
            var writer = FileUtils.GetBinaryWriter(countPath);
            writer.Write(CenterMz.Length);
            writer.Close();
        }

        public void WriteIntensities() {
            var writer = FileUtils.GetBinaryWriter(intensityPath);
            FileUtils.Write(Intensities, writer);
            writer.Close();
        }

        public void WriteMinTimes() {
            var writer = FileUtils.GetBinaryWriter(minTimesPath);
            FileUtils.Write(MinTimes, writer);
            writer.Close();
        }

        public void WriteMaxTimes() {
            var writer = FileUtils.GetBinaryWriter(maxTimesPath);
            FileUtils.Write(MaxTimes, writer);
            writer.Close();
        }

        public void WriteIsotopeClusterIndices() {
            var writer = FileUtils.GetBinaryWriter(isotopeClusterIndicesPath);
            FileUtils.Write(IsotopeClusterIndices, writer);
            writer.Close();
        }

        public void WriteFilePos() {
            var writer = FileUtils.GetBinaryWriter(filePosPath);
            FileUtils.Write(FilePos, writer);
            writer.Close();
        }

        /// <summary>
        /// Peak count for the Sim set, taken from CenterMzSim.Length.
        /// </summary>
        public void WriteCountSim() {
            var writer = FileUtils.GetBinaryWriter(countPathSim);
            writer.Write(CenterMzSim.Length);
            writer.Close();
        }

        public void WriteCenterMzSim() {
            var writer = FileUtils.GetBinaryWriter(centerMzPathSim);
            FileUtils.Write(CenterMzSim, writer);
            writer.Close();
        }

        public void WriteIntensitiesSim() {
            var writer = FileUtils.GetBinaryWriter(intensityPathSim);
            FileUtils.Write(IntensitiesSim, writer);
            writer.Close();
        }

        public void WriteMinTimesSim() {
            var writer = FileUtils.GetBinaryWriter(minTimesPathSim);
            FileUtils.Write(MinTimesSim, writer);
            writer.Close();
        }

        public void WriteMaxTimesSim() {
            var writer = FileUtils.GetBinaryWriter(maxTimesPathSim);
            FileUtils.Write(MaxTimesSim, writer);
            writer.Close();
        }

        public void WriteIsotopeClusterIndicesSim() {
            var writer = FileUtils.GetBinaryWriter(isotopeClusterIndicesPathSim);
            FileUtils.Write(IsotopeClusterIndicesSim, writer);
            writer.Close();
        }

        public void WriteFilePosSim() {
            var writer = FileUtils.GetBinaryWriter(filePosPathSim);
            FileUtils.Write(FilePosSim, writer);
            writer.Close();
        }

        /// <summary>
        /// Peak count for the Aif set, taken from CenterMzAif.Length.
        /// </summary>
        public void WriteCountAif() {
            var writer = FileUtils.GetBinaryWriter(countPathAif);
            writer.Write(CenterMzAif.Length);
            writer.Close();
        }

        public void WriteCenterMzAif() {
            var writer = FileUtils.GetBinaryWriter(centerMzPathAif);
            FileUtils.Write(CenterMzAif, writer);
            writer.Close();
        }

        public void WriteIntensitiesAif() {
            var writer = FileUtils.GetBinaryWriter(intensityPathAif);
            FileUtils.Write(IntensitiesAif, writer);
            writer.Close();
        }

        public void WriteMinTimesAif() {
            var writer = FileUtils.GetBinaryWriter(minTimesPathAif);
            FileUtils.Write(MinTimesAif, writer);
            writer.Close();
        }

        public void WriteMaxTimesAif() {
            var writer = FileUtils.GetBinaryWriter(maxTimesPathAif);
            FileUtils.Write(MaxTimesAif, writer);
            writer.Close();
        }

        public void WriteIsotopeClusterIndicesAif() {
            var writer = FileUtils.GetBinaryWriter(isotopeClusterIndicesPathAif);
            FileUtils.Write(IsotopeClusterIndicesAif, writer);
            writer.Close();
        }

        public void WriteFilePosAif() {
            var writer = FileUtils.GetBinaryWriter(filePosPathAif);
            FileUtils.Write(FilePosAif, writer);
            writer.Close();
        }

        /// <summary>
        /// Writes an Int32 length and then each index. ReadAifParents reads this layout back in the
        /// same order.
        /// </summary>
        public void WriteAifParent() {
            var writer = FileUtils.GetBinaryWriter(aifParentPath);
            writer.Write(aifParentMultipletInds.Length);
            foreach (var i in aifParentMultipletInds) {
                writer.Write(i);
            }
            writer.Close();
        }

        /// <summary>
        /// Writes the single version value with the BinaryWriter overload for its type, so any
        /// reader must read that same type.
        /// </summary>
        public void WriteVersion() {
            var writer = FileUtils.GetBinaryWriter(versionPath);
            writer.Write(version);
            writer.Close();
        }

        /// <summary>
        /// Writes a jagged array as an outer count, then for each entry an inner count followed by
        /// its items. For example, entries {a,b}, null, {c} give 3, 2, a, b, 0, 1, c.
        /// </summary>
        public void WriteMsmsMatches() {
            var writer = FileUtils.GetBinaryWriter(msmsMatchesPath);
            writer.Write(MsmsMatches.Length);
            foreach (var matches in MsmsMatches) {
                // A null entry is written as count 0, so after a round trip it cannot be told
                // apart from an empty entry.
                if (matches == null) {
                    writer.Write(0);
                }
                else {
                    writer.Write(matches.Length);
                    foreach (var match in matches) {
                        writer.Write(match);
                    }
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Same jagged layout as WriteMsmsMatches, for the Sim matches.
        /// </summary>
        public void WriteMsmsMatchesSim() {
            var writer = FileUtils.GetBinaryWriter(msmsMatchesPathSim);
            writer.Write(MsmsMatchesSim.Length);
            foreach (var matches in MsmsMatchesSim) {
                if (matches == null) {
                    writer.Write(0);
                }
                else {
                    writer.Write(matches.Length);
                    foreach (var match in matches) {
                        writer.Write(match);
                    }
                }
            }
            writer.Close();
        }

        /// <summary>
        /// Three arrays go into one file in a fixed order: window, total, base peak.
        /// ReadIntensityFractions reads them back as 2D float arrays in that order.
        /// </summary>
        public void WriteIntensityFractions() {
            var writer = FileUtils.GetBinaryWriter(intensityFractionPath);
            FileUtils.Write(IntensityFractionsWindow, writer);
            FileUtils.Write(IntensityFractionsTotal, writer);
            FileUtils.Write(BasePeakFractions, writer);
            writer.Close();
        }

        /// <summary>
        /// Three 2D fraction arrays go into one file. Their order here (peaks below, intensity
        /// below, intensity remaining) is the order ReadRemainPrecursorFractions assigns them.
        /// </summary>
        public void WriteRemainPrecursorPercentage() {
            var writer = FileUtils.GetBinaryWriter(remainPrecursorFractionPath);
            FileUtils.Write(FractionsPeakBelowPrecursor, writer);
            FileUtils.Write(FractionsIntensityBelowPrecursor, writer);
            FileUtils.Write(FractionsIntensityRemainPrecursor, writer);
            writer.Close();
        }


        /// <summary>
        /// Five precursor arrays go into one file. ReadPrecursorData decodes them in order as an
        /// int array, 2D float, 2D float, 2D int and 2D float, so the field types and this order
        /// must stay in step.
        /// </summary>
        public void WritePrecursorData() {
            var writer = FileUtils.GetBinaryWriter(precursorDataPath);
            FileUtils.Write(PrecursorFullScanNumbers, writer);
            FileUtils.Write(PrecursorIntensities, writer);
            FileUtils.Write(PrecursorApexFractions, writer);
            FileUtils.Write(PrecursorApexOffsets, writer);
            FileUtils.Write(PrecursorApexOffsetsTime, writer);
            writer.Close();
        }


        /// <summary>
        /// Two ion-count arrays go out in the order Sim, then full scan. ReadIonCountData reads two
        /// double arrays in that order.
        /// </summary>
        public void WriteIonCountData() {
            var writer = FileUtils.GetBinaryWriter(ionCountDataPath);
            FileUtils.Write(IonCountSim, writer);
            FileUtils.Write(IonCountFullScan, writer);
            writer.Close();
        }

        /// <summary>
        /// Writes an Int32 length, then each fraction as a single float, the layout
        /// ReadIntensityFractionsMs expects.
        /// </summary>
        public void WriteIntensityFractionsMs() {
            var writer = FileUtils.GetBinaryWriter(intensityFractionMsPath);
            writer.Write(IntensityFractionsMs.Length);
            foreach (var frac in IntensityFractionsMs) {
                var f = (float) frac;
                writer.Write(f);
            }
            writer.Close();
        }

        /// <summary>
        /// Saves three dictionaries in the order Medians10, Medians20, Medians21. Each one is a
        /// count followed by key/value records. The entry order follows the dictionary's
        /// enumeration, but ReadQuartiles rebuilds by key, so that order does not matter.
        /// </summary>
        public void WriteQuartiles() {
            var writer = FileUtils.GetBinaryWriter(quartilePath);
            writer.Write(Medians10.Count);
            foreach (var keyValuePair in Medians10) {
                writer.Write(keyValuePair.Key);
                // Each LinearInterpolator writes itself, and the LinearInterpolator(BinaryReader)
                // constructor in ReadQuartiles must read exactly the bytes written here, otherwise
                // every later key is misread.
                keyValuePair.Value.Write(writer);
            }
            writer.Write(Medians20.Count);
            foreach (var keyValuePair in Medians20) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }
            writer.Write(Medians21.Count);
            foreach (var keyValuePair in Medians21) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Mass traces are double arrays written and read with the same FileUtils helpers.
        /// </summary>
        public void WriteMassTrace() {
            var writer = FileUtils.GetBinaryWriter(massTracePath);
            FileUtils.Write(massTrace, writer);
            writer.Close();
        }

        /// <summary>
        /// Unlike most readers, this one does not check that the file exists before opening it.
        /// </summary>
        public void ReadMassTrace() {
            var reader = FileUtils.GetBinaryReader(massTracePath);
            massTrace = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        /// <summary>
        /// Same layout as WriteMassTrace, using the Full path and field.
        /// </summary>
        public void WriteMassTraceFull() {
            var writer = FileUtils.GetBinaryWriter(massTracePathFull);
            FileUtils.Write(massTraceFull, writer);
            writer.Close();
        }

        public void ReadMassTraceFull() {
            var reader = FileUtils.GetBinaryReader(massTracePathFull);
            massTraceFull = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        /// <summary>
        /// Same three-dictionary layout as WriteQuartiles, for the Aif dictionaries.
        /// ReadQuartilesAif reads it back.
        /// </summary>
        public void WriteQuartilesAif() {
            var writer = FileUtils.GetBinaryWriter(quartilePathAif);
            writer.Write(Medians10Aif.Count);
            foreach (var keyValuePair in Medians10Aif) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }
            writer.Write(Medians20Aif.Count);
            foreach (var keyValuePair in Medians20Aif) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }
            writer.Write(Medians21Aif.Count);
            foreach (var keyValuePair in Medians21Aif) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Same three-dictionary layout as WriteQuartiles, for the Sim dictionaries.
        /// </summary>
        public void WriteQuartilesSim() {
            var writer = FileUtils.GetBinaryWriter(quartilePathSim);
            writer.Write(Medians10Sim.Count);
            foreach (var keyValuePair in Medians10Sim) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }
            writer.Write(Medians20Sim.Count);
            foreach (var keyValuePair in Medians20Sim) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }
            writer.Write(Medians21Sim.Count);
            foreach (var keyValuePair in Medians21Sim) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Replaces all three dictionaries with new ones built from the file, with no existence
        /// check. The blocks must appear in the order 10, 20, 21, each as a count and then
        /// key/interpolator pairs.
        /// </summary>
        private void ReadQuartiles() {
            var reader = FileUtils.GetBinaryReader(quartilePath);
            int count = reader.ReadInt32();
            Medians10 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < count; i++) {
                var key = reader.ReadInt32();
                var linearInterpolator = new LinearInterpolator(reader);
                // Dictionary.Add throws ArgumentException if the file holds the same key twice
                // within one block.
                Medians10.Add(key, linearInterpolator);
            }
            count = reader.ReadInt32();
            Medians20 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < count; i++) {
                var key = reader.ReadInt32();
                var linearInterpolator = new LinearInterpolator(reader);
                Medians20.Add(key, linearInterpolator);
            }
            count = reader.ReadInt32();
            Medians21 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < count; i++) {
                var key = reader.ReadInt32();
                var linearInterpolator = new LinearInterpolator(reader);
                Medians21.Add(key, linearInterpolator);
            }
            reader.Close();
        }

        /// <summary>
        /// Reads the Aif quartile file with the same layout and order as ReadQuartiles.
        /// </summary>
        private void ReadQuartilesAif() {
            var reader = FileUtils.GetBinaryReader(quartilePathAif);
            int count = reader.ReadInt32();
            Medians10Aif = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < count; i++) {
                var key = reader.ReadInt32();
                var linearInterpolator = new LinearInterpolator(reader);
                Medians10Aif.Add(key, linearInterpolator);
            }
            count = reader.ReadInt32();
            Medians20Aif = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < count; i++) {
                var key = reader.ReadInt32();
                var linearInterpolator = new LinearInterpolator(reader);
                Medians20Aif.Add(key, linearInterpolator);
            }
            count = reader.ReadInt32();
            Medians21Aif = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < count; i++) {
                var key = reader.ReadInt32();
                var linearInterpolator = new LinearInterpolator(reader);
                Medians21Aif.Add(key, linearInterpolator);
            }
            reader.Close();
        }

        /// <summary>
        /// Reads the layout made by WriteAifParent: an Int32 count, then that many Int32 indices.
        /// It does not check that the file exists.
        /// </summary>
        internal void ReadAifParents() {
            var reader = FileUtils.GetBinaryReader(aifParentPath);
            var count = reader.ReadInt32();
            aifParentMultipletInds = new int[count];
            for (int i = 0; i < aifParentMultipletInds.Length; i++) {
                aifParentMultipletInds[i] = reader.ReadInt32();
            }
            reader.Close();
        }

        /// <summary>
        /// Fills the three fraction arrays in the order WriteIntensityFractions wrote them. There
        /// is no existence check, unlike the nearby readers.
        /// </summary>
        internal void ReadIntensityFractions() {
            var reader = FileUtils.GetBinaryReader(intensityFractionPath);
            IntensityFractionsWindow = FileUtils.Read2DFloatArray(reader);
            IntensityFractionsTotal = FileUtils.Read2DFloatArray(reader);
            BasePeakFractions = FileUtils.Read2DFloatArray(reader);
            reader.Close();
        }

        /// <summary>
        /// Skips a missing file. Otherwise it reads the three 2D arrays in the order
        /// WriteRemainPrecursorPercentage wrote them.
        /// </summary>
        internal void ReadRemainPrecursorFractions() {
            if (!File.Exists(remainPrecursorFractionPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(remainPrecursorFractionPath);
            FractionsPeakBelowPrecursor = FileUtils.Read2DFloatArray(reader);
            FractionsIntensityBelowPrecursor = FileUtils.Read2DFloatArray(reader);
            FractionsIntensityRemainPrecursor = FileUtils.Read2DFloatArray(reader);
            reader.Close();
        }

        /// <summary>
        /// Reads an Int32 count and that many floats. With a count of 0 the result is an empty
        /// array, not null.
        /// </summary>
        internal void ReadIntensityFractionsMs() {
            if (!File.Exists(intensityFractionMsPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(intensityFractionMsPath);
            var count = reader.ReadInt32();
            IntensityFractionsMs = new float[count];
            for (int i = 0; i < count; i++) {
                IntensityFractionsMs[i] = reader.ReadSingle();
            }
            reader.Close();
        }

        /// <summary>
        /// Skips a missing file. Otherwise it decodes the five precursor arrays with element types
        /// matching the order in WritePrecursorData.
        /// </summary>
        internal void ReadPrecursorData() {
            if (!File.Exists(precursorDataPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(precursorDataPath);
            PrecursorFullScanNumbers = FileUtils.ReadInt32Array(reader);
            PrecursorIntensities = FileUtils.Read2DFloatArray(reader);
            PrecursorApexFractions = FileUtils.Read2DFloatArray(reader);
            PrecursorApexOffsets = FileUtils.Read2DInt32Array(reader);
            PrecursorApexOffsetsTime = FileUtils.Read2DFloatArray(reader);
            reader.Close();
        }

        /// <summary>
        /// Skips a missing file. Otherwise it reads two double arrays in the order the Sim and
        /// full-scan counts were written.
        /// </summary>
        internal void ReadIonCountData() {
            if (!File.Exists(ionCountDataPath)) {
                return;
            }
            var reader = FileUtils.GetBinaryReader(ionCountDataPath);
            IonCountSims = FileUtils.ReadDoubleArray(reader);
            IonCountFullScans = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        /// <summary>
        /// Writes an Int32 count followed by each scan number, the file that
        /// GetScanNumberFromMs2Index loads on demand.
        /// </summary>
        public void WriteScanNumber() {
            var writer = FileUtils.GetBinaryWriter(scanNumberPath);
            writer.Write(ms2ScanNumbers.Length);
            foreach (var scanNumber in ms2ScanNumbers) {
                writer.Write(scanNumber);
            }
            writer.Close();
        }

        /// <summary>
        /// Writes the four retention-time arrays as count plus floats in the order ReadMzrtInfo
        /// expects. None of the four may be null.
        /// </summary>
        public void WriteMzrtInfo() {
            var writer = FileUtils.GetBinaryWriter(mzrtInfoPath);
            writer.Write(ms1Rt.Length);
            foreach (var num in ms1Rt) {
                // Each value goes through a float cast, so a single float is written whatever the
                // element type, matching ReadSingle on the read side.
                var f = (float) num;
                writer.Write(f);
            }
            writer.Write(ms2Rt.Length);
            foreach (var num in ms2Rt) {
                var f = (float) num;
                writer.Write(f);
            }
            writer.Write(ms1RtCorrected.Length);
            foreach (var num in ms1RtCorrected) {
                var f = (float) num;
                writer.Write(f);
            }
            writer.Write(ms2RtCorrected.Length);
            foreach (var num in ms2RtCorrected) {
                var f = (float) num;
                writer.Write(f);
            }
            writer.Close();
        }

        /// <summary>
        /// Returns the indices of peaks whose m/z window overlaps [xMin, xMax] and whose time span
        /// overlaps [yMin, yMax]. It first loads any of the min time, max time and center m/z
        /// arrays that are still null. The matching files must exist, because a missing file leaves
        /// the array null and the loop then fails.
        /// </summary>
        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes, RawFileLayer rfl) {
            if (MinTimes == null) {
                ReadMinTimes();
            }
            if (MaxTimes == null) {
                ReadMaxTimes();
            }
            if (CenterMz == null) {
                ReadCenterMz();
            }
            var peakInds = new List<int>();
            // A linear scan over every peak, so the result lists indices in ascending order with
            // no duplicates. An empty array comes back when nothing overlaps.
            for (int i = 0; i < PeakCount; i++) {
                var min = MinTimes[i];
                // When recalTimes is true, both ends of the peak's time span go through
                // GetCalibratedRtFromRt before the test, so yMin and yMax must be calibrated times
                // in that case.
                if (recalTimes) {
                    min = GetCalibratedRtFromRt(min);
                }
                var max = MaxTimes[i];
                if (recalTimes) {
                    max = GetCalibratedRtFromRt(max);
                }
                // A strict overlap test: a peak spanning 10.2 to 10.8 matches a window of 10.5 to
                // 11, because 10.2 < 11 and 10.8 > 10.5. A peak that ends exactly at yMin does not
                // match.
                if (min < yMax && max > yMin) {
                    // Widens each center m/z by a relative 5e-05 on each side. For CenterMz 1000
                    // the peak covers 999.95 to 1000.05, so it is kept when 999.95 < xMax and
                    // 1000.05 > xMin. The width grows with m/z.
                    if (CenterMz[i] * (1 - 5e-05) < xMax && CenterMz[i] * (1 + 5e-05) > xMin) {
                        peakInds.Add(i);
                    }

                }
            }

            return peakInds.ToArray();
        }
    }
}
