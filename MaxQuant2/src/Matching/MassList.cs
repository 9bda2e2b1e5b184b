/*
 * Accumulates one feature's mass, retention time and per-file membership across raw files. New
 * observations are merged by error-weighted averaging, and an observation is rejected if its
 * sequence hash conflicts with the stored one. SetPeptide assigns an identified peptide and
 * computes its Andromeda score, a delta score against the next differing sequence, and
 * modification probabilities from a spectrum. The BinaryReader constructor reads fields in exactly
 * the order Write emits them. File-index lookups use binary search, so callers must add file
 * indices in ascending order. Fraction bounds use short.MaxValue as an unset marker, which the
 * slice-matching methods test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using MsLib.Data;
using MsLib.Mol;
using MsLib.Search;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Annot;


namespace MaxQuant2.Matching
{
    class MassList: IDisposable
    {
	    /// <summary>
	    /// Maps a modification type to an array of probabilities produced by scoring; SetPeptide
	    /// turns an empty map into null, and Write stores a null flag for it.
	    /// </summary>
	    private Dictionary<ushort, float[]> modProbabilities;
	    private double vu;

	    /// <summary>
	    /// Error-weighted average of all merged masses, recomputed by Add.
	    /// </summary>
	    internal double AvMass {
		    get {
			    return vu;
		    }
		    private set {
			    vu = value;
		    }
        }

	    private double vv;

	    /// <summary>
	    /// Arithmetic mean retention time over merged entries, until SetPeptide overwrites it with
	    /// the spectrum's rt.
	    /// </summary>
	    internal double AvTime {
		    get {
			    return vv;
		    }
		    private set {
			    vv = value;
		    }
        }

	    private double vw;

	    /// <summary>
	    /// Error of the weighted average mass; each Add combines it with the new error, so it only
	    /// shrinks.
	    /// </summary>
	    internal double MassErr {
		    get {
			    return vw;
		    }
		    private set {
			    vw = value;
		    }
        }

	    private string vx;

	    /// <summary>
	    /// Null until SetPeptide runs or a non-null sequence is read; serialized behind a null
	    /// flag.
	    /// </summary>
	    internal string Sequence {
		    get {
			    return vx;
		    }
		    private set {
			    vx = value;
		    }
        }

	    private float vy;

	    internal float Intensity {
		    get {
			    return vy;
		    }
		    private set {
			    vy = value;
		    }
        }

	    private double vz;

	    internal double Pep {
		    get {
			    return vz;
		    }
		    private set {
			    vz = value;
		    }
        }

	    private float wa;

	    internal float Score {
		    get {
			    return wa;
		    }
		    private set {
			    wa = value;
		    }
        }

	    private float wb;

	    /// <summary>
	    /// Score minus the score of the first lower-ranked candidate with a different sequence, or
	    /// the score itself if no candidate differs.
	    /// </summary>
	    internal float DeltaScore {
		    get {
			    return wb;
		    }
		    private set {
			    wb = value;
		    }
        }

	    /// <summary>
	    /// One entry per merged observation, parallel to multipletId: position j in one belongs
	    /// with position j in the other. Values are cast to ushort, so indices above 65535 wrap.
	    /// </summary>
	    private List<UInt16> fileIndex = new List<ushort>();

        /// <summary>
        /// Set only by the constructors; Add never changes it, so every merged observation keeps
        /// the first one's charge.
        /// </summary>
        private readonly byte charge;
        private ushort[] fixedMods;
        /// <summary>
        /// Zero means no sequence is known; Add adopts the first nonzero hash it sees.
        /// </summary>
        private int sequenceHash;
        /// <summary>
        /// short.MaxValue marks an unset bound; a real range is filled in once Add receives
        /// fraction data.
        /// </summary>
        private short fractionMin;
        private short fractionMax;
            /// <summary>
            /// Kept sorted by SetInvalids so ContainsForbiddenIndex can binary search it; empty
            /// until then.
            /// </summary>
            private ushort[] invalidFileIndex = new ushort[0];
	    private List<int> multipletId = new List<int>();
	    private PeptideModificationState modState = null;
		
		/// <summary>
		/// One mass object
		/// </summary>
		/// <param name="mass">Mass in Da.</param>
		/// <param name="err">Mass accuracy in Da, not ppm.</param>
		/// <param name="time">Retention time in min.</param>
		/// <param name="fileIndex">Index of the peak list layer.</param>
		/// <param name="multipletId">Index of the multiplet.</param>
		/// <param name="sequenceHash">Sequence hash code.</param>
		internal MassList(double mass, double err, double time, int fileIndex, int multipletId,
            int sequenceHash, short fractionMin, short fractionMax, byte charge) {
			AvMass=mass;
			MassErr=err;
			AvTime=time;
			this.fileIndex.Add((ushort) fileIndex);
			this.multipletId.Add(multipletId);
            this.sequenceHash = sequenceHash;
            // A negative fraction means none was given and is stored as the unset marker, which
            // lets Add's first fractioned observation set both bounds.
            this.fractionMin = fractionMin >= 0 ? fractionMin : short.MaxValue;
            this.fractionMax = fractionMax >= 0 ? fractionMax : short.MaxValue;
            this.charge = charge;
		}
		
		/// <summary>
		/// Reads fields in the same order and with the same null flags that Write produces, so any
		/// change to one must be mirrored in the other. Fraction bounds are read raw, without the
		/// negative-to-MaxValue mapping the other constructor applies.
		/// </summary>
		internal MassList(BinaryReader reader) {
			int len = reader.ReadInt32();
			fileIndex = new List<ushort>();
			for (int i = 0; i < len; i++) {
				fileIndex.Add(reader.ReadUInt16());
			}
			len = reader.ReadInt32();
			invalidFileIndex = new ushort[len];
			for (int i = 0; i < len; i++) {
				invalidFileIndex[i] = reader.ReadUInt16();
			}
			len = reader.ReadInt32();
			multipletId = new List<int>();
			for (int i = 0; i < len; i++)
			{
				multipletId.Add(reader.ReadInt32());
			}
			AvMass = reader.ReadDouble();
			MassErr = reader.ReadDouble();
			AvTime = reader.ReadDouble();
			bool isNull = reader.ReadBoolean();
			if (!isNull) {
				Sequence = reader.ReadString();
			}
			Pep = reader.ReadDouble();
			Intensity = reader.ReadSingle();
			isNull = reader.ReadBoolean();
			if (!isNull) {
				modState = PeptideModificationState.Read(reader);
			}
			isNull = reader.ReadBoolean();
			if (!isNull) {
				len = reader.ReadInt32();
				modProbabilities = new Dictionary<ushort, float[]>();
				for (int i = 0; i < len; i++) {
					ushort type = reader.ReadUInt16();
					int l = reader.ReadInt32();
					float[] a = new float[l];
					for (int j = 0; j < l; j++) {
						a[j] = reader.ReadSingle();
					}
					modProbabilities.Add(type, a);
				}
			}
			Score = reader.ReadSingle();
			DeltaScore = reader.ReadSingle();
			charge = reader.ReadByte();
			isNull = reader.ReadBoolean();
			if (!isNull) {
				len = reader.ReadInt32();
				fixedMods = new ushort[len];
				for (int i = 0; i < len; i++) {
					fixedMods[i] = reader.ReadUInt16();
				}
			}
			sequenceHash = reader.ReadInt32();
            fractionMin = reader.ReadInt16();
            fractionMax = reader.ReadInt16();
		}
		
		/// <summary>
		/// modState stays null until SetPeptide runs or a non-null state is read; calling this
		/// before then throws NullReferenceException.
		/// </summary>
		internal PeptideModificationCounts GetTrueModificationCounts() {
			return modState.ProjectToCounts();
		}
		
		internal PeptideModificationState GetTrueModifications() {
			return modState;
		}
		
		/// <summary>
		/// Each list is written as a count followed by its elements, and each nullable field is
		/// written as a boolean "is null" flag followed by its content only when present.
		/// </summary>
		internal void Write(BinaryWriter writer) {
			writer.Write(fileIndex.Count);
			foreach (int fi in fileIndex) {
				writer.Write((UInt16)fi);
            }
			writer.Write((Int32) invalidFileIndex.Length);
			foreach (UInt16 i in invalidFileIndex) {
				writer.Write(i);
			}
			writer.Write(multipletId.Count);
			foreach (int id in multipletId) {
				writer.Write(id);
			}
			writer.Write(AvMass);
			writer.Write(MassErr);
			writer.Write(AvTime);
			bool isNull = Sequence == null;
			writer.Write(isNull);
			if (!isNull) {
				writer.Write(Sequence);
			}
			writer.Write(Pep);
			writer.Write(Intensity);
			isNull = modState == null;
			writer.Write(isNull);
			if (!isNull) {
				modState.Write(writer);
			}
			isNull = modProbabilities == null;
			writer.Write(isNull);
			if (!isNull) {
				// The keys are written with their count so the reader can rebuild the dictionary
				// entry by entry.
				UInt16[] a = modProbabilities.GetKeys();
				writer.Write(a.Length);
				foreach(UInt16 i in a) {
					writer.Write(i);
					float[] b = modProbabilities[i];
					writer.Write(b.Length);
					foreach (float f in b) {
						float f2 = (float) f;
						writer.Write(f2);
					}
				}
			}
			writer.Write(Score);
			writer.Write(DeltaScore);
			writer.Write(charge);
			isNull = fixedMods == null;
			writer.Write(isNull);
			if (!isNull) {
				writer.Write(fixedMods.Length);
				foreach(UInt16 i in fixedMods) {
					writer.Write(i);
				}
			}
			writer.Write(sequenceHash);
            writer.Write(fractionMin);
            writer.Write(fractionMax);
		}
		
		/// <summary>
		/// Number of merged observations, that is, the length of the parallel fileIndex and
		/// multipletId lists.
		/// </summary>
		internal int Count {
			get {
				return fileIndex.Count;
			}
		}

	    internal Dictionary<ushort, float[]> ModProbabilities {
		    get {
			    return modProbabilities;
		    }
	    }

        /// <summary>
        /// pep[0] is the candidate taken as the identification, so pep must hold at least one
        /// element. The score is computed with this list's charge, AvMass and fixedMods, and its
        /// probability output goes straight into modProbabilities.
        /// </summary>
        internal void SetPeptide(SearchEnginePeptide[] pep, float intens, double ms2Tol, string ms2TolUnit, int topx,
            double topxWindow, string[] fixedModifications, double[] specMasses, float[] specIntensities, int[] specLabelState,
            int[] specWeights, string[] specAacounts, float[] specCorrelation, FragmentationType fragType, bool higherCharges,
            double rt, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia,
            bool dependentLosses, Enzyme[] enzymes, EnzymeMode enzymeMode) {
            AvTime = rt;
            Sequence = pep[0].Sequence;
            Intensity = intens;
            modState = pep[0].Modifications.GetTrueModifications();
            Pep = pep[0].Pep;
            Score = (float)CalcAndromedaScore(pep[0], ms2Tol, ms2TolUnit, topx, topxWindow, fixedModifications, specMasses, specIntensities,
                specLabelState, specWeights, specAacounts, specCorrelation,
                charge, out modProbabilities, fragType, higherCharges, allIonFrag, lmodShifts, includeWater,
                includeAmmonia, dependentLosses, AvMass, enzymes, enzymeMode, fixedMods);
            // The delta score rescores lower-ranked candidates with the same spectrum settings, so
            // both scores are on the same scale.
            DeltaScore = CalcDeltaScore(pep, pep[0].Sequence, Score, ms2Tol, ms2TolUnit, topx, topxWindow, fixedModifications, specMasses, specIntensities,
                specLabelState, specWeights, specAacounts, specCorrelation, charge, fragType, higherCharges, allIonFrag,
                lmodShifts, includeWater, includeAmmonia, dependentLosses, AvMass, enzymes, enzymeMode, fixedMods);
            // An empty probability map is stored as null, so Write emits only the null flag and
            // readers see no map.
            if(modProbabilities != null && modProbabilities.Count == 0) {
                modProbabilities = null;
            }
        }
		
		/// <summary>
		/// Scans candidates from index 1 and scores only the first one whose sequence differs from
		/// the top sequence. Candidates with the same sequence, such as other modification
		/// placements, are skipped. For example, a score of 50 with a first differing candidate
		/// scoring 38 gives 12.
		/// </summary>
		private static float CalcDeltaScore(IList<SearchEnginePeptide> pep, string sequence, float score,
            double ms2Tol, string ms2TolUnit, int topx, double topxWindow, string[] fixedModificatis, double[] specMasses,
            float[] specIntensities, int[] specLabelState, int[] specWeights, string[] specAacounts, float[] specCorrelation,
            int charge, FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts,
            bool includeWater, bool includeAmmonia, bool dependentLosses, double mass, Enzyme[] enzymes, EnzymeMode enzymeMode,
            ushort[] fixedMods) {
            for (int i = 1; i < pep.Count; i++) {
                if(!pep[i].Sequence.Equals(sequence)) {
                    Dictionary<UInt16, float[]> probabilities;
                    float score2 = (float) CalcAndromedaScore(pep[i], ms2Tol, ms2TolUnit, topx, topxWindow, fixedModificatis, specMasses, specIntensities, specLabelState, specWeights, specAacounts, specCorrelation, charge,
                        out probabilities, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses,
                        mass, enzymes, enzymeMode, fixedMods);
                    return score - score2;
                }
            }
            return score;
		}
		
		/// <summary>
		/// Builds the fixed modification set from the configured names plus the label modifications
		/// from fixedMods found in the sequence. It then derives conflicting residue masses and
		/// terminal modifications, and expands the peptide's variable modifications into parallel
		/// title and count arrays before calling the shared Andromeda scorer.
		/// </summary>
		internal static double CalcAndromedaScore(SearchEnginePeptide pep, double ms2Tol, string ms2TolUnit, int topx,
            double topxWindow, string[] fixedModificatis, double[] specMasses, float[] specIntensities,
            int[] specLabelState, int[] specWeights, string[] specAacounts, float[] specCorrelation, int charge,
            out Dictionary<UInt16, float[]> modProb, FragmentationType fragType, bool higherCharges, bool allIonFrag,
            Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, double mass,
            Enzyme[] enzymes, EnzymeMode enzymeMode, ushort[] fixedMods) {
            //get the fixed mod names, adding the silac mods from fixedMods and adding the conflicting mods in addition to fixed mods
            List<string> fm = new List<string>();
            foreach (string fixMod in fixedModificatis) {
                fm.Add(fixMod);
            }
            PeptideModificationState cmod = pep.Modifications.GetLabelModifications(fixedMods, pep.Sequence);
            foreach (ushort type in cmod.ProjectToCounts().ModificationTypes) {
                fm.Add(Tables.ModificationList[type].Title);
            }
            Dictionary<char, double> cmods = Modification.GetConflictingModMasses(fm.ToArray());
            char[] cmodChars = cmods.GetKeys();
            // The residue characters are sorted first, and the masses are filled in that same
            // order, so cmodChars and cmodMasses stay parallel.
            Array.Sort(cmodChars);
            double[] cmodMasses = new double[cmodChars.Length];
            for(int i = 0; i < cmodMasses.Length; i++) {
                cmodMasses[i] = cmods[cmodChars[i]];
            }
            // Terminal modifications are taken from the full fixed set, including the added label
            // modifications.
            Modification[] fixedQ = Tables.ToModifications(fm.ToArray());
            Modification nterm;
            Modification cterm;
            Modification.GetTerminalModifications(fixedQ, out nterm, out cterm);
            PeptideModificationCounts modCounts = pep.Modifications.GetTrueModifications().ProjectToCounts();
            ushort[] tps = modCounts.ModificationTypes;
            string[] modificationTitles = new string[tps.Length];
            int[] modificationCounts = new int[tps.Length];
            // modificationTitles[i] and modificationCounts[i] describe the same modification type
            // tps[i].
            for(int i = 0; i < tps.Length; i++) {
                modificationTitles[i] = Tables.ModificationList[tps[i]].Title;
                modificationCounts[i] = modCounts.GetModificationCount(tps[i]);
            }
            Modification[] variableM = Tables.ToModifications(modificationTitles);
            bool isTryptic = false;
            bool flag;
            PeptideModificationState mods;
            int count;
            float value;
            PeakAnnotation[] annotations;
            float[] floats1;
            float[] floats2;
            double[] doubles;
            float[] floats3;
            Dictionary<UInt16, float[]> modScores;
            int count2;
            float value1;
            float value2;
			//get ncleave from sequence 
            int nleavet = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, pep.Sequence, ref isTryptic);
            // Of the scorer's many outputs, only the score and modProb leave this method; the rest
            // are discarded.
            double score = AndromedaScore.CalcAndromedaScore(ms2Tol, ms2TolUnit, topx, topxWindow, pep.Sequence, fixedQ, variableM, modificationCounts, specMasses, specIntensities, specWeights, specLabelState, specAacounts, null,
                specCorrelation, charge, out flag, out mods, out count, out value, out annotations, out floats1, out floats2, out doubles,
                out floats3, out modProb, out modScores, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses,
                lmodShifts, allIonFrag, mass, nleavet, isTryptic, out count2, false, null, out value1, out value2,
                cmodMasses, cmodChars, nterm, cterm);
            return score;
        }

	    internal byte Charge {
		    get {
			    return charge;
		    }
	    }

	    /// <summary>
	    /// Label modification types passed to scoring as extra fixed modifications; null until a
	    /// caller sets them.
	    /// </summary>
	    internal ushort[] FixedMods {
		    get {
			    return fixedMods;
		    }
		    set {
			    fixedMods = value;
		    }
        }

	    /// <summary>
	    /// Returns false without changing anything when both hashes are nonzero and differ; a zero
	    /// hash on either side counts as unknown and merges.
	    /// </summary>
	    internal bool Add(double mass, double err, double time, int fileIndex1, int labelIndex, int sequenceHash1, short fraction, bool hasFractions) {
            if(sequenceHash != 0) {
                if(sequenceHash1 != 0 && sequenceHash != sequenceHash1) {
                    return false;
                }
            } else {
                sequenceHash = sequenceHash1;
            }
		    // mass accuracy weighted average
		    double massNew = (MassErr * MassErr * mass + err * err * AvMass) / (MassErr * MassErr + err * err);
		    // mass accuracy of weighted average
		    double errNew = MassErr * err / Math.Sqrt(MassErr * MassErr + err * err);
		    // average retention time
		    int nold = fileIndex.Count;
		    // Running mean over entries; with 2 entries averaging 30 and a new time of 33, the
		    // result is (2*30+33)/3 = 31.
		    double timeNew = (nold * AvTime + time) / (nold + 1);
		    AvTime = timeNew;
		    AvMass = massNew;
		    MassErr = errNew;
		    fileIndex.Add((UInt16) fileIndex1);
		    multipletId.Add(labelIndex);

            // Without fraction data the bounds are left as they are; the first fractioned
            // observation replaces the unset marker in both bounds, and later ones widen the
            // range.
            if (hasFractions) {
                if(fractionMin == short.MaxValue) {
                    fractionMin = fraction;
                    fractionMax = fraction;
                } else {
                    if(fraction < fractionMin) {
                        fractionMin = fraction;
                    }
                    if(fraction > fractionMax) {
                        fractionMax = fraction;
                    }
                }
            }
            return true;
        }

	    internal int GetFileIndex(int j) {
		    return (int) fileIndex[j];
        }

	    internal int GetMultipletIndex(int j) {
		    return multipletId[j];
        }

	    /// <summary>
	    /// Returns the position in fileIndex, not the file index itself, or -1 when absent; it
	    /// relies on fileIndex being sorted ascending.
	    /// </summary>
	    internal int GetIndexFromFileIndex(int fileInd) {
		    int ind = fileIndex.BinarySearch((UInt16) fileInd);
		    if (ind >= 0) {
			    return ind;
		    } else {
			    return -1;
		    }
        }

	    internal bool ContainsFileIndex(int fileInd) {
		    return fileIndex.BinarySearch((UInt16) fileInd) >= 0;
        }

	    /// <summary>
	    /// Binary search over the array that SetInvalids sorted.
	    /// </summary>
	    internal bool ContainsForbiddenIndex(int fileInd) {
		    return Array.BinarySearch(invalidFileIndex, (UInt16) fileInd) >= 0;
	    }

		/// <summary>
		/// Helper method to extract a sublist of peptides
		/// </summary>
		/// <param name="indices">Indexes of subset</param>
	    internal void Extract(int[] indices) {
            // Applying the same positions to both lists keeps them parallel; invalidFileIndex is
            // left unchanged.
            fileIndex = fileIndex.SubList(indices);
            multipletId = multipletId.SubList(indices);
	    }

		/// <summary>
		/// Helper method to set all invalid raw file indices
		/// </summary>
		/// <param name="indices">The indices of invalid raw files</param>
	    internal void SetInvalids(int[] indices) {
		    // indices are positions into fileIndex; the file indices stored at those positions
		    // become the forbidden set.
		    invalidFileIndex = fileIndex.SubArray(indices);
		    Array.Sort(invalidFileIndex);
	    }

        /// <summary>
        /// Releases the collections; after this, Count and the file-index lookups fail because
        /// fileIndex is null.
        /// </summary>
        public void Dispose() {
            fileIndex.Clear();
            fileIndex = null;
            multipletId.Clear();
            multipletId = null;
            fixedMods = null;
            modState = null;
            Sequence = null;
            if(modProbabilities != null) {
                modProbabilities.Clear();
                modProbabilities = null;
            }
            invalidFileIndex = null;
        }

        /// <summary>
		/// Does the multiple list object match the given slice or does the multless
		/// list object have no slices anyway.
		/// </summary>
        /// <param name="slice">Slice number.</param>
	    internal bool MatchesSlice(short slice) {
		    // A negative slice means slicing is not in use and matches everything.
		    if (slice < 0) {
			    return true;
		    }
            // The stored fraction range is widened by one on each side, so fractions 3 to 5 accept
            // slices 2 to 6.
            return (slice != short.MaxValue && slice >= fractionMin - 1 && slice <= fractionMax + 1);
	    }

        /// <summary>
        /// Same as MatchesSlice but with the exact range and no widening; a negative slice is not
        /// accepted unconditionally here.
        /// </summary>
        internal bool MatchesSliceClose(short slice) {
            return (slice != short.MaxValue && slice >= fractionMin && slice <= fractionMax);
        }
    }
}
