/*
 * Holds the data for one MS/MS scan in a spectrum viewer: its peptide hits, the spectra drawn for
 * it, annotations, and precursor and fragmentation settings. Several members are filled lazily on
 * first read: precursor details are read from the raw file through the run layers, and peptide
 * locations are looked up in the "combined" folder beside the raw file. These lookups depend on
 * RawFilePath and ScanNumber, so both must be set before Precursor or Localizations is first read.
 * The mass-range methods and the Filtered and Raw accessors all work over the same Spectrum list,
 * filtered by visibility and spectrum type. Dispose releases the hits and spectra and clears the
 * cached state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BasicLib.Util;
using MaxQuant2.Data;
using MaxQuant2.Forms;
using MaxQuant2.Forms.Ms2;
using MsLib.Analyzer;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;
using ViewerImpl.Forms;
using System.IO;

namespace ViewerImpl.SpectrumView
{
    public class Spectra
    {
        /// <summary>
        /// Stays null until Hits is first read, so a Spectra with no hits never allocates a list.
        /// </summary>
        private List<PeptideHit> hits = null;

        public string RawFilePath { get; set; }
        public string CombinedPath { get; set; }
        public byte PrecursorIndex { get; set; }
        public int NumPrecursors { get; set; }
        public string RawFileName { get; set; }
        public int ScanNumber { get; set; }
        /// <summary>
        /// Created empty by the constructor and emptied again by Dispose; the Annotations property
        /// filters it.
        /// </summary>
        public List<Annotation> AllAnnotations { get; private set; }
        public string[] FixedModifications { get; set; }

        private Location[] localizations = null;
        private IList<Precursor> precursor;
        private FragmentSpectrumSettings fragmentationTypeData;

        /// <summary>
        /// The empty list is stored before GetPrecursorInfo runs, because that method appends
        /// through this same property. The second read then finds a non-null list and does not
        /// re-enter the loader, so the getter adds one entry for precursor 0.
        /// </summary>
        public IList<Precursor> Precursor
        {
            get
            {
                if (this.precursor == null)
                {
                    this.precursor = new List<Precursor>();
                    Spectra.GetPrecursorInfo(this, 0);
                }
                return this.precursor;
            }
        }

        public List<PeptideHit> Hits
        {
            get { return this.hits ?? (this.hits = new List<PeptideHit>()); }
        }

        private MassAnalyzer massAnalyzer = MassAnalyzer.unknown;
        public MassAnalyzer MassAnalyzer
        {
            get { return this.massAnalyzer; }
            set { this.massAnalyzer = value; }
        }
        private SignalType signalType = 0;
        public SignalType SignalType
        {
            get { return this.signalType; }
            set { this.signalType = value; }
        }
        /// <summary>
        /// A null array means "not looked up yet". When GetLocation returns early, the field stays
        /// null and the lookup is tried again on the next read.
        /// </summary>
        public Location[] Localizations
        {
            get
            {
                if (this.localizations == null)
                {
                    GetLocation(this, 0);
                }
                return this.localizations;
            }
            set { this.localizations = value; }
        }

        /// <summary>
        /// Finds where the peptide of the given hit lies in its razor protein group. It returns
        /// without a result when the index is out of range, the hit has no MsmsHit, or RawFilePath
        /// is unset. The combined data is opened from a "combined" folder next to the raw file.
        /// </summary>
        public static void GetLocation(Spectra spectra, int hitIndex)
        {
            if (spectra.Hits == null || hitIndex < 0 || hitIndex >= spectra.Hits.Count)
                return;
            if (spectra.Hits[hitIndex].MsmsHit == null)
                return;
            if (spectra.RawFilePath == null)
            {
                return;
            }

            List<Location> locations = new List<Location>();
            string dir = Path.GetDirectoryName(spectra.RawFilePath);
            string combineFolder = Path.Combine(dir, "combined");

            CombinedData combinedData = new CombinedData(combineFolder);

            MsmsHit msmsHit = spectra.Hits[hitIndex].MsmsHit;
            IdentifiedPeptide peptide = combinedData.GetPeptide(msmsHit);

            int razorProteinId = peptide.GetRazorProteinGroupId(combinedData);

            string sequence = peptide.Sequence;

            ProteinGroup proteinGroup = combinedData.GetProteinGroupAt(razorProteinId);

            ProteinSet proteinSet = new ProteinSet(combinedData.Folder + "\\ps");
            // Decoy proteins are skipped. Only the first protein in the group that contains the
            // sequence supplies locations, because the loop breaks after it.
            for (int i = 0; i < proteinGroup.ProteinCount; i++)
            {

                Protein protein = proteinSet.Get(proteinGroup.GetProteinId(i));

                if (protein.Decoy)
                    continue;

                int[] indices = StringUtils.AllIndicesOf(protein.Sequence, sequence);


                if (indices.Length > 0)
                {
                    foreach (int index in indices)
                    {
                        // Adds one to each index and stores the peptide length with it. For
                        // example, if AllIndicesOf reports 4 and 10 for a 7-residue peptide, the
                        // stored locations are (5,7) and (11,7).
                        locations.Add(new Location(index + 1, sequence.Length));
                    }
                    break;
                }

            }

            proteinSet.Dispose();
            // If no protein in the group contains the sequence, this stores an empty array rather
            // than null, so the lookup does not run again.
            spectra.Localizations = locations.ToArray();
        }

        private FragmentationType fragmentationType = FragmentationType.unknown;
        /// <summary>
        /// Built once, from the fragmentation type name and the mass analyzer's defaults. A later
        /// change to MassAnalyzer does not update the cached settings. Setting this property to
        /// null forces a rebuild on the next read, but only while a fragmentation type is set.
        /// </summary>
        public FragmentSpectrumSettings FragmentSpectrumSettings
        {
            get
            {
                if (this.fragmentationTypeData == null && this.fragmentationType != null)
                    this.fragmentationTypeData = new FragmentSpectrumSettings(this.fragmentationType.Name,
                        this.massAnalyzer.TopxDefault, this.massAnalyzer.ToleranceDefault,
                        this.massAnalyzer.InPpmDefault, this.massAnalyzer.DeisotopeDefault,
                        this.massAnalyzer.HigherChargesDefault, this.massAnalyzer.WaterDefault,
                        this.massAnalyzer.AmmoniaDefault, this.massAnalyzer.DependentLossesDefault);
                return this.fragmentationTypeData;
            }
            set { this.fragmentationTypeData = value; }
        }
        public FragmentationType FragmentationType
        {
            get { return this.fragmentationType; }
            set { this.fragmentationType = value; }
        }

        /// <summary>
        /// Keeps annotations whose first SpectrumId and PeakId are not -1 and that name at least
        /// one peptide. Each annotation must have at least one SpectrumId entry, because First()
        /// throws on an empty sequence.
        /// </summary>
        public IEnumerable<Annotation> Annotations
        {
            get
            {
                return AllAnnotations.Where(x => x.SpectrumId.First() != -1 &&
                                                 x.PeakId != -1
                                            && x.PeptideId.Count() > 0);
            }
        }

        private List<AbstractSpectrum> spectrum;
        public List<AbstractSpectrum> Spectrum
        {
            get { return this.spectrum ?? (this.spectrum = new List<AbstractSpectrum>()); }
        }
        /// <summary>
        /// Returns the first visible filtered spectrum in list order, or null when none is visible.
        /// </summary>
        public AbstractSpectrum FilteredSpectrum
        {
            get
            {
                IEnumerable<AbstractSpectrum> data = this.Spectrum.Where(x => x.Visible && x.Type == SpectrumType.Filtered);
                return data.Any() ? data.First() : null;
            }
        }
        public MsLib.Data.Spectrum RawSpectrum
        {
            get
            {
                IEnumerable<AbstractSpectrum> data = this.Spectrum.Where(x => x.Visible && x.Type == SpectrumType.Raw);
                return data.Any() ? data.First() : null;
            }
        }
        public string FragmentationTypeName { get { return this.FragmentationType.Name; } }

        public string MassAnalyzerType { get { return MassAnalyzer.ToString(); } }
        /// <summary>
        /// Takes the window intensity fraction from the first hit that has an MsmsHit. When no hit
        /// has one, the result is NaN.
        /// </summary>
        public double IntensityFraction
        {
            get
            {
                foreach (PeptideHit p in this.Hits)
                {
                    if (p.MsmsHit != null)
                    {
                        return p.MsmsHit.IntensityFractionWindow;
                    }
                }
                return double.NaN;
            }
        }

        public float BasePeakIntensity { get; set; }

        /// <summary>
        /// ScanNumber starts at -1 and keeps that value until a caller assigns a real scan.
        /// </summary>
        public Spectra()
        {
            AllAnnotations = new List<Annotation>();
            ScanNumber = -1;
        }
        /// <summary>
        /// Each hit and each spectrum in the list is disposed, then the cached values are dropped.
        /// After FragmentationType is set to null, FragmentSpectrumSettings reads as null.
        /// </summary>
        public virtual void Dispose()
        {
            if (this.hits != null)
            {
                foreach (PeptideHit ph in this.hits)
                {
                    ph.Dispose();
                }
            }
            if (this.Spectrum != null)
            {
                foreach (AbstractSpectrum s in this.Spectrum)
                {
                    s.Dispose();
                }
            }
            this.localizations = null;
            this.AllAnnotations.Clear();
            this.FragmentSpectrumSettings = null;
            this.FragmentationType = null;
            this.localizations = null;

            this.precursor = null;

            this.FixedModifications = null;
            GC.Collect();
        }


        /// <summary>
        /// Gives the lowest mass over the visible spectra that fit the display mode. All covers
        /// every visible spectrum, whatever its type. The result is NaN when no visible spectrum
        /// fits.
        /// </summary>
        public double MinMass(DataStyle dataStyle)
        {

            if (dataStyle == DataStyle.All && this.Spectrum.Count(a => a.Visible) > 0)
                return this.Spectrum.Where(a => a.Visible).Min(a => a.MinMass);
            else if ((dataStyle == DataStyle.Aif) && this.Spectrum.Count(a => (a.Visible && (a.Type == SpectrumType.Aif))) > 0)
                return this.Spectrum.Where(a => (a.Visible && (a.Type == SpectrumType.Aif))).Min(a => a.MinMass);
            else if ((dataStyle == DataStyle.Filtered) && this.FilteredSpectrum != null)
                return this.Spectrum.Where(a => (a.Visible && (a.Type == SpectrumType.Filtered))).Min(a => a.MinMass);
            else if ((dataStyle == DataStyle.Raw) && this.RawSpectrum != null)
                return this.Spectrum.Where(a => (a.Visible && (a.Type == SpectrumType.Raw))).Min(a => a.MinMass);
            else if (dataStyle == DataStyle.Predicted && this.Spectrum.Count(a => (a.Visible && (a.Type == SpectrumType.Predicted))) > 0)
                return this.Spectrum.Where(a => (a.Visible && (a.Type == SpectrumType.Predicted))).Min(a => a.MinMass);

            return double.NaN;
        }
        /// <summary>
        /// Mirrors MinMass but returns the largest MaxMass among the matching visible spectra. For
        /// example, with two visible spectra ending at 1800 and 2000, the All style gives 2000. The
        /// result is NaN when nothing matches.
        /// </summary>
        public double MaxMass(DataStyle dataStyle)
        {
            if (dataStyle == DataStyle.All && this.Spectrum.Count(a => a.Visible) > 0)
                return this.Spectrum.Where(a => a.Visible).Max(a => a.MaxMass);
            else if (dataStyle == DataStyle.Aif && this.Spectrum.Count(a => (a.Visible && (a.Type == SpectrumType.Aif))) > 0)
                return this.Spectrum.Where(a => (a.Visible && (a.Type == SpectrumType.Aif))).Max(a => a.MaxMass);
            else if (dataStyle == DataStyle.Filtered && this.FilteredSpectrum != null)
                return this.Spectrum.Where(a => (a.Visible && (a.Type == SpectrumType.Filtered))).Max(a => a.MaxMass);
            else if (dataStyle == DataStyle.Raw && this.RawSpectrum != null)
                return this.Spectrum.Where(a => (a.Visible && (a.Type == SpectrumType.Raw))).Max(a => a.MaxMass);
            else if (dataStyle == DataStyle.Predicted && this.Spectrum.Count(a => (a.Visible && (a.Type == SpectrumType.Predicted))) > 0)
                return this.Spectrum.Where(a => (a.Visible && (a.Type == SpectrumType.Predicted))).Max(a => a.MaxMass);

            return double.NaN;
        }

        /// <summary>
        /// Opens the run for the raw file and maps the scan number to its MS2 index. It then reads
        /// the charge, mass and type code of the scan's first precursor and appends one Precursor
        /// to the list. Only the first entry of the fragmentation types for that MS2 index is used.
        /// </summary>
        private static void GetPrecursorInfo(Spectra spectra, int hitIndex)
        {
            string rawFile = spectra.RawFilePath;
            int scanNumber = spectra.ScanNumber;


            byte charge;
            string precursorType;

            Run run = new Run(rawFile);
            RunLayer runLayer = run.GetPosLayer();
            Rawfiles.RawFileLayer rawfileLayer = runLayer.RawFileLayer;

            int ms2Index = rawfileLayer.GetMs2IndexFromScanNumber(scanNumber);
            FragmentationTypeEnum fragType = rawfileLayer.GetMs2FragmentationType(ms2Index)[0];

            byte pt;
            double mass;
            runLayer.GetPrecursorInfo(out charge, out mass, out pt, scanNumber, 0);
            // Turns the numeric precursor type into its label. Any code other than 0, 1 or 2
            // throws.
            switch (pt)
            {
                case 0:
                    precursorType = "MULTI";
                    break;
                case 1:
                    precursorType = "ISO";
                    break;
                case 2:
                    precursorType = "PEAK";
                    break;
                default:
                    throw new Exception("Never get here.");
            }

            // The run layer is disposed before its RawFileLayer is read for the retention time.
            // The raw file layer is disposed separately, after the precursor is added.
            runLayer.Dispose();

            // Precursor intensity is not read here, so each precursor created by this method
            // carries NaN.
            float intensity = float.NaN;

            spectra.Precursor.Add(new Precursor(mass, intensity, charge,
                rawfileLayer.Ms2Rt[ms2Index], fragType) { PrecursorType = precursorType });

            rawfileLayer.Dispose();
        }
    }
}
