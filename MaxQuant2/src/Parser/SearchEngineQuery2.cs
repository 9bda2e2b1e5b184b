/*
 * Holds one search-engine query, identified by raw file, scan number and query type, and its
 * candidate peptides keyed by peptide number. It is built from explicit values or a parsed title
 * line, filled by AddPeptide or Add, and read through the getters, and Dispose releases every
 * peptide.
 */
using MsLib.Enums;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BasicLib.Util;
using MsLib.Data;

namespace MaxQuant2.Parser {
	public class SearchEngineQuery2 {
		private readonly int scanNum;
		private readonly QueryType queryType;
		private string rawFile;
		/// <summary>
		/// Group 1 is the raw file and group 2 the scan index; a line without a match makes
		/// int.Parse throw.
		/// </summary>
		private readonly Regex regex0 = new Regex("RawFile: (.*) Index: ([0-9]+)");
		private readonly Regex regex1 = new Regex("(_[peak|iso|multi]+_)");
		private readonly Dictionary<int, SearchEnginePeptide2> peptides = new Dictionary<int, SearchEnginePeptide2>();

		public SearchEngineQuery2(int scanNum, string rawFile, QueryType queryType) {
			this.scanNum = scanNum;
			RawFile = rawFile;
			this.queryType = queryType;
		}
		public SearchEngineQuery2(string line) {
			this.RawFile = this.regex0.Match(line).Groups[1].Value;
			this.scanNum = int.Parse(this.regex0.Match(line).Groups[2].Value);
			// Only the exact tokens _multi_, _iso_ and _peak_ set a type; any other match leaves
			// queryType at its enum default.
			string value = this.regex1.Match(line).Groups[1].Value;
			switch (value) {
			case "_multi_":
				this.queryType = QueryType.Multiplet;
				break;
			case "_iso_":
				this.queryType = QueryType.Isotope;
				break;
			case "_peak_":
				this.queryType = QueryType.Peak;
				break;
			}
		}

		public void AddPeptide(int peptideNumber, SearchEnginePeptide2 peptide) {
			this.peptides.Add(peptideNumber, peptide);
		}

		public SearchEnginePeptide2 GetPeptide(int num) {
			if (!this.peptides.ContainsKey(num)) {
				return null;
			}
			return this.peptides[num];
		}

		/// <summary>
		/// The strict &gt; keeps the first of tied peptides, so scores 3, 5, 5 give index 1; an
		/// empty query gives null.
		/// </summary>
		public SearchEnginePeptide2 GetBestPeptide() {
			SearchEnginePeptide2[] peptides = this.GetPeptides();
			if (peptides.Length == 0) {
				return null;
			}
			int num = 0;
			float score = peptides[0].Score;
			int num2 = 1;
			while (num2 < peptides.Length) {
				if (peptides[num2].Score > score) {
					num = num2;
					score = peptides[num2].Score;
				}
				num2++;
			}
			return peptides[num];
		}
		
		public SearchEnginePeptide2[] GetPeptides() {
			return ArrayUtils.GetValues(this.peptides);
		}


		public string RawFile {
			get {
				return this.rawFile;
			}
			set {
				this.rawFile = value;
			}
		}

		public QueryType QueryType {
			get {
				return this.queryType;
			}
		}

		public int ScanNum {
			get {
				return this.scanNum;
			}
		}

		public void Dispose() {
			foreach (KeyValuePair<int, SearchEnginePeptide2> current in this.peptides) {
				current.Value.Dispose();
			}
			this.peptides.Clear();
		}

		/// <summary>
		/// Sequences shorter than minLength are skipped, and a repeated count throws from
		/// Dictionary.Add.
		/// </summary>
		public void Add(int count, string line, ProteinSet proteinSet, int minLength) {
			SearchEnginePeptide2 searchEnginePeptide = new SearchEnginePeptide2(line, proteinSet);
			if (searchEnginePeptide.Sequence.Length >= minLength) {
				this.peptides.Add(count, searchEnginePeptide);
			}
		}
	}
}
