using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data;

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

        /// <summary>The number of this evidence in the combined results.</summary>
        public int Id { get; set; } = -1;
        public int ModifiedPeptideId { get; set; } = -1;
        /// <summary>The MS/MS identifications this evidence rests on.</summary>
        public List<MsmsHit> MsmsHits { get; private set; } = new List<MsmsHit>();

        public IEnumerable<int> MsmsHitIds
        {
            get { return MsmsHits.Select(h => h.Id); }
        }

        public void AddMsmsHit(MsmsHit hit)
        {
            MsmsHits.Add(hit);
        }

        /// <summary>The hit with the lowest posterior error probability, or null without hits.</summary>
        public MsmsHit GetBestPepMsmsHit()
        {
            return MsmsHits.OrderBy(h => h.Pep).FirstOrDefault();
        }

        /// <summary>The hit with the highest score, or null without hits.</summary>
        public MsmsHit GetBestScoreMsmsHit()
        {
            return MsmsHits.OrderByDescending(h => h.Score).FirstOrDefault();
        }

        /// <summary>The hit with the highest delta score, or null without hits.</summary>
        public MsmsHit GetBestDeltaScoreMsmsHit()
        {
            return MsmsHits.OrderByDescending(h => h.DeltaScore).FirstOrDefault();
        }

        /// <summary>The highest delta score of the hits; NaN without hits.</summary>
        public double GetDeltaScore()
        {
            MsmsHit hit = GetBestDeltaScoreMsmsHit();
            return hit != null ? hit.DeltaScore : double.NaN;
        }

        /// <summary>How many placements of the modifications the best-scoring hit tried; NaN without hits.</summary>
        public double GetScoreCombinatorics()
        {
            MsmsHit hit = GetBestScoreMsmsHit();
            return hit != null ? hit.Combinatorics : double.NaN;
        }

        /// <summary>The precursor mass error of the most probable hit in ppm; NaN without hits.</summary>
        public double GetMassErrorPpm()
        {
            MsmsHit hit = GetBestPepMsmsHit();
            return hit != null ? hit.MassErrorPpm : double.NaN;
        }

        /// <summary>The multiplets the hits of this evidence were found on, ascending.</summary>
        public int[] GetMultipletIndices()
        {
            return MsmsHits.Select(h => h.MultipletId).Where(i => i >= 0).Distinct().OrderBy(i => i).ToArray();
        }

        public void Dispose()
        {
            MsmsHits = null;
        }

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
            Id = reader.ReadInt32();
            ModifiedPeptideId = reader.ReadInt32();
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                MsmsHits.Add(new MsmsHit(reader));
            }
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
            writer.Write(Id);
            writer.Write(ModifiedPeptideId);
            writer.Write(MsmsHits.Count);
            foreach (MsmsHit hit in MsmsHits)
            {
                hit.Write(writer);
            }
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

        /// <summary>The score of the best-scoring hit; NaN without hits.</summary>
        public virtual float GetScore()
        {
            MsmsHit hit = GetBestScoreMsmsHit();
            return hit != null ? hit.Score : float.NaN;
        }

        /// <summary>The posterior error probability of the most probable hit; NaN without hits.</summary>
        public virtual double GetPep()
        {
            MsmsHit hit = GetBestPepMsmsHit();
            return hit != null ? hit.Pep : double.NaN;
        }
    }
}
