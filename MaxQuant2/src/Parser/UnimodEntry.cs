/*
 * Collects one modification's name, title, specificities, ignore entries and composition delta as
 * the parser reads it.
 */
using System.Collections.Generic;
using MsLib.Mol;

namespace MaxQuant2.Parser {
	public class UnimodEntry {
		private readonly string fullName;
		private readonly string title;

		private Molecule deltaMinus;
		private Molecule deltaPlus;
		private readonly List<UnimodIgnore> ignores = new List<UnimodIgnore>();
		/// <summary>
		/// Specificities that share a SpecGroup number are kept together in one list.
		/// </summary>
		private readonly Dictionary<int, List<UnimodSpecificity>> specificities = new Dictionary<int, List<UnimodSpecificity>>();

		public UnimodEntry(string fullName, string title) {
			this.fullName = fullName;
			this.title = title;
		}

		public Dictionary<int, List<UnimodSpecificity>> Specificities {
			get {
				return this.specificities;
			}
		}
		
		public string FullName {
			get {
				return this.fullName;
			}
		}

		public string Title {
			get {
				return this.title;
			}
		}

		/// <summary>
		/// Creates the group's list on first use, so specificities of the same group keep their
		/// arrival order.
		/// </summary>
		public void AddSpecificity(UnimodSpecificity specificity) {
			if (!this.specificities.ContainsKey(specificity.SpecGroup)) {
				this.specificities.Add(specificity.SpecGroup, new List<UnimodSpecificity>());
			}
			this.specificities[specificity.SpecGroup].Add(specificity);
		}

		public void AddIgnore(UnimodIgnore ignore) {
			this.ignores.Add(ignore);
		}

		/// <summary>
		/// Both Molecules are built here from the composition's current contents, so later changes
		/// to the composition do not reach this entry.
		/// </summary>
		public void SetComposition(UnimodComposition composition) {
			this.deltaPlus = composition.DeltaPlus;
			this.deltaMinus = composition.DeltaMinus;
		}
	}
}
