/*
 * Builds fragment-peak annotations for spectra from provider types looked up by the keys "regular"
 * and "expert", attaches them to peaks of a displayed graph, and computes sequence, intensity and
 * peak coverage from them. UpdateAnnotations clears and refills each Spectra's AllAnnotations by
 * creating one provider per hit and kind. Run then gathers those annotations, wipes every peak's
 * annotations and pen color on the graph, and ties each annotation to the nearest peak within
 * tolerance. Annotations are therefore current for Run only after UpdateAnnotations has filled
 * them. The coverage methods read spectra.Annotations, filtered by AnnotationStyle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BasicLib.Util;
using MaxQuant2.Forms.Ms2;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Enums;
using MsLib.Fragment;

namespace ViewerImpl.SpectrumView {
    public static class AnnotationFactory {
        /// <summary>
        /// Filled on first access by AnnotationProvider.GetProviderTypes and reused for every later
        /// lookup.
        /// </summary>
        private static Dictionary<String, Type> providerTypes;
        private static Dictionary<string, Type> ProviderTypes {
            get { return providerTypes ?? (providerTypes = AnnotationProvider.GetProviderTypes()); }
        }
        
        /// <summary>
        /// Collects annotations from every non-null spectra. The tolerance comes from the last
        /// non-null one, overwriting earlier values. With no non-null entry the list is empty, so
        /// the null tolerance is never read downstream.
        /// </summary>
        public static IEnumerable<Annotation> Run(IEnumerable<Spectra> spectra,  Graph graph) {
            var list = new List<Annotation>();
            Tolerance tolerance = null;
            foreach (var spectra0 in spectra) {
                if (spectra0 == null) {
                    continue;
                }
                list.AddRange(spectra0.AllAnnotations);
                tolerance = spectra0.FragmentSpectrumSettings.Tolerance;
            }
            return Run(list, graph, tolerance);
        }

        public static IEnumerable<Annotation> Run(IEnumerable<Annotation> annotations, Graph graph, Tolerance tolerance) {
            // Every peak is reset first, so annotations and colors from an earlier run never carry
            // over. Only annotations that found a peak are returned.
            foreach (var peak in graph.PeakList) {    
                peak.Annotations.Clear();
                // reset color
                peak.Pen.Color = System.Drawing.Color.Black;
            }
            IList<Annotation> affected = new List<Annotation>();
            if (annotations != null) {
                // Iterates over a copied list rather than the caller's enumerable.
                var annots = new List<Annotation>(annotations);
                foreach (var anno in annots) {
                    var match = FindBestMatch(anno, graph, tolerance);
                    if (match != null) {
                        // The matched peak's spectrum ids are recorded together with a fresh copy
                        // of the annotation's peptide ids.
                        anno.AddReference(match.SpectrumIds, new List<int>(anno.PeptideId));
                        anno.PeakId = match.Index;
                        // Deviation is the gap between the theoretical and the observed m/z,
                        // expressed in the tolerance's unit, which is stored alongside it.
                        anno.Deviation = FragmentSpectrumSettings.CalcDeviation(tolerance.Unit, anno.Mz, match.Mz);
                        anno.DeviationUnit = tolerance.Unit;
                        match.AddPeakAnnotation(anno);
                        affected.Add(anno);
                    }
                }
            }
            return affected;
        }

        // Pick closest peak within tolerance
        private static Ms2Peak FindBestMatch(Annotation annotation, Graph graph, Tolerance tolerance) {
            var matches = new List<Ms2Peak>();
            // The guard only asks whether any visible peak exists; the closest-index search then
            // runs over every peak's m/z. A result of -1 is treated as no peak.
            if (graph.PeakList.Where(x => x.Visible).Select(a => a.Mz).Any()) {
                var result = AbstractSpectrum.GetClosestIndex(graph.PeakList.Select(a => a.Mz).ToArray(), annotation.Mz);
                if (result != -1) {
                    var peak = graph.PeakList[result];
                    if (peak != null) {
                        matches.Add(peak);
                    }
                }
            }
            Ms2Peak bestMatch = null;
            // At most one candidate ever reaches this loop. It is accepted only when its distance
            // is strictly below the tolerance value. For example, at a tolerance of 20 a distance
            // of exactly 20 is rejected and null is returned.
            double dist = tolerance.Value;
            foreach (var match in matches) {
                var peak = match;
                var tmp = FragmentSpectrumSettings.CalcAbs(tolerance.Unit, annotation.Mz, peak.Mz);
                if (tmp < dist) {
                    bestMatch = peak;
                    dist = tmp;
                } 
            }
            return bestMatch;
        }

        public static void UpdateAnnotations(IEnumerable<Spectra> spectra, Graph graph, AnnotationStyle annotationStyle) {
            // The expert provider reads its knowledge base from knowledge.xml in the config
            // directory.
            var knowledgePath = Path.Combine(FileUtils.GetConfigPath(), "knowledge.xml");
            var spectrumId = 0;
            if (spectra == null) {
                return;
            }
            // The id advances for null entries too, so ids follow each entry's position in the
            // sequence. For [A, null, B], A gets id 0 and B gets id 2.
            foreach (var spectra0 in spectra) {
                if (spectra0 == null) {
                    spectrumId++;
                    continue;
                }

                UpdateAnnotations(spectra0, graph, spectrumId++, annotationStyle, knowledgePath);
            }
        }

        public static void UpdateAnnotations(Spectra spectra, Graph graph, int spectrumId, AnnotationStyle annotationStyle, string knowledgePath) {
            if (spectra != null) {
                spectra.AllAnnotations.Clear();
                // RegularAndExpert sets both flags and None sets neither, which leaves
                // AllAnnotations empty after the Clear above.
                var showRegularAnnotations = annotationStyle == AnnotationStyle.Regular || annotationStyle == AnnotationStyle.RegularAndExpert;
                var showExpertAnnotations = annotationStyle == AnnotationStyle.Expert || annotationStyle == AnnotationStyle.RegularAndExpert;
                spectra.AllAnnotations.AddRange(GetAnnotations(spectra, graph, spectrumId, showRegularAnnotations, showExpertAnnotations, knowledgePath));
            }
        }

        private static IEnumerable<Annotation> GetAnnotations(Spectra spectra, Graph graph, int spectrumId, bool showRegularAnnotations,
            bool showExpertAnnotations, string knowledgepath) {
            var list = new List<Annotation>();
            // Each hit is marked visible, and a new provider instance is created for each hit and
            // each enabled kind. If a key is absent from ProviderTypes, that kind is skipped
            // without error.
            foreach (var hit in spectra.Hits) {
                hit.Visible = true;
                if (showRegularAnnotations) {
                    if (ProviderTypes.ContainsKey("regular")) {
                        var provider = (AnnotationProvider) Activator.CreateInstance(ProviderTypes["regular"]);
                        foreach (var peakAnno in provider.ProvideAnnotation(hit, graph.masses, spectra.MassAnalyzerType, spectra.FragmentationType, spectra.FragmentSpectrumSettings)) {
                            var peakAnno0 = peakAnno;
                            var anno = new RegularAnnotation(peakAnno0);
                            anno.AddReference(spectrumId, hit.PeptideId);
                            list.Add(anno);
                         }
                    }
                }
                if (showExpertAnnotations) {
                    if (ProviderTypes.ContainsKey("expert")) {
                        var provider = (AnnotationProvider) Activator.CreateInstance(ProviderTypes["expert"]);
                        // The expert provider needs the knowledge base path set before
                        // ProvideAnnotation is called.
                        provider.KnowlegebasePath = knowledgepath;
                        foreach (var peakAnno in provider.ProvideAnnotation(hit, graph.masses, spectra.MassAnalyzerType, spectra.FragmentationType, spectra.FragmentSpectrumSettings)) {
                            var peakAnno0 = peakAnno;
                            var anno = new ExpertAnnotation(peakAnno0);
                            anno.AddReference(spectrumId, hit.PeptideId);
                            list.Add(anno);
                        }
                    }
                }
            }
            return list;
        }

        public static void SequenceCoverage(Spectra spectra, PeptideHit hit, out double total, out double match, AnnotationStyle style) {
            total = 0;
            match = 0;
            // A null or empty sequence leaves both outputs at 0, and a style outside the listed
            // cases leaves match at 0.
            if (!string.IsNullOrEmpty(hit.Sequence)) {
                total = hit.Sequence.Length;
                var length = hit.Sequence.Length;
                IEnumerable<PeakAnnotation> annotations;
                switch (style) {
                    case AnnotationStyle.Expert:
                        annotations = spectra.Annotations.Where(x => x is ExpertAnnotation).Select(x => x.PeakAnnotation);
                        break;
                    case AnnotationStyle.Regular:
                        annotations = spectra.Annotations.Where(x => x is RegularAnnotation).Select(x => x.PeakAnnotation);
                        break;
                    case AnnotationStyle.RegularAndExpert:
                        annotations = spectra.Annotations.Select(x => x.PeakAnnotation);
                        break;
                    case AnnotationStyle.None:
                        annotations = new PeakAnnotation[0];
                        break;
                    default:
                        annotations = null;
                        break;
                }
                if (annotations != null) {
                    // One flag per residue. Duplicate annotations of the same residue set the same
                    // flag, so each residue counts once.
                    var stats = new bool[length];
                    foreach (var annotation in annotations) {
                        if (annotation == null) {
                            continue;
                        }
                        var tmp = annotation as MsmsPeakAnnotation;
                        // Loss annotations count through their parent when the parent is an
                        // MsmsPeakAnnotation.
                        if (tmp == null && annotation is LossPeakAnnotation) {
                            tmp = (annotation as LossPeakAnnotation).Parent as MsmsPeakAnnotation;
                        }
                        if (tmp != null) {
                            // N-terminal index i marks residue i-1, and C-terminal index i marks
                            // residue length-i. For a sequence of length 10, both an N-terminal
                            // and a C-terminal ion with Index 3 are counted, marking positions 2
                            // and 7.
                            if (tmp.IsNTerminal) {
                                stats[tmp.Index - 1] = true;
                            } else if (tmp.IsCTerminal) {
                                stats[length - tmp.Index] = true;
                            }
                        }

                    }
                    match = ArrayUtils.Sum(stats);
                }
            }
        }

        public static void IntensityCoverage(Spectra spectra, out IList<double> total, out IList<double> match, AnnotationStyle style) {
            total = new List<double>();
            match = new List<double>();
            // Produces one entry per visible spectrum. The total is that spectrum's summed
            // intensity. The matched sum uses the same annotation set for every entry and reads
            // intensities from each spectrum listed in an annotation's SpectrumId.
            foreach (var spectrum in spectra.Spectrum.Where(a => a.Visible)) {
                total.Add(ArrayUtils.Sum(spectrum.GetIntensities()));
                IEnumerable<Annotation> annotations = null;
                switch (style) {
                    case AnnotationStyle.Expert:
                        annotations = spectra.Annotations.Where(x => x is ExpertAnnotation);
                        break;
                    case AnnotationStyle.Regular:
                        annotations = spectra.Annotations.Where(x => x is RegularAnnotation);
                        break;
                    case AnnotationStyle.RegularAndExpert:
                        var list = new List<Annotation>();
                        foreach (var annotation in spectra.Annotations) {
                            var annotation0 = annotation;
                            // Keeps only the first annotation for each pair of SpectrumId,
                            // compared by Equals, and PeakId.
                            if (list.Count(x => x.SpectrumId.Equals(annotation0.SpectrumId) && x.PeakId == annotation0.PeakId) == 0) {
                                list.Add(annotation);
                            }
                        }
                        annotations = list;
                        break;
                    case AnnotationStyle.None:
                        break;
                }
                // NaN is left in place for AnnotationStyle.None, where annotations stays null.
                var sum = float.NaN;
                if (annotations != null) {
                    sum = 0;
                    foreach (var annotation in annotations) {
                        foreach (var spId in annotation.SpectrumId) {
                            sum += spectra.Spectrum[spId].GetIntensity(annotation.PeakId);
                        }
                    }
                }
                match.Add(sum);
            }
        }

        public static void PeakCoverage(Spectra spectra, out IList<int> total, out IList<int> match, AnnotationStyle style) {
            total = new List<int>();
            match = new List<int>();
            // Total is the peak count of each visible spectrum, and match is the number of
            // annotations passing the style filter. A visible spectrum with null masses ends the
            // method, leaving both lists filled only up to that point.
            foreach (var spectrum in spectra.Spectrum.Where(a => a.Visible)) {
                if (spectrum.masses ==  null) {
                    return;
                }
                total.Add(spectrum.masses.Length);
                var sum = 0;
                switch (style) {
                    case AnnotationStyle.Expert:
                        sum = spectra.Annotations.Count(x => x is ExpertAnnotation);
                        break;
                    case AnnotationStyle.Regular:
                        sum = spectra.Annotations.Count(x => x is RegularAnnotation);
                        break;
                    case AnnotationStyle.RegularAndExpert:
                        var list = new List<Annotation>();
                        foreach (var annotation in spectra.Annotations) {
                            var annotation0 = annotation;
                            if (list.Count(x => x.SpectrumId.Equals(annotation0.SpectrumId) && x.PeakId == annotation0.PeakId) == 0) {
                                list.Add(annotation);
                            }
                        }
                        sum = list.Count();
                        break;
                    case AnnotationStyle.None:
                        break;
                }
                match.Add(sum);
            }
        }
    }
}
