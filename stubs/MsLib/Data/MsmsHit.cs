// Stand-in for MsLib.Data.MsmsHit (maker's library, not available): the match of the best
// candidate peptide to one MS/MS scan and precursor, with where the scan came from and, once
// rescored, the Andromeda score, the matched peaks and the localization of the modifications.
using System.Collections.Generic;
using System.IO;
using MsLib.Annot;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;

namespace MsLib.Data
{
    public class MsmsHit : IMsmsHit
    {
        private readonly SearchEnginePeptide[] candidates;
        private Dictionary<ushort, float[]> modProbabilities = new Dictionary<ushort, float[]>();
        private Dictionary<ushort, float[]> modScoreDiffs = new Dictionary<ushort, float[]>();

        /// <param name="candidates">The candidates of the scan, best first; there must be one.</param>
        public MsmsHit(SearchEnginePeptide[] candidates, int scanNumber, byte precursor, int scanEventIndex, int rawFileIndex,
            QueryType type, int multipletId, float retentionTime, float mixtureB, double parentMz, double monoisotopicMz,
            ushort[] fixedModifications, byte multiplicity, string[][] labels, int fragmentationTypeIndex, int massAnalyzerIndex,
            float intensityFractionWindow, float intensityFractionTotal, float basePeakFraction, int precursorFullScanNumber,
            float precursorIntensity, float precursorApexFraction, int precursorApexOffset, float precursorApexOffsetTime, bool multiplex,
            int scanIndex)
        {
            // Own copies: the identifications that hand the candidates over dispose them later.
            this.candidates = System.Array.ConvertAll(candidates, c => { var s = new MemoryStream(); c.Write(new BinaryWriter(s)); s.Position = 0; return new SearchEnginePeptide(new BinaryReader(s)); });
            ScanNumber = scanNumber;
            PrecursorIndex = precursor;
            ScanEventIndex = scanEventIndex;
            RawFileIndex = rawFileIndex;
            Type = type;
            MultipletId = multipletId;
            RetentionTime = retentionTime;
            MixtureB = mixtureB;
            Mz = parentMz;
            MonoisotopicMz = monoisotopicMz;
            FixedModifications = fixedModifications;
            Multiplicity = multiplicity;
            Labels = labels;
            FragmentationTypeIndex = fragmentationTypeIndex;
            MassAnalyzerIndex = massAnalyzerIndex;
            IntensityFractionWindow = intensityFractionWindow;
            IntensityFractionTotal = intensityFractionTotal;
            BasePeakFraction = basePeakFraction;
            PrecursorFullScanNumber = precursorFullScanNumber;
            PrecursorIntensity = precursorIntensity;
            PrecursorApexFraction = precursorApexFraction;
            PrecursorApexOffset = precursorApexOffset;
            PrecursorApexOffsetTime = precursorApexOffsetTime;
            Multiplex = multiplex;
            ScanIndex = scanIndex;
            SearchEnginePeptide best = candidates[0];
            Sequence = best.Sequence;
            Score = best.Score;
            Pep = best.Pep;
            Charge = best.Charge;
            MassErrorPpm = best.MassErrorPpm;
            TrueModifications = best.Modifications.GetTrueModifications();
            DeltaScore = best.Score;
            for (int i = 1; i < candidates.Length; i++)
            {
                if (candidates[i].Sequence == best.Sequence) continue;
                DeltaScore = best.Score - candidates[i].Score;
                break;
            }
            Annotation = new PeakAnnotation[0];
            Intensities = new float[0];
            MassDiffs = new float[0];
            Masses = new double[0];
        }

        /// <summary>
        /// Reads a hit written by Write.
        /// </summary>
        public MsmsHit(BinaryReader reader)
        {
            candidates = new SearchEnginePeptide[reader.ReadInt32()];
            for (int i = 0; i < candidates.Length; i++) candidates[i] = new SearchEnginePeptide(reader);
            modProbabilities = ReadModDictionary(reader);
            modScoreDiffs = ReadModDictionary(reader);
            Sequence = reader.ReadString();
            ScanNumber = reader.ReadInt32();
            PrecursorIndex = reader.ReadByte();
            ScanEventIndex = reader.ReadInt32();
            ScanIndex = reader.ReadInt32();
            RawFileIndex = reader.ReadInt32();
            Type = (QueryType) reader.ReadInt32();
            MultipletId = reader.ReadInt32();
            IsotopeId = reader.ReadInt32();
            RetentionTime = reader.ReadSingle();
            MixtureB = reader.ReadSingle();
            Mz = reader.ReadDouble();
            MonoisotopicMz = reader.ReadDouble();
            FixedModifications = new ushort[reader.ReadInt32()];
            for (int i = 0; i < FixedModifications.Length; i++) FixedModifications[i] = reader.ReadUInt16();
            Multiplicity = reader.ReadByte();
            Labels = new string[reader.ReadInt32()][];
            for (int i = 0; i < Labels.Length; i++)
            {
                Labels[i] = new string[reader.ReadInt32()];
                for (int j = 0; j < Labels[i].Length; j++) Labels[i][j] = reader.ReadString();
            }
            FragmentationTypeIndex = reader.ReadInt32();
            MassAnalyzerIndex = reader.ReadInt32();
            IntensityFractionWindow = reader.ReadSingle();
            IntensityFractionTotal = reader.ReadSingle();
            BasePeakFraction = reader.ReadSingle();
            PrecursorFullScanNumber = reader.ReadInt32();
            PrecursorIntensity = reader.ReadSingle();
            PrecursorApexFraction = reader.ReadSingle();
            PrecursorApexOffset = reader.ReadInt32();
            PrecursorApexOffsetTime = reader.ReadSingle();
            Multiplex = reader.ReadBoolean();
            Id = reader.ReadInt32();
            EvidenceId = reader.ReadInt32();
            Charge = reader.ReadInt32();
            Pep = reader.ReadDouble();
            Score = reader.ReadSingle();
            DeltaScore = reader.ReadSingle();
            MassErrorPpm = reader.ReadDouble();
            TrueModifications = PeptideModificationState.Read(reader);
            Combinatorics = reader.ReadInt32();
            Nloss = reader.ReadInt32();
            IntensityCoverage = reader.ReadSingle();
            PeakCoverage = reader.ReadSingle();
            Intensities = new float[reader.ReadInt32()];
            for (int i = 0; i < Intensities.Length; i++) Intensities[i] = reader.ReadSingle();
            MassDiffs = new float[reader.ReadInt32()];
            for (int i = 0; i < MassDiffs.Length; i++) MassDiffs[i] = reader.ReadSingle();
            Masses = new double[reader.ReadInt32()];
            for (int i = 0; i < Masses.Length; i++) Masses[i] = reader.ReadDouble();
            Annotation = new PeakAnnotation[reader.ReadInt32()];
            for (int i = 0; i < Annotation.Length; i++) Annotation[i] = ReadAnnotation(reader.ReadInt32(), reader);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(candidates.Length);
            foreach (SearchEnginePeptide c in candidates) c.Write(writer);
            WriteModDictionary(modProbabilities, writer);
            WriteModDictionary(modScoreDiffs, writer);
            writer.Write(Sequence ?? "");
            writer.Write(ScanNumber);
            writer.Write(PrecursorIndex);
            writer.Write(ScanEventIndex);
            writer.Write(ScanIndex);
            writer.Write(RawFileIndex);
            writer.Write((int) Type);
            writer.Write(MultipletId);
            writer.Write(IsotopeId);
            writer.Write(RetentionTime);
            writer.Write(MixtureB);
            writer.Write(Mz);
            writer.Write(MonoisotopicMz);
            ushort[] fixedMods = FixedModifications ?? new ushort[0];
            writer.Write(fixedMods.Length);
            foreach (ushort m in fixedMods) writer.Write(m);
            writer.Write(Multiplicity);
            string[][] labels = Labels ?? new string[0][];
            writer.Write(labels.Length);
            foreach (string[] state in labels)
            {
                writer.Write(state.Length);
                foreach (string l in state) writer.Write(l);
            }
            writer.Write(FragmentationTypeIndex);
            writer.Write(MassAnalyzerIndex);
            writer.Write(IntensityFractionWindow);
            writer.Write(IntensityFractionTotal);
            writer.Write(BasePeakFraction);
            writer.Write(PrecursorFullScanNumber);
            writer.Write(PrecursorIntensity);
            writer.Write(PrecursorApexFraction);
            writer.Write(PrecursorApexOffset);
            writer.Write(PrecursorApexOffsetTime);
            writer.Write(Multiplex);
            writer.Write(Id);
            writer.Write(EvidenceId);
            writer.Write(Charge);
            writer.Write(Pep);
            writer.Write(Score);
            writer.Write(DeltaScore);
            writer.Write(MassErrorPpm);
            TrueModifications.Write(writer);
            writer.Write(Combinatorics);
            writer.Write(Nloss);
            writer.Write(IntensityCoverage);
            writer.Write(PeakCoverage);
            writer.Write(Intensities.Length);
            foreach (float x in Intensities) writer.Write(x);
            writer.Write(MassDiffs.Length);
            foreach (float x in MassDiffs) writer.Write(x);
            writer.Write(Masses.Length);
            foreach (double x in Masses) writer.Write(x);
            writer.Write(Annotation.Length);
            foreach (PeakAnnotation a in Annotation)
            {
                writer.Write(GetAnnotType(a));
                a.Write(writer);
            }
        }

        private static Dictionary<ushort, float[]> ReadModDictionary(BinaryReader reader)
        {
            var d = new Dictionary<ushort, float[]>();
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                ushort key = reader.ReadUInt16();
                var values = new float[reader.ReadInt32()];
                for (int j = 0; j < values.Length; j++) values[j] = reader.ReadSingle();
                d.Add(key, values);
            }
            return d;
        }

        private static void WriteModDictionary(Dictionary<ushort, float[]> d, BinaryWriter writer)
        {
            writer.Write(d.Count);
            foreach (KeyValuePair<ushort, float[]> kv in d)
            {
                writer.Write(kv.Key);
                writer.Write(kv.Value.Length);
                foreach (float v in kv.Value) writer.Write(v);
            }
        }

        /// <summary>The mass error in ppm of each candidate, best first.</summary>
        public double[] MassErrorPpmArray => System.Array.ConvertAll(candidates, c => c.MassErrorPpm);

        /// <summary>
        /// For each candidate, best first, the label state whose labels it carries: the first state
        /// with a label among the candidate's modifications, else the first state without labels
        /// (0 where all states have labels).
        /// </summary>
        public int[] MultipletIndexArray => System.Array.ConvertAll(candidates, c => GetLabelState(c.Modifications));

        private int GetLabelState(PeptideModificationState mods)
        {
            string[][] labels = Labels ?? new string[0][];
            var names = new HashSet<string>();
            if (mods != null)
            {
                foreach (ushort m in mods.Modifications)
                {
                    if (m < Tables.ModificationList.Length) names.Add(Tables.ModificationList[m].Name);
                }
            }
            for (int j = 0; j < labels.Length; j++)
            {
                foreach (string l in labels[j])
                {
                    if (names.Contains(l)) return j;
                }
            }
            for (int j = 0; j < labels.Length; j++)
            {
                if (labels[j].Length == 0) return j;
            }
            return 0;
        }

        /// <summary>How often the modification of the name occurs in the true modifications of the hit.</summary>
        public int GetModCount(string modification)
        {
            return GetModCount(Tables.Modifications[modification].Index);
        }

        /// <summary>How often the modification occurs in the true modifications of the hit.</summary>
        public int GetModCount(ushort modification)
        {
            return TrueModifications == null ? 0 : TrueModifications.ProjectToCounts().GetModificationCount(modification);
        }

        /// <summary>
        /// The sequences, scores and true modifications of all candidates of the scan, best first.
        /// </summary>
        public string[] sequencesArray => System.Array.ConvertAll(candidates, c => c.Sequence);
        public float[] scoresArray => System.Array.ConvertAll(candidates, c => c.Score);
        public PeptideModificationState[] TrueModificationArray => System.Array.ConvertAll(candidates, c => c.Modifications.GetTrueModifications());

        public string Sequence { get; }
        public int ScanNumber { get; }
        public byte PrecursorIndex { get; }
        public int ScanEventIndex { get; }
        public int ScanIndex { get; }
        public int RawFileIndex { get; }
        public QueryType Type { get; }
        public int MultipletId { get; }
        public int IsotopeId { get; set; } = -1;
        public float RetentionTime { get; }
        public float MixtureB { get; }
        public double Mz { get; }
        public double MonoisotopicMz { get; }
        public ushort[] FixedModifications { get; }
        public byte Multiplicity { get; }
        public string[][] Labels { get; }
        public int FragmentationTypeIndex { get; }
        public int MassAnalyzerIndex { get; }
        public float IntensityFractionWindow { get; }
        public float IntensityFractionTotal { get; }
        public float BasePeakFraction { get; }
        public int PrecursorFullScanNumber { get; }
        public float PrecursorIntensity { get; }
        public float PrecursorApexFraction { get; }
        public int PrecursorApexOffset { get; }
        public float PrecursorApexOffsetTime { get; }
        public bool Multiplex { get; }
        public int Id { get; set; }
        public int EvidenceId { get; set; } = -1;
        public int Charge { get; }
        public double Pep { get; set; }
        public float Score { get; private set; }
        public float DeltaScore { get; private set; }
        public double MassErrorPpm { get; }
        public PeptideModificationState TrueModifications { get; set; }

        /// <summary>
        /// How many placements of the modifications the rescoring tried.
        /// </summary>
        public int Combinatorics { get; private set; }

        public PeakAnnotation[] Annotation { get; private set; }
        public float[] Intensities { get; private set; }
        public float[] MassDiffs { get; private set; }
        public double[] Masses { get; private set; }
        public int Nloss { get; private set; }

        /// <summary>
        /// The share of the spectrum's intensity that the matched peaks explain.
        /// </summary>
        public float IntensityCoverage { get; private set; }

        /// <summary>
        /// The share of the spectrum's peaks that the matched peaks explain.
        /// </summary>
        public float PeakCoverage { get; private set; }

        /// <summary>
        /// The lowest probability of a placed modification to sit where it was placed; NaN where no
        /// placement was scored.
        /// </summary>
        public double LocalizationProb => MinOverPlacedSites(modProbabilities);

        /// <summary>
        /// The lowest score difference of a placed modification at its position; NaN where no
        /// placement was scored.
        /// </summary>
        public double ScoreDiff => MinOverPlacedSites(modScoreDiffs);

        private double MinOverPlacedSites(Dictionary<ushort, float[]> values)
        {
            double min = double.NaN;
            for (int pos = 0; TrueModifications != null && pos < TrueModifications.Length; pos++)
            {
                float[] v;
                if (!values.TryGetValue(TrueModifications.GetModificationAt(pos), out v) || pos >= v.Length) continue;
                if (double.IsNaN(min) || v[pos] < min) min = v[pos];
            }
            return min;
        }

        /// <summary>
        /// The label state of the best candidate as text, e.g. "1"; null where it has none.
        /// </summary>
        public string GetMultipletStateString()
        {
            int state = candidates.Length > 0 ? MultipletIndexArray[0] : -1;
            return state < 0 ? null : state.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public MsLib.Analyzer.MassAnalyzer GetMassAnalyzer()
        {
            return MsLib.Analyzer.MassAnalyzer.AllMassAnalyzers[MassAnalyzerIndex];
        }

        /// <summary>
        /// Whether a diagnostic peak of the modification on the amino acid was matched.
        /// </summary>
        public bool HasDiagnosticPeak(ushort modType, char aa)
        {
            foreach (PeakAnnotation annot in Annotation)
            {
                var d = annot as DiagnosticPeakAnnotation;
                if (d != null && d.ModInd == modType && d.Aa == aa) return true;
            }
            return false;
        }

        public FragmentationType GetFragmentationType()
        {
            return FragmentationType.AllTypes[FragmentationTypeIndex];
        }

        /// <summary>
        /// The probability that the modification sits at the position; 0 where it was not placed.
        /// </summary>
        public double GetPositionalProbability(ushort mod, int pos)
        {
            return modProbabilities.ContainsKey(mod) ? modProbabilities[mod][pos] : 0;
        }

        /// <summary>
        /// The best score with the modification at the position minus the best without; NaN where it
        /// was not placed.
        /// </summary>
        public double GetScoreDiff(ushort mod, int pos)
        {
            return modScoreDiffs.ContainsKey(mod) ? modScoreDiffs[mod][pos] : double.NaN;
        }

        /// <summary>
        /// Rescores the best candidate and the best one of another sequence against the spectrum;
        /// the score, delta score, placement and matched peaks are replaced by the results.
        /// </summary>
        public void CalcAndromedaScore(double ms2Tol, string ms2TolUnit, int topx, double topxWindow, string[] fixedModifications,
            double[] specMasses, float[] specIntensities, FragmentationType fragType, bool higherCharges, bool includeWater,
            bool includeAmmonia, bool dependentLosses, Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            var fixedList = new List<Modification>(Modification.FromStrings(fixedModifications));
            foreach (Modification m in Modification.FromIndices(FixedModifications ?? new ushort[0]))
            {
                if (!fixedList.Contains(m)) fixedList.Add(m);
            }
            Modification nterm, cterm;
            Modification.GetTerminalModifications(fixedList, out nterm, out cterm);
            double best = Rescore(candidates[0], ms2Tol, ms2TolUnit, topx, topxWindow, fixedList.ToArray(), specMasses,
                specIntensities, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, enzymes, enzymeMode, nterm, cterm, true);
            double next = 0;
            for (int i = 1; i < candidates.Length; i++)
            {
                if (candidates[i].Sequence == candidates[0].Sequence) continue;
                next = Rescore(candidates[i], ms2Tol, ms2TolUnit, topx, topxWindow, fixedList.ToArray(), specMasses,
                    specIntensities, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, enzymes, enzymeMode, nterm, cterm, false);
                break;
            }
            Score = (float) best;
            DeltaScore = (float) (best - next);
        }

        private double Rescore(SearchEnginePeptide p, double ms2Tol, string ms2TolUnit, int topx, double topxWindow,
            Modification[] fixedMods, double[] specMasses, float[] specIntensities, FragmentationType fragType, bool higherCharges,
            bool includeWater, bool includeAmmonia, bool dependentLosses, Enzyme[] enzymes, EnzymeMode enzymeMode,
            Modification nterm, Modification cterm, bool keep)
        {
            PeptideModificationCounts counts = p.Modifications.GetTrueModifications().ProjectToCounts();
            ushort[] types = counts.ModificationTypes;
            var varMods = new Modification[types.Length];
            var varCounts = new int[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                varMods[i] = Tables.ModificationList[types[i]];
                varCounts[i] = counts.GetModificationCount(types[i]);
            }
            bool consecutive = false;
            int ncleave = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, p.Sequence, ref consecutive);
            bool finished;
            PeptideModificationState state;
            int combinations;
            float coverage;
            PeakAnnotation[] annotations;
            float[] intensities, diffs, correlations;
            double[] masses;
            Dictionary<ushort, float[]> probabilities, scoreDiffs;
            int nloss;
            double score = AndromedaScore.CalcAndromedaScore(ms2Tol, ms2TolUnit, topx, topxWindow, p.Sequence, fixedMods, varMods,
                varCounts, specMasses, specIntensities, null, null, null, null, null, p.Charge, out finished, out state,
                out combinations, out coverage, out annotations, out intensities, out diffs, out masses, out correlations,
                out probabilities, out scoreDiffs, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, null,
                false, p.Mass, ncleave, consecutive, out nloss, false, null, out _, out _, null, null, nterm, cterm);
            if (keep)
            {
                TrueModifications = state;
                Combinatorics = combinations;
                IntensityCoverage = coverage;
                PeakCoverage = specMasses.Length == 0 ? 0 : (float) new HashSet<double>(masses).Count / specMasses.Length;
                Annotation = annotations;
                Intensities = intensities;
                MassDiffs = diffs;
                Masses = masses;
                Nloss = nloss;
                modProbabilities = probabilities;
                modScoreDiffs = scoreDiffs;
            }
            return score;
        }

        /// <summary>
        /// The code an annotation is stored under: 1 for a neutral loss, 0 for any other ion.
        /// </summary>
        public static int GetAnnotType(PeakAnnotation annotation)
        {
            return annotation is LossPeakAnnotation ? 1 : 0;
        }

        /// <summary>
        /// Reads back an annotation that PeakAnnotation.Write stored under the code.
        /// </summary>
        public static PeakAnnotation ReadAnnotation(int annotType, BinaryReader reader)
        {
            if (annotType == 1)
            {
                PeakAnnotation parent = ReadAnnotation(reader.ReadInt32(), reader);
                string formula = reader.ReadString();
                string by = reader.ReadString();
                return new LossPeakAnnotation(parent, new NeutralLossLib(formula, by));
            }
            string name = reader.ReadString();
            int index = reader.ReadInt32();
            double mass = reader.ReadDouble();
            int charge = reader.ReadInt32();
            IonType ionType = null;
            foreach (IonType t in new[] {IonType.A, IonType.B, IonType.C, IonType.X, IonType.Y, IonType.Z, IonType.Parent})
            {
                if (t.Name == name) ionType = t;
            }
            return new MsmsPeakAnnotation(ionType, index, mass, charge);
        }
    }
}
