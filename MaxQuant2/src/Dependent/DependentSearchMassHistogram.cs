/*
 * Assigns each dependent peptide of each raw file to a cluster of similar mass differences, then
 * stores that cluster's statistics and its matched known modification on the peptide. A first pass
 * collects (file, iso flag, row, mass difference, decoy) tuples from both the isotope and the
 * multiplet identification sets. After sorting and clustering, setter calls are queued by (file,
 * iso flag). A second pass reopens each file, replays its queued calls and writes both sets.
 */
using System;
using System.Collections.Generic;
using MaxQuant2.Data;

namespace MaxQuant2.Dependent {
    public static partial class DependentSearch {
        /// <summary>
        /// Groups the mass differences of all dependent peptides of all files into clusters: in
        /// ascending order, a mass difference joins the cluster before it where it lies within
        /// massBin of that cluster's mean. Each peptide then gets its cluster's index, mean, spread,
        /// target and decoy counts and the name of the known modification whose mass lies within
        /// massBin of the mean (the nearest), if any.
        /// </summary>
        private static void CalcMassHistogram(IList<string> rawFiles, double massBin) {
            var entries = new List<Tuple<int, bool, int, double, bool>>();
            for (int f = 0; f < rawFiles.Count; f++) {
                RunLayer rl = new Run(rawFiles[f]).GetPosLayer();
                foreach (bool iso in new[] {false, true}) {
                    DependentIdentifications dpi = iso ? rl.IsoDpi : rl.MultiDpi;
                    for (int i = 0; i < dpi.Count; i++) entries.Add(Tuple.Create(f, iso, i, dpi.GetMassDifference(i), dpi.GetDecoy(i)));
                }
                // The layer is released before the next file is opened; only the tuples are kept
                // from it.
                rl.Dispose();
            }
            // The loop below compares each value only with the last cluster, which works because
            // entries arrive in ascending mass difference.
            entries.Sort((a, b) => a.Item4.CompareTo(b.Item4));
            var clusters = new List<MassCluster>();
            for (int k = 0; k < entries.Count; k++) {
                var cluster = new MassCluster(entries[k].Item4, k);
                if (clusters.Count > 0 && Math.Abs(entries[k].Item4 - clusters[clusters.Count - 1].MassDiff) <= massBin) {
                    clusters[clusters.Count - 1].Merge(cluster);
                } else {
                    clusters.Add(cluster);
                }
            }
            string[] modNames;
            double[] knownMasses = KnownMasses.GetKnownMasses(out modNames);
            var info = new Dictionary<Tuple<int, bool>, List<Action<DependentIdentifications>>>();
            for (int c = 0; c < clusters.Count; c++) {
                MassCluster cluster = clusters[c];
                int forward = 0, reverse = 0;
                double err = 0;
                foreach (int k in cluster.Members) {
                    if (entries[k].Item5) reverse++; else forward++;
                    err += (entries[k].Item4 - cluster.MassDiff) * (entries[k].Item4 - cluster.MassDiff);
                }
                // This is the root mean square deviation from the cluster's MassDiff; a
                // single-member cluster gets NaN rather than zero.
                err = cluster.Members.Count > 1 ? Math.Sqrt(err / cluster.Members.Count) : double.NaN;
                string modName = "";
                // Starting at massBin admits only known masses within massBin. Equal distances are
                // not skipped, so a later known mass at the same distance replaces an earlier one.
                // Without any match the name stays empty.
                double best = massBin;
                for (int m = 0; m < knownMasses.Length; m++) {
                    double d = Math.Abs(knownMasses[m] - cluster.MassDiff);
                    if (d > best) continue;
                    best = d;
                    modName = modNames[m];
                }
                foreach (int k in cluster.Members) {
                    // These locals give each queued lambda this cluster's values. Capturing the
                    // for variable c directly would hand every lambda its value after the loop
                    // ends.
                    int clusterInd = c, index = entries[k].Item3, fw = forward, rv = reverse;
                    double mean = cluster.MassDiff, e = err;
                    string name = modName;
                    var key = Tuple.Create(entries[k].Item1, entries[k].Item2);
                    if (!info.ContainsKey(key)) info.Add(key, new List<Action<DependentIdentifications>>());
                    info[key].Add(dpi => dpi.SetClusterInfo(index, clusterInd, mean, e, fw, rv, name));
                }
            }
            // Both sets of each file are written, even when no setter was queued for them.
            for (int f = 0; f < rawFiles.Count; f++) {
                RunLayer rl = new Run(rawFiles[f]).GetPosLayer();
                foreach (bool iso in new[] {false, true}) {
                    DependentIdentifications dpi = iso ? rl.IsoDpi : rl.MultiDpi;
                    List<Action<DependentIdentifications>> actions;
                    if (info.TryGetValue(Tuple.Create(f, iso), out actions)) {
                        foreach (var action in actions) action(dpi);
                    }
                    dpi.Write();
                }
                rl.Dispose();
            }
        }
    }
}
