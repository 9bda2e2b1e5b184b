/*
 * Holds one parameter group's search and quantification settings in an XML-serializable form, and
 * turns them into SearchEngineParams for the first and main search passes. Enum fields are
 * XmlIgnore'd and serialized through int properties, and the per-channel label lists are flattened
 * to "; "-joined strings the same way. Label and variable-modification names are resolved through
 * Tables.Modifications to build modification sets, labeled amino acids and an overlap check.
 * Isobaric labels are checked and laid out as a reporter-mass by site grid. From that grid come
 * the reporter count, the lightest reporter mods (added as fixed mods for reporter-ion runs) and
 * an isotope-impurity correction matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BasicLib.Util;
using MaxQuant2.Data;
using MaxQuant2.Lfq;
using MsLib;
using MsLib.Data;
using MsLib.Decoy;
using MsLib.Enums;
using MsLib.Mol;
using MsLib.Search;

namespace MaxQuant2.Basic
{
    [Serializable]
    [XmlRoot(ElementName = "GroupParams", IsNullable = false)]
    public class GroupParams : BasicGroupParams
    {
        /// <summary>
        /// labels[i] lists the label modification names of channel i; GetLabelModificationInds and
        /// GetLabeledAAs read only channels below multiplicity, so labels must have at least that
        /// many entries.
        /// </summary>
        [XmlIgnore] public string[][] labels;

        [XmlArray("labels", IsNullable = true)]
        public string[] LabelArray
        {
            get
            {
                // Null and empty both serialize as null rather than as an empty array.
                if (labels == null || labels.Length == 0)
                    return null;
                var ret = new string[labels.Length];
                for (var i = 0; i < labels.Length; i++)
                    if (labels[i] != null)
                        ret[i] = StringUtils.Concat("; ", labels[i]);
                return ret;
            }
            set
            {
                // A null value leaves labels as it was; RemoveEmptyEntries turns an empty string
                // into a channel with zero labels.
                if (value != null)
                {
                    labels = new string[value.Length][];
                    for (var i = 0; i < labels.Length; i++)
                        labels[i] = value[i].Split(new[] {"; "}, StringSplitOptions.RemoveEmptyEntries);
                }
            }
        }

        /// <summary>
        /// ReporterIon makes GetSearchEngineParams append the lightest reporter mods to the fixed
        /// modifications.
        /// </summary>
        [XmlIgnore] public LcmsRunType lcmsRunType = LcmsRunType.Standard;

        [XmlElement("lcmsRunType")]
        public int LcMsRunType
        {
            get { return (int) lcmsRunType; }
            // The int is cast without a range check, so any integer read from XML is stored as is.
            set { lcmsRunType = (LcmsRunType) value; }
        }

        [XmlIgnore] public LfqMode lfqMode = Lfq.LfqMode.None;
        [XmlElement("useNormRatiosForHybridLfq")] public bool useNormRatiosForHybridLfq;

        [XmlElement("lfqMode")]
        public int LfqMode
        {
            get { return (int) lfqMode; }
            set { lfqMode = (LfqMode) value; }
        }

        [XmlElement("maxLabeledAa")] public int maxLabeledAa;
        [XmlElement("maxNmods")] public int maxNmods;
        [XmlElement("maxMissedCleavages")] public int maxMissedCleavages;
        [XmlIgnore] public EnzymeMode enzymeMode = MsLib.Enums.EnzymeMode.Standard;
        [XmlIgnore] public EnzymeMode enzymeModeFirstSearch = MsLib.Enums.EnzymeMode.Standard;
        /// <summary>
        /// Number of label channels that GetLabelModificationInds and GetLabeledAAs walk through.
        /// </summary>
        [XmlElement("multiplicity")] public byte multiplicity;

        [XmlElement("enzymeMode")]
        public int EnzymeMode
        {
            get { return (int) enzymeMode; }
            set { enzymeMode = (EnzymeMode) value; }
        }

        [XmlElement("enzymeModeFirstSearch")]
        public int EnzymeModeFirstSearch
        {
            get { return (int) enzymeModeFirstSearch; }
            set { enzymeModeFirstSearch = (EnzymeMode) value; }
        }

        [XmlArray("enzymes")] public string[] enzymes;
        [XmlArray("enzymesFirstSearch")] public string[] enzymesFirstSearch;
        /// <summary>
        /// With this flag set, the first search uses enzymesFirstSearch and enzymeModeFirstSearch
        /// instead of the main-search enzyme settings.
        /// </summary>
        [XmlElement("useEnzymeFirstSearch")] public bool useEnzymeFirstSearch;
        [XmlElement("useVariableModificationsFirstSearch")] public bool useVariableModificationsFirstSearch;

        [XmlArray("variableModifications")] public string[] variableModifications;

        [XmlArray("isobaricLabels")] public string[] isobaricLabels;
        [XmlArray("variableModificationsFirstSearch")]
        public string[] variableModificationsFirstSearch;

        [XmlElement("hasAdditionalVariableModifications")]
        public bool hasAdditionalVariableModifications;

        [XmlArray("additionalVariableModifications")]
        public string[][] additionalVariableModifications;

        [XmlArray("additionalVariableModificationProteins")]
        public string[][] additionalVariableModificationProteins;

        [XmlElement("lfqMinEdgesPerNode")] public int lfqMinEdgesPerNode = 3;
        [XmlElement("lfqAvEdgesPerNode")] public int lfqAvEdgesPerNode = 6;
        [XmlElement("doMassFiltering")] public bool doMassFiltering;

        [XmlElement("fastLfq")] public bool fastLfq = true;

        /// <summary>
        /// Replaces mainSearchTol in GetSearchEngineParams for the first search;
        /// GetAifSearchEngineParams never reads it.
        /// </summary>
        [XmlElement("firstSearchTol")] public double firstSearchTol;

        [XmlElement("mainSearchTol")] public double mainSearchTol;

        [XmlElement("lfqMinRatioCount")] public int lfqMinRatioCount = 2;

        /// <summary>
        /// Number of distinct reporter masses. Every read runs the full isobaric-label check, so an
        /// invalid label set throws here.
        /// </summary>
        public int ReporterMultiplicity
        {
            get
            {
                double[] allMasses;
                string[] allSpecs;
                Modification[][] representativeMods;
                double[,] correction;

                GetIsobaricLabels(out allMasses, out allSpecs, out representativeMods, out correction);

                return allMasses.Length;
            }
        }

        /// <summary>
        /// ind must be a valid channel of labels, and every name in it must be a key of
        /// Tables.Modifications.
        /// </summary>
        public Modification[] GetModificationsByLabels(int ind)
        {
            var mods = new Modification[labels[ind].Length];
            for (var i = 0; i < labels[ind].Length; i++)
                mods[i] = Tables.Modifications[labels[ind][i]];

            return mods;
        }

        /// <summary>
        /// Starts from the main-search settings and, when firstSearch is true, swaps in the
        /// first-search values. Variable mods and enzymes change only if their flags are set. Fasta
        /// files, tolerance, score, mass cap and decoy mode change whenever firstSearch is true.
        /// </summary>
        public SearchEngineParams GetSearchEngineParams(bool firstSearch, MaxQuantParams mqpar)
        {
            var variableModifications1 = variableModifications;
            if (firstSearch && useVariableModificationsFirstSearch)
                variableModifications1 = variableModificationsFirstSearch;
            var enzymes1 = enzymes;
            var enzymeMode1 = enzymeMode;
            if (firstSearch && useEnzymeFirstSearch)
            {
                enzymes1 = enzymesFirstSearch;
                enzymeMode1 = enzymeModeFirstSearch;
            }
            var fastaFiles = mqpar.fastaFiles;
            if (firstSearch)
                fastaFiles = mqpar.FastaFilesFirstSearch;
            var maxNmods1 = maxNmods;
            // Caps modifications per peptide at two in the first search, e.g. 5 becomes 2 while 1
            // stays 1.
            if (firstSearch)
                maxNmods1 = Math.Min(2, maxNmods1);

            var mainSearchTol1 = mainSearchTol;
            if (firstSearch)
                mainSearchTol1 = firstSearchTol;

            // The first search passes 100 as the score argument and the main search passes 250.
            var minScore = 250;
            if (firstSearch)
                minScore = 100;

            var maxPeptideMass = mqpar.maxPeptideMass;
            // First-search peptide mass is capped at 4000, e.g. 6000 becomes 4000 and 3500 is
            // kept.
            if (firstSearch)
                maxPeptideMass = Math.Min(4000, maxPeptideMass);

            var fixedModifications = mqpar.fixedModifications;
            // Reporter-ion runs search with one representative reporter label per site as a fixed
            // mod, next to the configured fixed modifications.
            if (lcmsRunType == LcmsRunType.ReporterIon)
            {
                var masModifications = Modification.ToStrings(GetLightestReporterMods());
                fixedModifications = ArrayUtils.Concat(fixedModifications, masModifications);
            }

            var decoyMode = mqpar.DecoyMode;
            if (firstSearch)
                decoyMode = DecoyMode.revert;

            // In the first search the additional variable modifications are switched off and
            // passed as empty arrays, not the configured ones.
            return new SearchEngineParams(enzymes1, enzymeMode1, maxMissedCleavages,
                variableModifications1, fixedModifications,
                fastaFiles, decoyMode, mqpar.includeContamiants, mqpar.equalIl, mqpar.specialAas,
                mainSearchTol1, minScore, hasAdditionalVariableModifications && !firstSearch,
                firstSearch ? new string[0][] : additionalVariableModifications,
                firstSearch ? new string[0][] : additionalVariableModificationProteins, mqpar.topxWindow,
                maxPeptideMass, maxNmods1, false, mqpar.minPeptideLengthForUnspecificSearch,
                mqpar.maxPeptideLengthForUnspecificSearch);
        }

        /// <summary>
        /// Same first-search swaps as GetSearchEngineParams for mods, enzymes, mod count, mass cap,
        /// decoy mode and additional mods. It differs in that it always uses mqpar.fastaFiles,
        /// mainSearchTol and 250, adds no reporter mods, passes the labels, and passes true where
        /// the other method passes false.
        /// </summary>
        public SearchEngineParams GetAifSearchEngineParams(bool firstSearch1, MaxQuantParams mqpar)
        {
            var variableModifications1 = variableModifications;
            if (firstSearch1 && useVariableModificationsFirstSearch)
                variableModifications1 = variableModificationsFirstSearch;

            var enzymes1 = enzymes;
            var enzymeMode1 = enzymeMode;
            if (firstSearch1 && useEnzymeFirstSearch)
            {
                enzymes1 = enzymesFirstSearch;
                enzymeMode1 = enzymeModeFirstSearch;
            }


            var maxNmods1 = maxNmods;
            if (firstSearch1)
                maxNmods1 = Math.Min(2, maxNmods1);

            var maxPeptideMass = mqpar.maxPeptideMass;
            if (firstSearch1)
                maxPeptideMass = Math.Min(4000, maxPeptideMass);


            return new SearchEngineParams(enzymes1, enzymeMode1, maxMissedCleavages,
                variableModifications1, mqpar.fixedModifications,
                true, labels,
                mqpar.fastaFiles, firstSearch1 ? DecoyMode.revert : mqpar.DecoyMode, mqpar.includeContamiants,
                mqpar.equalIl, mqpar.specialAas,
                mainSearchTol, 250, hasAdditionalVariableModifications && !firstSearch1,
                firstSearch1 ? new string[0][] : additionalVariableModifications,
                firstSearch1 ? new string[0][] : additionalVariableModificationProteins, mqpar.topxWindow,
                maxPeptideMass, maxNmods1, true, mqpar.minPeptideLengthForUnspecificSearch,
                mqpar.maxPeptideLengthForUnspecificSearch);
        }

        /// <summary>
        /// Collects the Index of every label modification in channels 0 to multiplicity-1; a label
        /// shared by several channels appears once.
        /// </summary>
        public HashSet<ushort> GetLabelModificationInds()
        {
            var hash = new HashSet<ushort>();
            for (byte ind = 0; ind < multiplicity; ind++)
                foreach (var mod in GetModificationsByLabels(ind))
                    hash.Add(mod.Index);
            return hash;
        }

        /// <summary>
        /// Keeps variable mods with at least one amino acid that are internal, in
        /// variableModifications order; GetInternalModificationStrings uses the same test and
        /// returns the names, so the two results line up by position.
        /// </summary>
        public Modification[] GetInternalModifications()
        {
            var ret = new List<Modification>();
            foreach (var variableModification in variableModifications)
            {
                var mod = Tables.Modifications[variableModification];
                if (mod.AaCount > 0 && mod.IsInternal)
                    ret.Add(mod);
            }
            return ret.ToArray();
        }

        public string[] GetInternalModificationStrings()
        {
            var ret = new List<string>();
            foreach (var variableModification in variableModifications)
            {
                var mod = Tables.Modifications[variableModification];
                if (mod.AaCount > 0 && mod.IsInternal)
                    ret.Add(variableModification);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Variable mods flagged as N-terminal step, in configured order; GetCtermStepModifications
        /// is the C-terminal counterpart.
        /// </summary>
        public Modification[] GetNtermStepModifications()
        {
            var ret = new List<Modification>();
            foreach (var variableModification in variableModifications)
            {
                var mod = Tables.Modifications[variableModification];
                if (mod.IsNterminalStep)
                    ret.Add(mod);
            }
            return ret.ToArray();
        }

        public Modification[] GetCtermStepModifications()
        {
            var ret = new List<Modification>();
            foreach (var variableModification in variableModifications)
            {
                var mod = Tables.Modifications[variableModification];
                if (mod.IsCterminalStep)
                    ret.Add(mod);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Letters follow the order of the HashSet in GetLabeledAAs, so callers should not rely on
        /// their order.
        /// </summary>
        public char[] GetCharLabeledAAs()
        {
            var labeledAAs = GetLabeledAAs();
            var res = new char[labeledAAs.Length];
            for (var i = 0; i < labeledAAs.Length; i++)
                res[i] = labeledAAs[i].Letter;
            return res;
        }

        /// <summary>
        /// One entry per distinct amino acid named by any label in channels below multiplicity.
        /// </summary>
        private AminoAcid[] GetLabeledAAs()
        {
            var hash = new HashSet<AminoAcid>();
            for (byte ind = 0; ind < multiplicity; ind++)
                foreach (var label in labels[ind])
                {
                    var aa = LabelModification.GetAminoAcidFromLabel(label);
                    if (!hash.Contains(aa))
                        hash.Add(aa);
                }

            return ArrayUtils.ToArray(hash);
        }

        public AminoAcid[] GetAllAas()
        {
            return MolUtil.CalcAllAas(labels);
        }

        /// <summary>
        /// Returns the first block from CalcModificationBlocks, one label per site. It reads
        /// element 0, so there must be at least one isobaric label.
        /// </summary>
        public Modification[] GetLightestReporterMods()
        {
            double[] allMasses;
            string[] allSpecs;
            Modification[][] representativeMods;
            double[,] correction;
            GetIsobaricLabels(out allMasses, out allSpecs, out representativeMods, out correction);
            return representativeMods[0];
        }

        /// <summary>
        /// Each label must sit at Anywhere, AnyNterm or AnyCterm, with one site, one diagnostic ion
        /// and no neutral losses. Rows of the returned grid are distinct diagnostic masses and
        /// columns are distinct site keys. Example: six labels on two sites ("K" and "-N") with
        /// three masses give 3 × 2 = 6 and pass; five labels fail the count check.
        /// </summary>
        public Modification[,] GetIsobaricLabels(out double[] allMasses, out string[] allSpecs,
            out Modification[][] representativeMods,
            out double[,] correction)
        {
            var mods = Tables.ToModifications(isobaricLabels);
            var specs = new string[mods.Length];
            var masses = new double[mods.Length];
            for (var i = 0; i < mods.Length; i++)
            {
                var mod = mods[i];
                if (!(mod.Position == ModificationPosition.Anywhere || mod.Position == ModificationPosition.AnyNterm
                      || mod.Position == ModificationPosition.AnyCterm))
                    throw new Exception("Illegal isobaric label: " + mod.Title);
                if (mod.Sites.Length != 1)
                    throw new Exception("Illegal isobaric label: " + mod.Title);
                var site = mod.Sites[0];
                if (site.diagnostic_collection.Length != 1)
                    throw new Exception("Illegal isobaric label: " + mod.Title);
                specs[i] = GetSpec(mod);
                if (site.neutralloss_collection != null && site.neutralloss_collection.Length > 0)
                    throw new Exception("Illegal isobaric label: " + mod.Title);
                masses[i] = GetMass(mod);
            }
            // The BinarySearch calls below depend on these unique arrays being in ascending order.
            allSpecs = ArrayUtils.UniqueValues(specs);
            allMasses = ArrayUtils.UniqueValues(masses);
            // The count check alone still lets duplicates through, e.g. two identical pairs on a 2
            // × 2 grid; the null-cell check further down rejects those.
            if (allSpecs.Length * allMasses.Length != mods.Length)
                throw new Exception("Illegal isobaric labels.");
            var ret = new Modification[allMasses.Length, allSpecs.Length];
            foreach (var mod in mods)
            {
                var spec = GetSpec(mod);
                var mass = GetMass(mod);
                // Both searches find a match because mass and spec are taken from the same labels
                // that filled the unique arrays.
                var ind1 = Array.BinarySearch(allMasses, mass);
                var ind2 = Array.BinarySearch(allSpecs, spec);
                ret[ind1, ind2] = mod;
            }
            for (var ind2 = 0; ind2 < ret.GetLength(1); ind2++)
                for (var ind1 = 0; ind1 < ret.GetLength(0); ind1++)
                {
                    if (ret[ind1, ind2] == null)
                        throw new Exception("Illegal isobaric labels.");
                    // Labels in one column must be isobaric: each delta mass within 0.1 of the
                    // row-0 label in that column.
                    if (ind1 > 0)
                        if (Math.Abs(ret[ind1, ind2].DeltaMass - ret[0, ind2].DeltaMass) > 0.1)
                            throw new Exception("Illegal isobaric labels.");
                }
            // Shifts the diagnostic masses, in place in the out array, to protonated reporter
            // masses.
            for (var i = 0; i < allMasses.Length; i++)
                allMasses[i] += MolUtil.MassProton;

            // Truncation gives the integer part, e.g. 126.13 becomes 126; GetCorrection matches
            // neighbours by these values.
            var nominalMasses = new int[allMasses.Length];
            for (var i = 0; i < nominalMasses.Length; i++)
                nominalMasses[i] = (int) allMasses[i];

            representativeMods = CalcModificationBlocks(ret);
            correction = GetCorrection(ret, nominalMasses);

            return ret;
        }

        /// <summary>
        /// Reads the four impurity percentages of each row's first-column label and divides them by
        /// 100. Each fraction goes to the row whose nominal mass is 2 or 1 below or 1 or 2 above;
        /// the diagonal keeps the rest. Example: 0, 0.5, 6.1 and 0.2 percent give 0, 0.005, 0.061,
        /// 0.002 and diagonal 0.932. A fraction with no neighbour row is dropped but still
        /// subtracted from the diagonal.
        /// </summary>
        private double[,] GetCorrection(Modification[,] mods, int[] nominalMasses)
        {
            var ll = mods.GetLength(0);
            var corr = new double[ll, ll]; //corr[i,j]: effect of i on j!

            for (var j = 0; j < ll; j++)
            {
                var mod = mods[j, 0];
                var Ch5 = mod.ReporterCorrectionM2 / 100;
                var Ch6 = mod.ReporterCorrectionM1 / 100;
                var Ch8 = mod.ReporterCorrectionP1 / 100;
                var Ch9 = mod.ReporterCorrectionP2 / 100;
                var Ch7 = 1 - Ch5 - Ch6 - Ch8 - Ch9;
                var m2 = Array.BinarySearch(nominalMasses, (nominalMasses[j] - 2));
                if (m2 >= 0)
                    corr[m2, j] = Ch5;
                var m1 = Array.BinarySearch(nominalMasses, (nominalMasses[j] - 1));
                if (m1 >= 0)
                    corr[m1, j] = Ch6;
                var p1 = Array.BinarySearch(nominalMasses, (nominalMasses[j] + 1));
                if (p1 >= 0)
                    corr[p1, j] = Ch8;
                var p2 = Array.BinarySearch(nominalMasses, (nominalMasses[j] + 2));
                if (p2 >= 0)
                    corr[p2, j] = Ch9;
                corr[j, j] = Ch7;
            }
            return corr;
        }

        /// <summary>
        /// In each column, a row's delta mass is replaced by its rank among that column's distinct
        /// values. The ranks are combined into rank_j × 10^j, so rows with the same code have the
        /// same delta mass in every column. Example: rank pairs (0,0), (1,1), (1,1) give codes 0,
        /// 11, 11, so rows 0 and 1 are kept. The first row of each code becomes a block.
        /// </summary>
        private Modification[][] CalcModificationBlocks(Modification[,] mods)
        {
            var indices = new int[mods.GetLength(0), mods.GetLength(1)];
            for (var j = 0; j < mods.GetLength(1); j++)
            {
                var masses = new double[mods.GetLength(0)];
                for (var i = 0; i < mods.GetLength(0); i++)
                    masses[i] = mods[i, j].DeltaMass;
                var allMasses = ArrayUtils.UniqueValues(masses);
                for (var i = 0; i < mods.GetLength(0); i++)
                    indices[i, j] = Array.BinarySearch(allMasses, masses[i]);
            }
            var tuple = new int[mods.GetLength(0)];
            for (var i = 0; i < mods.GetLength(0); i++)
                for (var j = 0; j < mods.GetLength(1); j++)
                    tuple[i] += (int) Math.Pow(10, j) * indices[i, j];
            var tupleTypes = ArrayUtils.UniqueValues(tuple);
            var type = new int[mods.GetLength(0)];
            for (var i = 0; i < type.Length; i++)
                type[i] = Array.BinarySearch(tupleTypes, tuple[i]);

            var found = new HashSet<int>();
            var inds = new List<int>();
            for (var i = 0; i < type.Length; i++)
                if (!found.Contains(type[i]))
                {
                    found.Add(type[i]);
                    inds.Add(i);
                }

            var massesFirstSpec = new double[inds.Count];
            for (var i = 0; i < massesFirstSpec.Length; i++)
                massesFirstSpec[i] = mods[inds[i], 0].DeltaMass;

            // Blocks are put in the order ArrayUtils.Order gives for their first-column delta
            // masses.
            var order = ArrayUtils.Order(massesFirstSpec);
            inds = ArrayUtils.SubList(inds, order);

            var ret = new Modification[inds.Count][];
            for (var i = 0; i < inds.Count; i++)
            {
                ret[i] = new Modification[mods.GetLength(1)];
                for (var j = 0; j < mods.GetLength(1); j++)
                    ret[i][j] = mods[inds[i], j];
            }

            return ret;
        }

        private static double GetMass(Modification label)
        {
            var site = label.Sites[0];
            return site.diagnostic_collection[0].Mass;
        }

        /// <summary>
        /// Site key: "-N" or "-C" for terminal labels, otherwise the site's amino acid as one
        /// character.
        /// </summary>
        private static string GetSpec(Modification label)
        {
            switch (label.Position)
            {
                case ModificationPosition.AnyNterm:
                    return "-N";
                case ModificationPosition.AnyCterm:
                    return "-C";
                default:
                    var site = label.Sites[0];
                    return $"{site.Aa}";
            }
        }

        /// <summary>
        /// True as soon as any amino acid of a variable mod is also an amino acid of some label,
        /// looking at every channel in labels and not only those below multiplicity.
        /// </summary>
        public bool LabelsAndVarModsOverlap()
        {
            var aas = new HashSet<char>();
            foreach (var mod in labels.SelectMany(s => s.Select(s1 => Tables.Modifications[s1])))
            {
                for (var i = 0; i < mod.AaCount; i++)
                    aas.Add(mod.GetAaAt(i));
            }
            foreach (var mod in variableModifications.Select(vm => Tables.Modifications[vm]))
                for (var i = 0; i < mod.AaCount; i++)
                    if (aas.Contains(mod.GetAaAt(i)))
                        return true;
            return false;
        }
    }
}
