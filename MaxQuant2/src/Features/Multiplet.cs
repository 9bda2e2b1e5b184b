using System;
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Features
{
    /// <summary>
    /// The isotope clusters of one peptide in its differently labeled forms, one per label (an
    /// index of -1 where a label was not found), with the ratios between the labels and the
    /// properties derived from them. Ratios, normalized ratios and scan shifts are stored for each
    /// pair of labels (j, k) with j &gt; k at position j * (j - 1) / 2 + k. The binary layout is
    /// fixed by Write and the reader constructor, which must stay in step.
    /// </summary>
    public class Multiplet : IDisposable
    {
        /// <summary>A single isotope cluster without label partners.</summary>
        public Multiplet(int isotopeClusterIndex) : this(new[] { isotopeClusterIndex }, new int[0])
        {
        }

        /// <summary>A labeling pair; the first cluster carries the lighter label.</summary>
        public Multiplet(LabelPair pair) : this(new[] { pair.Index1, pair.Index2 }, pair.LabelCounts)
        {
        }

        /// <summary>
        /// A triplet from the pairs between labels 0 and 1, 0 and 2, and 1 and 2, of which one may
        /// be missing.
        /// </summary>
        public Multiplet(LabelPair pair01, LabelPair pair02, LabelPair pair12)
            : this(new[]
            {
                pair01 != null ? pair01.Index1 : pair02.Index1,
                pair01 != null ? pair01.Index2 : pair12.Index1,
                pair02 != null ? pair02.Index2 : pair12.Index2
            }, (pair01 ?? pair02 ?? pair12).LabelCounts)
        {
        }

        /// <summary>
        /// A multiplet from the pairs set[k][j] between labels k and j, j &lt; k, of which some
        /// may be null. Labels that no pair reaches get the cluster index -1.
        /// </summary>
        public Multiplet(LabelPair[][] set) : this(GetIndices(set), GetCounts(set))
        {
        }

        private Multiplet(int[] isotopeClusterIndices, int[] aaCounts)
        {
            int n = isotopeClusterIndices.Length;
            IsotopeClusterIndices = isotopeClusterIndices;
            AaCounts = aaCounts;
            IsotopePatternStarts = new int[n];
            Intensities = new float[n];
            MassDiffs = new double[n];
            Profiles = new float[n][];
            int npairs = n * (n - 1) / 2;
            Ratios = ArrayUtils.FillArray(float.NaN, npairs);
            NormalizedRatios = ArrayUtils.FillArray(float.NaN, npairs);
            Shifts = new int[npairs];
            IntensityCorrection = 1;
            MixtureB = float.NaN;
        }

        public Multiplet(BinaryReader reader)
        {
            IsotopeClusterIndices = FileUtils.ReadInt32Array(reader);
            IsotopePatternStarts = FileUtils.ReadInt32Array(reader);
            AaCounts = FileUtils.ReadInt32Array(reader);
            Intensities = FileUtils.ReadFloatArray(reader);
            MassDiffs = FileUtils.ReadDoubleArray(reader);
            Ratios = FileUtils.ReadFloatArray(reader);
            NormalizedRatios = FileUtils.ReadFloatArray(reader);
            Shifts = FileUtils.ReadInt32Array(reader);
            Profiles = new float[reader.ReadInt32()][];
            for (int i = 0; i < Profiles.Length; i++)
            {
                Profiles[i] = reader.ReadBoolean() ? FileUtils.ReadFloatArray(reader) : null;
            }
            HighestPeakMzs = reader.ReadBoolean() ? FileUtils.ReadDoubleArray(reader) : null;
            Mass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            MassError = reader.ReadDouble();
            RetentionTime = reader.ReadSingle();
            RetentionTimeMin = reader.ReadSingle();
            RetentionTimeMax = reader.ReadSingle();
            RetentionTimeFwhm = reader.ReadSingle();
            MixtureB = reader.ReadSingle();
            Resolution = reader.ReadSingle();
            IntensityCorrection = reader.ReadSingle();
            TheorIsotopeCorr = reader.ReadSingle();
            ScanIndex0 = reader.ReadInt32();
            Npoints = reader.ReadInt32();
            Niso = reader.ReadInt32();
            Nscans = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(IsotopeClusterIndices, writer);
            FileUtils.Write(IsotopePatternStarts, writer);
            FileUtils.Write(AaCounts, writer);
            FileUtils.Write(Intensities, writer);
            FileUtils.Write(MassDiffs, writer);
            FileUtils.Write(Ratios, writer);
            FileUtils.Write(NormalizedRatios, writer);
            FileUtils.Write(Shifts, writer);
            writer.Write(Profiles.Length);
            foreach (float[] profile in Profiles)
            {
                writer.Write(profile != null);
                if (profile != null)
                {
                    FileUtils.Write(profile, writer);
                }
            }
            writer.Write(HighestPeakMzs != null);
            if (HighestPeakMzs != null)
            {
                FileUtils.Write(HighestPeakMzs, writer);
            }
            writer.Write(Mass);
            writer.Write(UncalibratedMass);
            writer.Write(MassError);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(RetentionTimeFwhm);
            writer.Write(MixtureB);
            writer.Write(Resolution);
            writer.Write(IntensityCorrection);
            writer.Write(TheorIsotopeCorr);
            writer.Write(ScanIndex0);
            writer.Write(Npoints);
            writer.Write(Niso);
            writer.Write(Nscans);
        }

        private static int[] GetIndices(LabelPair[][] set)
        {
            var result = ArrayUtils.FillArray(-1, set.Length);
            for (int k = 0; k < set.Length; k++)
            {
                for (int j = 0; j < set[k].Length; j++)
                {
                    if (set[k][j] != null)
                    {
                        result[j] = set[k][j].Index1;
                        result[k] = set[k][j].Index2;
                    }
                }
            }
            return result;
        }

        private static int[] GetCounts(LabelPair[][] set)
        {
            foreach (LabelPair[] row in set)
            {
                foreach (LabelPair pair in row)
                {
                    if (pair != null)
                    {
                        return pair.LabelCounts;
                    }
                }
            }
            return new int[0];
        }

        public int[] IsotopeClusterIndices { get; private set; }
        /// <summary>For each label, the isotope number of the first member of its cluster.</summary>
        public int[] IsotopePatternStarts { get; private set; }
        /// <summary>How many of each labeled amino acid the peptide has.</summary>
        public int[] AaCounts { get; private set; }
        public float[] Intensities { get; private set; }
        /// <summary>For each label, its mass shift from the unlabeled peptide.</summary>
        public double[] MassDiffs { get; private set; }
        public float[] Ratios { get; private set; }
        public float[] NormalizedRatios { get; private set; }
        public int[] Shifts { get; private set; }
        /// <summary>For each label, the elution profile of its cluster.</summary>
        public float[][] Profiles { get; set; }
        public double[] HighestPeakMzs { get; set; }
        public double Mass { get; set; }
        public double UncalibratedMass { get; set; }
        /// <summary>Estimated error of the mass in Da.</summary>
        public double MassError { get; set; }
        public float RetentionTime { get; set; }
        public float RetentionTimeMin { get; set; }
        public float RetentionTimeMax { get; set; }
        public float RetentionTimeFwhm { get; set; }
        public float RetentionTimeLength { get { return RetentionTimeMax - RetentionTimeMin; } }
        /// <summary>The mass as it stands, calibrated or not.</summary>
        public double MassUnchecked { get { return Mass; } }
        public float MixtureB { get; set; }
        public float Resolution { get; set; }
        /// <summary>Factor the intensities are multiplied with to correct for m/z and time dependence.</summary>
        public float IntensityCorrection { get; set; }
        public float TheorIsotopeCorr { get; set; }
        public int ScanIndex0 { get; set; }
        public int Npoints { get; set; }
        public int Niso { get; set; }
        public int Nscans { get; set; }

        private static int PairIndex(int j, int k)
        {
            return j * (j - 1) / 2 + k;
        }

        /// <summary>The ratio of label j to label k, j &gt; k; NaN where none was found.</summary>
        public float GetRatio(int j, int k)
        {
            int i = PairIndex(j, k);
            return i < Ratios.Length ? Ratios[i] : float.NaN;
        }

        public void SetRatio(int j, int k, float ratio)
        {
            Ratios[PairIndex(j, k)] = ratio;
        }

        public float GetNormalizedRatio(int j, int k)
        {
            int i = PairIndex(j, k);
            return i < NormalizedRatios.Length ? NormalizedRatios[i] : float.NaN;
        }

        public void SetNormalizedRatio(int j, int k, float ratio)
        {
            NormalizedRatios[PairIndex(j, k)] = ratio;
        }

        public void SetShift(int j, int k, int shift)
        {
            Shifts[PairIndex(j, k)] = shift;
        }

        /// <summary>
        /// The mass error rescaled by the normalization function, which takes the error in ppm of
        /// the mass.
        /// </summary>
        public double GetMassError(AutocorrFitfunc normalization)
        {
            return GetMassError(normalization, Mass);
        }

        public double GetMassError(AutocorrFitfunc normalization, double mass)
        {
            return MassError * normalization.Interpolate(MassError / mass * 1e6);
        }

        public void Dispose()
        {
            Profiles = null;
            HighestPeakMzs = null;
        }
    }
}
