/*
 * Holds one peptide-spectrum match from the AIF search and can score it again against a spectrum.
 * A hit is built either from a ranked list of search-engine peptides, which fills only the summary
 * values, or from a BinaryReader, which restores every field in the exact order Write emits them.
 * CalcAndromedaScore fills the peak annotation arrays, the positional modification probabilities
 * and the score differences, and may replace TrueModifications with the modification state the
 * scorer returns. The per-peak arrays are parallel: index i of each describes the same peak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Util;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Search;
using MsLib.Mol;
using MsLib.Enums;
using MsLib.Fragment;

namespace MaxQuant2.Search
{
    public class MsmsHitAif : IMsmsHit
    {
        private readonly QueryType type;
        private readonly double mass;
        private bool scoreFinished;
        private int scoreCounts;
        private PeakAnnotation[] annotation;
        private float[] intensities;
        private float[] massDiffs;
        private double[] masses;
        private float[] correlations;
        /// <summary>
        /// Per modification type, one value per sequence position; read by GetPositionalProbability
        /// and GetScoreDiff.
        /// </summary>
        private Dictionary<ushort, float[]> modProbabilities;
        private Dictionary<ushort, float[]> modScoreDiffs;
        /// <summary>
        /// Output of the scorer, carried through Write and the reading constructor.
        /// </summary>
        private int nloss;

        public int Charge { get; private set; }
        public double Pep { get; private set; }
        public float Score { get; private set; }
        public float DeltaScore { get; private set; }
        public PeptideModificationState TrueModifications { set; get; }
        public double MassErrorPpm { get; private set; }
        public int RawFileIndex { get; private set; }
        public int Id { set; get; }

        /// <summary>
        /// peptides[0] is taken as the best hit, so the list must hold at least one peptide. The
        /// peak arrays and modification dictionaries stay null until CalcAndromedaScore runs.
        /// </summary>
        public MsmsHitAif(IList<SearchEnginePeptide> peptides, int fileIndex, QueryType type, int charge)
        {
            RawFileIndex = fileIndex;
            this.type = type;

            Pep = peptides[0].Pep;
            Score = peptides[0].Score;
            MassErrorPpm = peptides[0].MassErrorPpm;
            mass = peptides[0].Mass;
            Charge = charge;

            // DeltaScore compares against the first lower-ranked peptide with a different
            // sequence, skipping entries that share the top sequence: scores 100 (A), 95 (A), 80
            // (B) give 20; if all share one sequence, DeltaScore equals the top score.
            int nextsequenceindex = -1;
            for (int i = 1; i < peptides.Count; i++)
            {
                if (!peptides[i].Sequence.Equals(peptides[0].Sequence))
                {
                    nextsequenceindex = i;
                    break;
                }
            }
            if(nextsequenceindex != -1)
            {
                DeltaScore = peptides[0].Score - peptides[nextsequenceindex].Score;
            }
            else
            {
                DeltaScore = peptides[0].Score;
            }
            TrueModifications = peptides[0].Modifications.GetTrueModifications();
        }

        /// <summary>
        /// Returns the scoreCounts value produced by CalcAndromedaScore or read from a stream.
        /// </summary>
        public int Combinatorics
        {
            get { return scoreCounts; }
        }

        public PeakAnnotation[] Annotation
        {
           get { return annotation; }
        }

        public float[] Intensities
        {
            get { return intensities; }
        }

        public float[] MassDiffs
        {
            get { return massDiffs; }
        }

        public double[] Masses
        {
            get { return masses; }
        }

        public float[] Correlations
        {
            get { return correlations; }
        }

        /// <summary>
        /// Reads the layout Write produces; any change to one must be made to the other in the same
        /// order.
        /// </summary>
        public MsmsHitAif(BinaryReader reader)
        {
            RawFileIndex = reader.ReadInt32();
            byte b = reader.ReadByte();
            // Byte codes 0, 1 and 2 map to MS, MSMS and MSn; other values match no case.
            switch (b)
            {
                case 0:
                    type = QueryType.MS;
                    break;
                case 1:
                    type = QueryType.MSMS;
                    break;
                case 2:
                    type = QueryType.MSn;
                    break;
            }
            Pep = reader.ReadDouble();
            Score = reader.ReadSingle();
            DeltaScore = reader.ReadSingle();
            TrueModifications = PeptideModificationState.Read(reader);
            scoreCounts = reader.ReadInt32();
            scoreFinished = reader.ReadBoolean();
            MassErrorPpm = reader.ReadDouble();

            int n = reader.ReadInt32();
            annotation = new PeakAnnotation[n];
            intensities = new float[n];
            massDiffs = new float[n];
            masses = new double[n];
            correlations = new float[n];
            for (int i = 0; i < n; i++)
            {
                // An Int32 type tag precedes each annotation so MsmsHit.ReadAnnotation can pick
                // which annotation class to read.
                int annotType = reader.ReadInt32();
                annotation[i] = MsmsHit.ReadAnnotation(annotType, reader);
                intensities[i] = reader.ReadSingle();
                massDiffs[i] = reader.ReadSingle();
                masses[i] = reader.ReadDouble();
                correlations[i] = reader.ReadSingle();
            }
            Charge = reader.ReadInt32();

            // Each dictionary is stored as a key count, then all keys, then for each key in that
            // order a length-prefixed float array.
            modProbabilities = new Dictionary<ushort, float[]>();
            n = reader.ReadInt32();
            ushort[] keys = new ushort[n];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = reader.ReadUInt16();
            }
            foreach (ushort key in keys)
            {
                n = reader.ReadInt32();
                float[] values = new float[n];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = reader.ReadSingle();
                }
                modProbabilities.Add(key, values);
            }

            modScoreDiffs = new Dictionary<ushort, float[]>();
            n = reader.ReadInt32();
            keys = new ushort[n];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = reader.ReadUInt16();
            }
            foreach (ushort key in keys)
            {
                n = reader.ReadInt32();
                float[] values = new float[n];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = reader.ReadSingle();
                }
                modScoreDiffs.Add(key, values);
            }

            // Id, mass and nloss come last; mass is the value CalcAndromedaScore later passes to
            // the scorer.
            Id = reader.ReadInt32();
            mass = reader.ReadDouble();
            nloss = reader.ReadInt32();
        }

        /// <summary>
        /// Requires the peak arrays and both dictionaries to be set, so a hit built from a peptide
        /// list must be scored before it is written.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(RawFileIndex);
            switch (type)
            {
                case QueryType.MS:

                    writer.Write((byte)0);
                    break;
                case QueryType.MSMS:

                    writer.Write((byte)1);
                    break;
                case QueryType.MSn:

                    writer.Write((byte)2);
                    break;
            }
            writer.Write(Pep);
            writer.Write(Score);
            writer.Write(DeltaScore);
             
            TrueModifications.Write(writer);
                
            writer.Write(scoreCounts);
            writer.Write(scoreFinished);
            writer.Write(MassErrorPpm);
            writer.Write(annotation.Length);
            for (int i = 0; i < annotation.Length; i++)
            {
                int annotType = MsmsHit.GetAnnotType(annotation[i]);
                writer.Write(annotType);
                annotation[i].Write(writer);
                writer.Write(intensities[i]);
                writer.Write(massDiffs[i]);
                writer.Write(masses[i]);
                writer.Write(correlations[i]);
            }
            writer.Write(Charge);
            // All keys are written before any value array so the reader can collect the key list
            // first; the arrays then follow in the same key order.
            ushort[] keys = modProbabilities.GetKeys();
            writer.Write(keys.Length);
            foreach (ushort key in keys)
            {
                writer.Write(key);
            }
            foreach (float[] values in keys.Select(key => modProbabilities[key]))
            {
                writer.Write(values.Length);
                // Values pass through double and back to float, which restores each float exactly.
                foreach (double value in values)
                {
                    float val = (float) value;
                    writer.Write(val);
                }
            }
            keys = modScoreDiffs.GetKeys();
            writer.Write(keys.Length);
            foreach (ushort key in keys)
            {
                writer.Write(key);
            }
            foreach (float[] values in keys.Select(key => modScoreDiffs[key]))
            {
                writer.Write(values.Length);
                foreach (double value in values)
                {
                    float val = (float)value;
                    writer.Write(val);
                }
            }

            writer.Write(Id);
            writer.Write(mass);
            writer.Write(nloss);
        }

        /// <summary>
        /// Returns 0 for a modification type with no entry; pos indexes the per-position array
        /// directly.
        /// </summary>
        public double GetPositionalProbability(ushort mod, int pos)
        {
            return !modProbabilities.ContainsKey(mod) ? 0 : modProbabilities[mod][pos];
        }

        /// <summary>
        /// NaN rather than 0 marks a modification type with no score differences, so callers can
        /// tell missing data from a zero difference.
        /// </summary>
        public double GetScoreDiff(ushort mod, int pos)
        {
            return !modScoreDiffs.ContainsKey(mod) ? double.NaN : modScoreDiffs[mod][pos];
        }

        public ushort[] GetAllTrueInternalModifications()
        {
            return TrueModifications.GetAllInternalModifications();
        }

       
        /// <summary>
        /// Drops all references and clears both dictionaries; Write and the lookup methods depend
        /// on these fields, so they are not meant to be called afterwards.
        /// </summary>
        public void Dispose()
        {
            TrueModifications = null;
            annotation = null;
            intensities = null;
            massDiffs = null;
            masses = null;
            correlations = null;
            if(modProbabilities != null)
            {
                modProbabilities.Clear();
                modProbabilities = null;
            }
            if(modScoreDiffs != null)
            {
                modScoreDiffs.Clear();
                modScoreDiffs = null;    
            }
        }
        
        /// <summary>
        /// Monoisotopic mass of the sequence with the fixed modifications applied, plus the delta
        /// mass of the variable modifications in TrueModifications.
        /// </summary>
        public double CalcMass(string sequence, string[] fixedModifications)
        {
            Peptide peptide = new Peptide(sequence);
            peptide.ApplyFixedModifications(Tables.ToModifications(fixedModifications));
            double mass = peptide.MonoIsotopicMass;
            mass += TrueModifications.GetDeltaMass();
            return mass;
        }

        /// <summary>
        /// Scores this hit again for sequence against the given spectrum arrays (the shape
        /// MsmsDataAif.GetSpectrumAt returns) and overwrites Score, the peak arrays, the
        /// modification dictionaries, scoreCounts, scoreFinished and nloss with the scorer's
        /// outputs.
        /// </summary>
        public void CalcAndromedaScore(double ms2Tol, string ms2TolUnit, int topx, double topxWindow, string[] fixedModifications, string sequence, double[] specMasses, float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts, float[] specCorr, FragmentationType fragType, string[][] labelMods, bool dependentLosses, int ncleave, bool consecutiveCleave)
        {
            List<string> modStrings = new List<string>();
            foreach (string fixedModification in fixedModifications)
            {
                modStrings.Add(fixedModification);
            }
            // Amino acids whose fixed modifications conflict are sorted and paired with a parallel
            // mass array, so aas[i] and conflictMasses[i] refer to the same residue.
            Dictionary<char, double> conflictingMods = Modification.GetConflictingModMasses(modStrings.ToArray());
            var aas = conflictingMods.GetKeys();
            Array.Sort(aas);
            double[] conflictMasses = new double[aas.Length];
            for (int i = 0; i < conflictMasses.Length; i++)
            {
                conflictMasses[i] = conflictingMods[aas[i]];
            }
            Modification nterm;
            Modification cterm;
            Modification.GetTerminalModifications(fixedModifications, out nterm, out cterm);
            Modification[][] mods;
            // Each label state's modification names are resolved through Tables.Modifications;
            // with no label list there are zero states.
            if (labelMods == null) mods = new Modification[0][];
            else
            {
                mods = new Modification[labelMods.Length][];
                for (int i = 0; i < mods.Length; i++)
                {
                    mods[i] = new Modification[labelMods[i].Length];
                    for (int j = 0; j < mods[i].Length; j++)
                    {
                        mods[i][j] = Tables.Modifications[labelMods[i][j]];
                    }
                }
            }
            Dictionary<char, double>[] conflictMods = null;
            // Per-state residue-to-mass maps are built only when there are two or more label
            // states; Dictionary.Add throws if one state lists the same residue twice.
            if (mods.Length > 1)
            {
                conflictMods = new Dictionary<char, double>[mods.Length];
                for (int i = 0; i < conflictMods.Length; i++)
                {
                    conflictMods[i] = new Dictionary<char, double>();
                    foreach (Modification m in mods[i])
                    {
                        for (int j = 0; j < m.AaCount; j++)
                        {
                            conflictMods[i].Add(m.GetAaAt(j), m.DeltaMass);
                        }
                    }
                }
            }
            // The variable modifications are passed as parallel name and count arrays; for
            // example, two of one type become one name with count 2.
            PeptideModificationCounts counts = TrueModifications.ProjectToCounts();
            ushort[] types = counts.ModificationTypes;
            string[] modnames = new string[types.Length];
            int[] modcounts = new int[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                modnames[i] = Tables.ModificationList[types[i]].Title;
                modcounts[i] = counts.GetModificationCount(types[i]);
            }
            PeptideModificationState state;
            float maxIntensityFrac;
            float auxValue1;
            float auxValue2;
            Score = (float)AndromedaScore.CalcAndromedaScore(ms2Tol, ms2TolUnit, topx, topxWindow, sequence, 
                Tables.ToModifications(modStrings.ToArray()), Tables.ToModifications(modnames), modcounts, specMasses, specIntensities, specWeights, specSilInds, specAacounts, null, specCorr, Charge, 
                out scoreFinished, out state, out scoreCounts, out maxIntensityFrac, out annotation, out intensities, out massDiffs, out masses, out correlations, out modProbabilities, out modScoreDiffs,
                fragType, false, false, false, dependentLosses, conflictMods, true, mass, ncleave, consecutiveCleave, out nloss,
                false, null, out auxValue1, out auxValue2, conflictMasses, aas, nterm, cterm);         
            // The scorer's modification state replaces the current one when they differ, so later
            // calls such as CalcMass use the rescored state.
            if(!Equals(state, TrueModifications)) TrueModifications = state;
        }

        /// <summary>
        /// Scans the annotations for a diagnostic-peak annotation with the same modification type
        /// and residue; the annotation array must already be set.
        /// </summary>
        public bool HasDiagnosticPeak(ushort modType, char aa)
        {
            foreach (PeakAnnotation annot in annotation)
            {
                if (!(annot is DiagnosticPeakAnnotation)) continue;
                DiagnosticPeakAnnotation dannot = (DiagnosticPeakAnnotation) annot;
                if (dannot.ModInd != modType || dannot.Aa != aa) continue;
                return true;
            }
            return false;
        }
     }
}
