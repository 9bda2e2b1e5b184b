/*
 * Holds every per-run, per-polarity store of search results, spectra and quantification data, each
 * opened from a file named by the shared base path plus its own suffix. The filter methods read
 * one identification store, drop peptides with invalid modifications, and where asked drop those
 * with unfitting amino-acid counts or too large mass deviations. They then remove entries left
 * empty and write the store back. The lookup methods search the multiplet, isotope and peak stores
 * in that fixed order and take the top-ranked peptide of the first store that has an entry. Peak
 * list and raw file data are always taken from the layer matching this object's polarity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MaxQuant2.Basic;
using MaxQuant2.Denovo;
using MaxQuant2.Features;
using MaxQuant2.Search;
using MsLib;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Search;
using MsLib.Mol;
using BasicLib.Util;
using Rawfiles;
using MaxQuant2.Dependent;
using System.Diagnostics.CodeAnalysis;
using MaxQuant2.Matching;

namespace MaxQuant2.Data
{
    /// <summary>
    /// One polarity of one run, tying that run's peak list and raw file layers to the
    /// identification, spectrum and quantification stores kept on disk next to them.
    /// </summary>
    public class RunLayer : IDisposable
    {
        /// <summary>
        /// Search hits keyed by MS/MS scan number and precursor whose precursor is a labeled
        /// multiplet; filtered by FilterMultiIdentifications.
        /// </summary>
        internal Identifications MultiIdentifications { get; private set; }

        /// <summary>
        /// Hits from all-ion-fragmentation data keyed by multiplet index rather than by scan
        /// number.
        /// </summary>
        internal IdentificationsAif MultiIdentificationsAif { get; private set; }

        /// <summary>
        /// Hits whose precursor was resolved only to an isotope cluster, searched ahead of
        /// PeakIdentifications by the lookup methods.
        /// </summary>
        internal Identifications IsotopeIdentifications { get; private set; }

        internal IdentificationsAif IsotopeIdentificationsAif { get; private set; }

        /// <summary>
        /// Hits whose precursor is a single peak; the last store tried by the lookup methods.
        /// </summary>
        internal Identifications PeakIdentifications { get; private set; }

        /// <summary>
        /// Second-peptide hits, keyed by multiplet index with parallel scan numbers and fixed
        /// modifications.
        /// </summary>
        internal IdentificationsSp MultiIdentificationsSp { get; private set; }

        internal ReQuantResult ReQuantResult { get; set; }

        public MsmsData MsmsData { get; set; }

        public MsmsDataMsx MsmsDataMsx { get; set; }

        public MsmsDataAif MsmsDataAif { get; set; }

        internal Results Results { get; set; }

        internal DependentIdentifications MultiDpi { get; set; }

        internal DependentIdentifications IsoDpi { get; set; }

        internal DenovoIdentifications DenovoIdentifications { get; set; }

        /// <summary>
        /// The owning run; its peak list and raw file hold both polarities, and Positive picks the
        /// one this layer reads.
        /// </summary>
        public Run Run { get; private set; }

        internal bool Positive { get; private set; }

        public string BasePath { get; private set; }

        /// <summary>
        /// Resolved on every access through the run, so it always reflects the run's current peak
        /// list.
        /// </summary>
        public PeakListLayer PeakListLayer
        {
            get { return Run.PeakList.GetLayer(Positive); }
        }

        public RawFileLayer RawFileLayer
        {
            get { return Run.RawFile.GetLayer(Positive); }
        }

        public string RawFileName
        {
            get { return Run.RawFileName; }
        }

        /// <summary>
        /// Stores the base path first because Init builds every file name from it.
        /// </summary>
        internal RunLayer(String basePath, Run run, bool positive)
        {
            BasePath = basePath;
            this.Run = run;
            Positive = positive;
            Init();
        }

        /// <summary>
        /// Creates each store from BasePath plus a fixed suffix, so two layers with the same base
        /// path share the same files.
        /// </summary>
        private void Init()
        {
            MultiIdentifications = new Identifications(BasePath + ".iden_sil");
            MultiIdentificationsAif = new IdentificationsAif(BasePath + ".idenfrf_sil");
            MultiIdentificationsSp = new IdentificationsSp(BasePath + ".idensp");
            IsotopeIdentifications = new Identifications(BasePath + ".iden_iso");
            IsotopeIdentificationsAif = new IdentificationsAif(BasePath + ".idenfrf_iso");
            PeakIdentifications = new Identifications(BasePath + ".iden_peak");
            MultiDpi = new DependentIdentifications(BasePath + ".dep_sil");
            IsoDpi = new DependentIdentifications(BasePath + ".dep_iso");
            DenovoIdentifications = new DenovoIdentifications(BasePath + ".tags");
            Results = new Results(BasePath + ".res");
            // The MS/MS spectra use a data file and an index file; the MSX and all-ion variants
            // insert an extra suffix before the same two extensions.
            String aplBinPath = BasePath + ".aplbin";
            String aplIndPath = BasePath + ".aplind";
            MsmsData = new MsmsData(aplBinPath, aplIndPath);
            String aplBinMsxPath = BasePath + ".msx.aplbin";
            String aplIndMsxPath = BasePath + ".msx.aplind";
            MsmsDataMsx = new MsmsDataMsx(aplBinMsxPath, aplIndMsxPath);
            String aplBinAifPath = BasePath + ".full.aplbin";
            String aplIndAifPath = BasePath + ".full.aplind";
            MsmsDataAif = new MsmsDataAif(aplBinAifPath, aplIndAifPath);
            String reQuantPath = BasePath + ".requant";
            ReQuantResult = new ReQuantResult(reQuantPath);
        }

        /// <summary>
        /// Marks which cells of a regular retention-time grid belong to the given MS1 scan. Cell i
        /// starts at minRt + i * rtStep and ends one step later. Cells in which no scan starts
        /// inherit the scan in effect at their start; cells in which scans start are marked if any
        /// of them is the selected one. The result has rtCount entries.
        /// </summary>
        public bool[] GetMs1SelectionOnGrid(double minRt, double rtStep, int rtCount, int selectedMs1Index)
        {
            RawFileLayer rfl = RawFileLayer;
            bool[] selection = new bool[rtCount];
            for (int i = 0; i < rtCount; ++i)
            {
                double rt = minRt + rtStep * i;
                // Cells whose start precedes any MS1 scan get -1 here and are left unmarked.
                int floorIndex = rfl.GetMs1IndexFromRt(Convert.ToSingle(rt));
                if (floorIndex == -1)
                {
                    selection[i] = false;
                    continue;
                }
                if (floorIndex == -1)
                {
                    selection[i] = selection[i - 1];
                    continue;
                }
                // First scan at or after the cell start and last scan up to the cell end; together
                // they bound the scans starting inside the cell.
                int ceilIndex = rfl.GetMs1CeilIndexFromRt(Convert.ToSingle(rt));
                int floorIndexEnd = rfl.GetMs1FloorIndexFromRt(Convert.ToSingle(rt + rtStep));
                // No scan starts in the cell. Example: scans at 10.0 and 10.5, cell 10.1 to 10.2
                // gives ceilIndex 1 and floorIndexEnd 0. The cell then belongs to scan 0, the
                // floor scan.
                if (ceilIndex > floorIndexEnd)
                {
                    selection[i] = floorIndex == selectedMs1Index;
                    continue;
                }
                // One or more scans start in the cell. It is marked if the selected index lies
                // anywhere in the inclusive range from ceilIndex to floorIndexEnd.
                bool belongs = false;
                for (int j = ceilIndex; j <= floorIndexEnd; ++j)
                    belongs |= (j == selectedMs1Index);
                selection[i] = belongs;
            }
            return selection;
        }

        /// <summary>
        /// Filters the all-ion multiplet hits in two passes. The first pass drops peptides with
        /// invalid modifications and stores the result with SetData so the second pass reads it
        /// back. The second pass applies the mass tolerance. Entries left empty are then removed
        /// from both parallel arrays before the store is written to disk.
        /// </summary>
        internal void FilterMultiIdentificationsAif(bool doMassFiltering)
        {
            // Normalisation parameters must be loaded before GetMultipletMassError is used in the
            // second pass.
            PeakListLayer.ReadNormParams();
            int[] precIndices = MultiIdentificationsAif.Indices;
            SearchEnginePeptide[][] filteredPeptides = new SearchEnginePeptide[precIndices.Length][];
            for (int i = 0;i < precIndices.Length;++i)
            {
                SearchEnginePeptide[] peptides = MultiIdentificationsAif.GetPeptidesAt(i);
                List<SearchEnginePeptide> list = new List<SearchEnginePeptide>();
                foreach (SearchEnginePeptide sp in peptides)
                {
                    if (!sp.ValidModifications())
                        continue;
                    list.Add(sp);
                }
                filteredPeptides[i] = list.ToArray();
            }
            // Saving here makes GetPeptidesAt in the next loop return the already filtered lists;
            // the array is reused and overwritten below.
            MultiIdentificationsAif.SetData(precIndices, filteredPeptides);
            for (int i = 0; i < precIndices.Length; i++)
            {
                int sil = precIndices[i];
                SearchEnginePeptide[] peptides = MultiIdentificationsAif.GetPeptidesAt(i);
                List<SearchEnginePeptide> list = new List<SearchEnginePeptide>();
                foreach (SearchEnginePeptide sp in peptides)
                {
                    double rerr = PeakListLayer.GetMultipletMassError(sil, sp.Mass);
                    // Keeps a peptide whose deviation is within five times the multiplet's
                    // estimated mass error. Example: rerr 2 allows DeltaMass from -10 to 10, so 7
                    // stays and -11 is dropped. With doMassFiltering false every peptide is kept.
                    if (Math.Abs(sp.DeltaMass) <= 5 * rerr || !doMassFiltering)
                    {
                        list.Add(sp);
                    }
                }
                filteredPeptides[i] = list.ToArray();
            }
            // Collects the positions of non-empty entries. SubArray applied with the same
            // selection keeps the index and peptide arrays aligned.
            int boun = 0;
            int[] selection = new int[precIndices.Length];
            for (int i = 0; i < precIndices.Length; i++)
            {
                if (filteredPeptides[i].Length > 0)
                {
                    selection[boun++] = i;
                }
            }
            Array.Resize(ref selection, boun);
            filteredPeptides = ArrayUtils.SubArray(filteredPeptides, selection);
            int[] filteredPrecIndices = ArrayUtils.SubArray(precIndices, selection);
            MultiIdentificationsAif.SetData(filteredPrecIndices, filteredPeptides);
            MultiIdentificationsAif.Write();
        }

        /// <summary>
        /// Filters the second-peptide hits the same way as the all-ion multiplet hits. In addition,
        /// labeled runs with filterAaCounts drop peptides whose amino-acid composition does not fit
        /// the multiplet's counts. Scan numbers and fixed modifications are compacted with the same
        /// selection so all four arrays stay aligned.
        /// </summary>
        internal void FilterMultiIdentificationsSp(bool doMassFiltering, GroupParams param, bool filterAaCounts)
        {
            PeakListLayer.ReadNormParams();
            // Amino acids claimed by more than one label, passed to FitsAaCounts along with the
            // counts.
            HashSet<char> conflictAas = Modification.GetConflictingAas(ArrayUtils.Concat(param.labels));
            int[] multIndices = MultiIdentificationsSp.Indices;
            SearchEnginePeptide[][] filteredPeptides = new SearchEnginePeptide[multIndices.Length][];
            char[] allAas = AminoAcid.GetSingleLetters(param.GetAllAas());
            for (int i = 0; i < multIndices.Length; i++)
            {
                int mult = multIndices[i];
                Multiplet mp = PeakListLayer.GetMultiplet(mult);
                int[] aaCounts = mp.AaCounts;
                SearchEnginePeptide[] peptides = MultiIdentificationsSp.GetPeptidesAt(i);
                List<SearchEnginePeptide> list = new List<SearchEnginePeptide>();
                foreach (SearchEnginePeptide sp in peptides)
                {
                    // The count check only runs for multiplicity above one, since a single-label
                    // run gives no count information from the label spacing.
                    if (filterAaCounts && param.multiplicity > 1 && !sp.FitsAaCounts(allAas, aaCounts, conflictAas))
                        continue;
                    if (!sp.ValidModifications())
                        continue;
                    list.Add(sp);
                }
                filteredPeptides[i] = list.ToArray();
            }
            // Only the peptide lists are replaced here; indices, scan numbers and fixed
            // modifications stay as read until the final SetData.
            MultiIdentificationsSp.SetData(filteredPeptides);
            for (int i = 0; i < multIndices.Length; i++)
            {
                int mult = multIndices[i];
                SearchEnginePeptide[] peptides = MultiIdentificationsSp.GetPeptidesAt(i);
                List<SearchEnginePeptide> list = new List<SearchEnginePeptide>();
                foreach (SearchEnginePeptide sp in peptides)
                {
                    double rerr = PeakListLayer.GetMultipletMassError(mult, sp.Mass);
                    if (Math.Abs(sp.DeltaMass) <= 5 * rerr || !doMassFiltering)
                    {
                        list.Add(sp);
                    }
                }
                filteredPeptides[i] = list.ToArray();
            }
            int boun = 0;
            int[] selection = new int[multIndices.Length];
            for (int i = 0; i < multIndices.Length; i++)
            {
                if (filteredPeptides[i].Length > 0)
                {
                    selection[boun++] = i;
                }
            }
            Array.Resize(ref selection, boun);
            filteredPeptides = ArrayUtils.SubArray(filteredPeptides, selection);
            int[] filteredIndices = ArrayUtils.SubArray(multIndices, selection);
            int[] scanNumbers = ArrayUtils.SubArray(MultiIdentificationsSp.ScanNumbers, selection);
            ushort[][] fixedMods = ArrayUtils.SubArray(MultiIdentificationsSp.FixedModifications, selection);
            MultiIdentificationsSp.SetData(filteredPeptides, filteredIndices, scanNumbers, fixedMods);
            MultiIdentificationsSp.Write();
        }

        /// <summary>
        /// Filters the scan-keyed multiplet hits in the same two passes: amino-acid counts and
        /// modification validity, then mass tolerance. Each scan is first mapped to the multiplet
        /// it fragmented through the dependent layer that owns the scan. Scans without a multiplet
        /// get an empty list and are removed at the end.
        /// </summary>
        internal void FilterMultiIdentifications(bool doMassFiltering, bool filterAaCounts, GroupParams param)
        {
            // Must run before GetLayerForScanNumber, which resolves each scan to one of the layers
            // registered here.
            DependentLayer.InitLayers(PeakListLayer, RawFileLayer);
            PeakListLayer.ReadNormParams();
            char[] allAas = AminoAcid.GetSingleLetters(param.GetAllAas());
            HashSet<char> conflictAas = Modification.GetConflictingAas(ArrayUtils.Concat(param.labels));
            IdentificationIndex[] identificationIndices = MultiIdentifications.IdentificationIndex;
            ushort[][] fixedMods = MultiIdentifications.FixedModifications;
            SearchEnginePeptide[][] peptides = new SearchEnginePeptide[identificationIndices.Length][];
            for (int l = 0; l < identificationIndices.Length; l++)
            {
                int scanNumber = identificationIndices[l].ScanNumber;
                int pos;
                DependentLayer dl = DependentLayer.GetLayerForScanNumber(scanNumber, out pos);
                // Maps scan and precursor to multiplet information; only the first element, the
                // multiplet index, is used below.
                int[] silMults = dl.GetPeakListLayer().GetMultipletInfoForMsmsScanNumber(identificationIndices[l].ScanNumber, identificationIndices[l].Precursor);
                if (silMults == null)
                {
                    peptides[l] = new SearchEnginePeptide[0];
                    continue;
                }
                int silMult = silMults[0];
                Multiplet mp = dl.GetPeakListLayer().GetMultiplet(silMult);
                int[] aaCounts = mp.AaCounts;
                SearchEnginePeptide[] sps = MultiIdentifications.GetPeptidesAt(l);
                List<SearchEnginePeptide> list = new List<SearchEnginePeptide>();
                foreach (SearchEnginePeptide sp in sps)
                {
                    if (filterAaCounts && param.multiplicity > 1 && !sp.FitsAaCounts(allAas, aaCounts, conflictAas))
                        continue;
                    if (!sp.ValidModifications())
                        continue;
                    list.Add(sp);
                }
                peptides[l] = list.ToArray();
            }
            // Stores the first-pass result so the mass pass below reads the filtered lists.
            MultiIdentifications.SetData(identificationIndices, peptides, fixedMods);
            // The scan-to-multiplet lookup is repeated because the first pass kept no multiplet
            // indices.
            for (int l = 0; l < identificationIndices.Length; l++)
            {
                int scanNumber = identificationIndices[l].ScanNumber;
                int pos;
                DependentLayer dl = DependentLayer.GetLayerForScanNumber(scanNumber, out pos);
                int[] silMults = dl.GetPeakListLayer().GetMultipletInfoForMsmsScanNumber(identificationIndices[l].ScanNumber, identificationIndices[l].Precursor);
                if (silMults == null)
                {
                    peptides[l] = new SearchEnginePeptide[0];
                    continue;
                }
                int silMult = silMults[0];
                SearchEnginePeptide[] sps = MultiIdentifications.GetPeptidesAt(l);
                List<SearchEnginePeptide> list = new List<SearchEnginePeptide>();
                foreach (SearchEnginePeptide sp in sps)
                {
                    // Mass error comes from the dependent layer's peak list, the one that owns the
                    // multiplet.
                    double rerr = dl.GetPeakListLayer().GetMultipletMassError(silMult, sp.Mass);
                    if (Math.Abs(sp.DeltaMass) <= 5 * rerr || !doMassFiltering)
                    {
                        list.Add(sp);
                    }
                }
                peptides[l] = list.ToArray();
            }
            int boun = 0;
            int[] selection = new int[identificationIndices.Length];
            for (int i = 0; i < identificationIndices.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    selection[boun++] = i;
                }
            }
            Array.Resize(ref selection, boun);
            peptides = ArrayUtils.SubArray(peptides, selection);
            identificationIndices = ArrayUtils.SubArray(identificationIndices, selection);
            fixedMods = ArrayUtils.SubArray(fixedMods, selection);
            MultiIdentifications.SetData(identificationIndices, peptides, fixedMods);
            MultiIdentifications.Write();
        }

        /// <summary>
        /// Filters isotope-cluster hits in a single pass. Peptides must pass the mass tolerance, if
        /// enabled, and have valid modifications. The mass error is estimated fresh for each
        /// cluster and stored on it before use.
        /// </summary>
        internal void FilterIsotopeIdentifications(
            bool doMassFiltering, GroupParams groupParams)
        {
            DependentLayer.InitLayers(PeakListLayer, RawFileLayer);
            PeakListLayer.ReadNormParams();
            IdentificationIndex[] identificationIndices = IsotopeIdentifications.IdentificationIndex;
            ushort[][] fixedMods = IsotopeIdentifications.FixedModifications;
            SearchEnginePeptide[][] peptides = new SearchEnginePeptide[identificationIndices.Length][];
            for (int l = 0; l < identificationIndices.Length; l++)
            {
                int scanNumber = identificationIndices[l].ScanNumber;
                int pos;
                DependentLayer dl = DependentLayer.GetLayerForScanNumber(scanNumber, out pos);
                // -1 means no isotope cluster was matched to this scan and precursor; the entry is
                // emptied and later removed.
                int isoMult = dl.GetPeakListLayer().GetIsotopeIndexForMsmsScanNumber(identificationIndices[l].ScanNumber, identificationIndices[l].Precursor);
                if (isoMult == -1)
                {
                    peptides[l] = new SearchEnginePeptide[0];
                    continue;
                }
                IsotopeCluster ic = dl.GetPeakListLayer().GetIsotopeCluster(isoMult);
                SearchEnginePeptide[] sps = IsotopeIdentifications.GetPeptidesAt(l);
                List<SearchEnginePeptide> list = new List<SearchEnginePeptide>();
                // Estimates the mass error from this one cluster, starting at its isotope pattern
                // start, and sets ic.MassError. GetMassError below depends on that value.
                ic.MassError = MassCalc.GetMassErrorEstimate(new int[] { isoMult }, new int[] { ic.IsotopePatternStart }, new double[1], dl.GetPeakListLayer().IsotopeClusters, dl.GetPeakListLayer());
                foreach (SearchEnginePeptide sp in sps)
                {
                    double rerr = ic.GetMassError(PeakListLayer.MassErrorNormalization, sp.Mass);
                    if (Math.Abs(sp.DeltaMass) <= 5 * rerr || !doMassFiltering)
                    {
                        // Modification validity is checked only for peptides that already passed
                        // the mass test.
                        if (!sp.ValidModifications())
                            continue;
                        list.Add(sp);
                    }
                }
                peptides[l] = list.ToArray();
            }
            int boun = 0;
            int[] selection = new int[identificationIndices.Length];
            for (int i = 0; i < identificationIndices.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    selection[boun++] = i;
                }
            }
            Array.Resize(ref selection, boun);
            peptides = ArrayUtils.SubArray(peptides, selection);
            identificationIndices = ArrayUtils.SubArray(identificationIndices, selection);
            fixedMods = ArrayUtils.SubArray(fixedMods, selection);
            IsotopeIdentifications.SetData(identificationIndices, peptides, fixedMods);
            IsotopeIdentifications.Write();
        }

        /// <summary>
        /// Filters the all-ion isotope hits like FilterIsotopeIdentifications. Here the indices are
        /// cluster indices of this layer, so no dependent-layer lookup is needed. The mass error
        /// estimate reads peaks through a full-scan view of the peak list and raw file.
        /// </summary>
        internal void FilterIsotopeIdentificationsAif(bool doMassFiltering)
        {
            PeakListLayer.ReadNormParams();
            int[] precIndices = IsotopeIdentificationsAif.Indices;
            SearchEnginePeptide[][] peptides = new SearchEnginePeptide[precIndices.Length][];
            for (int i = 0; i < precIndices.Length; i++)
            {
                IsotopeCluster ic = PeakListLayer.GetIsotopeCluster(precIndices[i]);
                SearchEnginePeptide[] sps = IsotopeIdentificationsAif.GetPeptidesAt(i);
                List<SearchEnginePeptide> list = new List<SearchEnginePeptide>();
                ic.MassError = MassCalc.GetMassErrorEstimate(new int[] { precIndices[i] }, new int[] { ic.IsotopePatternStart }, new double[1], PeakListLayer.IsotopeClusters, new PeakListFullScan(PeakListLayer, RawFileLayer));
                foreach (SearchEnginePeptide sp in sps)
                {
                    double rerr = ic.GetMassError(PeakListLayer.MassErrorNormalization, sp.Mass);
                    if (Math.Abs(sp.DeltaMass) <= 5 * rerr || !doMassFiltering)
                    {
                        if (!sp.ValidModifications())
                            continue;
                        list.Add(sp);
                    }
                }
                peptides[i] = list.ToArray();
            }
            int boun = 0;
            int[] selection = new int[precIndices.Length];
            for (int i = 0; i < precIndices.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    selection[boun++] = i;
                }
            }
            Array.Resize(ref selection, boun);
            peptides = ArrayUtils.SubArray(peptides, selection);
            int[] filteredPrecIndices = ArrayUtils.SubArray(precIndices, selection);
            IsotopeIdentificationsAif.SetData(filteredPrecIndices, peptides);
            IsotopeIdentificationsAif.Write();
        }

        /// <summary>
        /// Drops peak-precursor hits with invalid modifications, removes empty entries and writes
        /// the store; no mass filter is applied.
        /// </summary>
        internal void FilterPeakIdentifications(GroupParams groupParams)
        {
            PeakListLayer.ReadNormParams();
            IdentificationIndex[] identificationIndices = PeakIdentifications.IdentificationIndex;
            ushort[][] fixedMods = PeakIdentifications.FixedModifications;
            SearchEnginePeptide[][] peptides = new SearchEnginePeptide[identificationIndices.Length][];
            for (int l = 0; l < identificationIndices.Length; l++)
            {
                SearchEnginePeptide[] sps = PeakIdentifications.GetPeptidesAt(l);
                List<SearchEnginePeptide> list = new List<SearchEnginePeptide>();
                foreach (SearchEnginePeptide sp in sps)
                {
                    if (!sp.ValidModifications())
                        continue;
                    list.Add(sp);
                }
                peptides[l] = list.ToArray();
            }
            int boun = 0;
            int[] selection = new int[identificationIndices.Length];
            for (int i = 0; i < identificationIndices.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    selection[boun++] = i;
                }
            }
            Array.Resize(ref selection, boun);
            peptides = ArrayUtils.SubArray(peptides, selection);
            identificationIndices = ArrayUtils.SubArray(identificationIndices, selection);
            fixedMods = ArrayUtils.SubArray(fixedMods, selection);
            PeakIdentifications.SetData(identificationIndices, peptides, fixedMods);
            PeakIdentifications.Write();
        }

        /// <summary>
        /// Returns the scan-keyed store for a query type, or null for any type outside the three
        /// listed.
        /// </summary>
        internal Identifications GetIdentifications(QueryType type)
        {
            switch (type)
            {
                case QueryType.Multiplet:
                    return MultiIdentifications;
                case QueryType.Isotope:
                    return IsotopeIdentifications;
                case QueryType.Raw:
                    return PeakIdentifications;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only multiplet and isotope all-ion stores exist; every other type gives null.
        /// </summary>
        internal IdentificationsAif GetIdentificationsAif(QueryType type)
        {
            switch (type)
            {
                case QueryType.Multiplet:
                    return MultiIdentificationsAif;
                case QueryType.Isotope:
                    return IsotopeIdentificationsAif;
                default:
                    return null;
            }
        }

        internal IdentificationsSp GetIdentificationsSp()
        {
            return MultiIdentificationsSp;
        }

        /// <summary>
        /// Adds protein-to-peptide entries from every store in use into the shared table. The three
        /// scan-keyed stores always contribute. The second-peptide store contributes only when
        /// requested, and the all-ion stores only for all-ion-fragmentation runs, with their own
        /// spectra.
        /// </summary>
        internal void FillProteinToPepTable(Dictionary<string, HashSet<string>> protIdToPepSeqs, ProteinSet proteinSet, bool secondPeptide, GroupParams groupParams, MaxQuantParams mqpar)
        {
            MultiIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            IsotopeIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            PeakIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            if (secondPeptide)
            {
                MultiIdentificationsSp.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            }
            if (groupParams.lcmsRunType == LcmsRunType.AllIonFragmentation)
            {
                MultiIdentificationsAif.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsDataAif, groupParams);
                IsotopeIdentificationsAif.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsDataAif, groupParams);
            }
        }

        /// <summary>
        /// Feeds identified peptides from each store into the shared peptide arrays for this file.
        /// The all-ion and second-peptide stores are included only when the parameters enable them.
        /// </summary>
        internal void ProcessSearchEnginePeptides(int fileIndex, Dictionary<string, int> proteinIdToGroupIndex, IdentifiedPeptide[] peptides, string[] peptideSequences, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            MultiIdentifications.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, RawFileLayer, MsmsData, peptides, peptideSequences, ReQuantResult, proteinSet, BasePath);
            IsotopeIdentifications.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, RawFileLayer, MsmsData, peptides, peptideSequences, ReQuantResult, proteinSet, BasePath);
            PeakIdentifications.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, RawFileLayer, MsmsData, peptides, peptideSequences, ReQuantResult, proteinSet, BasePath);
            if (mqpar.HasAif)
            {
                MultiIdentificationsAif.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, MsmsDataAif, peptides, peptideSequences, ReQuantResult, proteinSet);
                IsotopeIdentificationsAif.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, MsmsDataAif, peptides, peptideSequences, ReQuantResult, proteinSet);
            }
            if (mqpar.secondPeptide)
            {
                MultiIdentificationsSp.ProcessPeptides(mqpar, fileIndex, proteinIdToGroupIndex, PeakListLayer, RawFileLayer, MsmsData,
                    peptides, peptideSequences, ReQuantResult, proteinSet);
            }
        }

        /// <summary>
        /// Adds cross-run matches to the identified peptides of this file. A match is skipped when
        /// it has no entry for fileIndex, when its sequence is absent from peptideSequences, or
        /// when it fails the score thresholds.
        /// </summary>
        internal void ProcessMatchedPeptides(
            int fileIndex, IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences, MassList[] matches, byte multiplicity, double timeTol, MaxQuantParams mqpar)
        {
            foreach (MassList match in matches)
            {
                int pos = match.GetIndexFromFileIndex(fileIndex);
                if (pos < 0)
                    continue;
                int silInd = match.GetMultipletIndex(pos);
                Multiplet sil = PeakListLayer.GetMultiplet(silInd);
                // Binary search requires peptideSequences to be sorted; the found position also
                // indexes identifiedPeptides, so both arrays must be parallel.
                int idPos = Array.BinarySearch(peptideSequences, match.Sequence);
                if (idPos < 0)
                    continue;
                if (ValidMatchScore(match, mqpar))
                {
                    identifiedPeptides[idPos].AddMatches(match.GetTrueModifications(), fileIndex,
                        silInd, sil, PeakListLayer, match.FixedMods, multiplicity, 
                        match.ModProbabilities, match.AvTime, timeTol, match.Score);
                }
            }
        }

        /// <summary>
        /// Applies separate minimum score and delta score for unmodified and modified matches.
        /// Example: with an unmodified minimum of 40, an unmodified match scoring 35 is rejected
        /// whatever its delta score.
        /// </summary>
        private static bool ValidMatchScore(MassList match, MaxQuantParams mqpar)
        {
            if (match.Score <
                (match.GetTrueModifications().Count == 0
                    ? mqpar.minScoreUnmodifiedPeptides
                    : mqpar.minScoreModifiedPeptides))
            {
                return false;
            }
            if (match.DeltaScore <
                (match.GetTrueModifications().Count == 0
                    ? mqpar.minDeltaScoreUnmodifiedPeptides
                    : mqpar.minDeltaScoreModifiedPeptides))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Picks, among the MS/MS scans linked to a multiplet, the one whose top peptide scores
        /// highest in the multiplet store. It returns that scan's full peptide list, fixed
        /// modifications and scan number. With no hit it returns null, null and -1.
        /// </summary>
        internal SearchEnginePeptide[] GetBestHitForMultiplet(int mid, out ushort[] fixedMods, out int scanNum)
        {
            int[] msmsIds = PeakListLayer.GetMsmsIdsForMultiplet(mid);
            byte[] msmsPrecs = PeakListLayer.GetMsmsPrecForMultiplet(mid);
            SearchEnginePeptide[] bestPeptides = null;
            ushort[] bfixedMods = null;
            double bestScore = Double.MinValue;
            int bNum = -1;
            for (int i = 0; i < msmsIds.Length; ++i)
            {
                int id = msmsIds[i];
                int sNum = PeakListLayer.GetScanNumberFromMs2Index(id);
                int pos = MultiIdentifications.GetIndexByScanNumber(sNum, msmsPrecs[i]);
                if (pos < 0)
                    continue;
                SearchEnginePeptide[] peptides = MultiIdentifications.GetPeptidesAt(pos);
                ushort[] fixedMod = MultiIdentifications.FixedModifications[pos];
                // Reads the top peptide, so each stored entry must hold at least one peptide; the
                // filter methods drop empty entries before writing.
                double score = peptides[0].Score;
                // Strict comparison keeps the earlier scan on a tie.
                if (score <= bestScore)
                    continue;
                bestScore = score;
                bestPeptides = peptides;
                bNum = sNum;
                bfixedMods = fixedMod;
            }
            fixedMods = bfixedMods;
            scanNum = bNum;
            return bestPeptides;
        }

        /// <summary>
        /// Empty lists are turned into null so callers test one case.
        /// </summary>
        internal SearchEnginePeptide[] GetBestAifPeptideForMultiplet(int mid)
        {
            SearchEnginePeptide[] peptides = MultiIdentificationsAif.GetPeptidesByIndex(mid);
            if (peptides == null || peptides.Length == 0)
                return null;
            return peptides;
        }

        /// <summary>
        /// Collects distinct sequences across the stores in use; the HashSet removes duplicates and
        /// gives no particular order.
        /// </summary>
        internal string[] GetIdentifiedSequences(bool secondPeptide, bool hasAif)
        {
            HashSet<string> set = new HashSet<string>();
            MultiIdentifications.AddSequences(set);
            IsotopeIdentifications.AddSequences(set);
            PeakIdentifications.AddSequences(set);
            if (secondPeptide)
            {
                MultiIdentificationsSp.AddSequences(set);
            }
            if (hasAif)
            {
                MultiIdentificationsAif.AddSequences(set);
                IsotopeIdentificationsAif.AddSequences(set);
            }
            return set.ToArray();
        }

        /// <summary>
        /// Looks up a scan and precursor in the multiplet, isotope and peak stores in turn and
        /// describes the top peptide of the first hit. The return value is the peptide's IsForward
        /// result, so a found peptide can still return false. With no hit all outputs are null or
        /// empty, score is 0 and the result is false.
        /// </summary>
        internal bool IsIdentified(int scanNum, byte prec, out string sequence, out string modSequence, out string modi, out double score, ProteinSet proteinSet, out string[] proteins)
        {
            Identifications msIden = MultiIdentifications;
            int pos = msIden.GetIndexByScanNumber(scanNum, prec);
            SearchEnginePeptide peptide;
            if (pos >= 0)
            {
                peptide = msIden.GetPeptidesAt(pos)[0];
                sequence = peptide.Sequence;
                PeptideModificationState modis = peptide.Modifications.GetTrueModifications();
                // modi is the text form of the modification counts; modSequence marks only the
                // true modifications on the sequence.
                modi = modis.ProjectToCounts().ToString();
                modSequence = MsUtil.GetModifiedSequence(sequence, modis);
                score = peptide.Score;
                proteins = peptide.GetProteinIds(proteinSet);
                return peptide.IsForward(proteinSet);
            }
            Identifications iso = IsotopeIdentifications;
            pos = iso.GetIndexByScanNumber(scanNum, prec);
            if (pos >= 0)
            {
                peptide = iso.GetPeptidesAt(pos)[0];
                sequence = peptide.Sequence;
                PeptideModificationState modis = peptide.Modifications.GetTrueModifications();
                modi = modis.ProjectToCounts().ToString();
                modSequence = MsUtil.GetModifiedSequence(sequence, modis);
                score = peptide.Score;
                proteins = peptide.GetProteinIds(proteinSet);
                return peptide.IsForward(proteinSet);
            }
            Identifications pip = PeakIdentifications;
            pos = pip.GetIndexByScanNumber(scanNum, prec);
            if (pos >= 0)
            {
                peptide = pip.GetPeptidesAt(pos)[0];
                sequence = peptide.Sequence;
                PeptideModificationState modis = peptide.Modifications.GetTrueModifications();
                modi = modis.ProjectToCounts().ToString();
                modSequence = MsUtil.GetModifiedSequence(sequence, modis);
                score = peptide.Score;
                proteins = peptide.GetProteinIds(proteinSet);
                return peptide.IsForward(proteinSet);
            }
            sequence = null;
            modSequence = null;
            modi = null;
            score = 0;
            proteins = new string[0];
            return false;
        }

        /// <summary>
        /// Returns the sequence of the highest-scoring top peptide among the multiplet's MS/MS
        /// scans. Only if none has a hit does it fall back to the top all-ion peptide for the
        /// multiplet index, and it may still return null.
        /// </summary>
        internal string GetBestSequenceForMultiplet(int index)
        {
            PeakListLayer pll = PeakListLayer;
            Identifications identifications = MultiIdentifications;
            int[] msmsIds = pll.GetMsmsIdsForMultiplet(index);
            byte[] msmsPrecs = pll.GetMsmsPrecForMultiplet(index);
            string bestPep = null;
            double bestScore = Double.MinValue;
            for (int i = 0; i < msmsIds.Length; ++i)
            {
                int id = msmsIds[i];
                int sNum = pll.GetScanNumberFromMs2Index(id);
                SearchEnginePeptide[] result = identifications.GetPeptidesByScanNumber(sNum, msmsPrecs[i]);
                if (result == null)
                    continue;
                string seq = result[0].Sequence;
                double score = result[0].Score;
                if (score <= bestScore)
                    continue;
                bestScore = score;
                bestPep = seq;
            }
            if (bestPep == null)
            {
                SearchEnginePeptide p = MultiIdentificationsAif.GetTopPeptideByIndex(index);
                if (p != null)
                    bestPep = p.Sequence;
            }
            return bestPep;
        }

        /// <summary>
        /// Same store order as the other overload, but returns the raw modification state and the
        /// stored fixed modifications instead of text forms.
        /// </summary>
        internal bool IsIdentified(int scanNum, byte prec, out string sequence, out PeptideModificationState varMods, out ushort[] fixedMods, ProteinSet proteinSet)
        {
            Identifications msIden = MultiIdentifications;
            int pos = msIden.GetIndexByScanNumber(scanNum, prec);
            if (pos >= 0)
            {
                SearchEnginePeptide peptide = msIden.GetPeptidesAt(pos)[0];
                sequence = peptide.Sequence;
                fixedMods = msIden.FixedModifications[pos];
                varMods = peptide.Modifications;
                return peptide.IsForward(proteinSet);
            }
            Identifications iso = IsotopeIdentifications;
            pos = iso.GetIndexByScanNumber(scanNum, prec);
            if (pos >= 0)
            {
                SearchEnginePeptide peptide = iso.GetPeptidesAt(pos)[0];
                sequence = peptide.Sequence;
                fixedMods = iso.FixedModifications[pos];
                varMods = peptide.Modifications;
                return peptide.IsForward(proteinSet);
            }
            Identifications pip = PeakIdentifications;
            pos = pip.GetIndexByScanNumber(scanNum, prec);
            if (pos >= 0)
            {
                SearchEnginePeptide peptide = pip.GetPeptidesAt(pos)[0];
                sequence = peptide.Sequence;
                fixedMods = pip.FixedModifications[pos];
                varMods = peptide.Modifications;
                return peptide.IsForward(proteinSet);
            }
            sequence = null;
            varMods = null;
            fixedMods = null;
            return false;
        }

        /// <summary>
        /// Reports whether any MS/MS scan linked to the multiplet has a forward top peptide in the
        /// multiplet store. The ids are sorted ascending with their precursors reordered in
        /// parallel, and the sorted ids are handed back through msmsIds. Scanning stops at the
        /// first forward hit.
        /// </summary>
        internal bool IsMultipletIdentified(int silInd, out int[] msmsIds, ProteinSet proteinSet)
        {
            msmsIds = PeakListLayer.GetMsmsIdsForMultiplet(silInd);
            byte[] msmsPrecs = PeakListLayer.GetMsmsPrecForMultiplet(silInd);
            if (msmsIds.Length == 0)
                return false;

            int[] ord = ArrayUtils.Order(msmsIds);
            msmsIds = ArrayUtils.SubArray(msmsIds, ord);
            msmsPrecs = ArrayUtils.SubArray(msmsPrecs, ord);
            Identifications msIden = MultiIdentifications;
            for (int k = 0; k < msmsIds.Length; ++k)
            {
                int msemsId = msmsIds[k];
                int scanNum = RawFileLayer.Ms2ScanNumbers[msemsId];
                int pos = msIden.GetIndexByScanNumber(scanNum, msmsPrecs[k]);
                if (pos >= 0)
                {
                    SearchEnginePeptide peptide = msIden.GetPeptidesAt(pos)[0];
                    if (peptide.IsForward(proteinSet))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the three stores in the usual order; the first store holding the scan decides,
        /// even if its peptide is not forward.
        /// </summary>
        internal bool IsIdentified(int scanNum, byte precursor, ProteinSet proteinSet)
        {
            Identifications msIden = MultiIdentifications;
            int pos = msIden.GetIndexByScanNumber(scanNum, precursor);
            if (pos >= 0)
            {
                SearchEnginePeptide peptide = msIden.GetPeptidesAt(pos)[0];
                return peptide.IsForward(proteinSet);
            }
            Identifications iso = IsotopeIdentifications;
            pos = iso.GetIndexByScanNumber(scanNum, precursor);
            if (pos >= 0)
            {
                SearchEnginePeptide peptide = iso.GetPeptidesAt(pos)[0];
                return peptide.IsForward(proteinSet);
            }
            Identifications pip = PeakIdentifications;
            pos = pip.GetIndexByScanNumber(scanNum, precursor);
            if (pos >= 0)
            {
                SearchEnginePeptide peptide = pip.GetPeptidesAt(pos)[0];
                return peptide.IsForward(proteinSet);
            }
            return false;
        }

        /// <summary>
        /// Returns the top peptide of the first store holding the scan and precursor, or null when
        /// none does.
        /// </summary>
        internal SearchEnginePeptide GetSearchEnginePeptide(int msmsScanNumber, byte precursor)
        {
            Identifications msIden = MultiIdentifications;
            int pos = msIden.GetIndexByScanNumber(msmsScanNumber, precursor);
            if (pos >= 0)
            {
                return msIden.GetPeptidesAt(pos)[0];
            }
            msIden = IsotopeIdentifications;
            pos = msIden.GetIndexByScanNumber(msmsScanNumber, precursor);
            if (pos >= 0)
            {
                return msIden.GetPeptidesAt(pos)[0];
            }
            msIden = PeakIdentifications;
            pos = msIden.GetIndexByScanNumber(msmsScanNumber, precursor);
            if (pos >= 0)
            {
                return msIden.GetPeptidesAt(pos)[0];
            }
            return null;
        }

        /// <summary>
        /// -1 signals that no peptide was found for the scan.
        /// </summary>
        internal int GetLabelIndex(int msmsScanNumber, byte precursor, char[] aas, byte multiplicity, string[][] labels)
        {
            SearchEnginePeptide spep = GetSearchEnginePeptide(msmsScanNumber, precursor);
            if (spep == null)
                return -1;
            return spep.CalcLabelIndex(aas, multiplicity, labels);
        }

        /// <summary>
        /// Describes an MS/MS precursor at the best available level. A multiplet gives
        /// precursorType 0 and an isotope cluster gives type 1, both with charge and m/z from the
        /// neutral mass. Otherwise type 2 is reported with charge 0 and the m/z of the matched peak
        /// or the raw parent m/z.
        /// </summary>
        public void GetPrecursorInfo(out byte charge, out double mz, out byte precursorType, int scannumber, int precursor)
        {
            int[] msIds = PeakListLayer.GetMultipletInfoForMsmsScanNumber(scannumber, precursor);
            {
                if (msIds != null)
                {
                    int msId = msIds[0];
                    charge = (byte)PeakListLayer.GetMultipletCharge(msId);
                    double mass = PeakListLayer.GetMultiplet(msId).Mass;
                    // m/z is mass over charge plus one proton mass; example: mass 1000 at charge 2
                    // gives 500 plus the proton mass.
                    mz = (mass / charge) + MolUtil.MassProton;
                    precursorType = 0;
                    return;
                }

                int isoId = PeakListLayer.GetIsotopeIndexForMsmsScanNumber(scannumber, precursor);
                IsotopeCluster iso = null;
                if (isoId != -1)
                {
                    iso = PeakListLayer.GetIsotopeCluster(isoId);
                }
                if (isoId != -1 && iso != null)
                {
                    charge = (byte)(iso.Charge);
                    // Mass is estimated from the single cluster starting at its isotope pattern
                    // start.
                    double mass = PeakListLayer.GetMassEstimate(new[] { isoId }, new[] { iso.IsotopePatternStart }, new double[1]);
                    mz = (mass / charge) + MolUtil.MassProton;
                    precursorType = 1;
                    return;
                }
                int peakId = PeakListLayer.GetPeakIndexForMsmsScanNumber(scannumber, precursor);
                {
                    if (peakId != -1)
                        mz = PeakListLayer.GetMz(peakId);
                    else
                    {
                        int ms2Id = RawFileLayer.GetMs2IndexFromScanNumber(scannumber);
                        // Without a known MS/MS index the m/z starts at 0.0 and then falls to the
                        // 1.0 floor below.
                        mz = ms2Id >= 0 ? RawFileLayer.GetMs2ParentMz(ms2Id)[precursor] : 0.0;
                        if (Double.IsNaN(mz) || mz < 1)
                        {
                            mz = ms2Id >= 0 ? RawFileLayer.GetMs2ParentMz(ms2Id)[precursor] : 0.0;
                            // NaN or values below 1 are replaced by 1.0, so the reported m/z is
                            // never below 1.
                            if (Double.IsNaN(mz) || mz < 1)
                                mz = 1.0;
                        }
                    }
                    charge = 0;
                    precursorType = 2;
                    return;
                }
            }
        }

        /// <summary>
        /// True when any linked MS/MS scan is identified in any scan-keyed store. For runs with
        /// all-ion data it is also true when the all-ion store holds the multiplet index.
        /// </summary>
        internal bool MultipletIsIdentified(int ind, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            int[] msms = PeakListLayer.GetMsmsIdsForMultiplet(ind);
            byte[] msmsPrecs = PeakListLayer.GetMsmsPrecForMultiplet(ind);
            for (int i = 0; i < msms.Length; ++i)
            {
                int msmsId = msms[i];
                int scan = RawFileLayer.GetScanNumberFromMs2Index(msmsId);
                if (IsIdentified(scan, msmsPrecs[i], proteinSet))
                {
                    return true;
                }
            }
            return mqpar.HasAif && MultiIdentificationsAif.Contains(ind);
        }

        /// <summary>
        /// Disposes the stores and clears the references; the layer is not usable afterwards.
        /// </summary>
        public void Dispose()
        {
            if (MsmsData != null)
                MsmsData.Dispose();
            if (MsmsDataAif != null)
                MsmsDataAif.Dispose();
            if (MultiIdentifications != null)
                MultiIdentifications.Dispose();
            if (IsotopeIdentifications != null)
                IsotopeIdentifications.Dispose();
            if (PeakIdentifications != null)
                PeakIdentifications.Dispose();
            if (ReQuantResult != null)
                ReQuantResult.Dispose();
            if (MultiDpi != null)
                MultiDpi.Dispose();
            if (IsoDpi != null)
                IsoDpi.Dispose();
            if (DenovoIdentifications != null)
                DenovoIdentifications.Dispose();
            if (Results != null)
            {
                Results.Dispose();
                Results = null;
            }
            BasePath = null;
            MultiIdentifications = null;
            IsotopeIdentifications = null;
            PeakIdentifications = null;
            MsmsData = null;
            MsmsDataMsx = null;
            MsmsDataAif = null;
            ReQuantResult = null;
            MultiDpi = null;
            IsoDpi = null;
            DenovoIdentifications = null;
        }

        internal float[] Ms1Rt
        {
            get { return RawFileLayer.Ms1Rt; }
        }

        internal float[] Ms2Rt
        {
            get { return RawFileLayer.Ms2Rt; }
        }

        /// <summary>
        /// The part of BasePath before its last backslash.
        /// </summary>
        public string BaseFolder
        {
            get { 
                int pos = BasePath.LastIndexOf('\\');
                return BasePath.Substring(0, pos);
            }
        }

        /// <summary>
        /// Same as Dispose, except the three scan-keyed identification stores are released through
        /// their DeepDispose.
        /// </summary>
        internal void DeepDispose()
        {
            if (MsmsData != null)
                MsmsData.Dispose();
            if (MsmsDataAif != null)
                MsmsDataAif.Dispose();
            if (MultiIdentifications != null)
                MultiIdentifications.DeepDispose();
            if (IsotopeIdentifications != null)
                IsotopeIdentifications.DeepDispose();
            if (PeakIdentifications != null)
                PeakIdentifications.DeepDispose();
            if (ReQuantResult != null)
                ReQuantResult.Dispose();
            if (MultiDpi != null)
                MultiDpi.Dispose();
            if (IsoDpi != null)
                IsoDpi.Dispose();
            if (DenovoIdentifications != null)
                DenovoIdentifications.Dispose();
            if (Results != null)
            {
                Results.Dispose();
                Results = null;
            }
            BasePath = null;
            MultiIdentifications = null;
            IsotopeIdentifications = null;
            PeakIdentifications = null;
            MsmsData = null;
            MsmsDataMsx = null;
            MsmsDataAif = null;
            ReQuantResult = null;
            MultiDpi = null;
            IsoDpi = null;
            DenovoIdentifications = null;
        }

        public CombinedData GetCombinedData()
        {
            return Run.GetCombinedData();
        }

        /// <summary>
        /// Looks up hits by scan and precursor in the store for the query type; types other than
        /// the three listed return null.
        /// </summary>
        public SearchEnginePeptide[] GetPeptidesByScanNumber(QueryType type, int scanNumber, byte precIndex)
        {
            switch (type)
            {
                case QueryType.Multiplet:
                    return MultiIdentifications.GetPeptidesByScanNumber(scanNumber, precIndex);
                case QueryType.Isotope:
                    return IsotopeIdentifications.GetPeptidesByScanNumber(scanNumber, precIndex);
                case QueryType.Raw:
                    return PeakIdentifications.GetPeptidesByScanNumber(scanNumber, precIndex);
                default:
                    return null;
            }
        }

    }
}
