/*
 * Reads a Unimod XML file in one forward pass and hands each finished modification entry to a
 * callback. Parse turns reader nodes into StartElement and EndElement calls. StartElement opens
 * the current entry, specificity, neutral loss or ignore and feeds element counts into the
 * matching composition, and EndElement attaches each finished part to its parent and clears it.
 * The fields are the shared parse state, so a neutral loss must sit inside a specificity and
 * everything must sit inside a mod.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace MaxQuant2.Parser {
	public class UnimodParser {
		private UnimodComposition deltaComposition;
		private UnimodEntry entry;
		private UnimodIgnore ignore;
		private UnimodComposition ignoreComposition;
		private bool inDelta;
		private UnimodNeutralLoss neutralLoss;
		private UnimodComposition neutralLossComposition;
		private UnimodSpecificity specificity;

		/// <summary>
		/// The whole file is parsed inside the constructor, so handle is called for every entry
		/// before the constructor returns.
		/// </summary>
		public UnimodParser(string filename, HandleUnimodEntry handle) {
			this.Parse(filename, handle);
		}

		private void Parse(string filename, HandleUnimodEntry handle) {
			Stream input = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
			XmlTextReader xmlTextReader = new XmlTextReader(new StreamReader(input));
			// With no resolver, external DTDs and entities are not fetched.
			xmlTextReader.XmlResolver = null;
			while (xmlTextReader.Read()) {
				XmlNodeType nodeType = xmlTextReader.NodeType;
				if (nodeType != XmlNodeType.EndElement) {
					if (nodeType == XmlNodeType.Element) {
						string name = xmlTextReader.Name;
						bool isEmptyElement = xmlTextReader.IsEmptyElement;
						Dictionary<string, string> dictionary = new Dictionary<string, string>();
						if (xmlTextReader.HasAttributes) {
							for (int i = 0; i < xmlTextReader.AttributeCount; i++) {
								xmlTextReader.MoveToAttribute(i);
								dictionary.Add(xmlTextReader.Name, xmlTextReader.Value);
							}
						}
						this.StartElement(name, dictionary);
						// A self-closing element yields no EndElement node, so its end is raised
						// here right after its start.
						if (isEmptyElement) {
							this.EndElement(name, handle);
						}
					}
				} else {
					this.EndElement(xmlTextReader.Name, handle);
				}
			}
		}

		private void StartElement(string qName, IDictionary<string, string> attrs) {
			if (qName.Equals("umod:mod")) {
				this.entry = new UnimodEntry(attrs["full_name"], attrs["title"]);
				this.deltaComposition = new UnimodComposition();
				return;
			}
			if (qName.Equals("umod:specificity")) {
				this.specificity = new UnimodSpecificity(attrs["classification"], attrs["hidden"], attrs["position"], attrs["site"], attrs["spec_group"]);
				return;
			}
			if (qName.Equals("umod:NeutralLoss")) {
				this.neutralLoss = new UnimodNeutralLoss();
				this.neutralLossComposition = new UnimodComposition();
				return;
			}
			if (qName.Equals("umod:Ignore")) {
				this.ignore = new UnimodIgnore();
				this.ignoreComposition = new UnimodComposition();
				return;
			}
			if (qName.Equals("umod:delta")) {
				this.inDelta = true;
				return;
			}
			if (!qName.Equals("umod:element")) {
				return;
			}
			// An element row goes to the delta composition first, then to an open ignore, then to
			// an open neutral loss, and outside all three it is dropped; a missing number or
			// symbol attribute throws.
			if (this.inDelta) {
				this.deltaComposition.Add(int.Parse(attrs["number"]), attrs["symbol"]);
				return;
			}
			if (this.ignore != null) {
				this.ignoreComposition.Add(int.Parse(attrs["number"]), attrs["symbol"]);
				return;
			}
			if (this.neutralLoss != null) {
				this.neutralLossComposition.Add(int.Parse(attrs["number"]), attrs["symbol"]);
			}
		}

		private void EndElement(string qName, HandleUnimodEntry handle) {
			if (qName.Equals("umod:mod")) {
				// The composition is set before the callback so the handler sees a complete entry.
				this.entry.SetComposition(this.deltaComposition);
				this.deltaComposition = null;
				handle(this.entry);
				this.entry = null;
				return;
			}
			if (qName.Equals("umod:specificity")) {
				this.entry.AddSpecificity(this.specificity);
				this.specificity = null;
				return;
			}
			if (qName.Equals("umod:NeutralLoss")) {
				this.neutralLoss.SetComposition(this.neutralLossComposition);
				this.neutralLossComposition = null;
				this.specificity.AddNeutralLoss(this.neutralLoss);
				this.neutralLoss = null;
				return;
			}
			if (qName.Equals("umod:Ignore")) {
				this.ignore.SetComposition(this.ignoreComposition);
				this.ignoreComposition = null;
				this.entry.AddIgnore(this.ignore);
				this.ignore = null;
				return;
			}
			if (!qName.Equals("umod:delta")) {
				return;
			}
			this.inDelta = false;
		}
	}
}
