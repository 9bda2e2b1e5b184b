/*
 * Holds quantification evidence for one isotope cluster and round-trips it through a
 * BinaryReader/BinaryWriter in a fixed field order. The abstract base stores per-label intensities
 * and, for each unordered label pair, a ratio, shift and normalized ratio. At construction these
 * are filled from a requantification result when one applies, and otherwise with NaN or zero
 * defaults. Subclasses write a leading integer, then the base fields, then their own data: a PEP
 * and hit for IsotopeAifEvidence, reporter values for IsotopeMsmsEvidence. Pairwise accessors
 * flatten a label pair to an index and return NaN or 0 when it is out of range. UpdateIntensities
 * can later rebuild missing or degenerate intensities from the best hit's label index.
 */
using System;
using System.IO;
using BasicLib.Util;
using MaxQuant2.Features;
using MaxQuant2.Search;
using Utils.Util;

// ReSharper disable CompareOfFloatsByEqualityOperator
namespace MaxQuant2.Evidence {
    public abstract class IsotopeEvidence : AbstractEvidence {
        /// <summary>
        /// Has one entry per unordered label pair: multiplicity*(multiplicity-1)/2 entries when
        /// built from parameters, or whatever length was stored when read.
        /// </summary>
        readonly float[] ratios;
        readonly int[] shifts;
        readonly float[] normalizedRatios;
        /// <summary>
        /// Not readonly because UpdateIntensities may replace it; it holds one entry per label, or
        /// a single entry when multiplicity is 1.
        /// </summary>
        float[] intensities;
        readonly float intensityCorrection;

        public int IsotopeId { get; private set; }
        public float Intensity { get; private set; }
        /// <summary>
        /// Reads fields in exactly the order Write emits them after the base fields, so a change to
        /// either must be mirrored in the other.
        /// </summary>
        protected IsotopeEvidence(BinaryReader reader) : base(reader)
        {
            IsotopeId = reader.ReadInt32();
            ratios = FileUtils.ReadFloatArray(reader);
            shifts = FileUtils.ReadInt32Array(reader);
            normalizedRatios = FileUtils.ReadFloatArray(reader);
            intensities = FileUtils.ReadFloatArray(reader);
            intensityCorrection = reader.ReadSingle();
            Intensity = reader.ReadSingle();
        }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(IsotopeId);
            FileUtils.Write(ratios, writer);
            FileUtils.Write(shifts, writer);
            FileUtils.Write(normalizedRatios, writer);
            FileUtils.Write(intensities, writer);
            writer.Write(intensityCorrection);
            writer.Write(Intensity);
        }

        public double GetIntensitySum() {
            return ArrayUtils.Sum(intensities);
        }

        public float IntensityCorrection { get { return intensityCorrection; } }

        /// <summary>
        /// When isotopeCluster is null, the base receives NaN retention times and mixture value and
        /// charge 0. reQuantResult is dereferenced only when multiplicity &gt; 1 and reQuantify is
        /// true, so it may be null otherwise.
        /// </summary>
        protected IsotopeEvidence(int isotopeId, int fileIndex, IsotopeCluster isotopeCluster,
            float intensity, float intensityCorrection, float calibRt,
            ReQuantResult reQuantResult, byte multiplicity, bool reQuantify, int labelIndex) 
            : base(fileIndex,  isotopeCluster != null? isotopeCluster.RetentionTime : float.NaN,
                 isotopeCluster != null? isotopeCluster.RetentionTimeMin : float.NaN,
                  isotopeCluster != null? isotopeCluster.RetentionTimeMax : float.NaN, calibRt,
                  isotopeCluster != null? isotopeCluster.Charge : 0, 
                  isotopeCluster != null? isotopeCluster.MixtureB : float.NaN) {
            IsotopeId = isotopeId;
            Intensity = intensity;
            this.intensityCorrection = intensityCorrection;
            
            // Counts unordered label pairs: multiplicity 3 gives 3*2/2 = 3, and multiplicity 1
            // gives 0, which leaves empty arrays.
            int nratios = multiplicity*(multiplicity - 1)/2;
            ratios = ArrayUtils.FillArray(i => float.NaN, nratios);
            shifts = ArrayUtils.FillArray(i => 0, nratios);
            normalizedRatios = ArrayUtils.FillArray(i => float.NaN, nratios);
            // Requantified arrays replace the NaN/zero defaults only if the result contains this
            // isotope id.
            if (multiplicity > 1 && reQuantify && reQuantResult.ContainsIsotopeIndex(isotopeId)) {
                ratios = reQuantResult.GetRatios(isotopeId);
                shifts = reQuantResult.GetShifts(isotopeId);
                normalizedRatios = reQuantResult.GetNormalizedRatios(isotopeId);
            }

            if (multiplicity == 1) {
                intensities = new []{intensity};
            } else {
                if (reQuantify && reQuantResult.ContainsIsotopeIndex(isotopeId)) {
                    intensities = reQuantResult.GetIntensities(isotopeId);
                } else {
                    // Every label starts at zero and only labelIndex receives the measured
                    // intensity, so multiplicity 2 with labelIndex 1 gives [0, intensity]; a
                    // negative labelIndex leaves all zeros.
                    intensities = new float[multiplicity];
                    if (labelIndex >= 0) {
                        intensities[labelIndex] = intensity;
                    }
                }
            }
        }

        /// <summary>
        /// Out-of-range indices yield NaN for ratios and normalized ratios, or 0 for shifts,
        /// instead of throwing, which covers the empty arrays of multiplicity 1.
        /// </summary>
        float GetRatio(int ind) {
            return ind >= ratios.Length? float.NaN : ratios[ind];
        }
        int GetShift(int ind)
        {
            return ind >= shifts.Length ? 0 : shifts[ind];
        }
        float GetNormalizedRatio(int ind) {
            return ind >= normalizedRatios.Length? 
                float.NaN : normalizedRatios[ind];
        }

        /// <summary>
        /// Flattens the label pair with ArrayUtil.ToLinearIndex and delegates to the bounds-checked
        /// private lookup.
        /// </summary>
        public float GetRatio(int ind1, int ind2) {
            return GetRatio(ArrayUtil.ToLinearIndex(ind1, ind2));
        }
        public int GetShift(int ind1, int ind2) {
            return GetShift(ArrayUtil.ToLinearIndex(ind1, ind2));
        }
        public float GetNormalizedRatio(int ind1, int ind2) {
            return GetNormalizedRatio(ArrayUtil.ToLinearIndex(ind1, ind2));
        }

        public float GetIntensity(int which) {
            return which >= intensities.Length? float.NaN : intensities[which];
        }

        /// <summary>
        /// True only when a first ratio exists and is not NaN. Since constructor defaults are NaN,
        /// this becomes true only through requantified or stored values, and evidence built with
        /// multiplicity 1 has no ratios.
        /// </summary>
        public bool IsRequantified {
            get {
                return ratios != null && ratios.Length > 0 && !float.IsNaN(ratios[0]);
            }
        }

        /// <summary>
        /// Rebuilds intensities that are missing or degenerate. For two labels this happens when
        /// either is NaN or zero; for three, when any is NaN or any pair sums to zero, so [5, 0, 0]
        /// qualifies because 0 + 0 == 0. The new array holds Intensity at the label given by the
        /// best hit's first multiplet index and zero elsewhere. Multiplicity 1, and any other value
        /// besides 2 and 3, leaves the array unchanged.
        /// </summary>
        public void UpdateIntensities(byte multiplicity) {
            if (multiplicity == 1) return;
            if (multiplicity == 2) {
                if (intensities == null || float.IsNaN(intensities[0]) || float.IsNaN(intensities[1]) || intensities[0] == 0 || intensities[1] == 0) {
                    intensities = new float[2];
                    // If this index is neither 0 nor 1, both entries stay zero.
                    int i = GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (i == 0) {
                        intensities[0] = Intensity;
                    }
                    if (i == 1) {
                        intensities[1] = Intensity;
                    }
                }
            }
            if (multiplicity == 3) {
                if (intensities == null || float.IsNaN(intensities[0]) || float.IsNaN(intensities[1]) || float.IsNaN(intensities[2]) ||
                        intensities[0] + intensities[1] == 0 || intensities[0] + intensities[2] == 0 || intensities[1] + intensities[2] == 0) {
                    intensities = new float[3];
                    int i = GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (i == 0) {
                        intensities[0] = Intensity;
                    }
                    if (i == 1) {
                        intensities[1] = Intensity;
                    }
                    if (i == 2) {
                        intensities[2] = Intensity;
                    }
                }
            }
        }
    }
    #pragma warning disable 659
    public class IsotopeAifEvidence : IsotopeEvidence, IAifEvidence {
        readonly double pep;
        readonly MsmsHitAif aifHit;
        public IsotopeAifEvidence(BinaryReader reader) : base(reader) {
            pep = reader.ReadDouble();
            aifHit = new MsmsHitAif(reader);
        }
        public IsotopeAifEvidence(int isotopeId, int fileIndex, IsotopeCluster isotopeCluster, 
            float intensity, float intensityCorrection, float calibRt, ReQuantResult reQuantResult, byte multiplicity, 
            bool reQuantify, double pep, MsmsHitAif aifHit, int silacIndex) : base(isotopeId, fileIndex, isotopeCluster, intensity, intensityCorrection, calibRt, reQuantResult, multiplicity, reQuantify, silacIndex) {
            this.pep = pep;
            this.aifHit = aifHit;
        }

        public override string Type { get { return "ISO-AIF"; } }

        public override double GetPep() {
            return pep;
        }

        public override void Write(BinaryWriter writer) {
            // Writes a leading integer before the base fields; the reading constructor does not
            // consume it, so it must be read before that constructor runs.
            writer.Write(5);
            base.Write(writer);
            writer.Write(pep);
            aifHit.Write(writer);
        }
        public MsmsHitAif AifHit {
            get { return aifHit; }
        }
    }
    #pragma warning restore 659

    public class IsotopeMsmsEvidence : IsotopeEvidence, IMsmsEvidence {
        public float[] ReporterIntensities { get; set; }
        public float[] ReporterIntensitiesNoCorrection { get; set; }
        public float ReporterPif { get; set; }
        public float ReporterFraction { get; set; }

        public IsotopeMsmsEvidence(BinaryReader reader) : base(reader) {
            ReporterPif = reader.ReadSingle();
            ReporterFraction = reader.ReadSingle();
            // Reporter arrays are in the stream only when ReporterPif is positive, matching Write;
            // otherwise they stay null after reading.
            if (ReporterPif > 0) {
                ReporterIntensities = FileUtils.ReadFloatArray(reader);
                ReporterIntensitiesNoCorrection = FileUtils.ReadFloatArray(reader);
            }
        }
        public IsotopeMsmsEvidence(int isotopeId, int fileIndex, IsotopeCluster isotopeCluster, float intensity, float intensityCorrection, float calibRt, ReQuantResult reQuantResult, byte multiplicity, bool reQuantify, int labelIndex) : base(isotopeId, fileIndex, isotopeCluster,  intensity, intensityCorrection, calibRt, reQuantResult, multiplicity, reQuantify, labelIndex) {
        }

        public override string Type { get { return "ISO-MSMS"; }
        }

        public override void Write(BinaryWriter writer) {
            writer.Write(4);
            base.Write(writer);
            writer.Write(ReporterPif);
            writer.Write(ReporterFraction);
            if (ReporterPif > 0) {
                FileUtils.Write(ReporterIntensities, writer);
                FileUtils.Write(ReporterIntensitiesNoCorrection, writer);
            }
        }
    }
}
