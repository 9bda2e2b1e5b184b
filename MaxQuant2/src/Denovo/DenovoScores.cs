/*
 * The constructor does all the work, once per label state. It builds residue lists for inner,
 * N-terminal and C-terminal positions and groups each by mass. It then forms every pair of inner
 * groups as a dipeptide, groups those pairs too, and hands the tables with their step scores to a
 * DenovoScore. The indexer only returns the finished tables.
 */
using System;
using System.Collections.Generic;
using MaxQuant2.Basic;
using MsLib.Mol;

namespace MaxQuant2.Denovo
{
    /// <summary>
    /// The residue tables and step scores of de novo sequencing, one DenovoScore per label state.
    /// A residue is a standard amino acid with the fixed modifications and the state's labels on
    /// it and, where variable modifications are allowed, each variable modification's form too;
    /// residues whose masses lie within the tolerance of each other share one entry. A step's
    /// score is log10 of how unlikely a chance match is: the window over twice the tolerance times
    /// the number of masses a step may take.
    /// </summary>
    public class DenovoScores
    {
        private readonly DenovoScore[] scores;

        public DenovoScores(GroupParams groupParams, bool varMods, double window, double tolerance, MaxQuantParams mqpar)
        {
            // A multiplicity of 0 still yields one state, so index 0 always exists.
            int n = Math.Max(1, (int) groupParams.multiplicity);
            scores = new DenovoScore[n];
            // Null modification lists count as empty, and without varMods no variable forms are
            // made.
            Modification[] fixedMods = Modification.FromStrings(mqpar.fixedModifications ?? new string[0]);
            Modification[] variable = varMods ? Modification.FromStrings(groupParams.variableModifications ?? new string[0]) : new Modification[0];
            for (int i = 0; i < n; i++)
            {
                var mods = new List<Modification>(fixedMods);
                // A state beyond the end of the labels array gets the fixed modifications only.
                if (groupParams.labels != null && i < groupParams.labels.Length) mods.AddRange(groupParams.GetModificationsByLabels(i));
                var inner = new List<KeyValuePair<double, string>>();
                var nterm = new List<KeyValuePair<double, string>>();
                var cterm = new List<KeyValuePair<double, string>>();
                foreach (char aa in AminoAcid.StandardSingleLetterAas)
                {
                    double mass = AminoAcid.AaMonoMasses[aa];
                    foreach (Modification m in mods)
                    {
                        // The deltas of every modification whose site letters include the residue
                        // add up on it.
                        if (m.SiteLetters.IndexOf(aa) >= 0) mass += m.DeltaMass;
                    }
                    inner.Add(new KeyValuePair<double, string>(mass, aa.ToString()));
                    foreach (Modification m in variable)
                    {
                        var form = new KeyValuePair<double, string>(mass + m.DeltaMass, aa + "(" + m.Name + ")");
                        // A variable form goes to the inner list when its sites include the
                        // residue. A terminal modification without amino acids instead adds a
                        // modified copy of every residue to the matching terminal list.
                        if (m.SiteLetters.IndexOf(aa) >= 0) inner.Add(form);
                        else if (m.AaCount == 0 && m.IsNterminal) nterm.Add(form);
                        else if (m.AaCount == 0 && m.IsCterminal) cterm.Add(form);
                    }
                }
                // The terminal lists also hold every inner residue, since a terminal residue need
                // not carry a terminal modification; the copies are made before Group sorts inner
                // in place.
                nterm.AddRange(inner);
                cterm.AddRange(inner);
                double[][] aamass, aamassN, aamassC;
                string[][] aalett, aalettN, aalettC;
                Group(inner, tolerance, out aamass, out aalett);
                Group(nterm, tolerance, out aamassN, out aalettN);
                Group(cterm, tolerance, out aamassC, out aalettC);
                var pairs = new List<KeyValuePair<double, string>>();
                var pairIndices = new Dictionary<string, int[]>();
                // b starts at a, so each unordered pair of groups occurs once, priced at the group
                // means; groups with means 100 and 101.2 give pairs at 200, 201.2 and 202.4.
                for (int a = 0; a < aamass.Length; a++)
                {
                    for (int b = a; b < aamass.Length; b++)
                    {
                        string key = a + "," + b;
                        pairs.Add(new KeyValuePair<double, string>(Mean(aamass[a]) + Mean(aamass[b]), key));
                        pairIndices.Add(key, new[] {a, b});
                    }
                }
                double[][] dimass;
                string[][] dikeys;
                Group(pairs, tolerance, out dimass, out dikeys);
                var dilett = new string[dikeys.Length][];
                var diind = new int[dikeys.Length][][];
                for (int d = 0; d < dikeys.Length; d++)
                {
                    dilett[d] = new string[dikeys[d].Length];
                    diind[d] = new int[dikeys[d].Length][];
                    for (int k = 0; k < dikeys[d].Length; k++)
                    {
                        int[] pair = pairIndices[dikeys[d][k]];
                        diind[d][k] = pair;
                        // Only the first name of each group goes into the dipeptide letters, while
                        // diind keeps the group indices of both residues.
                        dilett[d][k] = aalett[pair[0]][0] + aalett[pair[1]][0];
                    }
                }
                // Scores use the number of groups; window 100, tolerance 0.01 and 20 groups give
                // log10(100 / 0.4) ≈ 2.40.
                scores[i] = new DenovoScore(aamass, aalett, aamassN, aalettN, aamassC, aalettC, dimass, dilett, diind,
                    StepScore(window, tolerance, aamass.Length), StepScore(window, tolerance, aamassN.Length),
                    StepScore(window, tolerance, aamassC.Length), StepScore(window, tolerance, dimass.Length), 0);
            }
        }

        /// <summary>
        /// The tables of the label state.
        /// </summary>
        public DenovoScore this[int labelIndex]
        {
            get { return scores[labelIndex]; }
        }

        public int Count
        {
            get { return scores.Length; }
        }

        private static double StepScore(double window, double tolerance, int count)
        {
            // Max(1, count) keeps an empty table from dividing by zero, giving log10(window /
            // (2·tolerance)).
            return Math.Log10(window / (2 * tolerance * Math.Max(1, count)));
        }

        private static double Mean(double[] x)
        {
            double s = 0;
            foreach (double v in x) s += v;
            // Group never makes an empty group, so the length here is at least 1.
            return s / x.Length;
        }

        /// <summary>
        /// Sorts the entries by mass and joins those within the tolerance of a group's lightest one.
        /// </summary>
        private static void Group(List<KeyValuePair<double, string>> entries, double tolerance, out double[][] masses, out string[][] names)
        {
            entries.Sort((x, y) => x.Key.CompareTo(y.Key));
            var m = new List<double[]>();
            var l = new List<string[]>();
            int start = 0;
            // i runs up to Count so the last group is closed on the final pass; an empty list
            // gives no groups.
            for (int i = 1; i <= entries.Count; i++)
            {
                // Distance is measured from the group's first, lightest entry, not the previous
                // one. With tolerance 0.01, the masses 100.000, 100.008 and 100.016 give the
                // groups {100.000, 100.008} and {100.016}.
                if (i < entries.Count && entries[i].Key - entries[start].Key <= tolerance) continue;
                var gm = new List<double>();
                var gl = new List<string>();
                for (int k = start; k < i; k++)
                {
                    gm.Add(entries[k].Key);
                    // Masses keep duplicates but names do not, so a group's two arrays can differ
                    // in length.
                    if (!gl.Contains(entries[k].Value)) gl.Add(entries[k].Value);
                }
                m.Add(gm.ToArray());
                l.Add(gl.ToArray());
                start = i;
            }
            masses = m.ToArray();
            names = l.ToArray();
        }
    }
}
