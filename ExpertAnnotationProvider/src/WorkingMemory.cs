/*
 * Tracks the state of one annotation pass over a single peptide hit and its observed masses.
 * Generator methods (ion series, internal fragments, cyclic "scramble" rotations) push peak
 * annotations into Series. Series accepts an annotation only once per pass, keyed by its string
 * form, and usually only when its m/z matches an observed mass within Tolerance. GetNextAnnotation
 * and GetNextCandidate then consume Series and Candidates one item at a time, setting the current
 * Annotation or Candidate that other members read, and Clear resets the collections between
 * passes. The remaining helpers answer questions about an annotation: its runtime type, its
 * neutral losses, or which modifications sit on a given residue inside its sequence.
 */
using System.Collections.Generic;
using MsLib.Annot;
using MsLib.Annot.Ions;
using MsLib.Data;
using MsLib.Mol;
using System;
using System.Linq;
using BasicLib.Util;

namespace ExpertAnnotationProvider
{
    public class WorkingMemory
    {
        #region private constants

        private readonly PeptideHit hit;
        private readonly IList<double> observedMasses;
        /// <summary>
        /// Candidates, Results and Series are created lazily by their properties, so these fields
        /// may be null until first read or after a caller assigns null.
        /// </summary>
        private HashSet<PeakAnnotation> candidates;
        private HashSet<PeakAnnotation> results;
        private List<PeakAnnotation> series;
        /// <summary>
        /// Clear resets only this flag; GetNextAnnotation resets neutralloss and internalfragment
        /// instead.
        /// </summary>
        private bool unstable;
        private bool neutralloss;
        private bool internalfragment;
        private bool sidechain;
        private bool immonium;

        /// <summary>
        /// Cache for FragmentSequence, filled from the current Annotation and reset only when
        /// GetNextAnnotation moves to a new annotation.
        /// </summary>
        private string fragmentSequence;

        private readonly string peptideSequence;
        private readonly PeptideModificationState trueModifications;
        /// <summary>
        /// String keys (pa.ToString()) of every annotation ever added to Series in this pass. A key
        /// stays here after its annotation is consumed from Series, so it cannot be queued again
        /// until Clear. Lookups are linear scans of the list.
        /// </summary>
        private readonly List<string> queue = new List<string>(); 

        #endregion private constants

        #region constructor

        /// <summary>
        /// Spectrum is not set here and Annotation starts null; the collections are created on
        /// first access.
        /// </summary>
        public WorkingMemory(PeptideHit hit, IList<double> observedMasses, string massanalyzer, string fragmentation, string peptideSequence, PeptideModificationState trueModifications, Tolerance tolerance)
        {
            this.hit = hit;
            this.observedMasses = observedMasses;
            this.trueModifications = trueModifications;
            this.peptideSequence = peptideSequence;
            Tolerance = tolerance;
            MassAnalyzerType = massanalyzer;
            FragmentationTypeName = fragmentation;
        }

        #endregion constructor

        #region public properties

        public string MassAnalyzerType { get; set; }
        public string FragmentationTypeName { get; set; }
        public Spectrum Spectrum { get; set; }

        public PeptideHit Peptide
        {
            get
            {
                return hit;
            }
        }

        public bool InternalfragmentFeasible
        {
            get { return internalfragment; }
            set { internalfragment = value; }
        }

        public bool NeutrallossFeasible
        {
            get { return neutralloss; }
            set { neutralloss = value; }
        }

        public bool UnstableFeasible
        {
            get { return unstable; }
            set { unstable = value; }
        }

        public PeptideModificationState TrueModifications
        {
            get
            {
                return trueModifications;
            }
        }

        public string PeptideSequence
        {
            get
            {
                return peptideSequence;
            }
        }

        public Tolerance Tolerance { get; set; }

        public PeakAnnotation Annotation { get; set; }
        
        public PeakAnnotation Candidate { get; set; }
        
        /// <summary>
        /// The getter creates an empty set when none exists, so assigning null leads to a fresh
        /// empty set on the next read.
        /// </summary>
        public HashSet<PeakAnnotation> Results
        {
            get 
            { 
                return results ?? (results = new HashSet<PeakAnnotation>()); 
            }
            set { results = value; }
        }

        public HashSet<PeakAnnotation> Candidates
        {
            get
            {
                return candidates ?? (candidates = new HashSet<PeakAnnotation>());
            }
            set{candidates = value;}
        }

        public List<PeakAnnotation> Series
        {
            get
            {
                return series ?? (series = new List<PeakAnnotation>());
            }
            set { series = value; }
        }

        public int Total { get; set; }

        /// <summary>
        /// Computed once from the current Annotation and cached. It stays null while Annotation is
        /// null. Assigning Annotation directly does not refresh the cached value; only
        /// GetNextAnnotation clears it.
        /// </summary>
        public string FragmentSequence
        {
            get
            {
                if(fragmentSequence == null && Annotation != null)
                {
                    fragmentSequence = Annotation.GetSequence(hit.Sequence);
                }
                return fragmentSequence;
            }
        }

        /// <summary>
        /// Candidate, fragmentSequence and the neutralloss and internalfragment flags are not reset
        /// here.
        /// </summary>
        public void Clear()
        {
            Candidates.Clear();
            Series.Clear();
            Results.Clear();
            Annotation = null;
            // The list was emptied first, so any caller holding the old reference sees it empty;
            // the next Series read creates a new list.
            Series = null;
            Total = 0;
            queue.Clear();
            unstable = false;
        }

        /// <summary>
        /// Takes the final letter of the hit sequence; an empty sequence makes the index -1 and
        /// throws.
        /// </summary>
        public AminoAcid GetLastAminoAcid()
        {
            char[] seqChars = hit.Sequence.ToCharArray();
            var last = seqChars[seqChars.Length - 1];
            return AminoAcid.FromLetter(last);
        }

        /// <summary>
        /// Annotation is cleared even when pa is not the current annotation. The queue key is kept,
        /// so pa cannot re-enter Series, and Results are left untouched.
        /// </summary>
        public void RemoveAnnotation(PeakAnnotation pa)
        {
            if(pa != null)
            {
                Candidates.Remove(pa);
                Series.Remove(pa);
                Annotation = null;
            }

        }

        /// <summary>
        /// Only annotations whose m/z matches an observed mass within Tolerance are kept; null is
        /// ignored.
        /// </summary>
        public void AddToCandidates(PeakAnnotation pa)
        {
            if (pa != null && (InSpectrum(pa)))
            {
                Candidates.Add(pa);
            }
        }

        public void AddToSeries(PeakAnnotation pa)
        {
            AddToSeries(pa, true);
        }

        /// <summary>
        /// Checks run in order: null, already a candidate (set equality), key already queued, then
        /// the optional m/z match. The key is recorded only on success, so an annotation rejected
        /// for its m/z can still be added later with checkMz false.
        /// </summary>
        public void AddToSeries(PeakAnnotation pa, bool checkMz)
        {
            if (pa == null){ return; }
            if (Candidates.Contains(pa)){ return; }
            if (queue.Contains(pa.ToString())){ return; }
            if (checkMz && (!InSpectrum(pa))){ return; }
            Series.Add(pa);
            queue.Add(pa.ToString());
        }

        /// <summary>
        /// Same m/z filter as AddToCandidates; duplicates collapse through set equality.
        /// </summary>
        public void AddToResult(PeakAnnotation pa)
        {
            if(pa != null && (InSpectrum(pa)))
            {
                Results.Add(pa);
            }
            
        }

        /// <summary>
        /// Always returns a clone, never pa itself. When the charge differs, m/z is recomputed from
        /// the neutral Mass. Mass is written back after Mz so the clone keeps the original neutral
        /// mass. Null input returns null.
        /// </summary>
        public PeakAnnotation ChangeCharge(PeakAnnotation pa, int charge)
        {
            if (pa == null) return null;
            var mass = pa.Mass;
            PeakAnnotation result = (PeakAnnotation)pa.Clone();
            if (pa.Charge != charge)
            {
                result.Mz = MolUtil.ConvertToMz(mass, charge);
                result.Charge = charge;
                result.Mass = mass;
            }
            return result;
        }

        /// <summary>
        /// These predicates test only the runtime type, so subclasses of each annotation class also
        /// match.
        /// </summary>
        public bool IsLossPeakAnnotation(PeakAnnotation pa)
        {
            return (pa is LossPeakAnnotation);
        }

        public bool IsMsmsPeakAnnotation(PeakAnnotation pa)
        {
            return (pa is MsmsPeakAnnotation);
        }

        public bool IsInternalPeakAnnotation(PeakAnnotation pa)
        {
            return (pa is InternalPeakAnnotation);
        }

        public bool IsImmoniumPeakAnnotation(PeakAnnotation pa)
        {
            return (pa is ImmoniumPeakAnnotation);
        }

        public bool IsScramblePeakAnnotation(PeakAnnotation pa)
        {
            return (pa is ScramblePeakAnnotation);
        }

        /// <summary>
        /// Non-loss annotations give 0. Each loss whose formula appears in losses counts once per
        /// occurrence; for losses ["H2O"] and an annotation carrying H2O and NH3 the result is 1.
        /// </summary>
        public int NeutralLossCountOf(PeakAnnotation pa, IList<string> losses)
        {
            int count = 0;
            if(pa is LossPeakAnnotation)
            {
                LossPeakAnnotation lpa = (LossPeakAnnotation) pa;
                foreach (NeutralLossLib nll in lpa.NeutralLosses)
                {
                    if(losses.Contains(nll.Formula))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Complement of NeutralLossCountOf: with the same example it counts NH3 and returns 1, and
        /// the two results always add up to the number of losses on the annotation.
        /// </summary>
        public int NeutralLossCountExceptOf(PeakAnnotation pa, IList<string> losses)
        {
            int count = 0;
            if (pa is LossPeakAnnotation)
            {
                LossPeakAnnotation lpa = (LossPeakAnnotation)pa;
                foreach (NeutralLossLib nll in lpa.NeutralLosses)
                {
                    if (!losses.Contains(nll.Formula))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// The finished annotation is removed first; removal is a no-op when Annotation is null or
        /// absent. Because List.First follows insertion order, Series is processed first-in,
        /// first-out. If Series is empty after the removal, Annotation is left as it was and
        /// returned.
        /// </summary>
        public PeakAnnotation GetNextAnnotation()
        {
            Series.Remove(Annotation);
            if (Series.Count > 0)
            {
                Annotation = Series.First();
                fragmentSequence = null;
                // Per-annotation flags start false for each new annotation; unstable is not reset
                // here.
                neutralloss = false;
                internalfragment = false;
            }

            return Annotation;
        }

        /// <summary>
        /// HashSet.First has no defined order, so candidates come out in no particular sequence.
        /// When the set is empty, Candidate keeps its previous value.
        /// </summary>
        public PeakAnnotation GetNextCandidate()
        {
            if (Candidate != null)
            {
                Candidates.Remove(Candidate);
            }
            if (Candidates.Count > 0)
            {
                Candidate = Candidates.First();
            }

            return Candidate;
        }

        /// <summary>
        /// Builds the whole series for the hit on each call and returns the entry at index, or null
        /// when index is past the end; a negative index throws.
        /// </summary>
        public PeakAnnotation GetPeakAnnotation(IonType iontype, int index, bool loss)
        {
            PeakAnnotation[] pa;
            IonType.GetSeries(iontype, hit.Sequence, hit.FixMods, hit.VarMods, loss, out pa);
            if(index >= pa.Length){ return null; }
            return pa[index];
        }

        /// <summary>
        /// Adds the plain series, then, when neutralLoss is set, the loss series. Neither is
        /// filtered by m/z, but both still pass the null, candidate and queue checks. The
        /// modification states always come from the hit and are applied by position to the given
        /// sequence.
        /// </summary>
        public void GetSeries(string sequence, IonType iontype, bool neutralLoss)
        {
            PeakAnnotation[] pas;
            IonType.GetSeries(iontype, sequence, hit.FixMods, hit.VarMods, false, out pas);
            PeakAnnotation pa;
            if (pas != null)
            {
                foreach (PeakAnnotation tmpPa in pas)
                {
                    pa = tmpPa;
                    if (pa == null) { continue; }
                    AddToSeries(pa, false);
                }
            }
            if (neutralLoss)
            {
                IonType.GetSeries(iontype, sequence, hit.FixMods, hit.VarMods, true, out pas);
                if (pas != null)
                {
                    foreach (PeakAnnotation tmpPa in pas)
                    {
                        pa = tmpPa;
                        if (pa == null) { continue; }
                        AddToSeries(pa, false);
                    }
                }
            }
        }

        public void GetSeries(IonType iontype, bool neutralLoss)
        {
            GetSeries(hit.Sequence, iontype, neutralLoss);
        }

        /// <summary>
        /// For each occurrence of the residue that is neither first nor last, adds fragments
        /// starting there with lengths 1 to the residues left before the last one. For "PEPTIDEK"
        /// and 'P', position 0 is skipped and position 2 yields "P", "PT", "PTI", "PTID" and
        /// "PTIDE". Fragments are added only when their m/z matches an observed mass.
        /// </summary>
        public void GetInternalFragments(char aminoacid)
        {
            var position = 0;
            var sequence = hit.Sequence;
            while ((position = sequence.IndexOf(aminoacid, position)) != -1)
            {
                if (position > 0){ if (position < sequence.Length - 1) {
                    for (var i = 1; i <= sequence.Length - position - 1; i++)
                    {
                        // The mass starts from hydrogen, proton and b-ion offset terms, adds each
                        // residue and modification delta, and is then converted with charge 1.
                        var mass = MolUtil.MassH + MolUtil.MassProton + MolUtil.BIonMassOffset;
                        var aas = new AminoAcid[i];
                        var mods = new Modification[i];
                        var modified = false;
                        for (int j = 0, k = position; j < i; k++, j++)
                        {
                            aas[j] = AminoAcid.FromLetter(sequence[k]);
                            mass += AminoAcid.AaMonoMasses[sequence[k]];
                            // When a position has both a fixed and a variable modification, both
                            // deltas are added, but mods keeps only the variable one.
                            if (hit.FixMods.GetModificationAt(k) != ushort.MaxValue)
                            {

                                mods[j] = Tables.ModificationList[hit.FixMods.GetModificationAt(k)];
                                mass += mods[j].DeltaMass;
                                modified = true;
                            }
                            if (hit.VarMods.GetModificationAt(k) != ushort.MaxValue)
                            {

                                mods[j] = Tables.ModificationList[hit.VarMods.GetModificationAt(k)];
                                mass += mods[j].DeltaMass;
                                modified = true;
                            }
                        }
                        mass = MolUtil.ConvertToMass(mass, 1);
                        AddToSeries(new InternalPeakAnnotation(aas, mods, modified, mass));
                    }
                } }
                // Moves past the current match so IndexOf finds the next occurrence.
                position++;
            }
        }

        /// <summary>
        /// Reads Annotation, so the current annotation must be set. Positions in sequence are read
        /// directly from the hit's modification states for N-terminal fragments and offset for
        /// C-terminal ones. Both branches run when both terminal flags are set.
        /// </summary>
        public void GetInternalFragments(string sequence)
        {
            int start;
            int i;
            // Adds every suffix that drops at least the first residue, longest first: for "PEPT",
            // start 3 gives "EPT", 2 gives "PT" and 1 gives "T". Hit positions equal fragment
            // positions because an N-terminal fragment begins at hit index 0.
            if (Annotation.IsNTerminal)
            {
                for (start = sequence.Length - 1; start > 0; start--)
                {
                    i = sequence.Length - 1- start;
                    var mass = MolUtil.MassH + MolUtil.MassProton + MolUtil.BIonMassOffset;
                    var aas = new AminoAcid[start];
                    var mods = new Modification[start];
                    var modified = false;
                    for (int j = 0, k = i; j < start; k++, j++)
                    {
                        aas[j] = AminoAcid.FromLetter(sequence[k+1]);
                        mass += aas[j].MonoIsotopicMass;
                        if(hit.FixMods.GetModificationAt(k+1) != ushort.MaxValue)
                        {

                            mods[j] = Tables.ModificationList[hit.FixMods.GetModificationAt(k+1)];
                            mass += mods[j].DeltaMass;
                            modified = true;
                        }
                        if (hit.VarMods.GetModificationAt(k+1) != ushort.MaxValue)
                        {

                            mods[j] = Tables.ModificationList[hit.VarMods.GetModificationAt(k+1)];
                            mass += mods[j].DeltaMass;
                            modified = true;
                        }
                    }
                    mass = MolUtil.ConvertToMass(mass, 1);
                    AddToSeries(new InternalPeakAnnotation(aas, mods, modified, mass));
                }
            }
            // Adds every proper prefix, shortest first. The offset i places the fragment at the
            // end of the hit: for hit "PEPTIDEK" and sequence "IDEK", i is 4, and the additions
            // are "I", "ID" and "IDE" with modifications read at hit positions 4 to 6.
            if (Annotation.IsCTerminal)
            {
                for (start = 1; start <= sequence.Length - 1; start++)
                {
                    i = hit.Sequence.Length - sequence.Length;
                    var mass = MolUtil.MassH + MolUtil.MassProton + MolUtil.BIonMassOffset;
                    var aas = new AminoAcid[start];
                    var mods = new Modification[start];
                    var modified = false;

                    for (int j = 0, k = 0; j < start; k++, j++)
                    {
                        aas[j] = AminoAcid.FromLetter(sequence[k]);
                        mass += aas[j].MonoIsotopicMass;
                        if (hit.FixMods.GetModificationAt(i + k) != ushort.MaxValue)
                        {

                            mods[k] = Tables.ModificationList[hit.FixMods.GetModificationAt(i + k)];
                            mass += mods[k].DeltaMass;
                            modified = true;
                        }
                        if (hit.VarMods.GetModificationAt(i + k) != ushort.MaxValue)
                        {

                            mods[k] = Tables.ModificationList[hit.VarMods.GetModificationAt(i + k)];
                            mass += mods[k].DeltaMass;
                            modified = true;
                        }
                    }
                    mass = MolUtil.ConvertToMass(mass, 1);
                    AddToSeries(new InternalPeakAnnotation(aas,mods,modified,mass));
                }
            }
        }

        /// <summary>
        /// Compares m/z values for exact equality, not within Tolerance; a null pa throws.
        /// </summary>
        public bool ContainsMz(HashSet<PeakAnnotation> candidateSet, PeakAnnotation pa)
        {
            foreach (PeakAnnotation annotation in candidateSet)
            {
                if (annotation.Mz == pa.Mz) {  return true; }    
            }
            return false;
        }

        /// <summary>
        /// Only scramble annotations can match. They match an internal or scramble annotation in
        /// the set whose residue letters are equal in the same order; every other input returns
        /// false.
        /// </summary>
        public bool ContainsSequence(HashSet<PeakAnnotation> candidateSet, PeakAnnotation pa)
        {
            if(pa is ScramblePeakAnnotation)
            {
                var scramblePa = pa as ScramblePeakAnnotation;
                foreach (PeakAnnotation annotation in candidateSet)
                {
                    if (annotation is InternalPeakAnnotation)
                    {
                        var internalPa = annotation as InternalPeakAnnotation;
                        if (ArrayUtils.EqualArrays<char>(scramblePa.AA, internalPa.AminoAcids))
                        {
                            return true; 
                        }
                    }
                    if (annotation is ScramblePeakAnnotation)
                    {
                        var tempPa = annotation as ScramblePeakAnnotation;
                        if (ArrayUtils.EqualArrays<char>(scramblePa.AA, tempPa.AA)) { return true; }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns every cyclic rotation of the sequence, right-rotated step by step: "ABC" yields
        /// "CAB", "BCA", then the unrotated "ABC" last. The two out arrays hold a rotated
        /// modification state per rotation, aligned by index.
        /// </summary>
        public static string[] GetScramble(PeakAnnotation pa, PeptideHit hit, out PeptideModificationState[] varMods, out PeptideModificationState[] fixMods)
        {
            var list = new List<string>();
            var varModsList = new List<PeptideModificationState>();
            var fixModsList = new List<PeptideModificationState>();
            // Parent ions rotate the whole peptide; other ions rotate only their own fragment
            // sequence.
            var peptideSequence = pa.IonType == IonType.Parent ? hit.Sequence : pa.GetSequence(hit.Sequence);

            PeptideModificationState varmod = null;
            PeptideModificationState fixmod = null;
            if (pa.IonType.Equals(IonType.Parent))
            {
                varmod = hit.VarMods;
                fixmod = hit.FixMods;
            }
            else
            {
                // An N-terminal fragment starts at hit index 0, so its first Length slots and the
                // N-terminal modification are copied as they are.
                if (pa.IsNTerminal)
                {
                    varmod = new PeptideModificationState(peptideSequence.Length);
                    fixmod = new PeptideModificationState(peptideSequence.Length);
                    varmod.NTermModification = hit.VarMods.NTermModification;
                    fixmod.NTermModification = hit.FixMods.NTermModification;
                    for (int i = 0; i < varmod.Length; i++)
                    {
                        varmod.Modifications[i] = hit.VarMods.Modifications[i];
                        fixmod.Modifications[i] = hit.FixMods.Modifications[i];
                    }
                }
                // Only the C-terminal modification is carried over here.
                if (pa.IsCTerminal)
                {
                    varmod = new PeptideModificationState(peptideSequence.Length);
                    fixmod = new PeptideModificationState(peptideSequence.Length);
                    varmod.CTermModification = hit.VarMods.CTermModification;
                    fixmod.CTermModification = hit.FixMods.CTermModification;

                    // Copies the C-terminal modifications from the end of the peptide backwards,
                    // aligned at the last residue, down to and including the first slot of the
                    // fragment.
                    var k = varmod.Length - 1;
                    for (int i = hit.VarMods.Length - 1; i >= 0 && k >= 0; i--, k--)
                    {
                        varmod.Modifications[k] = hit.VarMods.Modifications[i];
                        fixmod.Modifications[k] = hit.FixMods.Modifications[i];
                    }
                }
            }
            // When neither terminal flag is set for a non-parent annotation, varmod and fixmod
            // stay null and null entries are added for every rotation.
            for (var i = peptideSequence.Length - 1; i >= 0; i--)
            {
                var temp = peptideSequence.Substring(i) + peptideSequence.Substring(0, i);
                list.Add(temp);

                if(varmod != null)
                {
                    var v = new PeptideModificationState(temp.Length);
                    // Slot k of the rotated state takes original slot (i + k) wrapped to the
                    // length; for length 3 and i 2, slots receive originals 2, 0, 1, which matches
                    // "CAB".
                    for (int j = i, k = 0; k < v.Modifications.Length; k++, j++)
                    {
                        if(j >= v.Modifications.Length) { j = 0; }
                        v.Modifications[k] = varmod.Modifications[j];
                    }
                    // A set N-terminal modification is written onto the position that holds the
                    // original first residue after the rotation.
                    if (varmod.NTermModification != ushort.MaxValue)
                    {
                        // For length 3, i 2 gives index 1, where "CAB" holds the original first
                        // residue A; i 0 gives index 0.
                        v.Modifications[(temp.Length - i) % temp.Length] = varmod.NTermModification;
                    }
                    varModsList.Add(v);
                }
                else
                {
                    varModsList.Add(null);
                }
                if(fixmod != null)
                {
                    var f = new PeptideModificationState(temp.Length);
                    for (int j = i, k = 0; k < f.Modifications.Length; j++, k++)
                    {
                        if (j >= f.Modifications.Length) { j = 0; }
                        f.Modifications[k] = fixmod.Modifications[j];
                    }
                    if (fixmod.NTermModification != ushort.MaxValue)
                    {
                        f.Modifications[(temp.Length - i) % temp.Length] = fixmod.NTermModification;
                    }
                    fixModsList.Add(f);
                }
                else
                {
                    fixModsList.Add(null);
                }
            }
            fixMods = fixModsList.ToArray();
            varMods = varModsList.ToArray();
            return list.ToArray();
        }

        /// <summary>
        /// For rotation j, adds prefixes of lengths 2 + j up to the full length. For "ABC",
        /// rotation 0 "CAB" gives "CA" and "CAB", rotation 1 "BCA" gives "BCA", and the last,
        /// unrotated entry gives none. Each prefix is added only when its m/z matches an observed
        /// mass.
        /// </summary>
        public void GetScrambleSeries(PeakAnnotation pa)
        {
            PeptideModificationState[] varMods;
            PeptideModificationState[] fixMods;
            var list = GetScramble(pa,hit, out varMods, out fixMods);
            for (int j = 0; j < list.Length; j++)
            {
                var sequence = list[j];
                for (var i = 2+j; i <= sequence.Length; i++)
                {
                    var mass = MolUtil.MassH + MolUtil.MassProton + MolUtil.BIonMassOffset;
                    var aas = new AminoAcid[i];
                    var mods = new Modification[i];

                    for (int k = 0, l = 0; l < i; l++, k++)
                    {
                        aas[k] = AminoAcid.FromLetter(sequence[l]);
                        mass += AminoAcid.AaMonoMasses[sequence[l]];
                        // As with internal fragments, both deltas are summed, but mods keeps the
                        // variable modification when both exist.
                        if (fixMods[j].GetModificationAt(l) != ushort.MaxValue)
                        {

                            var m = Tables.ModificationList[fixMods[j].GetModificationAt(l)];
                            mods[l] = m;
                            mass += m.DeltaMass;
                        }
                        if (varMods[j].GetModificationAt(l) != ushort.MaxValue)
                        {

                            var m = Tables.ModificationList[varMods[j].GetModificationAt(l)];
                            mods[l] = m;
                            mass += m.DeltaMass;
                        }
                    }
                    mass = MolUtil.ConvertToMass(mass, 1);
                    AddToSeries(new ScramblePeakAnnotation(aas, mods, mass));
                }
            }
        }

        /// <summary>
        /// The annotation is always created with charge 1.
        /// </summary>
        public PeakAnnotation CreateImmoniumAnnotation(string immoniumIon)
        {
            var ion = ImmoniumIon.FindImmoniumIon(immoniumIon);
            return new ImmoniumPeakAnnotation(ion, 1);
        }

        /// <summary>
        /// Finds the first configured side chain whose formula string is exactly equal; when none
        /// matches, a general Exception is thrown. The annotation gets charge 1.
        /// </summary>
        public PeakAnnotation CreateSidechainAnnotation(string formula)
        {
            SideChain sc = null;
            foreach (SideChain sideChain in AnnotationConfig.GetSideChainArray())
            {
                if (sideChain.Formula.Equals(formula))
                {
                    sc = sideChain;
                    break;
                }
            }
            if(sc == null) { throw new Exception("Could not find Side Chain "+formula); }
            return new SideChainPeakAnnotation(sc, 1);
        }

        /// <summary>
        /// Only losses applied more than once are checked. A loss is rejected when its source
        /// residue occurs in the peptide less often than the loss count.
        /// </summary>
        public bool CheckNeutralLoss(PeakAnnotation a)
        {
            if (a is LossPeakAnnotation)
            {
                if(a.NeutralLossLevel > 1)
                {
                    var lpa = a as LossPeakAnnotation;
                    foreach (NeutralLossLib neutralLoss in lpa.NeutralLosses)
                    {
                        char aa;
                        // Only a By value that is a single character is checked; other loss
                        // sources are skipped and never cause rejection.
                        if(char.TryParse(neutralLoss.By, out aa))
                        {
                            // Example: a loss from S applied twice on a peptide that has one S is
                            // rejected.
                            if (StringUtils.OccurenceCount(PeptideSequence, aa) < neutralLoss.Count)
                            {
                                return false;
                            } 
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when the fragment sequence is empty or lacks the residue. Otherwise it
        /// builds modification states aligned to the fragment and delegates to the sequence
        /// overload. Loss annotations are first unwrapped to their base annotation.
        /// </summary>
        public IList<string> ModificationAtAa(char aa, PeakAnnotation pa)
        {
            var seq = pa.GetSequence(hit.Sequence);
            if (String.IsNullOrEmpty(seq)) { return null; }
            if (!seq.Contains(aa.ToString())) { return null; }
            PeakAnnotation currentpa = pa;
            while (currentpa is LossPeakAnnotation){currentpa = ((LossPeakAnnotation) currentpa).Parent;}
            var varmod = new PeptideModificationState(seq.Length);
            var fixmod = new PeptideModificationState(seq.Length);
            // Index is used as the fragment length. A C-terminal fragment takes the last index hit
            // slots: for hit length 8 and index 3, hit positions 5 to 7 fill slots 0 to 2. Other
            // non-parent ions take the first index slots.
            if (currentpa is MsmsPeakAnnotation)
            {
                var index = currentpa.Index;
                if (currentpa.IonType is ParentIon)
                {
                    // The arrays are shared with the hit by reference rather than copied.
                    varmod.Modifications = hit.VarMods.Modifications;
                    fixmod.Modifications = hit.FixMods.Modifications;
                }
                else if (currentpa.IsCTerminal)
                {
                    for (int j = 0; j < index; j++)
                    {
                        varmod.Modifications[j] = hit.VarMods.Modifications[j + hit.Sequence.Length - index];
                        fixmod.Modifications[j] = hit.FixMods.Modifications[j + hit.Sequence.Length - index];
                    }
                }
                else
                {
                    for (int j = 0; j < index; j++)
                    {
                        varmod.Modifications[j] = hit.VarMods.Modifications[j];
                        fixmod.Modifications[j] = hit.FixMods.Modifications[j];
                    }
                }
            }
            // The fragment is located by the first occurrence of its sequence in the hit, so a
            // repeated stretch always maps to its first place. Other annotation types keep the
            // freshly created states.
            if (currentpa is InternalPeakAnnotation)
            {
                var index = hit.Sequence.IndexOf(seq);
                for (int j = 0; j < seq.Length; j++)
                {
                    varmod.Modifications[j] = hit.VarMods.Modifications[j + index];
                    fixmod.Modifications[j] = hit.FixMods.Modifications[j + index];
                }
            }
            return ModificationAtAa(aa, seq, varmod, fixmod);
        }

        public IList<string> ModificationAtAa(char aa)
        {
            return ModificationAtAa(aa, hit.Sequence, hit.VarMods, hit.FixMods);
        }

        /// <summary>
        /// True only when the list exists and contains the exact modification string.
        /// </summary>
        public bool ContainsModificationAtAa(char aa, PeakAnnotation pa, string modification)
        {
            IList<string> list = ModificationAtAa(aa, pa);
            return (list != null) && (list.Contains(modification));
        }

        public bool ContainsModificationAtAa(char aa, string modification)
        {
            IList<string> list = ModificationAtAa(aa);
            return list != null && (list.Contains(modification));
        }

        /// <summary>
        /// Only the hit's variable modifications are searched, for the index of the named
        /// modification.
        /// </summary>
        public bool ContainsModification(string modification)
        {
            var modIndex = Tables.Modifications[modification].Index;
            return Peptide.VarMods.Modifications.Count(x => x == modIndex) > 0;
        }

        public bool HasModification(PeakAnnotation pa)
        {
            return pa.ContainsModification(hit);
        }

        /// <summary>
        /// Collects names of the variable and then fixed modification at each occurrence of the
        /// residue, skipping slots holding ushort.MaxValue. A name appears once per residue that
        /// carries it. Returns null rather than an empty list when nothing is found.
        /// </summary>
        public IList<string> ModificationAtAa(char aa, string sequence, PeptideModificationState varMods, PeptideModificationState fixMods)
        {
            var result = new List<string>();
            var indexes = ArrayUtils.IndicesOf<char>(sequence.ToCharArray(), aa);
            foreach (int i in indexes)
            {
                var list = new List<ushort>();
                if(varMods.GetModificationAt(i) != ushort.MaxValue){list.Add(varMods.GetModificationAt(i));}
                if (fixMods.GetModificationAt(i) != ushort.MaxValue) { list.Add(fixMods.GetModificationAt(i)); }
                result.AddRange(Tables.ToModifications(list).Select(x => x.ToString()));
            }
            if(result.Count == 0) { result = null;}
            return result;
        }

        /// <summary>
        /// Returns null when CheckNeutralLoss rejects the new loss annotation, so callers must
        /// check for null.
        /// </summary>
        public LossPeakAnnotation GetNewLossPeakAnnotation(PeakAnnotation a, string formula, string parent)
        {
            var result = new LossPeakAnnotation(a, new NeutralLossLib(formula, parent));
            if(CheckNeutralLoss(result))
            {
                return result;    
            }
            return null;
        }

        public LossPeakAnnotation GetNewLossPeakAnnotation(PeakAnnotation a, AminoAcid aa)
        {
            var result = new LossPeakAnnotation(a, new NeutralLossLib(aa));
            if (CheckNeutralLoss(result))
            {
                return result;
            }
            return null; 
        }

        /// <summary>
        /// Loss annotations report their own loss count; any other annotation with a loss level
        /// above zero counts as 1; null and all remaining annotations give 0.
        /// </summary>
        public int GetLossCount(PeakAnnotation pa)
        {
            if(pa != null)
            {
                if(pa is LossPeakAnnotation)
                {
                    var lpa = (LossPeakAnnotation) pa;
                    return lpa.NeutralLossCount;
                }

                if(pa.NeutralLossLevel > 0)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// pa must not be null; the adding methods check for null before calling this.
        /// </summary>
        public bool InSpectrum(PeakAnnotation pa)
        {
            return InSpectrum(pa.Mz);
        }

        /// <summary>
        /// Scans the observed masses linearly and stops at the first match within Tolerance. With
        /// no observed masses, nothing ever matches, so every m/z-checked add is refused.
        /// </summary>
        public bool InSpectrum(double mz)
        {
            if (observedMasses == null || observedMasses.Count == 0)
            {
                return false;
            }
            foreach(double observedMass in observedMasses)
            {
                var mass = observedMass;
                if(Tolerance.Matches(mz, mass) )
                {
                    return true;
                }
            }
            return false;
        }

        #endregion public properties

    }

}
