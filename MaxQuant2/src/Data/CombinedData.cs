/*
 * Holds the combined results of a run as a set of binary files in one folder and loads each part
 * lazily on first access. Getters test a backing field for null and call the matching Read method.
 * If the file does not exist, the field stays null and the getter returns null, zero or an empty
 * result. Flat numbers for msms hits, evidence and modification-specific peptides resolve through
 * parallel index arrays down to the nested IdentifiedPeptide hierarchy. Table rows are
 * deserialized one at a time by seeking kept-open streams to stored byte offsets. SetData,
 * SetSites and the setters fill memory, and Write and the Write* methods persist it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using BasicLib.Data;
using BasicLib.Util;
using MaxQuant2.Basic;
using MaxQuant2.Evidence;
using MaxQuant2.Lfq;
using MaxQuant2.Matching;
using MaxQuant2.ProteinTasks;
using MsLib.Data;
using MsLib.Mol;
using Utils.Parser;
using Utils.Util;

namespace MaxQuant2.Data
{
public class CombinedData
{
    /// <summary>
    /// Protein groups in file order. Null until ReadProteinGroups or SetData fills it, and it stays
    /// null when the identifiedProteinGroups file does not exist.
    /// </summary>
    private ProteinGroup[] proteinGroups;
    private MassList[] matchedFeatures;
    private Dictionary<string, int> protId2Pg;
    private LabelFreeQuantResult[] labelFree;
    private IbaqResult ibaq;
    private AvalonResult avalon;
    /// <summary>
    /// First index is the modification index (imod), second is the site's position within that
    /// modification's list, as written by WriteSites.
    /// </summary>
    private Site[][] sites;
    /// <summary>
    /// Raw file index, then (scan number, precursor index), giving the global msms hit index used
    /// by GetMsmsHitAt. Filled by SetData or ReadPeptideIndex.
    /// </summary>
    private Dictionary<int, Dictionary<Tuple<int, byte>, int>> msmsHitLookup;
    /// <summary>
    /// Same shape as msmsHitLookup, but it holds only hits whose evidence is a
    /// MultipletSecpepEvidence. GetSecondMsmsHit reads it.
    /// </summary>
    private Dictionary<int, Dictionary<Tuple<int, byte>, int>> msmsSecpepHitLookup;
    /// <summary>
    /// Parallel to msmsHitToEvidenceImsmsHit: entry i is the global evidence index that holds msms
    /// hit i. The other array gives the hit's position in that evidence's MsmsHits.
    /// </summary>
    private int[] msmsHitToEvidence;
    private int[] msmsHitToEvidenceImsmsHit;
    /// <summary>
    /// Parallel to evidenceToModpepIevidence: entry i is the modification-specific peptide index
    /// holding evidence i. The other array gives its position in that peptide's Evidence list.
    /// </summary>
    private int[] evidenceToModpep;
    private int[] evidenceToModpepIevidence;
    /// <summary>
    /// Parallel to modpepToPepImodpep: entry i is the peptide index holding modified peptide i. The
    /// other array gives its position in ModifcationSpecificPeptides.
    /// </summary>
    private int[] modpepToPep;
    private int[] modpepToPepImodpep;
    /// <summary>
    /// Global evidence indices, resolved through GetEvidenceAt, so aif entry k is evidence
    /// aifEvidenceIndices[k].
    /// </summary>
    private int[] aifEvidenceIndices;
    /// <summary>
    /// Each *FilePos array holds one byte offset per table row into the matching .ser file, so row
    /// i starts at offset [i]. Each is read from or written to a same-named binary file in Folder.
    /// </summary>
    private long[] proteinTableFilePos;
    private long[] peptideTableFilePos;
    private long[] modifiedPeptideTableFilePos;
    private long[] evidenceTableFilePos;
    private long[] msmsTableFilePos;
    private long[] matchedFeaturesTableFilePos;
    private long[] aifMsmsTableFilePos;
    private long[] allPeptidesTableFilePos;
    private long[] simPeptidesTableFilePos;
    private long[] parametersTableFilePos;
    private long[] summaryTableFilePos;
    private long[] msScansTableFilePos;
    private long[] simScansTableFilePos;
    private long[] msmsScansTableFilePos;
    private long[] mzRangeTableFilePos;
    /// <summary>
    /// One offset array per modification index, matching the per-modification "Sites.ser" files
    /// read by GetSiteTableRow.
    /// </summary>
    private long[][] siteTableFilePos;
    /// <summary>
    /// Row readers are opened on the first row request and kept open for later calls. Each call
    /// moves the stream position, so concurrent calls on one reader share that position.
    /// </summary>
    private FileStream allPeptideTableRowReader;
    private FileStream simPeptideTableRowReader;
    private FileStream proteinTableRowReader;
    private FileStream peptideTableRowReader;
    private FileStream modifiedPeptideTableRowReader;
    private FileStream evidenceTableRowReader;
    private FileStream msmsTableRowReader;
    private FileStream aifMsmsTableRowReader;
    private FileStream parametersTableRowReader;
    private FileStream summaryTableRowReader;
    private FileStream msScansTableRowReader;
    private FileStream simScansTableRowReader;
    private FileStream msmsScansTableRowReader;
    private FileStream mzRangeTableRowReader;
    private FileStream[] siteTableRowReader;
    /// <summary>
    /// Modification type codes that AreQuantifiableModifications accepts. It is loaded from
    /// fileInfo together with the fields below it.
    /// </summary>
    private HashSet<ushort> restrictQuantificationMods;
    private char[] allAas;
    private EquatableArray<string>[] allEnzymes;
    private int maxMissedCleavages;
    private string[] allVarMods;
    private byte[] allMultiplicities;
    /// <summary>
    /// One formatter is shared by every Get*Row method to deserialize a single object[] row at the
    /// current stream position.
    /// </summary>
    private readonly BinaryFormatter formatter = new BinaryFormatter();
    public string Folder { get; private set; }
    public bool HasAif { get; set; }
    public int TotalMaxCharge { get; set; }
    public bool HasMsms { get; set; }
    public bool HasQuantificationOnly { get; set; }
    private IdentifiedPeptideList peptides;
    /// <summary>
    /// -1 marks "not read yet". The getter then loads the value from the numberOfPrecursor file,
    /// and it defaults to 1 if that file or folder does not exist.
    /// </summary>
    private int numberOfPrecursorInMsms = -1;
    /// <summary>
    /// With readFileInfo false, the fileInfo fields stay null until some lazy getter finds its
    /// field null and calls ReadFileInfo.
    /// </summary>
    public CombinedData(string folder, bool readFileInfo)
    {
        Folder = folder;
        if (readFileInfo) ReadFileInfo();
    }
    public CombinedData(string folder)
        : this(folder, true)
    { }

    /// <summary>
    /// Loads every protein group and gathers the distinct Features keys of all protein annotations
    /// into a set. The result is sorted with the default comparer of FeatureType, so a type shared
    /// by many proteins appears once.
    /// </summary>
    public Utils.Parser.FeatureType[] GetAllFeatureTypes()
    {
        var fts = new HashSet<Utils.Parser.FeatureType>();
        for (int i = 0; i < ProteinGroupCount; i++)
        {
            ProteinGroup proteinGroup = GetProteinGroupAt(i);
            foreach (var ft in proteinGroup.ProteinAnnotations.SelectMany(pa => pa.Features.Keys)) fts.Add(ft);
        }
        var result = BasicLib.Util.ArrayUtils.ToArray(fts);
        Array.Sort(result);
        return result;
    }

    /// <summary>
    /// The int has no unset state, so allEnzymes serves as the "fileInfo loaded" marker. When the
    /// fileInfo file exists, that load overwrites every field it stores, including a value assigned
    /// earlier through this setter.
    /// </summary>
    public int MaxMissedCleavages
    {
        get
        {
            if (allEnzymes == null) ReadFileInfo();
            return maxMissedCleavages;
        }
        set { maxMissedCleavages = value; }
    }

    public EquatableArray<string>[] AllEnzymes
    {
        get
        {
            if (allEnzymes == null) ReadFileInfo();
            return allEnzymes;
        }
        set { allEnzymes = value; }
    }

    public string[] AllVarMods
    {
        get
        {
            if (allVarMods == null) ReadFileInfo();
            return allVarMods;
        }
        set { allVarMods = value; }
    }

    /// <summary>
    /// The getter is private and is only used by MaxMultiplicity. The public setter feeds
    /// WriteFileInfo.
    /// </summary>
    public byte[] AllMultiplicities
    {
        private get
        {
            if (allMultiplicities == null) ReadFileInfo();
            return allMultiplicities;
        }
        set { allMultiplicities = value; }
    }

    /// <summary>
    /// Largest value in AllMultiplicities; for multiplicities {1, 3, 2} it returns 3.
    /// </summary>
    public byte MaxMultiplicity
    {
        get { return BasicLib.Util.ArrayUtils.Max(AllMultiplicities); }
    }

    public char[] AllAas
    {
        get
        {
            if (allAas == null) ReadFileInfo();
            return allAas;
        }
        set { allAas = value; }
    }

    public HashSet<ushort> RestrictQuantificationMods
    {
        get
        {
            if (restrictQuantificationMods == null) ReadFileInfo();
            return restrictQuantificationMods;
        }
        set { restrictQuantificationMods = value; }
    }

    /// <summary>
    /// The subfolder "proc" under Folder. Nothing else in this class reads from it.
    /// </summary>
    public string InfoFolder
    {
        get { return Path.Combine(Folder, "proc"); }
    }
    /// <summary>
    /// Loads protein groups if needed and stops at the first group that reports known mods. With no
    /// groups it returns false.
    /// </summary>
    public bool HasKnownMods
    {
        get
        {
            for (int i = 0; i < ProteinGroupCount; i++)
            {
                ProteinGroup pg = GetProteinGroupAt(i);
                if (pg.HasKnownMods) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Reverse and contaminant groups are ignored. A result where only contaminants carry protein
    /// names therefore gives false.
    /// </summary>
    public bool HasProteinNames
    {
        get
        {
            for (int i = 0; i < ProteinGroupCount; i++)
            {
                ProteinGroup pg = GetProteinGroupAt(i);
                if (pg.HasProteinNames && !pg.IsReverse && !pg.IsContaminant) return true;
            }
            return false;
        }
    }

    public bool HasGeneNames
    {
        get
        {
            for (int i = 0; i < ProteinGroupCount; i++)
            {
                ProteinGroup pg = GetProteinGroupAt(i);
                if (pg.HasGeneNames && !pg.IsReverse && !pg.IsContaminant) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// When the file does not exist, proteinGroups stays null, so each call retries the read and
    /// returns 0.
    /// </summary>
    public int ProteinGroupCount
    {
        get
        {
            if (proteinGroups == null) ReadProteinGroups();
            return proteinGroups == null ? 0 : proteinGroups.Length;
        }
    }
    public int MatchedFeaturesCount
    {
        get
        {
            if (matchedFeatures == null) ReadMatchedFeatures();
            return matchedFeatures == null ? 0 : matchedFeatures.Length;
        }
    }
    /// <summary>
    /// imod selects the modification. It returns 0 only when the sites file cannot be loaded, and
    /// an out-of-range imod throws.
    /// </summary>
    public int GetSiteCount(int imod)
    {
        if (sites == null) ReadSites();
        return sites == null ? 0 : sites[imod].Length;
    }
    public Site GetSiteAt(int index, int imod)
    {
        if (sites == null) ReadSites();
        return sites == null ? null : sites[imod][index];
    }
    /// <summary>
    /// The index is the group's position in the identifiedProteinGroups file or in the array given
    /// to SetData or ExtractProteinGroups.
    /// </summary>
    public ProteinGroup GetProteinGroupAt(int index)
    {
        if (proteinGroups == null) ReadProteinGroups();
        return proteinGroups[index];
    }

    /// <summary>
    /// Loads the whole peptide list from the identifiedPeptides file on first use. Later calls
    /// reuse it.
    /// </summary>
    public IdentifiedPeptide GetPeptideAt(int index)
    {
        if (Peptides == null) ReadPeptides();
        return Peptides.Get(index);
    }
    public IdentifiedPeptideList GetPeptides()
    {
        if (Peptides == null) ReadPeptides();
        return Peptides;
    }

    public int PeptideCount
    {
        get
        {
            if (Peptides == null) ReadPeptides();
            return Peptides.Count;
        }
    }

    /// <summary>
    /// Convenience overload that discards the parent peptide.
    /// </summary>
    public ModificationSpecificPeptide GetModifiedPeptideAt(int index)
    {
        IdentifiedPeptide dummy;
        return GetModifiedPeptideAt(index, out dummy);
    }

    /// <summary>
    /// Two hops: modpepToPep[index] picks the peptide and modpepToPepImodpep[index] picks its
    /// modified peptide. For example, index 7 with modpepToPep[7]=3 and modpepToPepImodpep[7]=1
    /// returns the second modified peptide of peptide 3.
    /// </summary>
    public ModificationSpecificPeptide GetModifiedPeptideAt(int index, out IdentifiedPeptide peptide)
    {
        if (modpepToPep == null) ReadPeptideIndex();
        peptide = GetPeptideAt(modpepToPep[index]);
        return peptide.ModifcationSpecificPeptides[modpepToPepImodpep[index]];
    }

    /// <summary>
    /// Uses a caller-supplied map from peptide index to peptide instead of Peptides. The map must
    /// contain modpepToPep[index], or the dictionary lookup throws.
    /// </summary>
    public ModificationSpecificPeptide GetModifiedPeptideAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap)
    {
        if (modpepToPep == null) ReadPeptideIndex();
        return peptideMap[modpepToPep[index]].ModifcationSpecificPeptides[modpepToPepImodpep[index]];
    }

    /// <summary>
    /// The count of modified peptides is the length of the index array, so it does not need the
    /// peptide list to be loaded.
    /// </summary>
    public int ModifiedPeptideCount
    {
        get
        {
            if (modpepToPep == null) ReadPeptideIndex();
            return modpepToPep.Length;
        }
    }

    /// <summary>
    /// Resolves evidence to its modified peptide through evidenceToModpep, then picks the
    /// evidenceToModpepIevidence-th entry of that peptide's Evidence, using the supplied peptide
    /// map.
    /// </summary>
    public AbstractEvidence GetEvidenceAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap)
    {
        if (modpepToPep == null) ReadPeptideIndex();
        return GetModifiedPeptideAt(evidenceToModpep[index], peptideMap).Evidence[evidenceToModpepIevidence[index]];
    }

    public AbstractEvidence GetEvidenceAt(int index)
    {
        if (modpepToPep == null) ReadPeptideIndex();
        return GetModifiedPeptideAt(evidenceToModpep[index]).Evidence[evidenceToModpepIevidence[index]];
    }

    /// <summary>
    /// Also returns the modified peptide and peptide walked through, so callers avoid a second
    /// resolution.
    /// </summary>
    public AbstractEvidence GetEvidenceAt(int index, out ModificationSpecificPeptide modPep, out IdentifiedPeptide peptide)
    {
        if (modpepToPep == null) ReadPeptideIndex();
        modPep = GetModifiedPeptideAt(evidenceToModpep[index], out peptide);
        return modPep.Evidence[evidenceToModpepIevidence[index]];
    }

    public int EvidenceCount
    {
        get
        {
            if (modpepToPep == null) ReadPeptideIndex();
            return evidenceToModpep.Length;
        }
    }

    /// <summary>
    /// Three hops down the hierarchy. Hit 12 with msmsHitToEvidence[12]=40 and
    /// msmsHitToEvidenceImsmsHit[12]=0 returns the first MsmsHit of evidence 40, which is in turn
    /// resolved to its modified peptide and peptide.
    /// </summary>
    public MsmsHit GetMsmsHitAt(int index)
    {
        if (modpepToPep == null) ReadPeptideIndex();
        return GetEvidenceAt(msmsHitToEvidence[index]).MsmsHits[msmsHitToEvidenceImsmsHit[index]];
    }

    public MsmsHit GetMsmsHitAt(int index, out AbstractEvidence ae, out ModificationSpecificPeptide modPep, out IdentifiedPeptide peptide)
    {
        if (modpepToPep == null) ReadPeptideIndex();
        ae = GetEvidenceAt(msmsHitToEvidence[index], out modPep, out peptide);
        return ae.MsmsHits[msmsHitToEvidenceImsmsHit[index]];
    }
    public int MsmsHitCount
    {
        get
        {
            if (modpepToPep == null) ReadPeptideIndex();
            return msmsHitToEvidence.Length;
        }
    }

    /// <summary>
    /// Null when the labelFree file does not exist. The read is retried on each access while the
    /// result is null.
    /// </summary>
    public LabelFreeQuantResult[] LabelFreeResult
    {
        get
        {
            if (labelFree == null) ReadLabelFree();
            return labelFree;
        }
        set { labelFree = value; }
    }

    public IbaqResult IbaqResult
    {
        get
        {
            if (ibaq == null) ReadIbaq();
            return ibaq;
        }
        set { ibaq = value; }
    }

    public AvalonResult AvalonResult
    {
        get
        {
            // Loads from the "aquarel" file through ReadAquarel into the avalon field.
            if (avalon == null) ReadAquarel();
            return avalon;
        }
        set { avalon = value; }
    }

    /// <summary>
    /// Only GetPeptideTableRow reads it; outside code can only assign it.
    /// </summary>
    public long[] PeptideTableFilePos
    {
        private get
        {
            if (peptideTableFilePos == null) ReadPeptideTableFilePos();
            return peptideTableFilePos;
        }
        set { peptideTableFilePos = value; }
    }

    public long[] SummaryTableFilePos
    {
        private get
        {
            if (summaryTableFilePos == null) ReadSummaryTableFilePos();
            return summaryTableFilePos;
        }
        set { summaryTableFilePos = value; }
    }

    public long[] MsScansTableFilePos
    {
        get
        {
            if (msScansTableFilePos == null) ReadMsScansTableIndices();
            return msScansTableFilePos;
        }
        set { msScansTableFilePos = value; }
    }

    public long[] MzRangeTableFilePos
    {
        get
        {
            if (mzRangeTableFilePos == null) ReadMzRangeTableIndices();
            return mzRangeTableFilePos;
        }
        set { mzRangeTableFilePos = value; }
    }
    public long[] SimScansTableFilePos
    {
        get
        {
            if (simScansTableFilePos == null) ReadSimScansTableFilePos();
            return simScansTableFilePos;
        }
        set { simScansTableFilePos = value; }
    }

    public long[] MsmsScansTableFilePos
    {
        get
        {
            if (msmsScansTableFilePos == null) ReadMsmsScansTableIndices();
            return msmsScansTableFilePos;
        }
        set { msmsScansTableFilePos = value; }
    }

    public long[] AllPeptidesTableFilePos
    {
        get
        {
            if (allPeptidesTableFilePos == null) ReadAllPeptidesTableIndices();
            return allPeptidesTableFilePos;
        }
        set { allPeptidesTableFilePos = value; }
    }

    public long[] SimPeptidesTableFilePos
    {
        get
        {
            if (simPeptidesTableFilePos == null) ReadSimPeptidesTableFilePos();
            return simPeptidesTableFilePos;
        }
        set { simPeptidesTableFilePos = value; }
    }

    public long[] ModifiedPeptideTableFilePos
    {
        get
        {
            if (modifiedPeptideTableFilePos == null) ReadModifiedPeptideTableFilePos();
            return modifiedPeptideTableFilePos;
        }
        set { modifiedPeptideTableFilePos = value; }
    }

    public long[] EvidenceTableFilePos
    {
        get
        {
            if (evidenceTableFilePos == null) ReadEvidenceTableFilePos();
            return evidenceTableFilePos;
        }
        set { evidenceTableFilePos = value; }
    }

    public long[] MsmsTableFilePos
    {
        get
        {
            if (msmsTableFilePos == null) ReadMsmsTableFilePos();
            return msmsTableFilePos;
        }
        set { msmsTableFilePos = value; }
    }

    public long[] MatchedFeaturesTableFilePos
    {
        get
        {
            if (matchedFeaturesTableFilePos == null) ReadMatchedFeaturesTableFilePos();
            return matchedFeaturesTableFilePos;
        }
        set { matchedFeaturesTableFilePos = value; }
    }

    public long[] AifMsmsTableFilePos
    {
        get
        {
            if (aifMsmsTableFilePos == null) ReadAifMsmsTableFilePos();
            return aifMsmsTableFilePos;
        }
        set { aifMsmsTableFilePos = value; }
    }

    public long[] ProteinTableFilePos
    {
        get
        {
            if (proteinTableFilePos == null) ReadProteinTableFilePos();
            return proteinTableFilePos;
        }
        set { proteinTableFilePos = value; }
    }

    public long[] ParametersTableFilePos
    {
        get
        {
            if (parametersTableFilePos == null) ReadParametersTableFilePos();
            return parametersTableFilePos;
        }
        set { parametersTableFilePos = value; }
    }

    /// <summary>
    /// There is no lazy load here. Callers such as GetPeptideAt and PeptideCount call ReadPeptides
    /// first when this is null.
    /// </summary>
    public IdentifiedPeptideList Peptides
    {
        get { return peptides; }
        private set { peptides = value; }
    }

    /// <summary>
    /// Requires the index file, because aifEvidenceIndices is loaded together with the other index
    /// arrays.
    /// </summary>
    public int AifEvidenceCount
    {
        get
        {
            if (modpepToPep == null) ReadPeptideIndex();
            return aifEvidenceIndices.Length;
        }
    }

    public int NumberOfPrecursorInMsms
    {
        get
        {
            if (numberOfPrecursorInMsms == -1)
            {
                ReadNumberOfPrecursors();
            }
            return numberOfPrecursorInMsms;
        }
        // Assigning persists the value at once to Folder/numberOfPrecursor. If Folder does not
        // exist, the value is kept only in memory.
        set
        {
            numberOfPrecursorInMsms = value;
            WriteNumberOfPrecursor();
        }
    }

    /// <summary>
    /// n sizes the offset and reader arrays only on the first call, when siteTableFilePos is null.
    /// Later calls just store filePos at slot i, so i must be below that first n.
    /// </summary>
    public void SetSiteTableFilePos(long[] filePos, int i, int n)
    {
        if (siteTableFilePos == null)
        {
            siteTableFilePos = new long[n][];
            siteTableRowReader = new FileStream[n];
        }
        siteTableFilePos[i] = filePos;
    }

    /// <summary>
    /// Loads all per-modification offset arrays from siteTableFilePos on first use.
    /// </summary>
    public long[] GetSiteTableFilePos(int i)
    {
        if (siteTableFilePos == null) ReadSiteTableFilePos();
        return siteTableFilePos[i];
    }

    /// <summary>
    /// Persists everything in a fixed order. ProteinGroups, Peptides, the index arrays, both
    /// lookups, the fileInfo fields and sites must be non-null, or the dereference throws.
    /// Label-free, ibaq and the "aquarel" result are skipped when null.
    /// </summary>
    public void Write()
    {
        Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Write Combined Data");
        WriteProteinGroups();
        Peptides.Write();
        WritePeptideIndex();
        WriteFileInfo();
        WriteLabelFree();
        WriteIbaq();
        WriteAquarel();
        WriteSites();
    }

    /// <summary>
    /// Format shared by every flat offset file: an int32 count followed by that many int64 offsets.
    /// The matching Read*FilePos method reads back exactly this layout.
    /// </summary>
    public void WriteProteinTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder,"proteinTableFilePos"));
        bw.Write(proteinTableFilePos.Length);
        foreach (var l in proteinTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }
    public void WritePeptideTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "peptideTableFilePos"));
        bw.Write(peptideTableFilePos.Length);
        foreach (var l in peptideTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }
    public void WriteModifiedPeptideTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "modifiedPeptideTableFilePos"));
        bw.Write(modifiedPeptideTableFilePos.Length);
        foreach (var l in modifiedPeptideTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }
    public void WriteEvidenceTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "evidenceTableFilePos"));
        bw.Write(evidenceTableFilePos.Length);
        foreach (var l in evidenceTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }
    public void WriteMsmsTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msmsTableFilePos"));
        bw.Write(msmsTableFilePos.Length);
        foreach (var l in msmsTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }
    public void WriteMatchedFeaturesTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "matchedFeaturesTableFilePos"));
        bw.Write(matchedFeaturesTableFilePos.Length);
        foreach (var l in matchedFeaturesTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }

    public void WriteAifMsmsTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "aifMsmsTableFilePos"));
        bw.Write(aifMsmsTableFilePos.Length);
        foreach (var l in aifMsmsTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }

    public void WriteSimPeptidesTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "simPeptidesTableFilePos"));
        bw.Write(simPeptidesTableFilePos.Length);
        foreach (var l in simPeptidesTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }

    public void WriteParametersTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "parametersTableFilePos"));
        bw.Write(parametersTableFilePos.Length);
        foreach (var l in parametersTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }

    public void WriteSummaryTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "summaryTableFilePos"));
        bw.Write(summaryTableFilePos.Length);
        foreach (var l in summaryTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }

    public void WriteSimScansTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "simScansTableFilePos"));
        bw.Write(simScansTableFilePos.Length);
        foreach (var l in simScansTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }

    /// <summary>
    /// A null field is replaced by an empty array, so the file then holds just a zero count.
    /// Otherwise it writes the outer count and, for each modification, its length followed by the
    /// offsets.
    /// </summary>
    public void WriteSiteTableFilePos()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "siteTableFilePos"));
        if (siteTableFilePos == null) siteTableFilePos = new long[0][];
        bw.Write(siteTableFilePos.Length);
        foreach (var a in siteTableFilePos)
        {
            bw.Write(a.Length);
            foreach (var l in a)
            {
                bw.Write(l);
            }
        }
        bw.Close();
    }

    /// <summary>
    /// Uses the "…Indices" file name rather than "…FilePos". SetMsmsScansTableFilePos and
    /// ReadMsmsScansTableIndices use the same name.
    /// </summary>
    internal void WriteMsmsScansTableIndices()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msmsScansTableIndices"));
        bw.Write(msmsScansTableFilePos.Length);
        foreach (var l in msmsScansTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }

    internal void WriteMsScansTableIndices()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msScansTableIndices"));
        bw.Write(msScansTableFilePos.Length);
        foreach (var l in msScansTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }

    internal void WriteMzRangeTableIndices()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "mzRangeTableIndices"));
        bw.Write(mzRangeTableFilePos.Length);
        foreach (var l in mzRangeTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }
    internal void WriteAllPeptidesTableIndices()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "allPeptidesTableIndices"));
        bw.Write(allPeptidesTableFilePos.Length);
        foreach (var l in allPeptidesTableFilePos)
        {
            bw.Write(l);
        }
        bw.Close();
    }
    
    /// <summary>
    /// If the file does not exist, the field stays null and the property returns null.
    /// </summary>
    private void ReadMsmsScansTableIndices()
    {
        string file = Path.Combine(Folder, "msmsScansTableIndices");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        msmsScansTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            msmsScansTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    private void ReadMsScansTableIndices()
    {
        string file = Path.Combine(Folder, "msScansTableIndices");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        msScansTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            msScansTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }
    
    private void ReadMzRangeTableIndices()
    {
        string file = Path.Combine(Folder, "mzRangeTableIndices");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        mzRangeTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            mzRangeTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }
    /// <summary>
    /// Removes the offset file so a later lazy read finds nothing. A field already loaded in memory
    /// is left as is.
    /// </summary>
    public void DeleteMsmsScansTableIndices()
    {
        string file = Path.Combine(Folder, "msmsScansTableIndices");
        if (File.Exists(file)) File.Delete(file);
    }
    public void DeleteMzRangeTableIndices()
    {
        string file = Path.Combine(Folder, "mzRangeTableIndices");
        if (File.Exists(file)) File.Delete(file);
    }

    public void DeleteMsScansTableIndices()
    {
        string file = Path.Combine(Folder, "msScansTableIndices");
        if (File.Exists(file)) File.Delete(file);
    }

    public void DeleteAllPeptidesTableIndices()
    {
        string file = Path.Combine(Folder, "allPeptidesTableIndices");
        if (File.Exists(file)) File.Delete(file);
    }

    private void ReadAllPeptidesTableIndices()
    {
        string file = Path.Combine(Folder, "allPeptidesTableIndices");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        allPeptidesTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            allPeptidesTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    private void ReadProteinTableFilePos()
    {
        string file = Path.Combine(Folder, "proteinTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        proteinTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            proteinTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }
    private void ReadPeptideTableFilePos()
    {
        string file = Path.Combine(Folder, "peptideTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        peptideTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            peptideTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    private void ReadModifiedPeptideTableFilePos()
    {
        string file = Path.Combine(Folder, "modifiedPeptideTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        modifiedPeptideTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            modifiedPeptideTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    private void ReadEvidenceTableFilePos()
    {
        string file = Path.Combine(Folder, "evidenceTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        evidenceTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            evidenceTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }
    private void ReadMsmsTableFilePos()
    {
        string file = Path.Combine(Folder, "msmsTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        msmsTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            msmsTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    private void ReadMatchedFeaturesTableFilePos()
    {
        string file = Path.Combine(Folder, "matchedFeaturesTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        matchedFeaturesTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            matchedFeaturesTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    private void ReadAifMsmsTableFilePos()
    {
        string file = Path.Combine(Folder, "aifMsmsTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        aifMsmsTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            aifMsmsTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    private void ReadSimPeptidesTableFilePos()
    {
        string file = Path.Combine(Folder, "simPeptidesTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        simPeptidesTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            simPeptidesTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    private void ReadParametersTableFilePos()
    {
        string file = Path.Combine(Folder, "parametersTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        parametersTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            parametersTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    private void ReadSummaryTableFilePos()
    {
        string file = Path.Combine(Folder, "summaryTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        summaryTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            summaryTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    private void ReadSimScansTableFilePos()
    {
        string file = Path.Combine(Folder, "simScansTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        simScansTableFilePos = new long[n];
        for (int i = 0; i < n; i++)
        {
            simScansTableFilePos[i] = br.ReadInt64();
        }
        br.Close();
    }

    /// <summary>
    /// Reads the nested layout written by WriteSiteTableFilePos: an outer count, then a length and
    /// offsets per modification.
    /// </summary>
    private void ReadSiteTableFilePos()
    {
        string file = Path.Combine(Folder, "siteTableFilePos");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        siteTableFilePos = new long[n][];
        for (int i = 0; i < n; i++)
        {
            int m = br.ReadInt32();
            siteTableFilePos[i] = new long[m];
            for (int i2 = 0; i2 < m; i2++)
            {
                siteTableFilePos[i][i2] = br.ReadInt64();
            }
        }
        br.Close();
    }
    /// <summary>
    /// The list is built from the open reader and the file path, and the reader is closed once
    /// construction returns.
    /// </summary>
    private void ReadPeptides()
    {
        string file = Path.Combine(Folder, "identifiedPeptides");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        Peptides = new IdentifiedPeptideList(br, file);
        br.Close();
    }

    /// <summary>
    /// Layout: an int32 count followed by each result's own serialized form, mirroring
    /// WriteLabelFree.
    /// </summary>
    internal void ReadLabelFree()
    {
        var file = Path.Combine(Folder,"labelFree");
        if (!File.Exists(file)) return;
        var br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        labelFree = new LabelFreeQuantResult[n];
        for (int i = 0; i < n; i++)
        {
            labelFree[i] = new LabelFreeQuantResult(br);
        }
        br.Close();
    }

    private void ReadIbaq()
    {
        var file = Path.Combine(Folder,"ibaq");
        if (!File.Exists(file)) return;
        var br = FileUtils.GetBinaryReader(file);
        ibaq = new IbaqResult(br);
        br.Close();
    }

    private void ReadAquarel()
    {
        var file = Path.Combine(Folder,"aquarel");
        if (!File.Exists(file)) return;
        var br = FileUtils.GetBinaryReader(file);
        avalon = new AvalonResult(br);
        br.Close();
    }

    /// <summary>
    /// Writes fields directly, not through the lazy getters, so all of them must be set. The order
    /// written here (mods, amino acids, enzymes, var mods, multiplicities, missed cleavages, three
    /// flags, max charge) must match ReadFileInfo field by field.
    /// </summary>
    public void WriteFileInfo()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "fileInfo"));
        // ToArray copies the set before enumeration. The set's element order determines the order
        // in the file, and reading rebuilds a set, so that order does not matter.
        bw.Write(restrictQuantificationMods.Count);
        foreach (ushort mod in restrictQuantificationMods.ToArray())
        {
            bw.Write(mod);
        }
        bw.Write(allAas.Length);
        foreach (var aa in allAas)
        {
            bw.Write(aa);
        }
        bw.Write(allEnzymes.Length);
        foreach (EquatableArray<string> enzyme in allEnzymes)
        {
            FileUtils.Write(enzyme.Array, bw);
        }
        FileUtils.Write(allVarMods, bw);
        FileUtils.Write(allMultiplicities, bw);
        bw.Write(maxMissedCleavages);
        bw.Write(HasAif);
        bw.Write(HasMsms);
        bw.Write(HasQuantificationOnly);
        bw.Write(TotalMaxCharge);
        bw.Close();
    }

    /// <summary>
    /// Looks up each variable modification by name in Tables.Modifications and keeps those that
    /// have at least one amino acid and are internal, in AllVarMods order. A name absent from the
    /// table makes the indexer throw.
    /// </summary>
    public string[] GetInternalModifications()
    {
        List<string> result = new List<string>();
        foreach (string mod in AllVarMods)
        {
            Modification m = Tables.Modifications[mod];
            if (m.AaCount > 0 && m.IsInternal) result.Add(mod);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Layout: the number of modifications, then for each one its site count followed by each
    /// site's own serialization. Sites must be initialized, for example through InitSites or
    /// SetSites, before writing.
    /// </summary>
    private void WriteSites()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "sites"));
        bw.Write(sites.Length);
        foreach (Site[] site in sites)
        {
            bw.Write(site.Length);
            foreach (Site s in site)
            {
                s.Write(bw);
            }
        }
        bw.Close();
    }

    /// <summary>
    /// When the folder or file does not exist, sites stays null, so GetSiteCount returns 0 and
    /// GetSiteAt returns null.
    /// </summary>
    public void ReadSites()
    {
        if (!Directory.Exists(Folder)) return;
        string file = Path.Combine(Folder, "sites");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        sites = new Site[n][];
        for (int i = 0; i < n; i++)
        {
            int m = br.ReadInt32();
            sites[i] = new Site[m];
            for (int i2 = 0; i2 < m; i2++)
            {
                sites[i][i2] = new Site(br);
            }
        }
        br.Close();
    }

    /// <summary>
    /// With no label-free result in memory it returns without writing, leaving any existing
    /// labelFree file untouched.
    /// </summary>
    public void WriteLabelFree()
    {
        if (labelFree == null) return;
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder,"labelFree"));
        bw.Write(labelFree.Length);
        foreach (LabelFreeQuantResult result in labelFree)
        {
            result.Write(bw);
        }
        bw.Close();
    }
    public void WriteIbaq()
    {
        if (ibaq == null) return;
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "ibaq"));
        ibaq.Write(bw);
        bw.Close();
    }
    public void WriteAquarel()
    {
        if (avalon== null) return;
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "aquarel"));
        avalon.Write(bw);
        bw.Close();
    }

    /// <summary>
    /// Does nothing when the folder or file does not exist, leaving the fields null so later
    /// getters retry. The read order must stay in step with WriteFileInfo.
    /// </summary>
    public void ReadFileInfo()
    {
        if (!Directory.Exists(Folder)) return;
        string fileInfoFile = Path.Combine(Folder, "fileInfo");
        if (!File.Exists(fileInfoFile)) return;
        BinaryReader br = FileUtils.GetBinaryReader(fileInfoFile);
        int n = br.ReadInt32();
        restrictQuantificationMods = new HashSet<ushort>();
        for (int i = 0; i < n; i++)
        {
            restrictQuantificationMods.Add(br.ReadUInt16());
        }
        n = br.ReadInt32();
        allAas = new char[n];
        for (int i = 0; i < n; i++)
        {
            allAas[i] = br.ReadChar();
        }
        n = br.ReadInt32();
        allEnzymes = new EquatableArray<string>[n];
        for (int i = 0; i < n; i++)
        {
            allEnzymes[i] = new EquatableArray<string>(FileUtils.ReadStringArray(br));
        }
        allVarMods = FileUtils.ReadStringArray(br);
        allMultiplicities = FileUtils.ReadByteArray(br);
        maxMissedCleavages = br.ReadInt32();
        HasAif = br.ReadBoolean();
        HasMsms = br.ReadBoolean();
        HasQuantificationOnly = br.ReadBoolean();
        TotalMaxCharge = br.ReadInt32();
        br.Close();
    }

    private void WriteProteinGroups()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "identifiedProteinGroups"));
        bw.Write(proteinGroups.Length);
        foreach (ProteinGroup proteinGroup in proteinGroups)
        {
            proteinGroup.Write(bw);
        }
        bw.Close();
    }
    /// <summary>
    /// Writes the three (parent, position) array pairs as interleaved int32 pairs, then both
    /// lookups as raw file index, entry count and (scan int32, precursor byte, hit int32) triples,
    /// then the aif indices. ReadPeptideIndex expects exactly this sequence.
    /// </summary>
    private void WritePeptideIndex()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        BinaryWriter bw = FileUtils.GetBinaryWriter(Path.Combine(Folder, "identifiedPeptidesInd"));
        bw.Write(msmsHitToEvidence.Length);
        for (int i = 0; i < msmsHitToEvidence.Length; i++)
        {
            bw.Write(msmsHitToEvidence[i]);
            bw.Write(msmsHitToEvidenceImsmsHit[i]);
        }
        bw.Write(evidenceToModpep.Length);
        for (int i = 0; i < evidenceToModpep.Length; i++)
        {
            bw.Write(evidenceToModpep[i]);
            bw.Write(evidenceToModpepIevidence[i]);
        }
        bw.Write(modpepToPep.Length);
        for (int i = 0; i < modpepToPep.Length; i++)
        {
            bw.Write(modpepToPep[i]);
            bw.Write(modpepToPepImodpep[i]);
        }
        bw.Write(msmsHitLookup.Count);
        // Key order comes from ArrayUtils.GetKeys. The reader rebuilds dictionaries, so that order
        // has no effect on lookups.
        foreach (int rawfileIndex in BasicLib.Util.ArrayUtils.GetKeys(msmsHitLookup))
        {
            Dictionary<Tuple<int, byte>, int> dict = msmsHitLookup[rawfileIndex];
            bw.Write(rawfileIndex);
            bw.Write(dict.Count);
            foreach (Tuple<int, byte> key in BasicLib.Util.ArrayUtils.GetKeys(dict))
            {
                bw.Write(key.Item1);
                bw.Write(key.Item2);
                bw.Write(dict[key]);
            }
        }

        bw.Write(msmsSecpepHitLookup.Count);
        foreach (int rawfileIndex in BasicLib.Util.ArrayUtils.GetKeys(msmsSecpepHitLookup))
        {
            Dictionary<Tuple<int, byte>, int> dict = msmsSecpepHitLookup[rawfileIndex];
            bw.Write(rawfileIndex);
            bw.Write(dict.Count);
            foreach (Tuple<int, byte> key in BasicLib.Util.ArrayUtils.GetKeys(dict))
            {
                bw.Write(key.Item1);
                bw.Write(key.Item2);
                bw.Write(dict[key]);
            }
        }
        bw.Write(aifEvidenceIndices.Length);
        foreach (int evidenceId in aifEvidenceIndices)
        {
            bw.Write(evidenceId);
        }
        bw.Close();
    }
    
    private void ReadNumberOfPrecursors()
    {
        numberOfPrecursorInMsms = ReadNumberOfPrecursors(Folder);
    }

    /// <summary>
    /// Defaults to 1 when the folder or file does not exist. Otherwise it parses the first line as
    /// an int, and int.Parse throws on text that is not an integer.
    /// </summary>
    public static int ReadNumberOfPrecursors(string folder)
    {
        if (!Directory.Exists(folder)) return 1;
        string file = Path.Combine(folder, "numberOfPrecursor");
        if (!File.Exists(file)) return 1;
        StreamReader sr = new StreamReader(file);
        int result = int.Parse(sr.ReadLine());
        sr.Close();
        return result;
    }

    private void WriteNumberOfPrecursor()
    {
        WriteNumberOfPrecursor(Folder, numberOfPrecursorInMsms);
    }

    /// <summary>
    /// Writes nothing if the folder does not exist. Otherwise StreamWriter replaces any earlier
    /// content with the single number.
    /// </summary>
    public static void WriteNumberOfPrecursor(string folder, int numberOfPrecursorInMsms)
    {
        if (!Directory.Exists(folder)) return;
        string file = Path.Combine(folder, "numberOfPrecursor");
        StreamWriter sw = new StreamWriter(file);
        sw.WriteLine(numberOfPrecursorInMsms);
        sw.Close();
    }

    
    /// <summary>
    /// Every level of the index is loaded in one pass, which is why callers guard with just
    /// "modpepToPep == null". If the file does not exist, all the arrays and lookups stay null.
    /// </summary>
    private void ReadPeptideIndex()
    {
        if (!Directory.Exists(Folder)) return;
        string file = Path.Combine(Folder, "identifiedPeptidesInd");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        msmsHitToEvidence = new int[n];
        msmsHitToEvidenceImsmsHit = new int[n];
        for (int i = 0; i < n; i++)
        {
            msmsHitToEvidence[i] = br.ReadInt32();
            msmsHitToEvidenceImsmsHit[i] = br.ReadInt32();
        }
        n = br.ReadInt32();
        evidenceToModpep = new int[n];
        evidenceToModpepIevidence = new int[n];
        for (int i = 0; i < n; i++)
        {
            evidenceToModpep[i] = br.ReadInt32();
            evidenceToModpepIevidence[i] = br.ReadInt32();
        }
        n = br.ReadInt32();
        modpepToPep = new int[n];
        modpepToPepImodpep = new int[n];
        for (int i = 0; i < n; i++)
        {
            modpepToPep[i] = br.ReadInt32();
            modpepToPepImodpep[i] = br.ReadInt32();
        }
        n = br.ReadInt32();
        msmsHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
        for (int i = 0; i < n; i++)
        {
            int rfi = br.ReadInt32();
            int count = br.ReadInt32();
            Dictionary<Tuple<int, byte>, int> hits = new Dictionary<Tuple<int, byte>, int>();
            for (int i2 = 0; i2 < count; i2++)
            {
                int scanNumber = br.ReadInt32();
                byte precursor = br.ReadByte();
                int msms = br.ReadInt32();
                // Add throws on a duplicate key. The writer emits each dictionary's keys once, so
                // a file from WritePeptideIndex has none.
                hits.Add(new Tuple<int, byte>(scanNumber, precursor), msms);
            }
            msmsHitLookup.Add(rfi, hits);
        }
        n = br.ReadInt32();
        msmsSecpepHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
        for (int i = 0; i < n; i++)
        {
            int rfi = br.ReadInt32();
            int count = br.ReadInt32();
            Dictionary<Tuple<int, byte>, int> hits = new Dictionary<Tuple<int, byte>, int>();
            for (int i2 = 0; i2 < count; i2++)
            {
                int scanNumber = br.ReadInt32();
                byte precursor = br.ReadByte();
                int secpep = br.ReadInt32();
                hits.Add(new Tuple<int, byte>(scanNumber, precursor), secpep);
            }
            msmsSecpepHitLookup.Add(rfi, hits);
        }
        n = br.ReadInt32();
        aifEvidenceIndices = new int[n];
        for (int i = 0; i < n; i++)
        {
            aifEvidenceIndices[i] = br.ReadInt32();
        }
        br.Close();
    }

    /// <summary>
    /// Layout: an int32 count followed by each group's own serialization, as written by
    /// WriteProteinGroups.
    /// </summary>
    private void ReadProteinGroups()
    {
        if (!Directory.Exists(Folder)) return;
        string file = Path.Combine(Folder, "identifiedProteinGroups");
        if (!File.Exists(file)) return;
        BinaryReader br = FileUtils.GetBinaryReader(file);
        int n = br.ReadInt32();
        proteinGroups = new ProteinGroup[n];
        for (int i = 0; i < n; i++)
        {
            proteinGroups[i] = new ProteinGroup(br);
        }
        br.Close();
    }
    private void ReadMatchedFeatures()
    {
        if (!Directory.Exists(Folder)) return;
    }

    /// <summary>
    /// Returns null when the index file cannot be loaded, the raw file has no hits, or no hit has
    /// that scan and precursor. For example, (2, 1500, 0) looks up msmsHitLookup[2][(1500, 0)] and
    /// resolves that hit number through GetMsmsHitAt.
    /// </summary>
    public MsmsHit GetMsmsHit(int rawFileIndex, int scanNumber, byte precursor)
    {
        if (modpepToPep == null) ReadPeptideIndex();
        if (msmsHitLookup == null) return null;
        if (!msmsHitLookup.ContainsKey(rawFileIndex)) return null;
        Dictionary<Tuple<int, byte>, int> dict = msmsHitLookup[rawFileIndex];
        Tuple<int, byte> scanNumberP = new Tuple<int, byte>(scanNumber, precursor);
        return !dict.ContainsKey(scanNumberP) ? null : GetMsmsHitAt(dict[scanNumberP]);
    }

    /// <summary>
    /// Same lookup as GetMsmsHit, but it searches only the hits collected from
    /// MultipletSecpepEvidence.
    /// </summary>
    public MsmsHit GetSecondMsmsHit(int rawFileIndex, int scanNumber, byte precursor)
    {
        if (modpepToPep == null) ReadPeptideIndex();
        if (msmsSecpepHitLookup == null) return null;
        if (!msmsSecpepHitLookup.ContainsKey(rawFileIndex)) return null;
        Dictionary<Tuple<int, byte>, int> dict = msmsSecpepHitLookup[rawFileIndex];
        Tuple<int, byte> scanNumberP = new Tuple<int, byte>(scanNumber, precursor);
        return !dict.ContainsKey(scanNumberP) ? null : GetMsmsHitAt(dict[scanNumberP]);
    }

    /// <summary>
    /// Translates the raw file name to its index through the parameters object, then does the
    /// index-based lookup.
    /// </summary>
    public MsmsHit GetMsmsHit(MaxQuantParams mqpar, string rawFileName, int scanNumber, byte precursor)
    {
        int rawFileIndex = mqpar.GetRawFileIndex(rawFileName);
        return GetMsmsHit(rawFileIndex, scanNumber, precursor);
    }

    public MsmsHit GetSecondMsmsHit(MaxQuantParams mqpar, string rawFileName, int scanNumber, byte precursor)
    {
        int rawFileIndex = mqpar.GetRawFileIndex(rawFileName);
        return GetSecondMsmsHit(rawFileIndex, scanNumber, precursor);
    }

    /// <summary>
    /// Walks back up by stored ids: the hit's Id gives the hit, whose EvidenceId gives the
    /// evidence, whose ModifiedPeptideId gives the modified peptide, whose PeptideId gives the
    /// peptide. These ids must equal the global indices in the index arrays.
    /// </summary>
    public IdentifiedPeptide GetPeptide(MsmsHit msmsHit)
    {
        if (Peptides == null) ReadPeptides();
        return Peptides.Get(GetModifiedPeptideAt(GetEvidenceAt(GetMsmsHitAt(msmsHit.Id).EvidenceId).ModifiedPeptideId).PeptideId);
    }

    /// <summary>
    /// Replaces the in-memory hierarchy and index arrays. Protein groups are replaced only when a
    /// non-null array is passed. Both scan lookups are then rebuilt from scratch by visiting every
    /// msms hit of every evidence of every modified peptide of every peptide.
    /// </summary>
    public void SetData(ProteinGroup[] proteinGroups1, IdentifiedPeptideList peptides,
        int[] modpepToPep1, int[] modpepToPepImodpep1,
        int[] evidenceToModpep1, int[] evidenceToModpepIevidence1,
        int[] msmsHitToEvidence1, int[] msmsHitToEvidenceImsmsHit1,
        int[] aifEvidenceIndices1)
    {
        Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "SetData");
        if (proteinGroups1 != null) proteinGroups = proteinGroups1;
        Peptides = peptides;
        modpepToPep = modpepToPep1;
        modpepToPepImodpep = modpepToPepImodpep1;
        evidenceToModpep = evidenceToModpep1;
        evidenceToModpepIevidence = evidenceToModpepIevidence1;
        msmsHitToEvidence = msmsHitToEvidence1;
        msmsHitToEvidenceImsmsHit = msmsHitToEvidenceImsmsHit1;
        aifEvidenceIndices = aifEvidenceIndices1;
        msmsHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
        msmsSecpepHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
        for (int i = 0; i < peptides.Count; i++)
        {
            IdentifiedPeptide p = peptides.Get(i);
            foreach (ModificationSpecificPeptide modPep in p.ModifcationSpecificPeptides)
            {
                foreach (AbstractEvidence e in modPep.Evidence)
                {
                    foreach (MsmsHit msms in e.MsmsHits)
                    {
                        int rawFileIndex = msms.RawFileIndex;
                        int scanNumber = msms.ScanNumber;
                        // MultipletSecpepEvidence hits go only to the secondary lookup, and every
                        // other evidence type goes to the main one. When two hits share raw file,
                        // scan and precursor, the one visited last wins.
                        if (e is MultipletSecpepEvidence)
                        {
                            if (!msmsSecpepHitLookup.ContainsKey(rawFileIndex))
                                msmsSecpepHitLookup.Add(rawFileIndex, new Dictionary<Tuple<int, byte>, int>());
                            Tuple<int, byte> scanNumberP = new Tuple<int, byte>(scanNumber, msms.PrecursorIndex);
                            if (msmsSecpepHitLookup[rawFileIndex].ContainsKey(scanNumberP))
                                msmsSecpepHitLookup[rawFileIndex][scanNumberP] = msms.Id;
                            else msmsSecpepHitLookup[rawFileIndex][scanNumberP] = msms.Id;
                        }
                        else
                        {
                            if (!msmsHitLookup.ContainsKey(rawFileIndex))
                                msmsHitLookup.Add(rawFileIndex, new Dictionary<Tuple<int, byte>, int>());
                            Tuple<int, byte> scanNumberP = new Tuple<int, byte>(scanNumber, msms.PrecursorIndex);
                            if (msmsHitLookup[rawFileIndex].ContainsKey(scanNumberP)) msmsHitLookup[rawFileIndex][scanNumberP] = msms.Id;
                            else msmsHitLookup[rawFileIndex].Add(scanNumberP, msms.Id);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Entries equal to ushort.MaxValue are skipped, and an empty array gives true. The field is
    /// read directly without lazy loading, so RestrictQuantificationMods must be loaded or set
    /// first.
    /// </summary>
    public bool AreQuantifiableModifications(ushort[] types)
    {
        foreach (var type in types)
        {
            if (type == ushort.MaxValue) continue;
            if (!restrictQuantificationMods.Contains(type)) return false;
        }
        return true;
    }

    /// <summary>
    /// Opens allPeptides.ser on first use, seeks to the row's stored offset (loading offsets
    /// lazily) and deserializes one object[] row. Row indices run from 0 to GetAllPeptideCount()-1.
    /// </summary>
    public object[] GetAllPeptideTableRow(int i)
    {
        if (allPeptideTableRowReader == null)
        {
            allPeptideTableRowReader = new FileStream(Path.Combine(Folder, "allPeptides.ser"), FileMode.Open, FileAccess.Read);
        }
        allPeptideTableRowReader.Seek(AllPeptidesTableFilePos[i], SeekOrigin.Begin);
        return (object[])formatter.Deserialize(allPeptideTableRowReader);
    }

    public object[] GetSimPeptideTableRow(int i)
    {
        if (simPeptideTableRowReader == null)
        {
            simPeptideTableRowReader = new FileStream(Path.Combine(Folder, "simPeptides.ser"), FileMode.Open, FileAccess.Read);
        }
        simPeptideTableRowReader.Seek(SimPeptidesTableFilePos[i], SeekOrigin.Begin);
        return (object[])formatter.Deserialize(simPeptideTableRowReader);
    }

    /// <summary>
    /// Row count equals the number of stored offsets. If the offset file does not exist, the
    /// property returns null and this throws.
    /// </summary>
    public int GetAllPeptideCount()
    {
        return AllPeptidesTableFilePos.Length;
    }

    public int GetSimPeptideCount()
    {
        return SimPeptidesTableFilePos.Length;
    }

    public object[] GetProteinTableRow(int i)
    {
        if (proteinTableRowReader == null)
        {
            proteinTableRowReader = new FileStream(Path.Combine(Folder,"proteinGroups.ser"), FileMode.Open, FileAccess.Read);
        }
        proteinTableRowReader.Seek(ProteinTableFilePos[i], SeekOrigin.Begin);
        return (object[]) formatter.Deserialize(proteinTableRowReader);
    }
    public object[] GetPeptideTableRow(int i)
    {
        if (peptideTableRowReader == null)
        {
            peptideTableRowReader = new FileStream(Path.Combine(Folder,"peptides.ser"), FileMode.Open, FileAccess.Read);
        }
        peptideTableRowReader.Seek(PeptideTableFilePos[i], SeekOrigin.Begin);
        return (object[]) formatter.Deserialize(peptideTableRowReader);
    }
    public object[] GetModifiedPeptideTableRow(int i)
    {
        if (modifiedPeptideTableRowReader == null)
        {
            modifiedPeptideTableRowReader = new FileStream(Path.Combine(Folder,"modificationSpecificPeptides.ser"), FileMode.Open, FileAccess.Read);
        }
        modifiedPeptideTableRowReader.Seek(ModifiedPeptideTableFilePos[i], SeekOrigin.Begin);
        return (object[])formatter.Deserialize(modifiedPeptideTableRowReader);
    }
    public object[] GetEvidenceTableRow(int i)
    {
        if (evidenceTableRowReader == null)
        {
            evidenceTableRowReader = new FileStream(Path.Combine(Folder, "evidence.ser"), FileMode.Open, FileAccess.Read);
        }
        evidenceTableRowReader.Seek(EvidenceTableFilePos[i], SeekOrigin.Begin);
        return (object[])formatter.Deserialize(evidenceTableRowReader);
    }
    public object[] GetMsmsTableRow(int i)
    {
        if (msmsTableRowReader == null)
        {
            msmsTableRowReader = new FileStream(Path.Combine(Folder, "msms.ser"), FileMode.Open, FileAccess.Read);
        }
        msmsTableRowReader.Seek(MsmsTableFilePos[i], SeekOrigin.Begin);
        return (object[])formatter.Deserialize(msmsTableRowReader);
    }
    
    /// <summary>
    /// The outer array is sized by nmod only on the first call. After storing the sites for imod,
    /// it inverts site-to-group membership and pushes each group its site list. Sites 0 in groups
    /// {2,5} and 1 in {2} give group 2 [0,1] and group 5 [0]. Groups without sites are left
    /// unchanged.
    /// </summary>
    public void SetSites(Site[] s, int imod, int nmod)
    {
        if (sites == null) sites = new Site[nmod][];
        sites[imod] = s;
        Dictionary<int, List<int>> dict = new Dictionary<int, List<int>>();
        for (int i = 0; i < s.Length; i++)
        {
            foreach (int j in s[i].ProtGroupIds)
            {
                int pgix = j;
                if (!dict.ContainsKey(pgix)) dict.Add(pgix, new List<int>());
                dict[pgix].Add(i);
            }
        }
        foreach (int i in dict.Keys)
        {
            int pgix = i;
            proteinGroups[pgix].SetSiteIds(dict[pgix].ToArray(), imod);
        }
    }

    /// <summary>
    /// The file name comes from the modification name passed through
    /// StringUtil.ReplaceCharactersForFilename plus "Sites.ser". imod picks both the offset array
    /// and the per-modification reader, and that reader is opened once and reused.
    /// </summary>
    public object[] GetSiteTableRow(int row, string mod, int imod)
    {
        if (siteTableRowReader == null)
        {
            // Loading offsets here also sizes the reader array to the number of modifications, so
            // the file must exist before the first row request.
            ReadSiteTableFilePos();
            siteTableRowReader = new FileStream[siteTableFilePos.Length];
        }
        if (siteTableRowReader[imod] == null)
        {
            siteTableRowReader[imod] = new FileStream(Path.Combine(Folder, StringUtil.ReplaceCharactersForFilename(mod) + "Sites.ser"), FileMode.Open, FileAccess.Read);
        }

        siteTableRowReader[imod].Seek(GetSiteTableFilePos(imod)[row], SeekOrigin.Begin);
        return (object[])formatter.Deserialize(siteTableRowReader[imod]);
    }

    public int GetSummaryTableCount()
    {
        return SummaryTableFilePos.Length;
    }

    public object[] GetSummaryTableRow(int row)
    {
        if (summaryTableRowReader == null)
        {
            summaryTableRowReader = new FileStream(Path.Combine(Folder,"summary.ser"), FileMode.Open, FileAccess.Read);
        }
        summaryTableRowReader.Seek(SummaryTableFilePos[row], SeekOrigin.Begin);
        return (object[]) formatter.Deserialize(summaryTableRowReader);
    }

    public int GetMsScansTableCount()
    {
        return MsScansTableFilePos.Length;
    }

    public object[] GetMsScansTableRow(int row)
    {
        if (msScansTableRowReader == null)
        {
            msScansTableRowReader = new FileStream(Path.Combine(Folder,"msScans.ser"), FileMode.Open, FileAccess.Read);
        }
        msScansTableRowReader.Seek(MsScansTableFilePos[row], SeekOrigin.Begin);
        return (object[]) formatter.Deserialize(msScansTableRowReader);
    }

    public int GetMzRangeTableCount()
    {
        return MzRangeTableFilePos.Length;
    }

    public object[] GetMzRangeTableRow(int row)
    {
        if (mzRangeTableRowReader == null)
        {
            mzRangeTableRowReader = new FileStream(Path.Combine(Folder, "mzRange.ser"), FileMode.Open, FileAccess.Read);
        }
        mzRangeTableRowReader.Seek(MzRangeTableFilePos[row], SeekOrigin.Begin);
        return (object[])formatter.Deserialize(mzRangeTableRowReader);
    }

    public int GetSimScansTableCount()
    {
        return SimScansTableFilePos.Length;
    }

    // ReSharper disable once UnusedMember.Global
    public object[] GetSimScansTableRow(int row)
    {
        if (simScansTableRowReader == null)
        {
            simScansTableRowReader = new FileStream(Path.Combine(Folder,"simScans.ser"), FileMode.Open, FileAccess.Read);
        }
        simScansTableRowReader.Seek(SimScansTableFilePos[row], SeekOrigin.Begin);
        return (object[]) formatter.Deserialize(simScansTableRowReader);
    }

    public void InitSites()
    {
        sites = new Site[0][];
    }

    public int GetParametersTableCount()
    {
        return ParametersTableFilePos.Length;
    }

    public object[] GetParametersTableRow(int row)
    {
        if (parametersTableRowReader == null)
        {
            parametersTableRowReader = new FileStream(Path.Combine(Folder,"parameters.ser"), FileMode.Open, FileAccess.Read);
        }
        parametersTableRowReader.Seek(ParametersTableFilePos[row], SeekOrigin.Begin);
        return (object[]) formatter.Deserialize(parametersTableRowReader);
    }
    /// <summary>
    /// Loads offsets explicitly and returns their number. It throws if the offset file does not
    /// exist.
    /// </summary>
    public int GetMsmsScansTableCount()
    {
        if (msmsScansTableFilePos == null) ReadMsmsScansTableIndices();
        return msmsScansTableFilePos.Length;
    }

    /// <summary>
    /// A row that fails to deserialize comes back as an empty array instead of an exception, so
    /// callers must handle zero-length rows.
    /// </summary>
    public object[] GetMsmsScansTableRow(int row)
    {
        if (msmsScansTableRowReader == null)
        {
            msmsScansTableRowReader = new FileStream(Path.Combine(Folder,"msmsScans.ser"), FileMode.Open, FileAccess.Read);
        }
        msmsScansTableRowReader.Seek(MsmsScansTableFilePos[row], SeekOrigin.Begin);
        try
        {
            return (object[]) formatter.Deserialize(msmsScansTableRowReader);
        }
        catch (Exception)
        {
            return new object[0];
        }
    }

    /// <summary>
    /// Writes the offsets to disk and then clears the field, so the next access reloads them from
    /// the file instead of keeping the passed array.
    /// </summary>
    public void SetMsmsScansTableFilePos(long[] longs)
    {
        msmsScansTableFilePos = longs;
        WriteMsmsScansTableIndices();
        msmsScansTableFilePos = null;
    }

    public void SetMzRangeTableFilePos(long[] longs)
    {
        mzRangeTableFilePos = longs;
        WriteMzRangeTableIndices();
        mzRangeTableFilePos = null;
    }

    public void SetMsScansTableFilePos(long[] longs)
    {
        msScansTableFilePos = longs;
        WriteMsScansTableIndices();
        msScansTableFilePos = null;
    }

    public void SetAllPeptidesTableFilePos(long[] longs)
    {
        allPeptidesTableFilePos = longs;
        WriteAllPeptidesTableIndices();
        allPeptidesTableFilePos = null;
    }
    /// <summary>
    /// valids lists the old site indices to keep, in their new order. inverse maps an old site id
    /// to its new id. Group site lists are remapped, and ids absent from inverse are dropped.
    /// Keeping sites [0, 4] with inverse {0→0, 4→1} turns a group's [0, 3, 4] into [0, 1]. Sites
    /// must be loaded.
    /// </summary>
    public void ExtractSites(int mod, int[] valids, Dictionary<int, int> inverse)
    {
        if (proteinGroups == null) ReadProteinGroups();
        sites[mod] = BasicLib.Util.ArrayUtils.SubArray(sites[mod], valids);
        foreach (ProteinGroup pg in proteinGroups)
        {
            int[] siteIds = pg.GetSiteIds(mod);
            List<int> newSiteIds = new List<int>();
            foreach (int id in siteIds)
            {
                if (inverse.ContainsKey(id)) newSiteIds.Add(inverse[id]);
            }
            pg.SetSiteIds(newSiteIds.ToArray(), mod);
        }
    }

    /// <summary>
    /// Keeps the groups at valids and remaps group ids through inverse. In sites it drops ids not
    /// in inverse while keeping PosWithinProt parallel. In peptides it does the same, writing
    /// remapped peptides to a temporary list that then replaces the identifiedPeptides file.
    /// </summary>
    public void ExtractProteinGroups(int[] valids, Dictionary<int, int> inverse)
    {
        Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Extract Protein Groups");
        proteinGroups = BasicLib.Util.ArrayUtils.SubArray(proteinGroups, valids);
        foreach (Site[] modSites in sites)
        {
            foreach (Site site in modSites)
            {
                List<int> pgis = site.ProtGroupIds;
                List<int> ps = site.PosWithinProt;
                List<int> newPgis = new List<int>();
                List<int> newPs = new List<int>();
                for (int i = 0; i < pgis.Count; i++)
                {
                    int j = pgis[i];
                    if (!inverse.ContainsKey(j)) continue;
                    newPgis.Add(inverse[j]);
                    newPs.Add(ps[i]);
                }
                site.ProtGroupIds = newPgis;
                site.PosWithinProt = newPs;
            }
        }
        IdentifiedPeptideList newPeptides = new IdentifiedPeptideList(Path.Combine(Folder, "identifiedPeptidesTmp"));
        if (Peptides == null) ReadPeptides();
        for (int i = 0; i < Peptides.Count; i++)
        {
            IdentifiedPeptide p = Peptides.Get(i);
            int[] pgis = p.ProteinGroupIds;
            List<int> newPgis = new List<int>();
            foreach (int j in pgis)
            {
                if (!inverse.ContainsKey(j)) continue;
                newPgis.Add(inverse[j]);
            }
            p.ProteinGroupIds = newPgis.ToArray();
            newPeptides.Add(p);
        }
        newPeptides.FillingFinished();
        // Deleting the old list is retried, each attempt preceded by a one-second wait. After the
        // 31st failure (counter 31 > 30) the exception is rethrown and the temporary list is not
        // moved.
        int counter = 0;
        while (true)
        {
            try
            {
                counter++;
                Thread.Sleep(1000);
                Peptides.Delete();
            }
            catch (Exception)
            {
                if (counter > 30)
                    throw;
                continue;
            }
            break;
        }
        newPeptides.Move(Path.Combine(Folder, "identifiedPeptides"));
        Peptides = newPeptides;
    }

    /// <summary>
    /// inverse maps old peptide ids to new ones. Ids absent from it are dropped from sites (keeping
    /// PosWithinPep aligned) and from protein groups (keeping the RazorPeptide flags aligned). The
    /// peptide list itself is not changed here.
    /// </summary>
    public void ExtractPeptides(int[] valids, Dictionary<int, int> inverse)
    {
        Logger.Debug(MethodBase.GetCurrentMethod().ReflectedType.Name, "Extract Peptides");
        foreach (Site[] modSites in sites)
        {
            foreach (Site site in modSites)
            {
                List<int> peptideIds = site.PepIds;
                List<int> posWithinPep = site.PosWithinPep;
                List<int> newPepIds = new List<int>();
                List<int> newPosWithinPep = new List<int>();
                for (int i = 0; i < peptideIds.Count; i++)
                {
                    int j = peptideIds[i];
                    if (!inverse.ContainsKey(j)) continue;
                    newPepIds.Add(inverse[j]);
                    newPosWithinPep.Add(posWithinPep[i]);
                }
                site.PepIds = newPepIds;
                site.PosWithinPep = newPosWithinPep;
            }
        }
        foreach (ProteinGroup pg in proteinGroups)
        {
            int[] peptideIds = pg.PeptideIds;
            bool[] razorPeptides = pg.RazorPeptide;
            List<int> newPepIds = new List<int>();
            List<bool> newRazorPeptides = new List<bool>();
            for (int i = 0; i < peptideIds.Length; i++)
            {
                int j = peptideIds[i];
                if (!inverse.ContainsKey(j)) continue;
                newPepIds.Add(inverse[j]);
                newRazorPeptides.Add(razorPeptides[i]);
            }
            pg.PeptideIds = newPepIds.ToArray();
            pg.RazorPeptide = newRazorPeptides.ToArray();
        }
    }

    public object[] GetAifMsmsTableRow(int i)
    {
        if (aifMsmsTableRowReader == null)
        {
            aifMsmsTableRowReader = new FileStream(Path.Combine(Folder, "aifMsms.ser"), FileMode.Open, FileAccess.Read);
        }
        aifMsmsTableRowReader.Seek(AifMsmsTableFilePos[i], SeekOrigin.Begin);
        return (object[])formatter.Deserialize(aifMsmsTableRowReader);
    }

    /// <summary>
    /// k-th aif evidence: aifEvidenceIndices[k] is a global evidence index resolved through the
    /// usual hierarchy.
    /// </summary>
    public AbstractEvidence GetAifEvidenceAt(int i)
    {
        if (aifEvidenceIndices == null) ReadPeptideIndex();
        return GetEvidenceAt(aifEvidenceIndices[i]);
    }

    /// <summary>
    /// Any failure to read or parse the parameters file yields null instead of an exception.
    /// </summary>
    public MaxQuantParams GetMqParams()
    {
        try
        {
            return MaxQuantParams.Read(GetMqParamsFile());
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The parameters file lives in the parent directory of Folder, not in Folder itself.
    /// </summary>
    public string GetMqParamsFile()
    {
        return Path.Combine(Path.GetDirectoryName(Folder), "mqparams.xml");
    }
    // ReSharper disable once UnusedMethodReturnValue.Global
    public int[] GetProteinGroupIds(IEnumerable<string> proteinIds)
    {
        // Protein ids not found in the map are skipped, and ids from the same group collapse to
        // one entry in the set. The array order comes from ArrayUtils.ToArray over the set.
        if (protId2Pg == null) CreateProtId2Pg();
        HashSet<int> pgis = new HashSet<int>();
        foreach (string proteinId in proteinIds.Where(proteinId => protId2Pg.ContainsKey(proteinId)))
        {
            pgis.Add(protId2Pg[proteinId]);
        }
        return BasicLib.Util.ArrayUtils.ToArray(pgis);
    }
    /// <summary>
    /// Maps each protein id to the index of the group containing it. Dictionary.Add throws if one
    /// id appears in two groups, so ids must be unique across groups.
    /// </summary>
    private void CreateProtId2Pg()
    {
        protId2Pg = new Dictionary<string, int>();
        for (int i = 0; i < ProteinGroupCount; i++)
        {
            ProteinGroup pg = GetProteinGroupAt(i);
            foreach (string proteinId in pg.ProteinIds)
            {
                protId2Pg.Add(proteinId, i);
            }
        }
    }
}
}
