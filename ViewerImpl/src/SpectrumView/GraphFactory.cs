/*
 * Builds a sorted Graph of peaks, either from a list of Spectra, choosing which stored spectrum
 * types to include, or from parallel mass and intensity lists. Each peak is added under its mass
 * rounded to four decimals, together with the exact mass, the intensity, the index of its source
 * in the input list and a text id. The graph is sorted only after all peaks are in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicLib.Num;
using MaxQuant2.Forms.Ms2;
using MsLib.Data;
using ViewerImpl.Forms;

namespace ViewerImpl.SpectrumView
{
    public static class GraphFactory
    {
        public static Graph SetupGraph(IList<Spectra> spectra)
        {
            return SetupGraph(spectra, DataStyle.Filtered);
        }
        /// <summary>
        /// Returns null for a null list. DataStyle.All takes filtered, raw and AIF spectra but not
        /// predicted ones; those are included only for DataStyle.Predicted.
        /// </summary>
        public static Graph SetupGraph(IList<Spectra> spectra, DataStyle dataStyle)
        {
            // --- check parameters ---
            if (spectra == null)
                return null;
            // --- init ---
            Graph graph = new Graph();

            // --- add peaks ---
            for (int i = 0; i < spectra.Count; i++)
            {
                Spectra spectrum = spectra[i];
                // Null entries are skipped without shifting i, so the index stored with each peak
                // still matches the entry's position in the input list.
                if (spectrum == null)
                    continue;

                List<AbstractSpectrum> innerSpectra = new List<AbstractSpectrum>();
                if (dataStyle.Equals(DataStyle.All) || dataStyle.Equals(DataStyle.Filtered))
                    innerSpectra.AddRange(spectrum.Spectrum.Where(x => x.Type == SpectrumType.Filtered));
                if (dataStyle.Equals(DataStyle.All) || dataStyle.Equals(DataStyle.Raw))
                    innerSpectra.AddRange(spectrum.Spectrum.Where(x => x.Type == SpectrumType.Raw));
                if (dataStyle.Equals(DataStyle.All) || dataStyle.Equals(DataStyle.Aif))
                    innerSpectra.AddRange(spectrum.Spectrum.Where(x => x.Type == SpectrumType.Aif));
                if (dataStyle.Equals(DataStyle.Predicted))
                    innerSpectra.AddRange(spectrum.Spectrum.Where(x => x.Type == SpectrumType.Predicted));

                // Scan 1234 gives "1234". With more than one precursor and precursor index 1 it
                // gives "1234.1", so the precursors of one scan get different ids.
                string graphId = spectrum.ScanNumber + (spectrum.NumPrecursors > 1 ? "." + spectrum.PrecursorIndex : "");

                foreach (AbstractSpectrum innerSpectrum in innerSpectra)
                {
                    // add peaks
                    for (int j = 0; j < innerSpectrum.Count; j++)
                    {
                        // The key is the mass rounded to four decimals, for example 445.120025
                        // becomes 445.12. The unrounded mass is passed alongside it.
                        double key = Math.Round(innerSpectrum.GetMass(j), 4);
                        graph.AddPeak(key, innerSpectrum.GetMass(j), innerSpectrum.GetIntensity(j), i, graphId);
                    }
                }
            }

            // --- sort mz ---
            graph.Sort();

            return graph;
        }
        /// <summary>
        /// intensities must have at least as many items as masses. Every peak gets source index 0
        /// and id "0".
        /// </summary>
        public static Graph SetupGraph(List<double> masses, List<float> intensities)
        {
            // --- init ---
            Graph graph = new Graph();

            // --- add peaks ---
            for (int i = 0; i < masses.Count; i++)
            {
                double key = Math.Round(masses[i], 4);
                graph.AddPeak(key, masses[i], intensities[i], 0, "0");
            }

            // --- sort mz ---
            graph.Sort();

            return graph;
        }
    }
}
