/*
 * Holds one protein record, grouping its database identifiers and sequence features by type in two
 * dictionaries whose per-type lists are created on the first add. Get returns a copied array,
 * while GetFeatures returns the stored list itself.
 */
using System.Collections.Generic;

namespace Utils.Parser
{
	/// <summary>
	/// One UniProt protein record.
	/// </summary>
	public class UniprotEntry
	{
		public string[] Accessions { get; set; }
		public string[] ProteinNames { get; set; }
		public string GeneName { get; set; }
		public string[] OrganismNames { get; set; }
		public bool IsTrembl { get; set; }

		private readonly Dictionary<DbReferenceType, List<string>> dbReferences = new Dictionary<DbReferenceType, List<string>>();
		/// <summary>
		/// FeatureType keys match by name, so a type built for an unlisted name still finds equal
		/// entries.
		/// </summary>
		private readonly Dictionary<FeatureType, List<UniprotFeature>> features = new Dictionary<FeatureType, List<UniprotFeature>>();

		/// <summary>
		/// The identifiers of the entry in the given database.
		/// </summary>
		public string[] Get(DbReferenceType type)
		{
			return dbReferences.ContainsKey(type) ? dbReferences[type].ToArray() : new string[0];
		}

		public IList<UniprotFeature> GetFeatures(FeatureType type)
		{
			// A returned empty list is not stored, so adding to it leaves the entry unchanged.
			return features.ContainsKey(type) ? features[type] : new List<UniprotFeature>();
		}

		public void AddDbReference(DbReferenceType type, string id)
		{
			if (!dbReferences.ContainsKey(type)) dbReferences.Add(type, new List<string>());
			dbReferences[type].Add(id);
		}

		public void AddFeature(FeatureType type, UniprotFeature feature)
		{
			if (!features.ContainsKey(type)) features.Add(type, new List<UniprotFeature>());
			features[type].Add(feature);
		}
	}
}
