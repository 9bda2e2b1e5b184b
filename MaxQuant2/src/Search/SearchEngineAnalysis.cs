using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MsLib.Data;
using MsLib.Decoy;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;

namespace MaxQuant2.Search
{
    /// <summary>
    /// The database search of the peak list files: each file (.apl) is searched with the settings of
    /// its parameter file (.apar, as SearchEngineParams.Write gives it), and the best candidates of
    /// each spectrum are written to a result file (.res) beside it, in the form ResParser reads.
    /// </summary>
    public static class SearchEngineAnalysis
    {
        /// <summary>
        /// How many peptides and fragment mass lists the all-ion searches keep in their caches.
        /// </summary>
        public const int peptideCacheSize = 100000;
        public const int massListCacheSize = 100000;

        public static void EnsureFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// Makes the search folder, where the protein and peptide lists are kept, if it is missing.
        /// </summary>
        public static void CheckSearchFolder(string searchFolder)
        {
            EnsureFolder(searchFolder);
        }

        /// <summary>
        /// The parameter files of the folder and the peak list file of each, in name order.
        /// </summary>
        public static void GetAparAplFiles(string folder, out string[] aparFiles, out string[] aplFiles)
        {
            aparFiles = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.apar") : new string[0];
            Array.Sort(aparFiles, StringComparer.Ordinal);
            aplFiles = Array.ConvertAll(aparFiles, f => f.Substring(0, f.Length - 5) + ".apl");
        }

        /// <summary>
        /// The result files of the searches of the combined folder's peak lists, in name order.
        /// </summary>
        public static string[] GetResFiles(string combinedFolder)
        {
            string folder = Path.Combine(combinedFolder, "aplfiles");
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.res") : new string[0];
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        /// <summary>
        /// One list entry per protein, in protein name order, holding that protein and its sorted
        /// peptide sequences.
        /// </summary>
        public static void CreateProteinAndPeptideLists(Dictionary<string, HashSet<string>> proteinToPeptide,
            out string[][] proteinNames, out string[][] peptideSequences)
        {
            string[] proteins = proteinToPeptide.Keys.ToArray();
            Array.Sort(proteins);
            proteinNames = new string[proteins.Length][];
            peptideSequences = new string[proteins.Length][];
            for (int i = 0; i < proteins.Length; i++)
            {
                proteinNames[i] = new[] { proteins[i] };
                string[] peps = proteinToPeptide[proteins[i]].ToArray();
                Array.Sort(peps);
                peptideSequences[i] = peps;
            }
        }

        /// <summary>
        /// Merges each entry whose peptides are all contained in those of an entry with at least as
        /// many peptides into that entry's group. Entries are taken by descending peptide count, so
        /// each group lists its proteins that way, leading protein first, and keeps the peptides
        /// of its leading entry.
        /// </summary>
        public static void ClusterProteins(ref string[][] proteinNames, ref string[][] peptideSequences)
        {
            string[][] peps = peptideSequences;
            string[][] names = proteinNames;
            int[] order = Enumerable.Range(0, names.Length)
                .OrderByDescending(i => peps[i].Length).ThenBy(i => names[i][0]).ToArray();
            var groupNames = new List<List<string>>();
            var groupPeps = new List<HashSet<string>>();
            // For each peptide the groups that contain it.
            var pepToGroups = new Dictionary<string, List<int>>();
            foreach (int i in order)
            {
                int target = -1;
                if (peps[i].Length > 0 && pepToGroups.TryGetValue(peps[i][0], out List<int> candidates))
                {
                    foreach (int g in candidates)
                    {
                        if (peps[i].All(groupPeps[g].Contains))
                        {
                            target = g;
                            break;
                        }
                    }
                }
                if (target >= 0)
                {
                    groupNames[target].AddRange(names[i]);
                    continue;
                }
                groupNames.Add(new List<string>(names[i]));
                groupPeps.Add(new HashSet<string>(peps[i]));
                foreach (string p in peps[i])
                {
                    if (!pepToGroups.ContainsKey(p)) pepToGroups.Add(p, new List<int>());
                    pepToGroups[p].Add(groupNames.Count - 1);
                }
            }
            proteinNames = new string[groupNames.Count][];
            peptideSequences = new string[groupNames.Count][];
            for (int g = 0; g < groupNames.Count; g++)
            {
                proteinNames[g] = groupNames[g].ToArray();
                string[] p = groupPeps[g].ToArray();
                Array.Sort(p);
                peptideSequences[g] = p;
            }
        }

        /// <summary>
        /// Searches the peak list file: each spectrum against the modified peptides whose mass lies
        /// within the precursor tolerance (ppm) of its mass, scored by AndromedaScore; the
        /// NumberOfCandidates best (with a positive score) are written. The search runs in this
        /// process, so delay, searchType and externalCalculations do not change it.
        /// </summary>
        public static void SearchFile(string searchFolder, string aparFile, string aplFile, int delay, SearchType searchType,
            bool externalCalculations)
        {
            SearchEngineParams sp = ReadParams(aparFile);
            var controller = new PeptideListController(searchFolder);
            ProteinSet proteinSet;
            PeptideSet peptideSet;
            ModifiedPeptideSet modifiedPeptideSet;
            controller.GetData(out proteinSet, out peptideSet, out modifiedPeptideSet, sp, 1, searchFolder, externalCalculations);
            Modification[] fixedMods = Modification.FromStrings(sp.FixedModifications);
            Modification nterm, cterm;
            Modification.GetTerminalModifications(fixedMods, out nterm, out cterm);
            Enzyme[] enzymes = Tables.ToEnzymes(sp.Enzymes);
            string resFile = aplFile.Substring(0, aplFile.Length - Path.GetExtension(aplFile).Length) + ".res";
            using (var writer = new StreamWriter(resFile))
            {
                writer.WriteLine("allIonFrag=" + sp.AllIonFragmentation);
                writer.WriteLine("fixedMods=" + string.Join(",", Array.ConvertAll(fixedMods, m => m.Index.ToString())));
                foreach (AplBlock block in ReadApl(aplFile))
                {
                    writer.WriteLine(">" + block.Header);
                    FragmentationType fragType = block.Fragmentation ?? FragmentationType.FromName(sp.FragType);
                    double mass = MolUtil.ConvertToMass(block.Mz, block.Charge);
                    double tol = sp.PeptideMassTol * 1e-6 * mass;
                    var hits = new List<KeyValuePair<double, string>>();
                    foreach (DatabaseModifiedPeptide candidate in modifiedPeptideSet.GetPeptidesInRange(mass - tol, mass + tol))
                    {
                        string sequence = peptideSet.GetSequence(candidate.PeptideIndex);
                        Modification[] varMods = Array.ConvertAll(candidate.ModificationTypes, t => Tables.ModificationList[t]);
                        bool consecutive = false;
                        int ncleave = sp.EnzymeModeEnum != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, sequence, ref consecutive);
                        PeptideModificationState state;
                        double score = AndromedaScore.CalcAndromedaScore(sp.FragmentIonTol, sp.FragmentIonTolUnit, sp.Topx, sp.TopxWindow,
                            sequence, fixedMods, varMods, candidate.ModificationCounts, block.Masses, block.Intensities, null, null, null, null,
                            null, block.Charge, out _, out state, out _, out _, out _, out _, out _, out _, out _, out _, out _, fragType,
                            sp.HigherCharges, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, null, sp.AllIonFragmentation,
                            candidate.Mass, ncleave, consecutive, out _, false, null, out _, out _, null, null, nterm, cterm);
                        if (score <= 0)
                        {
                            continue;
                        }
                        var proteins = Array.ConvertAll(peptideSet.GetProteinIndices(candidate.PeptideIndex), p => "\"" + proteinSet.GetName(p) + "\"");
                        hits.Add(new KeyValuePair<double, string>(score, string.Join("\t", sequence, score.ToString("R", CultureInfo.InvariantCulture),
                            candidate.Mass.ToString("R", CultureInfo.InvariantCulture), (mass - candidate.Mass).ToString("R", CultureInfo.InvariantCulture),
                            state.ToString(), string.Join(";", proteins), block.Charge.ToString())));
                    }
                    foreach (KeyValuePair<double, string> hit in hits.OrderByDescending(h => h.Key).Take(Math.Max(1, sp.NumberOfCandidates)))
                    {
                        writer.WriteLine(hit.Value);
                    }
                }
            }
        }

        private class AplBlock
        {
            public string Header;
            public double Mz;
            public int Charge = 1;
            public FragmentationType Fragmentation;
            public double[] Masses;
            public float[] Intensities;
        }

        /// <summary>
        /// The spectra of a peak list file as AplParser.WriteBlock writes them.
        /// </summary>
        private static IEnumerable<AplBlock> ReadApl(string aplFile)
        {
            AplBlock block = null;
            var masses = new List<double>();
            var intensities = new List<float>();
            foreach (string raw in File.ReadLines(aplFile))
            {
                string line = raw.Trim();
                if (line == "peaklist start")
                {
                    block = new AplBlock();
                    masses.Clear();
                    intensities.Clear();
                }
                else if (block == null || line.Length == 0)
                {
                }
                else if (line == "peaklist end")
                {
                    block.Masses = masses.ToArray();
                    block.Intensities = intensities.ToArray();
                    yield return block;
                    block = null;
                }
                else if (line.StartsWith("mz="))
                {
                    block.Mz = double.Parse(line.Substring(3), CultureInfo.InvariantCulture);
                }
                else if (line.StartsWith("charge="))
                {
                    block.Charge = int.Parse(line.Substring(7), CultureInfo.InvariantCulture);
                }
                else if (line.StartsWith("fragmentation="))
                {
                    FragmentationTypeEnum value;
                    if (Enum.TryParse(line.Substring(14), true, out value)) block.Fragmentation = FragmentationType.FromEnum(value);
                }
                else if (line.StartsWith("header="))
                {
                    block.Header = line.Substring(7);
                }
                else if (line.Contains("="))
                {
                    // Other keys, such as the amino acid counts of all-ion fragmentation peak lists,
                    // don't change the search.
                }
                else
                {
                    string[] fields = line.Split('\t');
                    masses.Add(double.Parse(fields[0], CultureInfo.InvariantCulture));
                    intensities.Add(float.Parse(fields[1], CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// The search settings of a parameter file of "name=value" lines.
        /// </summary>
        private static SearchEngineParams ReadParams(string aparFile)
        {
            var v = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(aparFile))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) v[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            Func<string, string[]> list = key => v.ContainsKey(key) && v[key].Length > 0 ? v[key].Split(';') : new string[0];
            Func<string, double> number = key => double.Parse(v[key], CultureInfo.InvariantCulture);
            Func<string, bool> flag = key => v.ContainsKey(key) && bool.Parse(v[key]);
            string[][] labels = v.ContainsKey("labelModifications") && v["labelModifications"].Length > 0
                ? Array.ConvertAll(v["labelModifications"].Split('|'), s => s.Length == 0 ? new string[0] : s.Split(';'))
                : new string[0][];
            string[] additional = list("additionalVariableModifications");
            var sp = new SearchEngineParams(list("enzymes"), (EnzymeMode) Enum.Parse(typeof(EnzymeMode), v["enzymeMode"]),
                (int) number("maxMissedCleavages"), list("variableModifications"), list("fixedModifications"), labels.Length > 0, labels,
                list("fastaFiles"), (DecoyMode) Enum.Parse(typeof(DecoyMode), v["decoyMode"]), flag("includeContaminants"),
                flag("equalIl"), v.ContainsKey("specialAas") ? v["specialAas"] : "", number("peptideMassTol"), (int) number("minScore"),
                additional.Length > 0, new[] {additional}, new string[0][], number("topxWindow"), number("maxPeptideMass"),
                (int) number("maxNmods"), flag("allIonFragmentation"), (int) number("minUnspecificLength"), (int) number("maxUnspecificLength"));
            sp.MaxCombinations = (int) number("maxCombinations");
            sp.NumberOfCandidates = (int) number("numberOfCandidates");
            sp.FragType = v["fragmentationType"];
            sp.FragmentIonTol = number("fragmentIonTol");
            sp.FragmentIonTolUnit = v["fragmentIonTolUnit"];
            sp.Topx = (int) number("topx");
            sp.HigherCharges = flag("higherCharges");
            sp.IncludeWater = flag("includeWater");
            sp.IncludeAmmonia = flag("includeAmmonia");
            sp.DependentLosses = flag("dependentLosses");
            return sp;
        }
    }
}
