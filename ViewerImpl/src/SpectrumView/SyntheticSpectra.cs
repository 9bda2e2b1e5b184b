/*
 * Builds a set of MS2 spectra for display from chosen scan numbers of a raw file. Each scan is
 * read, scaled so its tallest peak is 100, and stored as a raw spectrum. All raw spectra are then
 * pooled and sorted by mass into one merged spectrum. When parameters and fragment settings are
 * available, that spectrum also goes through MS/MS preprocessing. While pooling, the fragment
 * settings and fragmentation type are taken from the raw spectra, the last match winning, and one
 * or more precursor entries are rebuilt for each scan from the peak list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MsLib.Mol;
using MaxQuant2.Data;
using MaxQuant2.Forms.Ms2;
using MaxQuant2.Search;
using MaxQuant2.Basic;
using MaxQuant2.Features;
using BasicLib.Util;
using MsLib.Fragment;
using MsLib.Data;
using ViewerImpl.Forms;

namespace ViewerImpl.SpectrumView
{
    public class SyntheticSpectra : Spectra
    {
        public IList<int> Scannumbers { get; set; }

        public override void Dispose()
        {
            base.Dispose();
            Scannumbers = null;
        }

        public SyntheticSpectra(string rawfilepath, int[] scannumbers, MaxQuantParams mqpar)
        {
            // The run is disposed as soon as Init returns, so everything needed from the file must
            // be read inside Init.
            using (var run = new Run(rawfilepath)) {
                Init(run.GetPosLayer(), scannumbers, mqpar);
            }
        }

        public SyntheticSpectra(Run run, IList<int> scannumbers, MaxQuantParams mqpar)
        {
            Init(run.GetPosLayer(), scannumbers, mqpar);
        }

        private void Init(RunLayer run, IList<int> scannumbers, MaxQuantParams mqpar)
        {
            Scannumbers = scannumbers;
            int index;
            Spectrum spectrum;
            AbstractSpectrum temp;
            RawFileName = run.RawFileName;
            // Scan order sets the order of the raw spectra, and the merged spectrum later copies
            // its analyzer and fragmentation from the first one.
            foreach (int sn in scannumbers)
            {
                index = run.RawFileLayer.GetMs2IndexFromScanNumber(sn);
                spectrum = run.RawFileLayer.GetMs2Spectrum(index, false);
                // Scaling every scan to a 0–100 range before pooling lets peaks from different
                // scans be compared in the merged spectrum.
                Normalize(ref spectrum);
                temp = new AbstractSpectrum(spectrum.masses, spectrum.intensities, SpectrumType.Raw, PeakType.Normal);
                Spectrum.Add(temp);
                // Only the first fragmentation type reported for the scan is kept.
                temp.Fragmentation = run.RawFileLayer.GetMs2FragmentationType(index)[0];
                temp.Analyzer = run.RawFileLayer.GetMs2MassAnalyzer(index);
                temp.SignalType = run.RawFileLayer.GetMs2SignalType(index);
            }
            // This must run after the loop, because the merged spectrum is built from the raw
            // spectra just added to Spectrum.
            Spectrum spec = GetFilteredSpectrum(run, scannumbers, mqpar);
            AbstractSpectrum spec2 = new AbstractSpectrum(spec.masses, spec.intensities, SpectrumType.Filtered, PeakType.Filtered);
            Spectrum.Add(spec2);
            spec2.Analyzer = Spectrum[0].Analyzer;
            spec2.Fragmentation = Spectrum[0].Fragmentation;
            spec2.SignalType = MsLib.Enums.SignalType.Centroid;
            spec2.Visible = true;
        }


        private MsLib.Data.Spectrum GetFilteredSpectrum(RunLayer run, IList<int> scannumbers, MaxQuantParams mqpar)
        {
            List<MsLib.Enums.SignalType> st = new List<MsLib.Enums.SignalType>();

            System.Collections.Generic.List<double> masses = new System.Collections.Generic.List<double>();
            System.Collections.Generic.List<float> intensis = new System.Collections.Generic.List<float>();
            string analyzer;
            // Only raw spectra are pooled. The analyzer name is upper-cased before it is looked up
            // in msmsParams.
            foreach (var x in Spectrum.Where(x => x.Type == SpectrumType.Raw))
            {
                masses.AddRange(x.masses);
                intensis.AddRange(x.intensities);
                analyzer = (x.Analyzer).ToString();
                if (!string.IsNullOrEmpty(analyzer) && mqpar != null && mqpar.msmsParams.ContainsKey(analyzer.ToUpper()))
                {
                    FragmentSpectrumSettings = mqpar.msmsParams[analyzer.ToUpper()];
                }
                FragmentationType = MsLib.Fragment.FragmentationType.FromEnum(x.Fragmentation);
                st.Add(x.SignalType);
            }
            // Order gives the index permutation that sorts masses ascending, and the same
            // permutation is applied to intensities so pairs stay aligned; masses [300, 100, 200]
            // give index [1, 2, 0].
            int[] index = ArrayUtils.Order(masses);
            MsLib.Data.Spectrum resultSpectrum = new MsLib.Data.Spectrum(ArrayUtils.SubArray(masses, index), ArrayUtils.SubArray(intensis, index));

            // The signal type of the first raw spectrum is used, or Profile if none was pooled.
            MsLib.Enums.SignalType sigType = st.Count == 0 ? MsLib.Enums.SignalType.Profile : st[0];
            PeakListLayer peakList = run.PeakListLayer;

            // Clearing first keeps precursors from piling up across repeated calls.
            Precursor.Clear();

            int maxmultiplicity = 0;
            foreach (var scan in scannumbers)
            {
                System.Collections.Generic.List<int> charges;
                System.Collections.Generic.List<double> precMz;
                GetOrder(run, scan, peakList, out charges, out precMz);
                // The highest candidate charge over all scans is passed to preprocessing; a scan
                // with unknown charge contributes 2 and 3, so the maximum is at least 3.
                if (maxmultiplicity < charges.Max())
                {
                    maxmultiplicity = charges.Max();
                }
                for (var i = 0; i < charges.Count; i++)
                {
                    // The fragmentation type name is parsed back to the enum case-insensitively,
                    // giving the same value for every precursor.
                    MsLib.Fragment.FragmentationTypeEnum fragmentType = (MsLib.Fragment.FragmentationTypeEnum)Enum.Parse(typeof(MsLib.Fragment.FragmentationTypeEnum), FragmentationType.Name, true);
                    Precursor prec = new Precursor(precMz[i], float.NaN, charges[i],
                        float.NaN, fragmentType);
                    prec.Header = string.Format("RawFile: {0} Index: {1} {2} charge: {3}", "raw1", scan, "_multi_", charges[i]);
                    Precursor.Add(prec);
                }
            }
            MsLib.Fragment.FragmentSpectrumSettings fsets = FragmentSpectrumSettings;
            // Without parameters or fragment settings, the merged spectrum is returned unprocessed.
            if (mqpar == null || fsets == null)
            {
                return resultSpectrum;
            }
            // The raw file name locates the experiment, whose group parameters supply the
            // instrument type.
            int experimentindex = ArrayUtils.IndexOf(mqpar.Experiments, run.RawFileName);
            var gpar = mqpar.GetGroupParamsForFile(experimentindex);
            // The fragment tolerance is halved before it is passed on.
            resultSpectrum = MsmsPreparationUtil.ProcessMsmsSpectrum(gpar.msInstrument, resultSpectrum, sigType, fsets.Topx, fsets.Deisotope, fsets.Tolerance.Value / 2, fsets.InPpm, maxmultiplicity, 3);

            return resultSpectrum;
        }

        private static void Normalize(ref Spectrum spectrum)
        {
            // Each intensity is divided by the maximum and multiplied by 100, so a maximum of 500
            // turns 250 into 50.
            float max = ArrayUtils.Max(spectrum.intensities);
            for (int i = 0; i < spectrum.Count; i++)
                spectrum.intensities[i] = spectrum.intensities[i] / max * 100;
        }

        /// <summary>
        /// Resolves the precursor m/z in priority order: multiplet, isotope cluster, single peak,
        /// then the instrument's parent m/z. The first two divide a neutral mass by the charge and
        /// add a proton mass, so mass 1000 at charge 2 gives about 501.007. Charge is -1 whenever
        /// no charge could be found.
        /// </summary>
        public static double GetMz(int scanNumber, int precursorIndex, double simpleMz, PeakListLayer peakList, out int charge)
        {
            // The code reads element 0 as the multiplet index and element 1 as the member within
            // it.
            int[] multiplet = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber, 0);
            if (multiplet != null)
            {
                int mp_index = multiplet[0];
                int member = multiplet[1];
                charge = peakList.GetMultipletCharge(mp_index);
                return peakList.GetMultipletMass(mp_index, member) / charge + MolUtil.MassProton;
            }
            int ic_index = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber, 0);
            if (ic_index != -1)
            {
                IsotopeCluster ic = peakList.GetIsotopeCluster(ic_index);
                charge = ic.Charge;
                // The mass estimate covers the single cluster, starting at its isotope pattern
                // start.
                return peakList.GetMassEstimate(new int[] { ic_index }, new int[] { ic.IsotopePatternStart }, new double[1]) / charge + MolUtil.MassProton;
            }
            int p_index = peakList.GetPeakIndexForMsmsScanNumber(scanNumber, 0);
            charge = -1;
            return (p_index >= 0) ? peakList.GetMz(p_index) : simpleMz;
        }

        /// <summary>
        /// Gives the candidate charges and matching m/z values for one scan; both lists always have
        /// the same length.
        /// </summary>
        private static void GetOrder(RunLayer run, int scannumber, PeakListLayer peakList, out System.Collections.Generic.List<int> charges, out System.Collections.Generic.List<double> mz)
        {
            charges = new System.Collections.Generic.List<int>();
            mz = new System.Collections.Generic.List<double>();

            int charge;
            int index = run.RawFileLayer.GetMs2IndexFromScanNumber(scannumber);
            int precursorIndex = -1;
            double simpleMz = run.RawFileLayer.GetMs2ParentMz(index)[0];
            double mass = GetMz(scannumber, precursorIndex, simpleMz, peakList, out charge);
            // With no known charge, the same m/z is listed once as charge 2 and once as charge 3.
            if (charge <= 0)
            {
                mz.Add(mass);
                charges.Add(2);
                mz.Add(mass);
                charges.Add(3);
            }
            else if (charge > 0)
            {
                mz.Add(mass);
                charges.Add(charge);
            }
        }
    }
}
