using System;
using System.Collections.Generic;

namespace Utils.Parser
{
	/// <summary>
	/// A kind of sequence feature of a UniProt entry, named as in UniProt's feature table. Two
	/// feature types are equal when their names are.
	/// </summary>
	public class FeatureType : IComparable<FeatureType>
	{
		public static readonly FeatureType[] allFeatureTypes =
		{
			new FeatureType("active site"), new FeatureType("binding site"), new FeatureType("chain"),
			new FeatureType("coiled-coil region"), new FeatureType("compositionally biased region"),
			new FeatureType("cross-link"), new FeatureType("disulfide bond"), new FeatureType("domain"),
			new FeatureType("glycosylation site"), new FeatureType("helix"), new FeatureType("initiator methionine"),
			new FeatureType("lipid moiety-binding region"), new FeatureType("metal ion-binding site"),
			new FeatureType("modified residue"), new FeatureType("motif"), new FeatureType("mutagenesis site"),
			new FeatureType("peptide"), new FeatureType("propeptide"), new FeatureType("region of interest"),
			new FeatureType("repeat"), new FeatureType("sequence variant"), new FeatureType("signal peptide"),
			new FeatureType("site"), new FeatureType("splice variant"), new FeatureType("strand"),
			new FeatureType("topological domain"), new FeatureType("transit peptide"),
			new FeatureType("transmembrane region"), new FeatureType("turn"), new FeatureType("zinc finger region")
		};

		private FeatureType(string uniprotName)
		{
			UniprotName = uniprotName;
		}

		public string UniprotName { get; }

		/// <summary>
		/// The feature type of the given name; a name that is not listed gets a type of its own.
		/// </summary>
		public static FeatureType GetFeatureType(string uniprotName)
		{
			foreach (FeatureType t in allFeatureTypes)
				if (string.Equals(t.UniprotName, uniprotName, StringComparison.OrdinalIgnoreCase)) return t;
			return new FeatureType(uniprotName);
		}

		public int CompareTo(FeatureType other) => string.CompareOrdinal(UniprotName, other?.UniprotName);
		public override bool Equals(object obj) => obj is FeatureType t && t.UniprotName == UniprotName;
		public override int GetHashCode() => UniprotName?.GetHashCode() ?? 0;
		public override string ToString() => UniprotName;
	}
}
