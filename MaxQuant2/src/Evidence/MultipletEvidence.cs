/*
 * Holds evidence built from a multiplet and serializes it in a fixed field order. It stores
 * retention times, per-label intensities, pairwise ratios, shifts and normalized ratios, masses,
 * resolution and point counts. Unlike isotope evidence, these arrays are taken as the multiplet
 * supplies them and are never rebuilt afterwards. MultipletAifEvidence adds a PEP, a score and a
 * hit, written after a leading integer and the base fields.
 */
using System;
using System.IO;
using BasicLib.Util;
using MaxQuant2.Features;
using MaxQuant2.Search;
using Utils.Util;

namespace MaxQuant2.Evidence {
    public abstract class MultipletEvidence : AbstractEvidence {
        readonly float[] ratios;
        readonly int[] shifts;
        readonly float[] normalizedRatios;
        /// <summary>
        /// Readonly and assigned from the multiplet's properties as they are returned, with no
        /// defaults or requantification applied here.
        /// </summary>
        readonly float[] intensities;
        readonly float intensityCorrection;

        public double CalibratedMass { get; private set; }
        public double UncalibratedMass { get; private set; }
        public int MultipletId { get; set; }
        public float Resolution { get; private set; }
        public double[] HighestPeakMzs { get; set; }

        /// <summary>
        /// Exposed as double, although it is stored and serialized as a float.
        /// </summary>
        public double IntensityCorrection { get { return intensityCorrection; } }
        public int Npoints { get; set; }
        public int Niso { get; set; }
        public int Nscans { get; set; }

        /// <summary>
        /// Field order must match Write exactly, since each value is read positionally.
        /// </summary>
        protected MultipletEvidence(BinaryReader reader) : base(reader) {
            MultipletId = reader.ReadInt32();
            ratios = FileUtils.ReadFloatArray(reader);
            shifts = FileUtils.ReadInt32Array(reader);
            normalizedRatios = FileUtils.ReadFloatArray(reader);
            intensities = FileUtils.ReadFloatArray(reader);
            intensityCorrection = reader.ReadSingle();
            CalibratedMass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            Resolution = reader.ReadSingle();
            HighestPeakMzs = FileUtils.ReadDoubleArray(reader);
            Npoints = reader.ReadInt32();
            Niso = reader.ReadInt32();
            Nscans = reader.ReadInt32();
        }

        /// <summary>
        /// multiplet must not be null because its properties are read in the base call; charge
        /// comes from the argument rather than from the multiplet.
        /// </summary>
        protected MultipletEvidence(int multipletId, int rawFileIndex, Multiplet multiplet, int charge, float calibRt)
            : base(rawFileIndex, multiplet.RetentionTime, multiplet.RetentionTimeMin, multiplet.RetentionTimeMax, calibRt, charge, multiplet.MixtureB)
        {
            MultipletId = multipletId;
            ratios = multiplet.Ratios;
            shifts = multiplet.Shifts;
            normalizedRatios = multiplet.NormalizedRatios;
            intensities = multiplet.Intensities;
            intensityCorrection = multiplet.IntensityCorrection;
            CalibratedMass = multiplet.Mass;
            UncalibratedMass = multiplet.UncalibratedMass;
            Resolution = multiplet.Resolution;
            HighestPeakMzs = multiplet.HighestPeakMzs;
            Npoints = multiplet.Npoints;
            Niso = multiplet.Niso;
            Nscans = multiplet.Nscans;
        }

        /// <summary>
        /// Out-of-range flat indices return NaN for ratios and 0 for shifts rather than throwing.
        /// </summary>
        float GetRatio(int ind) {
            return ind >= ratios.Length? float.NaN : ratios[ind];
        }
        float GetNormalizedRatio(int ind) {
            return ind >= normalizedRatios.Length? 
                float.NaN : normalizedRatios[ind];
        }
        int GetShift(int ind)
        {
            return ind >= shifts.Length ? 0 : shifts[ind];
        }
        /// <summary>
        /// Flattens the label pair with ArrayUtil.ToLinearIndex before the bounds-checked lookup.
        /// </summary>
        public float GetRatio(int ind1, int ind2) {
            return GetRatio(ArrayUtil.ToLinearIndex(ind1, ind2));
        }
        public int GetShift(int ind1, int ind2)
        {
            return GetShift(ArrayUtil.ToLinearIndex(ind1, ind2));
        }
        public float GetNormalizedRatio(int ind1, int ind2) {
            return GetNormalizedRatio(ArrayUtil.ToLinearIndex(ind1, ind2));
        }

        /// <summary>
        /// Narrows the sum to float, whereas the isotope counterpart returns double.
        /// </summary>
        public float GetIntensitySum() {
            return (float) ArrayUtils.Sum(intensities);
        }

        public float GetIntensity(int which) {
            return which >= intensities.Length ? float.NaN : intensities[which];
        }
        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(MultipletId);
            FileUtils.Write(ratios, writer);
            FileUtils.Write(shifts, writer);
            FileUtils.Write(normalizedRatios, writer);
            FileUtils.Write(intensities, writer);
            writer.Write(intensityCorrection);
            writer.Write(CalibratedMass);
            writer.Write(UncalibratedMass);
            writer.Write(Resolution);
            FileUtils.Write(HighestPeakMzs, writer);
            writer.Write(Npoints);
            writer.Write(Niso);
            writer.Write(Nscans);
        }
    }

#pragma warning disable 659
    public class MultipletAifEvidence : MultipletEvidence, IAifEvidence {
        readonly double pep;
        readonly float score;
        readonly MsmsHitAif aifHit;
        public MultipletAifEvidence(BinaryReader reader) : base(reader) {
            pep = reader.ReadDouble();
            score = reader.ReadSingle();
            aifHit = new MsmsHitAif(reader);
        }
        /// <summary>
        /// silacId becomes the multiplet id and silacCluster supplies all multiplet-derived fields.
        /// </summary>
        public MultipletAifEvidence(int silacId, int rawFileIndex, Multiplet silacCluster, int charge, float calibRt, double pep, float score, MsmsHitAif aifHit) 
            : base(silacId, rawFileIndex, silacCluster, charge, calibRt) {
            this.pep = pep;
            this.score = score;
            this.aifHit = aifHit;
        }

        public override void Write(BinaryWriter writer) {
            // Writes a leading integer before the base fields; the reading constructor does not
            // consume it, so it must be read first.
            writer.Write(3);
            base.Write(writer);
            writer.Write(pep);
            writer.Write(score);
            aifHit.Write(writer);
        }
        /// <summary>
        /// Returns the stored score, which is serialized right after the PEP and before the hit.
        /// </summary>
        public override float GetScore() {
            return score;
        }

        public override string Type { get { return "MULTI-AIF"; } }
        public override double GetPep()
        {
            return pep;
        }
        public MsmsHitAif AifHit {
            get { return aifHit; }
        }
    }
#pragma warning restore 659

}
