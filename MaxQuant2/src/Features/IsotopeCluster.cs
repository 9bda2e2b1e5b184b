using System;
using System.IO;
using BasicLib.Util;

namespace MaxQuant2.Features
{
    /// <summary>
    /// The peaks of one peptide's isotope pattern at one charge: the member peak indices in order
    /// of m/z, where the pattern starts relative to the monoisotopic peak, and the elution times.
    /// The binary layout is fixed by Write and the reader constructor, which must stay in step.
    /// </summary>
    public class IsotopeCluster : IDisposable
    {
        public IsotopeCluster(int[] members, int charge, int isotopePatternStart)
        {
            Members = members;
            Charge = charge;
            IsotopePatternStart = isotopePatternStart;
            MultipletIndex = -1;
            PolymerIndex = -1;
            ContaminantIndex = -1;
            MixtureB = float.NaN;
        }

        public IsotopeCluster(BinaryReader reader)
        {
            Members = FileUtils.ReadInt32Array(reader);
            Charge = reader.ReadInt32();
            IsotopePatternStart = reader.ReadInt32();
            MultipletIndex = reader.ReadInt32();
            PolymerIndex = reader.ReadInt32();
            ContaminantIndex = reader.ReadInt32();
            RetentionTime = reader.ReadSingle();
            RetentionTimeMin = reader.ReadSingle();
            RetentionTimeMax = reader.ReadSingle();
            MixtureB = reader.ReadSingle();
            Intensity = reader.ReadSingle();
            MassError = reader.ReadDouble();
        }

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(Members, writer);
            writer.Write(Charge);
            writer.Write(IsotopePatternStart);
            writer.Write(MultipletIndex);
            writer.Write(PolymerIndex);
            writer.Write(ContaminantIndex);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(MixtureB);
            writer.Write(Intensity);
            writer.Write(MassError);
        }

        /// <summary>Indices of the member peaks, from the lowest m/z up.</summary>
        public int[] Members { get; private set; }
        public int Charge { get; private set; }
        /// <summary>Isotope number of the first member; negative when peaks below the monoisotope were taken in.</summary>
        public int IsotopePatternStart { get; set; }
        /// <summary>The multiplet this cluster was assembled into, or -1.</summary>
        public int MultipletIndex { get; set; }
        /// <summary>The polymer series this cluster belongs to, or -1.</summary>
        public int PolymerIndex { get; set; }
        /// <summary>The known contaminant this cluster was matched to, or -1.</summary>
        public int ContaminantIndex { get; set; }
        public float RetentionTime { get; set; }
        public float RetentionTimeMin { get; set; }
        public float RetentionTimeMax { get; set; }
        public float RetentionTimeLength { get { return RetentionTimeMax - RetentionTimeMin; } }
        public float MixtureB { get; set; }
        public float Intensity { get; set; }
        /// <summary>Estimated error of the mass in Da.</summary>
        public double MassError { get; set; }

        public int Count
        {
            get { return Members.Length; }
        }

        /// <summary>
        /// The mass error rescaled by the normalization function, which takes the error in ppm of
        /// the given mass.
        /// </summary>
        public double GetMassError(AutocorrFitfunc normalization, double mass)
        {
            return MassError * normalization.Interpolate(MassError / mass * 1e6);
        }

        /// <summary>
        /// The members at isotope numbers from the monoisotope up, i.e. without the peaks in front
        /// of the pattern. The peptide mass is not needed to place them, since the pattern start is
        /// known.
        /// </summary>
        public int[] GetStandardMembers(double approxMass)
        {
            int first = Math.Max(0, -IsotopePatternStart);
            if (first >= Members.Length)
            {
                return new int[0];
            }
            return ArrayUtils.SubArrayFrom(Members, first);
        }

        public void Dispose()
        {
            Members = null;
        }
    }
}
