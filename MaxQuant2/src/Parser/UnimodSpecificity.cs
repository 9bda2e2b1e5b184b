/*
 * Turns the five string attributes of a Unimod specificity element into typed values in one
 * constructor, then gathers the neutral losses attached afterwards. UnimodParser creates one at
 * each umod:specificity start tag, passes each completed NeutralLoss nested inside it to
 * AddNeutralLoss, and hands the finished object to the entry at the end tag. Every field except
 * the neutral-loss list is readonly and fixed once construction succeeds. Checks run in order
 * (classification, hidden, position, site, spec group), so the first bad attribute is the one
 * reported.
 */
using System.Collections.Generic;
using MsLib.Enums;

namespace MaxQuant2.Parser {
	/// <summary>
	/// One site and position rule of a Unimod entry. Unknown classification, position or site
	/// strings throw rather than being mapped to a default.
	/// </summary>
	public class UnimodSpecificity {
		private readonly UnimodSpecificityClassification classification;
		private readonly bool hidden;
        private readonly ModificationPosition position;
        private readonly string site;
        /// <summary>
        /// Tells an amino-acid site apart from a terminus; it is set on every path that does not
        /// throw, whereas site is set only for amino acids.
        /// </summary>
        private readonly ModificationSiteType siteType;
		private readonly int specGroup;
		/// <summary>
		/// Created with the object so AddNeutralLoss works straight after construction; this list
		/// is the only state that changes later.
		/// </summary>
		private readonly List<UnimodNeutralLoss> neutralLosses = new List<UnimodNeutralLoss>();

		public UnimodSpecificity(string classification, string hidden, string position, string site, string specGroup) {
            // String switches compare exactly and case-sensitively, so "artefact" or a trailing
            // space falls to default and throws a plain System.Exception.
            switch (classification) {
                case "Post-translational":
                    this.classification = UnimodSpecificityClassification.postTranslational;
                    break;
                case "Multiple":
                    this.classification = UnimodSpecificityClassification.multiple;
                    break;
                case "Artefact":
                    this.classification = UnimodSpecificityClassification.artefact;
                    break;
                case "Chemical derivative":
                    this.classification = UnimodSpecificityClassification.chemicalDerivative;
                    break;
                case "Isotopic label":
                    this.classification = UnimodSpecificityClassification.isotopicLabel;
                    break;
                case "Other glycosylation":
                    this.classification = UnimodSpecificityClassification.otherGlycosylation;
                    break;
                case "N-linked glycosylation":
                    this.classification = UnimodSpecificityClassification.nLinkedGlycosylation;
                    break;
                case "Other":
                    this.classification = UnimodSpecificityClassification.other;
                    break;
                case "Pre-translational":
                    this.classification = UnimodSpecificityClassification.preTranslational;
                    break;
                case "Non-standard residue":
                    this.classification = UnimodSpecificityClassification.nonStandardResidue;
                    break;
                case "Co-translational":
                    this.classification = UnimodSpecificityClassification.coTranslational;
                    break;
                case "O-linked glycosylation":
                    this.classification = UnimodSpecificityClassification.oLinkedGlycosylation;
                    break;
                case "Synth. pep. protect. gp.":
                    this.classification = UnimodSpecificityClassification.synthPepProtectGp;
                    break;
                case "AA substitution":
                    this.classification = UnimodSpecificityClassification.aaSubstitution;
                    break;
                default:
                    throw new System.Exception("Unknown classification: " + classification);
            }
            // Expects "true" or "false" in any letter case, or "1" or "0"; anything else throws FormatException.
            this.hidden = hidden == "1" || (hidden != "0" && bool.Parse(hidden));
            switch (position)
            {
                case "Anywhere":
                    this.position = ModificationPosition.anywhere;
                    break;
                case "Protein N-term":
                    this.position = ModificationPosition.proteinNTerm;
                    break;
                // Unimod's "Any" terminus means the peptide terminus, as opposed to the protein
                // terminus.
                case "Any N-term":
                    this.position = ModificationPosition.peptideNTerm;
                    break;
                case "Protein C-term":
                    this.position = ModificationPosition.proteinCTerm;
                    break;
                case "Any C-term":
                    this.position = ModificationPosition.peptideCTerm;
                    break;
                default:
                    // A misspelled or differently cased position, such as "anywhere", ends here
                    // and throws.
                    throw new System.Exception("Unknown position: " + position);
            }
		    // Any one-character site is taken as an amino acid. Site stays null for N-term and
		    // C-term, so callers must check siteType rather than Site.
		    if (site.Length == 1) {
				// The length test runs first, so any single character, even a digit or
				// punctuation, becomes an aa site; a null site throws NullReferenceException at
				// this test.
				this.siteType = ModificationSiteType.aa;
				this.site = site;
			} else if (site.Equals("N-term")) {
				this.siteType = ModificationSiteType.nTerm;
			} else {
				if (!site.Equals("C-term")) {
					throw new System.Exception("Unknown site: " + site);
				}
				// Only the terminus type is recorded here; no residue string applies.
				this.siteType = ModificationSiteType.cTerm;
			}
            // spec_group must be an integer; it is the key used for grouping in UnimodEntry.
            this.specGroup = int.Parse(specGroup);
		}

		public string Site {
			get {
				return this.site;
            }
		}
		
		public UnimodSpecificityClassification Classification {
			get {
				return this.classification;
			}
		}

		public ModificationPosition Position {
			get {
				return this.position;
			}
		}

		/// <summary>
		/// For "1" this is true and for "0" false without bool.Parse running; "TRUE" goes through
		/// bool.Parse and gives true.
		/// </summary>
		public bool Hidden {
			get {
				return this.hidden;
			}
		}

		/// <summary>
		/// For spec_group="2" this returns 2; an empty, fractional or out-of-range string has
		/// already thrown in the constructor.
		/// </summary>
		public int SpecGroup {
			get {
				return this.specGroup;
			}
		}

		/// <summary>
		/// Appends in call order with no null or duplicate check; from UnimodParser that order is
		/// the document order of the NeutralLoss elements inside this specificity.
		/// </summary>
		public void AddNeutralLoss(UnimodNeutralLoss neutralLoss) {
			this.neutralLosses.Add(neutralLoss);
		}
	}
}
