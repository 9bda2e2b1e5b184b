/*
 * Stores a multiplet evidence that carries an offset from a matched time, a match score, optional
 * per-modification positional probability arrays and an optional modification state, and
 * serializes them in binary after the base multiplet data. The binary constructor reads the fields
 * in exactly the order Write emits them after its leading format tag, so the two must be changed
 * together.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using MsLib.Data;
using BasicLib.Util;
using MaxQuant2.Features;

namespace MaxQuant2.Evidence
{
    public class MultipletMatchEvidence : MultipletEvidence
    {
        private readonly float timeDiff;
        private readonly float matchedScore;

        /// <summary>
        /// Maps a modification key to an array indexed by position; it stays null whenever a stream
        /// records zero keys.
        /// </summary>
        private readonly Dictionary<ushort, float[]> modProbabilities;
        private readonly PeptideModificationState varMods;

        public MultipletMatchEvidence(int silacId, int rawFileIndex, Multiplet silacCluster, int charge,
            float calibRt, Dictionary<ushort, float[]> modProbabilities, double matchTime,
            PeptideModificationState varMods, float matchedScore)
            : base(silacId, rawFileIndex, silacCluster, charge, calibRt)
        {
            this.modProbabilities = modProbabilities;
            this.varMods = varMods;

            // The calibrated time minus the matched time, narrowed to float: calibRt 30.5 and
            // matchTime 30.2 give about 0.3.
            timeDiff = (float) (calibRt - matchTime);
            this.matchedScore = matchedScore;
        }

        public MultipletMatchEvidence(BinaryReader reader) : base(reader)
        {
            timeDiff = reader.ReadSingle();
            matchedScore = reader.ReadSingle();

            // MOD PROBABILITIES
            int length = reader.ReadInt32();
            // A zero count leaves the dictionary null, so an empty dictionary that was written
            // reads back as null.
            if (length > 0)
            {
                modProbabilities = new Dictionary<ushort, float[]>();

                // All keys come first, then each key's array in the same key order, matching the
                // layout Write produces.
                ushort[] keys = new ushort[length];
                for (int index = 0; index < keys.Length; index++)
                {
                    keys[index] = reader.ReadUInt16();
                }

                foreach (ushort key in keys)
                {
                    length = reader.ReadInt32();
                    float[] values = new float[length];
                    for (int index2 = 0; index2 < values.Length; index2++)
                    {
                        values[index2] = reader.ReadSingle();
                    }
                    modProbabilities.Add(key, values);
                }
            }

            // The flag says whether a modification state follows; when it is false, varMods stays
            // null.
            bool hasParsed = reader.ReadBoolean();
            if (hasParsed)
            {
                varMods = PeptideModificationState.Read(reader);
            }
        }

        public PeptideModificationState VarMods
        {
            get { return varMods; }
        }

        /// <summary>
        /// Returns 0 when no probabilities exist or the key is absent; otherwise pos must be a
        /// valid index into that key's array.
        /// </summary>
        public double GetPositionalProbability(ushort mod, int pos)
        {
            if (modProbabilities == null)
            {
                return 0;
            }
            return modProbabilities.ContainsKey(mod) ? modProbabilities[mod][pos] : 0;
        }
        public override void Write(BinaryWriter writer)
        {
            // The tag is written before the base data, but the binary constructor does not read
            // it, so the stream must already be past the tag when that constructor runs.
            const int newSilacClusterFormat = 2;
            writer.Write(newSilacClusterFormat);
            base.Write(writer);

            writer.Write(timeDiff);
            writer.Write(matchedScore);

            if (modProbabilities == null)
            {
                writer.Write(0);
            }
            else
            {
                ushort[] keys = ArrayUtils.GetKeys(modProbabilities);
                writer.Write(keys.Length);
                foreach (ushort key in keys)
                {
                    writer.Write(key);
                }

                foreach (
                    float[] doubles in
                        keys.Select(
                            key => modProbabilities[key]))
                {
                    writer.Write(doubles.Length);
                    foreach (float d in doubles)
                    {
                        float f = (float) d;
                        writer.Write(f);
                    }
                }
            }

            bool hasParsed = varMods != null;
            writer.Write(hasParsed);
            if (hasParsed)
            {
                varMods.Write(writer);
            }
        }

        public override string Type
        {
            get { return "MULTI-MATCH"; }
        }

        public double MatchTimeDifference
        {
            get { return timeDiff; }
        }
    }
}
