using System.Collections.Generic;
using MaxQuant2.Forms.Ms2;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Fragment;

namespace MaxQuant2.Search
{
    /// <summary>
    /// The program's own annotation of fragment spectra, registered as "regular": each observed
    /// peak that lies within the settings' tolerance of a fragment of the peptide (the series of
    /// its fragmentation type, at higher charges and with water and ammonia losses as the settings
    /// say) is annotated with that fragment. With dependent losses, a loss only counts where the
    /// fragment it came from is observed too.
    /// </summary>
    public class RegularAnnotationProvider : AnnotationProvider
    {
        private string knowledgebasePath;

        public override string Name
        {
            get { return "regular"; }
        }

        /// <summary>
        /// Kept for the provider interface; the regular annotation uses no knowledge base.
        /// </summary>
        public override string KnowlegebasePath
        {
            set { knowledgebasePath = value; }
        }

        public override PeakAnnotation[] ProvideAnnotation(PeptideHit peptide, IList<double> observedMasses, string massanalyzer,
            FragmentationType fragmentation, FragmentSpectrumSettings settings)
        {
            if (peptide == null || string.IsNullOrEmpty(peptide.Sequence) || observedMasses == null)
            {
                return new PeakAnnotation[0];
            }
            PeakAnnotation[] fragments;
            int[] dependence;
            double[] masses = (fragmentation ?? FragmentationType.unknown).GetQueryMasses(peptide.Sequence, peptide.FixMods,
                peptide.VarMods, peptide.Charge, out fragments, out dependence, true, true, settings.HigherCharges,
                settings.IncludeWater, settings.IncludeAmmonia, settings.DependentLosses);
            var matched = new bool[masses.Length];
            var result = new List<PeakAnnotation>();
            for (int i = 0; i < masses.Length; i++)
            {
                if (settings.DependentLosses && dependence[i] >= 0 && !matched[dependence[i]])
                {
                    continue;
                }
                foreach (double observed in observedMasses)
                {
                    if (!settings.Tolerance.Matches(observed, masses[i]))
                    {
                        continue;
                    }
                    matched[i] = true;
                    result.Add(fragments[i]);
                    break;
                }
            }
            return result.ToArray();
        }
    }
}
