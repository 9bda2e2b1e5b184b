/*
 * Keeps one row per match between an experimental feature, identified by its mod scan number, and
 * a database peptide, as parallel arrays indexed by row, plus three dictionaries keyed by mod scan
 * number that record detected elongations, shortenings and their length change. The arrays load
 * lazily from one binary file: several methods call Read when an array is still null, and Write
 * emits every field in the exact order Read consumes. CheckPeptideLengthChange fills the
 * dictionaries, IsPeptide and GetPeptideLength read them, CalcPep derives PEPs from them, and
 * FilterPep then drops rows above a threshold.
 */
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.ProteinTasks;
using MsLib.Mol;
using MsLib.Search;
using Utils.Num;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MaxQuant2.Data;
using MsLib.Data;

namespace MaxQuant2.Dependent
{
    /// <summary>
    /// Data structure for identifications based on matches in relative retention time groups. Stored on disk in a single binary file.
    /// </summary>
    public class DependentIdentifications
    {
        /// <summary>
        /// Location of the binary file that Read loads and Write replaces; Dispose sets it to null,
        /// after which File.Exists(null) is false and Read loads nothing.
        /// </summary>
        private string path;
        /// <summary>
        /// The per-row arrays below all share one length, the row count; a null decoy array is the
        /// marker that the data has not been loaded yet.
        /// </summary>
        private bool[] decoy;
        private double[] score;
        /// <summary>
        /// Posterior error probability per row, zero until CalcPep fills it or Read restores it.
        /// </summary>
        private double[] pep;
        /// <summary>
        /// Score per residue position of the row's peptide; position holds the index that
        /// GetPositions treats as the maximum of this profile.
        /// </summary>
        private double[][] profile;
        private int[] position;
        private double[] deltaMass;
        private double[] deltaTime;
        private SearchEnginePeptide[] peptide;
        private int[] baseScanNumber;
        private int[] modScanNumber;
        /// <summary>
        /// Searched with Array.BinarySearch in GetRowBySilIsoIndex, so it must be in ascending
        /// order; equal neighbouring values form one group of rows.
        /// </summary>
        private int[] index;
        /// <summary>
        /// Label state of the row; CheckPeptideLengthChange adds label-specific fixed modifications
        /// only for the values 0, 1 and 2.
        /// </summary>
        private int[] labelIndex;
        private int[] clusterIndex;
        private double[] clusterMean;
        private double[] clusterErr;
        /// <summary>
        /// Forward and reverse counts are summed by GetTotalClusterSize, and that sum feeds the
        /// modification PEP in CalcPep.
        /// </summary>
        private int[] clusterForwardCount;
        private int[] clusterReverseCount;
        private string[] clusterModName; // when there is no mass difference this potentially contains a PTM as explanation

        /// <summary>
        /// Keyed by mod scan number, not by row, so every row that shares a scan number shares an
        /// entry, and FilterPep leaves these dictionaries untouched; each value is the extended
        /// sequence with a dot marking the boundary.
        /// </summary>
        private Dictionary<int, string> elongations;
        /// <summary>
        /// Keyed by mod scan number; each value is the kept part of the peptide, with a dot
        /// separating it from the neighbouring removed residue.
        /// </summary>
        private Dictionary<int, string> shortenings;
        /// <summary>
        /// Residue count added (positive) or removed (negative) for each mod scan number that has
        /// an entry in elongations or shortenings.
        /// </summary>
        private Dictionary<int, int> deltaLength;

        /// <summary>
        /// Fake constructor for not existing instance.
        /// </summary>
        /// <param name="path"></param>
        public DependentIdentifications(string path)
        {
            // Only the path is set, so the data stays null and is loaded from the file on first
            // use; if the file does not exist, Count returns 0 and Write writes nothing.
            this.path = path;
        }

        /// <summary>
        /// Constructor for reconstructing objects from arrays of properties.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="decoy"></param>
        /// <param name="score"></param>
        /// <param name="profile"></param>
        /// <param name="position"></param>
        /// <param name="deltaMass"></param>
        /// <param name="deltaTime"></param>
        /// <param name="peptide"></param>
        /// <param name="baseScanNumber"></param>
        /// <param name="modScanNumber"></param>
        /// <param name="index"></param>
        /// <param name="labelIndex"></param>
        public DependentIdentifications(string path, bool[] decoy, double[] score, double[][] profile, int[] position, double[] deltaMass, double[] deltaTime, 
            SearchEnginePeptide[] peptide, int[] baseScanNumber, int[] modScanNumber, int[] index, int[] labelIndex)
        {
            this.path = path;
            this.decoy = decoy;
            this.score = score;
            this.profile = profile;
            this.position = position;
            this.deltaMass = deltaMass;
            this.deltaTime = deltaTime;
            this.peptide = peptide;
            this.baseScanNumber = baseScanNumber;
            this.modScanNumber = modScanNumber;
            this.index = index;
            this.labelIndex = labelIndex;
            // The PEPs and all cluster arrays start at zero with one slot per row; score.Length
            // defines the row count, so every array passed in must have that length.
            this.pep = new double[score.Length];
            this.clusterIndex = new int[score.Length];
            this.clusterMean = new double[score.Length];
            this.clusterErr = new double[score.Length];
            this.clusterForwardCount = new int[score.Length];
            this.clusterReverseCount = new int[score.Length];
            this.clusterModName = new string[score.Length];
            // Empty names instead of null keep Write working, since BinaryWriter.Write(string)
            // throws on null.
            for (int i = 0; i < score.Length; i++)
                clusterModName[i] = "";
            // The dictionaries start empty; CheckPeptideLengthChange fills them later.
            this.elongations = new Dictionary<int, string>();
            this.shortenings = new Dictionary<int, string>();
            this.deltaLength = new Dictionary<int, int>();
        }

        /// <summary>
        /// Number of rows, i.e. number of scans (most likely) 
        /// </summary>
        public int Count
        {
            get
            {
                // Loads lazily on first access; the second check catches a missing file, which
                // leaves every array null.
                if (decoy == null)
                    Read();
                if (decoy == null)
                    return 0;
                return decoy.Length;
            }
        }

        /// <summary>
        /// Write object to disk.
        /// </summary>
        public void Write()
        {
            // The data is loaded before the old file is deleted; reversing these steps would
            // delete the only copy of data that was never read.
            if (decoy == null)
                Read();
            if (File.Exists(path))
                File.Delete(path);
            if (decoy == null)
                return;
            // Each row is written field by field in the order Read expects; the profile's length
            // goes first because its rows vary in length.
            var bw = FileUtils.GetBinaryWriter(path);
            int count = decoy.Length;
            bw.Write(count);
            for (int i = 0; i < count; i++)
            {
                bw.Write(decoy[i]);
                bw.Write(score[i]);
                bw.Write(pep[i]);
                bw.Write(profile[i].Length);
                for (int j = 0; j < profile[i].Length; j++)
                    bw.Write(profile[i][j]);
                bw.Write(position[i]);
                bw.Write(deltaMass[i]);
                bw.Write(deltaTime[i]);
                peptide[i].Write(bw);
                bw.Write(baseScanNumber[i]);
                bw.Write(modScanNumber[i]);
                bw.Write(index[i]);
                bw.Write(labelIndex[i]);
                bw.Write(clusterIndex[i]);
                bw.Write(clusterMean[i]);
                bw.Write(clusterErr[i]);
                bw.Write(clusterForwardCount[i]);
                bw.Write(clusterReverseCount[i]);
                // Never null here, since both constructors and SetClusterInfo store an empty
                // string in place of null.
                bw.Write(clusterModName[i]);
            }
            // Each dictionary is written as its count followed by key and value pairs, the layout
            // that the end of Read parses.
            bw.Write(elongations.Count);
            foreach (var item in elongations)
            {
                bw.Write(item.Key);
                bw.Write(item.Value);
            }
            bw.Write(shortenings.Count);
            foreach (var item in shortenings)
            {
                bw.Write(item.Key);
                bw.Write(item.Value);
            }
            bw.Write(deltaLength.Count);
            foreach (var item in deltaLength)
            {
                bw.Write(item.Key);
                bw.Write(item.Value);
            }
            bw.Close();
        }

        /// <summary>
        /// Read object from disk if data has not already been read.
        /// </summary>
        public void Read()
        {
            // Read does not check whether data is already loaded; callers guard with their own
            // null checks, and calling it again replaces every array, discarding unsaved changes.
            if (!File.Exists(path))
                return;
            var br = FileUtils.GetBinaryReader(path);
            int count = br.ReadInt32();
            decoy = new bool[count];
            score = new double[count];
            pep = new double[count];
            profile = new double[count][];
            position = new int[count];
            deltaMass = new double[count];
            deltaTime = new double[count];
            peptide = new SearchEnginePeptide[count];
            baseScanNumber = new int[count];
            modScanNumber = new int[count];
            index = new int[count];
            labelIndex = new int[count];
            clusterIndex = new int[count];
            clusterMean = new double[count];
            clusterErr = new double[count];
            clusterForwardCount = new int[count];
            clusterReverseCount = new int[count];
            clusterModName = new string[count];
            // Parses rows in the exact order Write emits them; any change to the field order must
            // be made in both methods.
            for (int i = 0; i < count; i++)
            {
                decoy[i] = br.ReadBoolean();
                score[i] = br.ReadDouble();
                pep[i] = br.ReadDouble();
                int len = br.ReadInt32();
                profile[i] = new double[len];
                for (int j = 0; j < len; j++)
                    profile[i][j] = br.ReadDouble();
                position[i] = br.ReadInt32();
                deltaMass[i] = br.ReadDouble();
                deltaTime[i] = br.ReadDouble();
                // The peptide reads its own block from the stream, matching peptide[i].Write(bw)
                // in Write.
                peptide[i] = new SearchEnginePeptide(br);
                baseScanNumber[i] = br.ReadInt32();
                modScanNumber[i] = br.ReadInt32();
                index[i] = br.ReadInt32();
                labelIndex[i] = br.ReadInt32();
                clusterIndex[i] = br.ReadInt32();
                clusterMean[i] = br.ReadDouble();
                clusterErr[i] = br.ReadDouble();
                clusterForwardCount[i] = br.ReadInt32();
                clusterReverseCount[i] = br.ReadInt32();
                clusterModName[i] = br.ReadString();
            }
            count = br.ReadInt32();
            elongations = new Dictionary<int, string>();
            for (int i = 0; i < count; i++)
            {
                int f = br.ReadInt32();
                string s = br.ReadString();
                // Dictionary.Add throws if the file holds a duplicate key, which Write never
                // produces since it writes dictionary entries.
                elongations.Add(f, s);
            }
            count = br.ReadInt32();
            shortenings = new Dictionary<int, string>();
            for (int i = 0; i < count; i++)
            {
                int f = br.ReadInt32();
                string s = br.ReadString();
                shortenings.Add(f, s);
            }
            count = br.ReadInt32();
            deltaLength = new Dictionary<int, int>();
            for (int i = 0; i < count; i++)
            {
                int f = br.ReadInt32();
                int s = br.ReadInt32();
                deltaLength.Add(f, s);
            }
            br.Close();
        }

        /// <summary>
        /// Calculates PEPs from Bayesian inversions.
        /// </summary>
        /// <param name="biPeptide"></param>
        /// <param name="biMod"></param>
        public void CalcPep(BayesianInversion2D biPeptide, BayesianInversion2D biMod)
        {
            // The PEP model depends on the row type, so CheckPeptideLengthChange and the cluster
            // setters must run first.
            if (decoy == null)
                Read();
            for (int i = 0; i < decoy.Length; i++)
            {
                // Rows with a recorded elongation or shortening use the peptide model on score and
                // log peptide length; for example a "K.APEPTIDE" entry gives length 8 and log 8 ≈
                // 2.08. Every other row uses the modification model on score and log of forward
                // plus reverse cluster size, and a missing model gives PEP 1.
                if (IsPeptide(i))
                    pep[i] = (biPeptide != null) ? biPeptide.GetValue(score[i], Math.Log(GetPeptideLength(i))) : 1;
                else
                    pep[i] = (biMod != null) ? biMod.GetValue(score[i], Math.Log(GetTotalClusterSize(i))) : 1;
            }
        }

        /// <summary>
        /// Dispose memory intensive data fields, discard all other data fields.
        /// </summary>
        public void Dispose()
        {
            // Entries are cleared before the arrays are dropped; afterwards Count returns 0
            // because the null path makes Read load nothing.
            if (peptide != null)
                for (int i = 0; i < peptide.Length; i++)
                    peptide[i] = null;
            if (profile != null)
                for (int i = 0; i < profile.Length; i++)
                    profile[i] = null;
            path = null;
            decoy = null;
            score = null;
            pep = null;
            profile = null;
            position = null;
            deltaMass = null;
            deltaTime = null;
            peptide = null;
            baseScanNumber = null;
            modScanNumber = null;
            index = null;
            labelIndex = null;
            clusterIndex = null;
            clusterMean = null;
            clusterErr = null;
            clusterForwardCount = null;
            clusterReverseCount = null;
            clusterModName = null;
            if (elongations != null)
            {
                elongations.Clear();
                elongations = null;
            }
            if (shortenings != null)
            {
                shortenings.Clear();
                shortenings = null;
            }
            if (deltaLength != null)
            {
                deltaLength.Clear();
                deltaLength = null;
            }
        }

        /// <summary>
        /// Lazily built cache for GetRowByScanNumber: the permutation of rows and the mod scan
        /// numbers taken in that order.
        /// </summary>
        private int[] modScanNumberOrder;
        private int[] sortedModScanNumber;

        /// <summary>
        /// Gets row number for a given scan number (uses binary search from scan number to element number).
        /// </summary>
        /// <param name="scanNumber"></param>
        /// <returns></returns>
        public int GetRowByScanNumber(int scanNumber)
        {
            // The cache is built on the first call and reused by every later call, for the rows as
            // they are at that moment.
            if (index == null)
                Read();
            if (modScanNumberOrder == null)
            {
                // sortedModScanNumber is modScanNumber reordered by modScanNumberOrder;
                // Array.BinarySearch needs it ascending, so both arrays line up position for
                // position.
                modScanNumberOrder = modScanNumber.Order();
                sortedModScanNumber = modScanNumber.SubArray(modScanNumberOrder);
            }
            // A miss gives a negative result and yields -1; if several rows share the scan number,
            // BinarySearch may land on any one of them.
            int ind = Array.BinarySearch(sortedModScanNumber, scanNumber);
            if (ind < 0)
                return -1;
            return modScanNumberOrder[ind];
        }

        /// <summary>
        /// Returns index of row number for a given label index.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int GetRowBySilIsoIndex(int ind)
        {
            // Returns -1 when no file exists or when no row carries the requested index.
            if (index == null)
                Read();
            if (index == null)
                return -1;
            // BinarySearch hits an arbitrary member of a run of equal values, so the run is
            // widened in both directions before choosing.
            int idx = Array.BinarySearch(index, ind);
            if (idx < 0)
                return -1;
            // jump back to start and forward to end of peptide/modification isotopelist and return with best PEP score
            int start = idx;
            for (int i = idx - 1; i >= 0; i--)
                if (index[i] == index[idx])
                    start = i;
                else
                    break;
            int end = idx;
            for (int i = idx + 1; i < index.Length; i++)
                if (index[i] == index[idx])
                    end = i;
                else
                    break;
            // Picks the lowest PEP in the run, and strict less-than keeps the first row on ties.
            // Example: index [3,5,5,5,8] and ind 5 give rows 1 to 3; with PEPs 0.2, 0.05, 0.05 the
            // result is row 2.
            var minpep = double.MaxValue;
            int minrow = -1;
            for (int i = start; i <= end; i++)
                if (pep[i] < minpep)
                {
                    minpep = pep[i];
                    minrow = i;
                }
            return minrow;
        }

        /// <summary>
        /// Returns peptide mass shift.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public double GetMassDifference(int ind)
        {
            return deltaMass[ind];
        }

        /// <summary>
        /// Returns time difference between experimental feature (silac isotopecluster) and database match.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public double GetTimeDifference(int ind)
        {
            return deltaTime[ind];
        }

        /// <summary>
        /// Returns raw score.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public double GetScore(int ind)
        {
            return score[ind];
        }

        /// <summary>
        /// Returns base sequence for an instance of peptide.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public string GetBaseSequence(int ind)
        {
            return peptide[ind].Sequence;
        }

        /// <summary>
        /// Returns position of highest scoring amino acid in profile.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int GetPosition(int ind)
        {
            return position[ind];
        }

        /// <summary>
        /// Returns all positions with same score as highest score w.r.t. doubling accuracy.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int[] GetPositions(int ind)
        {
            // Every position whose score is within 0.01 of the stored maximum counts, including
            // the stored position itself. Example: profile [1.0, 2.5, 2.495, 0.3] with position 1
            // gives threshold 2.49 and the result [1, 2].
            var profInd = this.profile[ind];
            double max = profInd[position[ind]];
            var posList = new List<int>();
            for (int i = 0; i < profInd.Length; i++)
                if (profInd[i] >= max - 0.01)
                    posList.Add(i);
            return posList.ToArray();
        }

        /// <summary>
        /// Returns decoy flag.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public bool GetDecoy(int ind)
        {
            return decoy[ind];
        }

        /// <summary>
        /// Get base scan number.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int GetBaseScanNumber(int ind)
        {
            return baseScanNumber[ind];
        }

        /// <summary>
        /// Returns scan number of experimental feature that matches a database instance.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int GetModScanNumber(int ind)
        {
            return modScanNumber[ind];
        }

        /// <summary>
        /// Returns PEP of database match.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public double GetPep(int ind)
        {
            return pep[ind];
        }

        /// <summary>
        /// Returns protein ids for a match.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="ind"></param>
        /// <param name="proteinSet"></param>
        /// <returns></returns>
        public string[] GetProteinIds(CombinedData data, int ind, ProteinSet proteinSet)
        {
            // The data argument is not used; ids come only from the peptide and the protein set.
            return peptide[ind].GetProteinIds(proteinSet);
        }
        
        /// <summary>
        /// Uses MaxQuants protein group concept (here no protein group data structure is needed, since this is done offline.) to find proper ratio of protein groups also for razor protein groups.
        /// </summary>
        /// <param name="combinedData"></param>
        /// <param name="ratio"></param>
        /// <param name="normalizedRatio"></param>
        /// <param name="ind1"></param>
        /// <param name="ind2"></param>
        /// <param name="ind"></param>
        /// <param name="proteinSet"></param>
        /// <param name="mqpar"></param>
        public void GetProteinRatio(CombinedData combinedData, out float ratio, out float normalizedRatio, 
            int ind1, int ind2, int ind, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            // Without a usable protein group both outputs are NaN, so callers can tell "no group"
            // apart from a real ratio.
            int protGroupId = GetRazorProteinGroupId(combinedData, ind, peptide[ind].Sequence, proteinSet);
            if (protGroupId < 0)
            {
                ratio = float.NaN;
                normalizedRatio = float.NaN;
                return;
            }

            var protGroup = combinedData.GetProteinGroupAt(protGroupId);
            // The peptide count and significance from GetRatio are discarded; only the raw and
            // normalized ratios are returned, narrowed to float.
            var map = protGroup.GetPeptideMap(combinedData.GetPeptides());

            double rat, normRat;
            int used;
            double signif;
            protGroup.GetRatio(ind1, ind2, combinedData, out rat, out normRat, out used, out signif, mqpar, map);
            ratio = (float) rat;
            normalizedRatio = (float) normRat;
        }

        private int GetRazorProteinGroupId(CombinedData data, int ind, string pepSequence, ProteinSet proteinSet)
        {
            // The group ids come from the row's protein ids; their order decides which group wins
            // when more than one qualifies.
            var pg = GetProteinIds(data, ind, proteinSet);
            var pgIds = data.GetProteinGroupIds(pg);
            // The first group that reports the sequence as its razor peptide wins. Failing that, a
            // single group is used on its own, and several non-razor groups give -1.
            foreach (var t in pgIds
                .Select(t => new {t, pg = data.GetProteinGroupAt(t)})
                .Where(a => a.pg.IsRazorPep(pepSequence, data)))
            {
                return t.t;
            }
            if (pgIds.Length == 1) 
                return pgIds[0];
            return -1;
        }

        /// <summary>
        /// Returns protein names for an instance.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="ind"></param>
        /// <param name="proteinSet"></param>
        /// <returns></returns>
        public string[] GetProteinNames(CombinedData data, int ind, ProteinSet proteinSet)
        {
            var protIds = GetProteinIds(data, ind, proteinSet);

            // Unknown ids, where Get returns null, are skipped, and the set removes names shared
            // by several proteins; the order of the result is not defined.
            var dict = new HashSet<string>();
            foreach (var annot in protIds.Select(protId => proteinSet.Get(protId)).Where(p => p != null).Select(p => new ProteinAnnotation(p.Accession, p.Description)))
                dict.Add(annot.ProteinName);
            return dict.ToArray();
        }

        /// <summary>
        /// Returns gene names of proteins named in GetProteinNames. 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="ind"></param>
        /// <param name="proteinSet"></param>
        /// <returns></returns>
        public string[] GetGeneNames(CombinedData data, int ind, ProteinSet proteinSet)
        {
            var protIds = GetProteinIds(data, ind, proteinSet);

            // Same filtering and deduplication as GetProteinNames, but the gene name is collected
            // from each annotation.
            var dict = new HashSet<string>();
            foreach (var annot in protIds.Select(protId => proteinSet.Get(protId)).Where(p => p != null).Select(p => new ProteinAnnotation(p.Accession, p.Description)))
                dict.Add(annot.GeneName);
            return dict.ToArray();
        }

        /// <summary>
        /// Returns the score profile over the positions of the peptide.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public double[] GetProfile(int ind)
        {
            return profile[ind];
        }

        /// <summary>
        /// Removes all instances that are above a PEP threshold.
        /// </summary>
        /// <param name="threshold"></param>
        public void FilterPep(double threshold)
        {
            if (decoy == null)
                Read();
            // Keeps rows with PEP at or below the threshold, so a NaN PEP is dropped. Example:
            // threshold 0.01 and PEPs [0.005, 0.02, 0.01] keep rows 0 and 2.
            var selectedList = new List<int>();
            for (int i = 0; i < decoy.Length; i++)
                if (pep[i] <= threshold)
                    selectedList.Add(i);
            var selected = selectedList.ToArray();
            // Every per-row array must be cut with the same selection to stay aligned; a new array
            // added to the row data must be added here too.
            decoy = decoy.SubArray(selected);
            score = score.SubArray(selected);
            pep = pep.SubArray(selected);
            profile = profile.SubArray(selected);
            position = position.SubArray(selected);
            deltaMass = deltaMass.SubArray(selected);
            deltaTime = deltaTime.SubArray(selected);
            peptide = peptide.SubArray(selected);
            baseScanNumber = baseScanNumber.SubArray(selected);
            modScanNumber = modScanNumber.SubArray(selected);
            index = index.SubArray(selected);
            labelIndex = labelIndex.SubArray(selected);
            clusterIndex = clusterIndex.SubArray(selected);
            clusterMean = clusterMean.SubArray(selected);
            clusterErr = clusterErr.SubArray(selected);
            clusterForwardCount = clusterForwardCount.SubArray(selected);
            clusterReverseCount = clusterReverseCount.SubArray(selected);
            clusterModName = clusterModName.SubArray(selected);
        }

        /// <summary>
        /// Added cluster information to the data.
        /// </summary>
        /// <param name="ind"></param>
        /// <param name="clusterInd"></param>
        /// <param name="mean"></param>
        /// <param name="err"></param>
        /// <param name="forwardCount"></param>
        /// <param name="reverseCount"></param>
        /// <param name="modName"></param>
        public void SetClusterInfo(int ind, int clusterInd, double mean, double err, int forwardCount, int reverseCount, string modName)
        {
            // A null modName is stored as an empty string so that Write can serialize it.
            if (clusterIndex == null) Read();
            clusterIndex[ind] = clusterInd;
            clusterMean[ind] = mean;
            clusterErr[ind] = err;
            clusterForwardCount[ind] = forwardCount;
            clusterReverseCount[ind] = reverseCount;
            clusterModName[ind] = modName ?? "";
        }

        /// <summary>
        /// Returns index of group in result of grouping by outliers of mass difference.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int GetClusterIndex(int ind)
        {
            return clusterIndex[ind];
        }

        /// <summary>
        /// Return total group size (forward + reverse)
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int GetTotalClusterSize(int ind)
        {
            // Used in CalcPep as the size argument to the modification model.
            return clusterForwardCount[ind] + clusterReverseCount[ind];
        }

        /// <summary>
        /// Returns forward group size.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int GetForwardClusterSize(int ind)
        {
            return clusterForwardCount[ind];
        }

        /// <summary>
        /// Returns reverse group size.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int GetReverseClusterSize(int ind)
        {
            return clusterReverseCount[ind];
        }

        /// <summary>
        /// Gets the string for modfied sequence.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public string GetModName(int ind)
        {
            int scanNumber = modScanNumber[ind];
            // Shortenings are checked before elongations, and both get the "Peptide:" prefix; rows
            // with neither fall back to the cluster's modification name, which may be empty.
            if (shortenings.ContainsKey(scanNumber))
                return "Peptide:" + shortenings[scanNumber];
            if (elongations.ContainsKey(scanNumber))
                return "Peptide:" + elongations[scanNumber];
            return clusterModName[ind];
        }

        /// <summary>
        /// Returns peptide elongation or shortening.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int GetPepLengthDifference(int ind)
        {
            int scanNumber = modScanNumber[ind];
            // Zero means no length change was recorded; shortenings give negative values and
            // elongations positive ones.
            return deltaLength.ContainsKey(scanNumber) ? deltaLength[scanNumber] : 0;
        }

        /// <summary>
        /// Returns mean of mass difference for a modification group.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public double GetClusterMass(int ind)
        {
            return clusterMean[ind];
        }

        /// <summary>
        /// Returns standard error of mass difference for a modification group.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public double GetClusterMassError(int ind)
        {
            return clusterErr[ind];
        }
        /// <summary>
        /// Heuristic identification of N-terminal and C-terminal elongation or shortening of the peptide.
        /// </summary>
        /// <param name="j"></param>
        /// <param name="param"></param>
        /// <param name="massTol"></param>
        /// <param name="proteinSet"></param>
        /// <param name="mqpar"></param>
        public void CheckPeptideLengthChange(int j, GroupParams param, double massTol, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            // Fixed modifications combine the global list with those of the row's label state; a
            // label index other than 0, 1 or 2 gets only the global ones.
            if (deltaMass == null)
                Read();

            var fmods = Tables.ToModifications(mqpar.fixedModifications);
            switch (labelIndex[j])
            {
                case 0:
                    fmods = ArrayUtils.Concat(fmods, param.GetModificationsByLabels(0));
                    break;
                case 1:
                    fmods = ArrayUtils.Concat(fmods, param.GetModificationsByLabels(1));
                    break;
                case 2:
                    fmods = ArrayUtils.Concat(fmods, param.GetModificationsByLabels(2));
                    break;
            }
            // Maps each residue letter to its fixed modification; Dictionary.Add throws if two
            // fixed modifications name the same residue.
            var fmodDict = new Dictionary<char, Modification>();
            foreach (var fmod in fmods)
                for (int i = 0; i < fmod.AaCount; i++)
                    fmodDict.Add(fmod.GetAaAt(i), fmod);

            // This local shadows the peptide field for the rest of the method.
            var peptide = this.peptide[j];
            var sequence = peptide.Sequence;
            var modifications = peptide.Modifications;
            // Label modifications are stripped from the variable state, so label-dependent masses
            // enter only through the label modifications added to fmodDict above.
            modifications = modifications.RemoveLabelModifications();
            var prof = profile[j];
            double n = 0, c = 0;
            // Sums the profile over the first and second halves to choose which end to test first;
            // for odd lengths the middle position is skipped. Example: length 5 puts indices 0 and
            // 1 into n and indices 3 and 4 into c, and length 4 splits into 0 and 1 against 2 and
            // 3.
            for (int i = 0; i < prof.Length; i++)
            {
                if (prof.Length % 2 == 0)
                {
                    if (i < prof.Length / 2)
                        n += prof[i];
                    else
                        c += prof[i];
                }
                else
                {
                    if (i < prof.Length / 2)
                        n += prof[i];
                    else if (i > prof.Length / 2)
                        c += prof[i];
                }
            }
            // Ties favour the C-terminus. A positive mass shift is tested as added residues; zero
            // or negative is tested as removed residues.
            bool nterm = n > c;
            if (deltaMass[j] > 0)
                CheckPeptideElongation(j, sequence, fmodDict, modifications, nterm, massTol, peptide.GetProteinIds(proteinSet), proteinSet);
            else
                CheckPeptideShortening(j, sequence, fmodDict, modifications, nterm, massTol);
        }

        private void CheckPeptideShortening(int ind, string sequence, IDictionary<char, Modification> fmods, PeptideModificationState varMods, bool nterm, double massTol)
        {
            bool found;
            // The preferred end is tried first and the other end only if it yields no match.
            if (nterm)
            {
                found = CheckPeptideShorteningNterm(ind, sequence, fmods, varMods, massTol);
                if (!found)
                    CheckPeptideShorteningCterm(ind, sequence, fmods, varMods, massTol);
            }
            else
            {
                found = CheckPeptideShorteningCterm(ind, sequence, fmods, varMods, massTol);
                if (!found)
                    CheckPeptideShorteningNterm(ind, sequence, fmods, varMods, massTol);
            }
        }

        private bool CheckPeptideShorteningCterm(int ind, string sequence, IDictionary<char, Modification> fmods, PeptideModificationState varMods, double massTol)
        {
            // Removes residues from the C-terminal end, starting with any C-terminal modification
            // mass, until the removed mass matches the negative shift within massTol.
            double deltaMass = this.deltaMass[ind];
            double mass = 0;
            var mod = varMods.CTermModification;
            if (mod != ushort.MaxValue)
                mass += Tables.ModificationList[mod].DeltaMass;
            for (var i = sequence.Length - 1; i >= 0; i--)
            {
                mass += GetAaMass(sequence[i], fmods, varMods.GetModificationAt(i));
                if (Math.Abs(mass + deltaMass) <= massTol)
                {
                    // An existing entry for this scan is never replaced, and the loop goes on; the
                    // removed mass only grows while residue masses are positive, so it stops at
                    // the 0.1 cutoff or the sequence end.
                    if (!shortenings.ContainsKey(modScanNumber[ind]))
                    {
                        // Stores the kept prefix, a dot, and the first removed residue. Example:
                        // "PEPTIDEK" matching at i = 6 gives "PEPTID.E" and length change -2.
                        shortenings.Add(modScanNumber[ind], sequence.Substring(0, i) + "." + sequence[i]);
                        deltaLength.Add(modScanNumber[ind], -sequence.Length + i);
                        return true;
                    }
                }
                // Gives up once the removed mass overshoots the shift by more than 0.1.
                if (mass > -deltaMass + 0.1)
                    return false;
            }
            return false;
        }

        private bool CheckPeptideShorteningNterm(int ind, string sequence, IDictionary<char, Modification> fmods, PeptideModificationState varMods, double massTol)
        {
            // Mirror of the C-terminal search, removing residues from the start, with the
            // N-terminal modification mass counted first.
            double deltaMass = this.deltaMass[ind];
            double mass = 0;
            var mod = varMods.NTermModification;
            if (mod != ushort.MaxValue)
                mass += Tables.ModificationList[mod].DeltaMass;
            for (var i = 0; i < sequence.Length; i++)
            {
                mass += GetAaMass(sequence[i], fmods, varMods.GetModificationAt(i));
                if (Math.Abs(mass + deltaMass) <= massTol)
                {
                    if (!shortenings.ContainsKey(modScanNumber[ind]))
                    {
                        // Stores the last removed residue, a dot, and the kept suffix. Example:
                        // "PEPTIDEK" matching at i = 1 gives "E.PTIDEK" and length change -2.
                        shortenings.Add(modScanNumber[ind], sequence[i] + "." + sequence.Substring(i + 1));
                        deltaLength.Add(modScanNumber[ind], -i-1);
                        return true;
                    }
                }
                if (mass > -deltaMass + 0.1)
                    return false;
            }
            return false;
        }

        private static double GetAaMass(char aa, IDictionary<char, Modification> fmods, ushort varMod)
        {
            // Monoisotopic residue mass, plus the fixed modification on that letter, plus the
            // variable modification unless varMod is ushort.MaxValue, which means no modification.
            double mass = AminoAcid.AaMonoMasses[aa];
            if (fmods.ContainsKey(aa))
                mass += fmods[aa].DeltaMass;
            if (varMod != ushort.MaxValue)
                mass += Tables.ModificationList[varMod].DeltaMass;
            return mass;
        }

        private void CheckPeptideElongation(int ind, string sequence, IDictionary<char, Modification> fmods, PeptideModificationState varMods, bool nterm, double massTol, IEnumerable<string> proteinIds, ProteinSet proteinSet)
        {
            // Tries each target protein in turn, skipping decoys, and stops at the first protein
            // where an extension matches.
            foreach (var protId in proteinIds)
            {
                var protein = proteinSet.Get(protId);
                if (protein.Decoy)
                    continue;
                if (CheckPeptideElongation(ind, sequence, fmods, varMods, nterm, massTol, protein.Sequence))
                    break;
            }
        }

        private bool CheckPeptideElongation(int ind, string pepSequence, IDictionary<char, Modification> fmods, PeptideModificationState varMods, 
            bool nterm, double massTol, string protSequence)
        {
            // mass starts once and is not reset between occurrences, so a later occurrence
            // continues from the mass the previous one left.
            double deltaMass = this.deltaMass[ind];
            double mass = 0;
            // Each occurrence of the peptide in the protein is a possible starting point for the
            // extension.
            int[] indices = protSequence.AllIndicesOf(pepSequence);
            foreach (var idx in indices)
            {
                if (nterm)
                {
                    // The terminal modification mass is subtracted first, so the added residues
                    // must also account for it.
                    var mod = varMods.NTermModification;
                    if (mod != ushort.MaxValue)
                        mass -= Tables.ModificationList[mod].DeltaMass;
                    for (var i = idx - 1; i >= 0; i--)
                    {
                        char aa = protSequence[i];
                        // A letter outside the standard amino acids ends the whole search with
                        // false, not just this occurrence.
                        if (AminoAcid.SingleLetterAas.IndexOf(aa) < 0)
                            return false;
                        mass += GetAaMass(aa, fmods, ushort.MaxValue); // protein contains no mods
                        if (Math.Abs(mass - deltaMass) <= massTol)
                        {
                            // Stores the residue before the extension, if any, a dot, and the
                            // extended peptide. Example: protein "MKAPEPTIDE" with peptide
                            // "PEPTIDE" at 3 matching at i = 2 gives "K.APEPTIDE" and length
                            // change 1.
                            string str = "." + protSequence.Substring(i, idx - i + pepSequence.Length);
                            if (i-1 >= 0)
                                str = protSequence[i - 1] + str;
                            // A scan that already holds an elongation keeps it, so each scan gets
                            // only one.
                            if (!elongations.ContainsKey(modScanNumber[ind]))
                            {
                                elongations.Add(modScanNumber[ind], str);
                                deltaLength.Add(modScanNumber[ind], idx - i);
                            }
                            // Returns true even when the entry already existed, so the caller
                            // stops trying further proteins.
                            return true;
                        }
                        // Gives up once the added mass exceeds the shift by more than 0.1.
                        if (mass > deltaMass + 0.1)
                            return false;
                    }
                }
                else
                {
                    var mod = varMods.CTermModification;
                    if (mod != ushort.MaxValue)
                        mass -= Tables.ModificationList[mod].DeltaMass;
                    // Extends past the peptide's C-terminus, one protein residue at a time.
                    for (var i = idx + pepSequence.Length; i < protSequence.Length; i++)
                    {
                        char aa = protSequence[i];
                        if (AminoAcid.SingleLetterAas.IndexOf(aa) < 0)
                            return false;
                        mass += GetAaMass(aa, fmods, ushort.MaxValue); // protein contains no mods
                        if (Math.Abs(mass - deltaMass) <= massTol)
                        {
                            // Stores the extended peptide, a dot, and the next protein residue, if
                            // any. Example: protein "PEPTIDEKAR" with peptide at 0 matching at i =
                            // 7 gives "PEPTIDEK.A" and length change 1.
                            string str = protSequence.Substring(idx, i - idx + 1) + ".";
                            if (i + 1 < protSequence.Length)
                                str += protSequence[i + 1];
                            if (!elongations.ContainsKey(modScanNumber[ind]))
                            {
                                elongations.Add(modScanNumber[ind], str);
                                deltaLength.Add(modScanNumber[ind], i - idx - pepSequence.Length + 1);
                            }
                            return true;
                        }
                        if (mass > deltaMass + 0.1)
                            return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Predicate if a match is a peptide isotopecluster match.
        /// </summary>
        /// <param name="j"></param>
        /// <returns></returns>
        public bool IsPeptide(int j)
        {
            // A row counts as a peptide match exactly when a length change was recorded for its
            // mod scan number.
            int scanNumber = modScanNumber[j];
            return elongations.ContainsKey(scanNumber) || shortenings.ContainsKey(scanNumber);
        }

        /// <summary>
        /// Updates cluster information of a match.
        /// </summary>
        /// <param name="ind"></param>
        /// <param name="clusterInd"></param>
        /// <param name="m"></param>
        /// <param name="dm"></param>
        /// <param name="forwardCount"></param>
        /// <param name="decoyCount"></param>
        public void UpdateClusterInfo(int ind, int clusterInd, double m, double dm, int forwardCount, int decoyCount)
        {
            // Unlike SetClusterInfo, this does not load data lazily and leaves the modification
            // name unchanged.
            clusterIndex[ind] = clusterInd;
            clusterMean[ind] = m;
            clusterErr[ind] = dm;
            clusterForwardCount[ind] = forwardCount;
            clusterReverseCount[ind] = decoyCount;
        }

        /// <summary>
        /// Returns accurate peptide length for a match.
        /// </summary>
        /// <param name="j"></param>
        /// <returns></returns>
        public double GetPeptideLength(int j)
        {
            // Throws for rows without an elongation or shortening, so it is called only after
            // IsPeptide is true, as CalcPep does.
            int scanNumber = modScanNumber[j];
            string str;
            if (elongations.ContainsKey(scanNumber))
                str = elongations[scanNumber];
            else if (shortenings.ContainsKey(scanNumber))
                str = shortenings[scanNumber];
            else
            {
                throw new Exception("Item is not a peptide.");
            }
            // A dot at index 0 or 1 means the peptide follows the dot ("K.APEPTIDE" gives 8);
            // otherwise the peptide precedes it ("PEPTID.E" gives 6).
            int idx = str.IndexOf('.');
            str = idx < 2 ? str.Substring(idx + 1) : str.Substring(0, idx);
            return str.Length;
        }

        /// <summary>
        /// Returns peptide object.
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public SearchEnginePeptide GetPeptide(int ind)
        {
            return peptide[ind];
        }

        /// <summary>
        /// Returns label state (light etc.).
        /// </summary>
        /// <param name="ind"></param>
        /// <returns></returns>
        public int GetLabelIndex(int ind)
        {
            return labelIndex[ind];
        }

        /// <summary>
        /// Limits PEPs to a maximum of 1.
        /// </summary>
        public void LimitPep()
        {
            // Runs without a lazy load, so the data must already be in memory.
            for (int i = 0; i < pep.Length; i++)
                pep[i] = Math.Min(pep[i], 1.0);
        }
    }
}
