// Stand-in for MsLib.Data.ProteinSet of the maker's library, which can't be had: the proteins of
// the sequence databases (fasta files), with the contaminants and the decoys made from both. It is
// built once from the fasta files into a folder and read back from there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MsLib.Decoy;

namespace MsLib.Data
{
	public class ProteinSet : IDisposable
	{
		public const string decoyPrefix = "REV__";
		public const string contaminantPrefix = "CON__";
		private const string fileName = "proteins.bin";
		private readonly string folder;
		private List<Protein> proteins = new List<Protein>();
		private Dictionary<string, int> index = new Dictionary<string, int>();

		/// <summary>
		/// Reads the set that was built into the folder.
		/// </summary>
		public ProteinSet(string folder)
		{
			this.folder = folder;
			using (BinaryReader r = new BinaryReader(File.OpenRead(Path.Combine(folder, fileName))))
			{
				int n = r.ReadInt32();
				for (int i = 0; i < n; i++)
					Add(new Protein(r.ReadString(), r.ReadString(), r.ReadString(), r.ReadBoolean(), r.ReadBoolean()));
			}
		}

		/// <summary>
		/// Reads the fasta files, whose accessions are the first group of their parse rules, and
		/// the contaminants where included; adds a decoy for each protein where a strategy is
		/// given, and writes the set into the folder. With equalIl every I is read as L.
		/// </summary>
		public ProteinSet(string folder, IList<string> fastaFiles, IList<string> parseRules, string contaminantFile,
			string contaminantParseRule, DecoyStrategy decoyStrategy, bool includeContaminants, bool equalIl)
		{
			this.folder = folder;
			var targets = new List<Protein>();
			for (int i = 0; i < fastaFiles.Count; i++)
				ReadFasta(fastaFiles[i], parseRules != null && i < parseRules.Count ? parseRules[i] : null, false, equalIl, targets);
			if (includeContaminants && contaminantFile != null && File.Exists(contaminantFile))
				ReadFasta(contaminantFile, contaminantParseRule, true, equalIl, targets);
			foreach (Protein p in targets) Add(p);
			if (decoyStrategy != null)
			{
				foreach (Protein p in targets)
					Add(new Protein(decoyPrefix + p.Accession, p.Description, decoyStrategy.ProcessProtein(p.Sequence), true, p.Contaminant));
			}
			Directory.CreateDirectory(folder);
			using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, fileName))))
			{
				w.Write(proteins.Count);
				foreach (Protein p in proteins)
				{
					w.Write(p.Accession);
					w.Write(p.Description ?? "");
					w.Write(p.Sequence);
					w.Write(p.Decoy);
					w.Write(p.Contaminant);
				}
			}
		}

		/// <summary>
		/// Reversed decoys, null for no decoys.
		/// </summary>
		public static DecoyStrategy GetDecoyStrategy(DecoyMode mode, string specialAas)
		{
			return mode == DecoyMode.None ? null : new DecoyStrategy(specialAas);
		}

		public int Count => proteins.Count;

		public Protein Get(int i) => proteins[i];

		/// <summary>
		/// Null where there is no protein of this accession.
		/// </summary>
		public Protein Get(string accession)
		{
			int i = GetIndex(accession);
			return i < 0 ? null : proteins[i];
		}

		public string GetName(int i) => proteins[i].Accession;

		/// <summary>
		/// -1 where there is no protein of this accession.
		/// </summary>
		public int GetIndex(string accession) => accession != null && index.TryGetValue(accession, out int i) ? i : -1;

		/// <summary>
		/// Writes each accession with its index, one a line.
		/// </summary>
		public void WriteShortIndex()
		{
			File.WriteAllLines(Path.Combine(folder, "shortIndex.txt"), proteins.Select((p, i) => p.Accession + "\t" + i));
		}

		/// <summary>
		/// Writes the numbers of proteins, decoys, contaminants and residues.
		/// </summary>
		public void WriteStatistics()
		{
			File.WriteAllLines(Path.Combine(folder, "statistics.txt"), new[]
			{
				"Proteins\t" + proteins.Count, "Decoys\t" + proteins.Count(p => p.Decoy),
				"Contaminants\t" + proteins.Count(p => p.Contaminant), "Residues\t" + proteins.Sum(p => (long)p.Length)
			});
		}

		/// <summary>
		/// Writes the accessions of the proteins that share one sequence, one group a line.
		/// </summary>
		public void WriteDuplicates()
		{
			var groups = proteins.GroupBy(p => p.Sequence).Where(g => g.Count() > 1);
			File.WriteAllLines(Path.Combine(folder, "duplicates.txt"), groups.Select(g => string.Join("\t", g.Select(p => p.Accession))));
		}

		public void Dispose()
		{
			proteins = new List<Protein>();
			index = new Dictionary<string, int>();
		}

		private void Add(Protein p)
		{
			// A repeated accession keeps its first protein.
			if (index.ContainsKey(p.Accession)) return;
			index.Add(p.Accession, proteins.Count);
			proteins.Add(p);
		}

		private static void ReadFasta(string file, string parseRule, bool contaminant, bool equalIl, List<Protein> result)
		{
			Regex rule = new Regex(string.IsNullOrEmpty(parseRule) ? ">([^ ]*)" : parseRule);
			string header = null;
			StringBuilder seq = new StringBuilder();
			Action flush = () =>
			{
				if (header == null) return;
				Match m = rule.Match(header);
				string acc = m.Success && m.Groups.Count > 1 ? m.Groups[1].Value : header.TrimStart('>').Split(' ')[0];
				string desc = header.Length > 1 ? header.Substring(1) : "";
				string s = seq.ToString().ToUpperInvariant();
				if (equalIl) s = s.Replace('I', 'L');
				result.Add(new Protein(contaminant ? contaminantPrefix + acc : acc, desc, s, false, contaminant));
			};
			foreach (string line in File.ReadLines(file))
			{
				if (line.StartsWith(">"))
				{
					flush();
					header = line.Trim();
					seq.Clear();
				}
				else seq.Append(line.Trim());
			}
			flush();
		}
	}
}
