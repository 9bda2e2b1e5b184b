using System;
using System.Collections.Generic;
using System.IO;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Data;
using MaxQuant2.Features;
using MsLib.Enums;
using MsLib.Fragment;
using MsLib.Mol;
using MsLib.Search;

namespace MaxQuant2.Matching
{
    public static class BetweenRunsMatching
    {
        /// <summary>
        /// Gathers the features of all runs into mass lists: a feature joins the closest list of the
        /// earlier runs with its charge, mass and calibrated retention time, else it starts a list.
        /// A list takes the identification of its first identified feature. Lists that hold an
        /// identification and unidentified features of other runs are written to "tmpMassLists",
        /// cut to those features, and their byte offsets to "matchesFilePos".
        /// </summary>
        public static void Match(string mqparFile, string combinedFolder)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string[] rawFiles = mqpar.FilePaths;
            bool hasFractions = mqpar.HasFractions;
            MassListSet lists = new MassListSet();
            HashSet<int>[] identified = new HashSet<int>[rawFiles.Length];
            // Runs are added in the order of their index, so the file indices of every list stay
            // sorted, as GetIndexFromFileIndex needs.
            for (int i = 0; i < rawFiles.Length; i++)
            {
                double[] masses;
                lists = lists.Sort(out masses);
                identified[i] = new HashSet<int>();
                lists.AddRange(AddRun(i, rawFiles[i], lists, masses, identified[i], hasFractions ? mqpar.Fractions[i] : (short)-1, mqpar));
            }
            lists = lists.RemoveSingletons();
            List<int> remove = new List<int>();
            for (int k = 0; k < lists.Count; k++)
            {
                MassList list = lists[k];
                if (list.Sequence == null)
                {
                    remove.Add(k);
                    continue;
                }
                // The runs whose feature is identified are forbidden; only the others are matches.
                List<int> identifiedPositions = new List<int>();
                for (int p = 0; p < list.Count; p++)
                {
                    if (identified[list.GetFileIndex(p)].Contains(list.GetMultipletIndex(p)))
                        identifiedPositions.Add(p);
                }
                list.SetInvalids(identifiedPositions.ToArray());
                List<int> matchPositions = new List<int>();
                for (int p = 0; p < list.Count; p++)
                {
                    if (!list.ContainsForbiddenIndex(list.GetFileIndex(p)))
                        matchPositions.Add(p);
                }
                list.Extract(matchPositions.ToArray());
                if (list.Count == 0)
                    remove.Add(k);
            }
            lists.Remove(remove.ToArray());
            BinaryWriter writer = FileUtils.GetBinaryWriter(combinedFolder + "\\tmpMassLists");
            long[] filePos = new long[lists.Count];
            for (int k = 0; k < lists.Count; k++)
            {
                filePos[k] = writer.BaseStream.Position;
                lists[k].Write(writer);
                lists[k].Dispose();
            }
            writer.Close();
            writer = FileUtils.GetBinaryWriter(combinedFolder + "\\matchesFilePos");
            FileUtils.Write(filePos, writer);
            writer.Close();
            lists.Dispose();
        }

        /// <summary>
        /// Adds the features of one run to the lists of the earlier runs (sorted by mass, masses in
        /// that order) and returns the lists that its unmatched features start. Identified features
        /// go first, so that an unidentified one does not take the place of the identified one.
        /// </summary>
        private static MassListSet AddRun(int fileIndex, string rawFile, MassListSet lists, double[] masses,
            HashSet<int> identified, short fraction, MaxQuantParams mqpar)
        {
            RunLayer run = new Run(rawFile).GetPosLayer();
            PeakListLayer peakList = run.PeakListLayer;
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            Enzyme[] enzymes = Tables.ToEnzymes(param.enzymes);
            int count = peakList.MultipletCount;
            SearchEnginePeptide[][] hits = new SearchEnginePeptide[count][];
            ushort[][] fixedMods = new ushort[count][];
            int[] scanNums = new int[count];
            List<int> order = new List<int>();
            for (int j = 0; j < count; j++)
            {
                hits[j] = run.GetBestHitForMultiplet(j, out fixedMods[j], out scanNums[j]);
                if (hits[j] != null)
                {
                    identified.Add(j);
                    order.Add(j);
                }
            }
            for (int j = 0; j < count; j++)
            {
                if (hits[j] == null)
                    order.Add(j);
            }
            MassListSet newLists = new MassListSet();
            foreach (int j in order)
            {
                Multiplet multiplet = peakList.GetMultiplet(j);
                double mass = multiplet.Mass;
                double err = peakList.GetMultipletMassError(j);
                float time = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
                byte charge = (byte)peakList.GetMultipletCharge(j);
                int hash = hits[j] == null ? 0 : hits[j][0].Sequence.GetHashCode();
                MassList list = null;
                foreach (int k in GetCandidates(lists, masses, mass, err, time, charge, fileIndex, fraction, mqpar.matchingTimeWindow))
                {
                    if (lists[k].Add(mass, err, time, fileIndex, j, hash, fraction, mqpar.HasFractions))
                    {
                        list = lists[k];
                        break;
                    }
                }
                if (list == null)
                {
                    list = new MassList(mass, err, time, fileIndex, j, hash, fraction, fraction, charge);
                    newLists.Add(list);
                }
                if (hits[j] == null || list.Sequence != null)
                    continue;
                double[] specMasses;
                float[] specIntensities;
                string msmsName;
                string type;
                run.MsmsData.GetSpectrumFromScanNumber(scanNums[j], out specMasses, out specIntensities, out msmsName, out type);
                if (type == null)
                    continue;
                FragmentSpectrumSettings fsp = mqpar.msmsParams[msmsName];
                list.FixedMods = fixedMods[j];
                list.SetPeptide(hits[j], (float)ArrayUtils.Sum(multiplet.Intensities), fsp.Tolerance.Value, fsp.Unit, fsp.Topx,
                    mqpar.topxWindow, mqpar.fixedModifications, specMasses, specIntensities, null, null, null, null,
                    FragmentationType.FromName(type), fsp.HigherCharges, time, false, null, fsp.IncludeWater,
                    fsp.IncludeAmmonia, fsp.DependentLosses, enzymes, param.enzymeMode);
            }
            run.Dispose();
            return newLists;
        }

        /// <summary>
        /// The lists that may take the feature, closest mass first: same charge, no feature of this
        /// run yet, a matching fraction, the calibrated time within the window and the mass within
        /// three combined standard deviations (and 7.5 ppm, as the FDR pairs are).
        /// </summary>
        private static IEnumerable<int> GetCandidates(MassListSet lists, double[] masses, double mass, double err, float time,
            byte charge, int fileIndex, short fraction, double timeWindow)
        {
            List<int> candidates = new List<int>();
            List<double> scores = new List<double>();
            int low = ArrayUtils.CeilIndex(masses, mass - MaxQuantConstants.matchPpm * mass * 1e-6);
            int high = ArrayUtils.FloorIndex(masses, mass + MaxQuantConstants.matchPpm * mass * 1e-6);
            if (low == -1 || high == -1)
                return candidates;
            for (int k = low; k <= high; k++)
            {
                MassList list = lists[k];
                if (list.Charge != charge || list.ContainsFileIndex(fileIndex) || !list.MatchesSlice(fraction) ||
                    Math.Abs(list.AvTime - time) > timeWindow)
                    continue;
                double score = (mass - list.AvMass) * (mass - list.AvMass) / (err * err + list.MassErr * list.MassErr);
                if (score > 9)
                    continue;
                candidates.Add(k);
                scores.Add(score);
            }
            return ArrayUtils.SubArray(candidates.ToArray(), ArrayUtils.Order(scores.ToArray()));
        }
    }
}
