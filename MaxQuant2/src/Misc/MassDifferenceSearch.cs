/*
 * Looks in one raw file for pairs of MS1 multiplets whose masses differ by one of the configured
 * modification deltas, where the lighter multiplet has an unmodified best peptide hit and the
 * heavier one has no hit. FindDifferencesMain either searches one file directly or hands a run of
 * files to a multithreaded worker. FindDifferences sorts all multiplet masses once, then for each
 * identified multiplet and each applicable modification finds candidates by binary search, filters
 * them by mass error, charge and amino acid counts, and writes each surviving pair as a row of a
 * tab-separated table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MaxQuant2.Table;
using MaxQuant2.Worker;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Mol;
using MsLib.Search;

// ReSharper disable PossibleNullReferenceException
// ReSharper disable TooWideLocalVariableScope

namespace MaxQuant2.Misc
{
    public static class MassDifferenceSearch
    {
        #region --> Fields

        /// <summary>
        /// One found pair: the identified multiplet with its charge and peptide, and the candidate
        /// target multiplet with its charge.
        /// </summary>
        private class Match
        {
            public readonly int MultipletId;
            public readonly int Charge;
            public readonly Multiplet Multiplet;

            public readonly int TargetMultipletId;
            public readonly int TargetCharge;
            public readonly Multiplet TargetMultiplet;

            public readonly SearchEnginePeptide Peptide;
            
            public Match(int multipletId, Multiplet multiplet, int charge, int targetMultipletId, Multiplet targetMultiplet, int targetCharge, SearchEnginePeptide peptide)
            {
                this.MultipletId = multipletId;
                this.Multiplet = multiplet;
                this.Charge = charge;
                this.TargetMultipletId = targetMultipletId;
                this.TargetMultiplet = targetMultiplet;
                this.TargetCharge = targetCharge;
                this.Peptide = peptide;
            }
        }
        #endregion

        #region --> Methods
        
        public static void FindDifferencesMain(int index, string mqparFile, string infoFolder, bool runOnCluster, int ncores, int nfiles) 
        {
            // randomize threads in case of new run start
            Random rand = new Random(index);
            // The seed is the index, so a given index always waits the same 0 to 299 ms.
            Thread.Sleep(rand.Next(300));

            // single core version
            if (ncores < 2)
            {
                FindDifferences(index, mqparFile);
            }
            // multicore version
            // generates a worker instance that starts multiple threads
            else
            {

                int totalFileCount = nfiles;

                int corecount = ncores;
                // Clamps the core count to the files left from index on: 10 files, index 8 and 4
                // cores give 2.
                if (index + corecount > totalFileCount)
                {
                    corecount = totalFileCount - index;
                }

                MassDifferenceFinder2 massDifferenceFinder = new MassDifferenceFinder2(
                    mqparFile,
                    index,
                    corecount,
                    infoFolder,
                    runOnCluster);

                massDifferenceFinder.Start();

            }

        }

        /// <summary>
        /// Searches a single raw file, chosen by its position in the parameter file's path list,
        /// and writes its table under the combined folder.
        /// </summary>
        public static void FindDifferences(int fileIndex, string mqparFile)
        {
            // read parameter
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);

            // get runlayer
            string path = mqpar.FilePaths[fileIndex];
            RunLayer rl = new Run(path).GetPosLayer();

            PeakListLayer pll = rl.PeakListLayer;
            GroupParams gp = mqpar.GetGroupParamsForFile(fileIndex);

            Tolerance tol = new Tolerance(gp.msInstrument.CentroidMatchPpm, Unit.Ppm);
            var massDifferencesStrings = mqpar.massDifferenceMods;

            // read parameters and normalization
            pll.ReadNormParams();
         
            // get mod objects
            Modification[] massDifferenceMass = new Modification[massDifferencesStrings.Length];
            for (int i = 0; i < massDifferencesStrings.Length; i++)
            {
                massDifferenceMass[i] = Tables.Modifications[massDifferencesStrings[i]];
            }

            // collect masses
            double[] masses = new double[pll.MultipletCount];
            for (int i = 0; i < masses.Length; i++)
            {
                var ms = pll.GetMultiplet(i);
                masses[i] = ms.Mass;
            }
            // order holds multiplet indices sorted by mass and masses is replaced by the sorted
            // values, so sorted position j maps back to multiplet order[j]: masses {500, 300, 400}
            // give order {1, 2, 0}.
            int[] order = masses.Order();
            masses = masses.SubArray(order);

            int bestHitMultipletIndex;
            ushort[] modis;
            List<string> rows = new List<string> { "Raw file\tSequence\tModification\tCharge\tMass\tRetention time\tDependent mass\tDependent retention time" };

            // search Peptide per Multiplet
            for (int i = 0; i < pll.MultipletCount; i++)
            {
                // A null result makes pep null through ?[0]; otherwise the first hit is used.
                SearchEnginePeptide pep = rl.GetBestHitForMultiplet(i, out modis, out bestHitMultipletIndex)?[0];

                // no Peptide found for Multiplet
                if (pep == null) { continue; }

                // don't handle modified Peptides
                PeptideModificationState states = pep.GetTrueModifications();
                if (states.Count != 0) { continue; }

                Multiplet massDifferenceMultiplet = pll.GetMultiplet(i);

                double precursorMass = massDifferenceMultiplet.Mass;
                int charge = pll.GetMultipletCharge(i);

                // try mods
                foreach (var massDifferenceMod in massDifferenceMass)
                {
                    // check if modification is possible, maybe skip
                    if (!ModPossible(pep.Sequence, massDifferenceMod)) { continue; }

                    // compare mass against other compositions; binary searches
                    double targetMass = precursorMass + massDifferenceMod.DeltaMass;
                    // masses is sorted, which these binary searches need; the window is targetMass
                    // plus or minus the tolerance, about 0.0075 each way at a target of 1000 with
                    // 7.5 ppm, and -1 from either search means nothing lies inside.
                    int from = masses.CeilIndex(targetMass - tol.Delta(targetMass));
                    int to = masses.FloorIndex(targetMass + tol.Delta(targetMass));

                    // no masses in range
                    if (from == -1 || to == -1) { continue; }

                    // we have a match
                    List<Match> matches = new List<Match>();
                    // matches is rebuilt for each modification and written only after this loop,
                    // so a clear and break below drops every candidate for this modification.
                    for (int j = from; j <= to; j++)
                    {
                        SearchEnginePeptide peptideOnTarget = rl.GetBestHitForMultiplet(order[j], out modis, out bestHitMultipletIndex)?[0];
                        Multiplet multipletOnTarget = pll.GetMultiplet(order[j]);
                    
                        // if there's a Peptide on target Ms1 mass
                        if (peptideOnTarget != null)
                        {
                            // check if Peptide on target has the desired modification cardinal -> unable to discern
                            if (ModOnPeptide(peptideOnTarget, massDifferenceMod))
                            {
                                // A target already identified with this modification makes the
                                // pair ambiguous, so all candidates for this modification go,
                                // including ones accepted earlier in the loop.
                                matches.Clear();
                                break;
                            }
                        }
                        else
                        {
                            // control probability that multiplet is real
                            double targetMass2 = massDifferenceMultiplet.Mass + massDifferenceMod.DeltaMass;
                            var probError = massDifferenceMultiplet.MassError;

                            double mass2 = multipletOnTarget.Mass;
                            double margin = multipletOnTarget.MassError;

                            // Rejects targets more than three combined standard errors away: a
                            // difference of 0.003 with both errors 0.001 gives 9e-6 / 2e-6 = 4.5
                            // and is kept, while 0.005 gives 12.5 and is rejected.
                            if ((mass2 - targetMass2) * (mass2 - targetMass2) / (probError * probError + margin * margin) > 3 * 3)
                            {
                                continue;
                            }

                            // check charge state
                            int charge2 = pll.GetMultipletCharge(order[j]);
                            if (charge != charge2) { continue; }

                            bool sameComposition = true;
                            // Every entry of AaCounts must match; the target needs at least as
                            // many entries as the source.
                            for (int k = 0; k < massDifferenceMultiplet.AaCounts.Length; k++)
                            {
                                if (multipletOnTarget.AaCounts[k] - massDifferenceMultiplet.AaCounts[k] != 0)
                                {
                                    sameComposition = false;
                                }
                            }
                            if (!sameComposition) { continue; }

                            // The stored target id is the multiplet index order[j], not the sorted
                            // position j.
                            matches.Add(new Match(i, massDifferenceMultiplet, charge, order[j], multipletOnTarget, charge2, pep));
                        }
                    }
                    foreach (Match m in matches)
                    {
                        // Masses and retention times use the invariant culture so the decimal
                        // separator is always a point.
                        rows.Add(string.Join("\t", Path.GetFileNameWithoutExtension(path), m.Peptide.Sequence, massDifferenceMod.Name, m.Charge,
                            m.Multiplet.Mass.ToString(CultureInfo.InvariantCulture), m.Multiplet.RetentionTime.ToString(CultureInfo.InvariantCulture),
                            m.TargetMultiplet.Mass.ToString(CultureInfo.InvariantCulture), m.TargetMultiplet.RetentionTime.ToString(CultureInfo.InvariantCulture)));
                    }
                }
            }
            // The pairs found go to a table of this raw file beside the other result tables.
            string txt = Path.Combine(mqpar.CombinedFolder, "txt");
            // Creates the txt folder if needed before writing; a later run on the same raw file
            // overwrites its table.
            Directory.CreateDirectory(txt);
            File.WriteAllLines(Path.Combine(txt, "massDifferences_" + Path.GetFileNameWithoutExtension(path) + ".txt"), rows);
        }
        
        /// <summary>
        /// Builds one array of label modifications per label set, looked up by name; a null set
        /// becomes an empty array so positions stay aligned with param.labels.
        /// </summary>
        private static Modification[][] CollectLabels(GroupParams param)
        {
            Modification[][] labels = new Modification[param.labels.Length][];

            for (int i = 0; i < param.labels.Length; i++)
            {
                if (param.labels[i] == null) { labels[i] = new Modification[0]; continue; }

                labels[i] = new Modification[param.labels[i].Length];
                for (int j = 0; j < param.labels[i].Length; j++)
                {
                    labels[i][j] = Tables.LabelModifications[param.labels[i][j]];
                }
            }

            return labels;
        }

        /// <summary>
        /// Decides whether the modification could sit on the sequence: an internal one needs any of
        /// its site residues anywhere, a terminal one whose first site is '-' fits any sequence,
        /// and otherwise the first residue is checked for N-terminal and the last for any other
        /// terminal modification. An N-terminal modification with site M fits "MPEPTIDEK" but not
        /// "PEPTIDEKM".
        /// </summary>
        private static bool ModPossible(string seq, Modification mod)
        {
            if (mod.IsInternal)
            {
                // check sites
                foreach (var site in mod.Sites)
                {
                    foreach (var c in seq)
                    {
                        if (site.Aa == c) { return true; }
                    }
                }

                return false;
            }

            if (mod.Sites[0].Aa == '-')
            {
                return true;
            }


            char aa = mod.IsNterminal ? seq[0] : seq[seq.Length - 1];
            foreach (ModificationSite site in mod.Sites)
            {
                if (site.Aa == aa) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Marks, for each label of each set, whether any site residue of mod equals the label's
        /// residue at position 0; the result has the same shape as labels.
        /// </summary>
        private static bool[][] ModOnLabel(Modification[][] labels, Modification mod)
        {
            bool[][] ret = new bool[labels.Length][];
            for (int i = 0; i < labels.Length; i++)
            {
                ret[i] = new bool[labels[i].Length];

                for (int j = 0; j < labels[i].Length; j++)
                {
                    ret[i][j] = false;

                    foreach (ModificationSite site in mod.Sites)
                    {
                        if (site.Aa == labels[i][j].GetAaAt(0)) { ret[i][j] = true; }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Compares mod.Index with the peptide's C-terminal slot, N-terminal slot or internal
        /// modifications, by where mod goes; C-terminal is tested first, so a modification flagged
        /// both ways checks only that slot.
        /// </summary>
        private static bool ModOnPeptide(SearchEnginePeptide peptide, Modification mod)
        {
            PeptideModificationState ms = peptide.Modifications;

            if (mod.IsCterminal)
            {
                return ms.CTermModification == mod.Index;
            }
            if (mod.IsNterminal)
            {
                return ms.NTermModification == mod.Index;
            }

            foreach (ushort modification in ms.GetAllInternalModifications())
            {
                if (modification == mod.Index) return true;
            }

            return false;
        }



        #endregion

    }
}
