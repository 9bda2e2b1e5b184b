/*
 * Streams UniProt XML entries one at a time into UniprotEntry objects and passes each to a
 * callback, so a whole knowledge base file never has to be held in memory. Parse finds each entry
 * element and gives ReadEntry a reader limited to that entry. ReadEntry collects accessions,
 * names, organisms and database references, and passes each feature subtree to ReadFeature. The
 * flat lists are copied into the entry only after its subtree is used up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Utils.Parser
{
	/// <summary>
	/// Reads UniProt knowledge base files in XML (uniprot_sprot.xml, and uniprot_trembl.xml where
	/// includeTrembl is set) and hands each entry to the handler: accessions, protein names
	/// (recommended, alternative and submitted full names), primary gene name, scientific organism
	/// names, references to other databases and sequence features.
	/// </summary>
	public class UniprotParser
	{
		/// <summary>
		/// All parsing runs in the constructor, Swiss-Prot entries before TrEMBL ones, and each
		/// entry is handed to the handler before the next is read.
		/// </summary>
		public UniprotParser(string swissprotFile, string tremblFile, bool includeTrembl, HandleUniprotEntry handler)
		{
			Parse(swissprotFile, false, handler);
			if (includeTrembl) Parse(tremblFile, true, handler);
		}

		private static void Parse(string filename, bool trembl, HandleUniprotEntry handler)
		{
			using (XmlReader reader = XmlReader.Create(filename, new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore }))
			{
				while (reader.ReadToFollowing("entry"))
				{
					// The subtree reader ends at the entry's end tag, so ReadEntry can't run into
					// the next entry, and disposing it lets ReadToFollowing go on from there.
					using (XmlReader entryReader = reader.ReadSubtree())
					{
						handler(ReadEntry(entryReader, trembl));
					}
				}
			}
		}

		private static UniprotEntry ReadEntry(XmlReader reader, bool trembl)
		{
			UniprotEntry entry = new UniprotEntry { IsTrembl = trembl };
			List<string> accessions = new List<string>();
			List<string> names = new List<string>();
			List<string> organisms = new List<string>();
			// On a fresh subtree reader the first Read reaches the entry element, the second its
			// first child.
			reader.Read();
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.NodeType != XmlNodeType.Element)
				{
					reader.Read();
					continue;
				}
				switch (reader.Name)
				{
					case "accession":
						accessions.Add(reader.ReadElementContentAsString());
						break;
					case "fullName":
						names.Add(reader.ReadElementContentAsString());
						break;
					// Only the first primary gene name is kept; later ones fall to the default
					// branch.
					case "name" when reader.GetAttribute("type") == "primary" && entry.GeneName == null:
						entry.GeneName = reader.ReadElementContentAsString();
						break;
					case "name" when reader.GetAttribute("type") == "scientific":
						organisms.Add(reader.ReadElementContentAsString());
						break;
					case "dbReference":
						// A type matching no DbReferenceType member, ignoring case, is dropped;
						// Read rather than Skip steps into the element's children.
						if (Enum.TryParse(reader.GetAttribute("type"), true, out DbReferenceType type))
							entry.AddDbReference(type, reader.GetAttribute("id"));
						reader.Read();
						break;
					case "feature":
						using (XmlReader featureReader = reader.ReadSubtree()) ReadFeature(featureReader, entry);
						reader.Read();
						break;
					// These blocks are skipped whole so names and database references nested in
					// them aren't taken as the entry's own.
					case "organismHost":
					case "reference":
					case "comment":
					case "sequence":
						reader.Skip();
						break;
					default:
						reader.Read();
						break;
				}
			}
			entry.Accessions = accessions.ToArray();
			entry.ProteinNames = names.ToArray();
			entry.OrganismNames = organisms.ToArray();
			return entry;
		}

		/// <summary>
		/// A feature's begin and end are its location's begin and end positions, or both its one
		/// position.
		/// </summary>
		private static void ReadFeature(XmlReader reader, UniprotEntry entry)
		{
			reader.Read();
			UniprotFeature feature = new UniprotFeature { FeatureDescription = reader.GetAttribute("description") ?? "" };
			FeatureType type = FeatureType.GetFeatureType(reader.GetAttribute("type"));
			while (reader.Read())
			{
				if (reader.NodeType != XmlNodeType.Element) continue;
				// A single position element sets both begin and end to the same value.
				if (reader.Name == "begin" || reader.Name == "position") feature.FeatureBegin = reader.GetAttribute("position");
				if (reader.Name == "end" || reader.Name == "position") feature.FeatureEnd = reader.GetAttribute("position");
			}
			entry.AddFeature(type, feature);
		}
	}
}
