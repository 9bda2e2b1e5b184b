// Stand-in for MsLib.Mol.ModificationSite (maker's library, not available): a residue a
// modification may sit on ('-' for any residue at a terminus), with the molecules whose ions
// mark the modified residue in fragment spectra.
using MsLib.Annot;

namespace MsLib.Mol
{
    public class ModificationSite
    {
        public ModificationSite(char aa)
        {
            Aa = aa;
            diagnostic_collection = new NeutralLossLib[0];
        }

        public char Aa { get; }

        /// <summary>
        /// The marker molecules of the site; none for the modifications of the table.
        /// </summary>
        public NeutralLossLib[] diagnostic_collection;

        /// <summary>The neutral losses of the modification at this residue; null or empty for none.</summary>
        public NeutralLossLib[] neutralloss_collection;

        public bool HasDiagnosticPeak
        {
            get { return diagnostic_collection.Length > 0; }
        }
    }
}
