using System;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuant2.ProteinTasks
{
    /// <summary>
    /// Turns the proteins found for the identified peptides into protein groups.
    /// </summary>
    public static class SearchEngineAnalysis
    {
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
    }
}
