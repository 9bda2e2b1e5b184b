using System;
using System.IO;

namespace MaxQuant2.Evidence
{
    /// <summary>
    /// Base of all evidence of a modification-specific peptide in one raw file. Each subclass
    /// writes its own tag first and then calls base.Write; Read dispatches on that tag.
    /// </summary>
    public abstract class AbstractEvidence
    {
        public int RawFileIndex { get; private set; }
        public float RetentionTime { get; private set; }
        public float RetentionTimeMin { get; private set; }
        public float RetentionTimeMax { get; private set; }
        public float CalibratedRetentionTime { get; private set; }
        public int Charge { get; private set; }
        public float MixtureB { get; private set; }

        public float RetentionTimeLength { get { return RetentionTimeMax - RetentionTimeMin; } }

        protected AbstractEvidence(int rawFileIndex, float retentionTime, float retentionTimeMin, float retentionTimeMax,
            float calibratedRetentionTime, int charge, float mixtureB)
        {
            RawFileIndex = rawFileIndex;
            RetentionTime = retentionTime;
            RetentionTimeMin = retentionTimeMin;
            RetentionTimeMax = retentionTimeMax;
            CalibratedRetentionTime = calibratedRetentionTime;
            Charge = charge;
            MixtureB = mixtureB;
        }

        protected AbstractEvidence(BinaryReader reader)
        {
            RawFileIndex = reader.ReadInt32();
            RetentionTime = reader.ReadSingle();
            RetentionTimeMin = reader.ReadSingle();
            RetentionTimeMax = reader.ReadSingle();
            CalibratedRetentionTime = reader.ReadSingle();
            Charge = reader.ReadInt32();
            MixtureB = reader.ReadSingle();
        }

        public virtual void Write(BinaryWriter writer)
        {
            writer.Write(RawFileIndex);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(CalibratedRetentionTime);
            writer.Write(Charge);
            writer.Write(MixtureB);
        }

        /// <summary>
        /// Reads one evidence item written by the Write of its subclass, which starts with the tag
        /// of the subclass.
        /// </summary>
        public static AbstractEvidence Read(BinaryReader reader)
        {
            int tag = reader.ReadInt32();
            switch (tag)
            {
                case 0:
                    return new MultipletMsmsEvidence(reader);
                case 2:
                    return new MultipletMatchEvidence(reader);
                case 3:
                    return new MultipletAifEvidence(reader);
                case 4:
                    return new IsotopeMsmsEvidence(reader);
                case 5:
                    return new IsotopeAifEvidence(reader);
                case 6:
                    return new PeakMsmsEvidence(reader);
                case 7:
                    return new MultipletSecpepEvidence(reader);
            }
            throw new InvalidDataException("Unknown evidence format " + tag + ".");
        }

        /// <summary>The kind of evidence as shown in the tables, e.g. "MSMS".</summary>
        public abstract string Type { get; }

        /// <summary>Evidence without a score of its own has none.</summary>
        public virtual float GetScore()
        {
            return float.NaN;
        }

        /// <summary>Evidence without a posterior error probability of its own has none.</summary>
        public virtual double GetPep()
        {
            return double.NaN;
        }
    }
}
