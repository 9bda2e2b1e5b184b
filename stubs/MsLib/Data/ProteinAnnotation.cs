// Stand-in for MsLib.Data.ProteinAnnotation of the maker's library, which can't be had: what is
// known of one protein beyond its sequence (names, Pfam domains, PDB structures, UniProt features
// and known modification sites), stored with the protein groups.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils.Parser;

namespace MsLib.Data
{
	public class ProteinAnnotation
	{
		public ProteinAnnotation(string accession, string description)
		{
			Accession = accession;
			Description = description;
		}

		public ProteinAnnotation(BinaryReader reader)
		{
			Accession = reader.ReadString();
			Description = reader.ReadString();
			GeneName = reader.ReadString();
			ProteinName = reader.ReadString();
			PfamIds = ReadStrings(reader);
			PfamNames = ReadStrings(reader);
			PfamDescriptions = ReadStrings(reader);
			PfamStart = ReadInts(reader);
			PfamEnd = ReadInts(reader);
			Pdbs = ReadStrings(reader);
			ModTypesPsp = ReadStrings(reader);
			ModPosPsp = ReadInts(reader);
			int n = reader.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				FeatureType type = FeatureType.GetFeatureType(reader.ReadString());
				Features[type] = ReadStrings(reader).Select(UniprotFeature.Parse).Where(f => f != null).ToList();
			}
		}

		public string Accession { get; }
		public string Description { get; }
		public string FastaHeader => Description;
		public string GeneName { get; set; } = "";
		public string ProteinName { get; set; } = "";
		public string[] PfamIds { get; set; } = new string[0];
		public string[] PfamNames { get; set; } = new string[0];
		public string[] PfamDescriptions { get; set; } = new string[0];
		public int[] PfamStart { get; set; } = new int[0];
		public int[] PfamEnd { get; set; } = new int[0];
		public string[] Pdbs { get; set; } = new string[0];
		public Dictionary<FeatureType, List<UniprotFeature>> Features { get; set; } = new Dictionary<FeatureType, List<UniprotFeature>>();
		public string[] ModTypesPsp { get; set; } = new string[0];
		public int[] ModPosPsp { get; set; } = new int[0];

		public bool HasGeneNames => !string.IsNullOrEmpty(GeneName);
		public bool HasProteinNames => !string.IsNullOrEmpty(ProteinName);
		public bool HasKnownMods => ModTypesPsp != null && ModTypesPsp.Length > 0;

		public void Write(BinaryWriter writer)
		{
			writer.Write(Accession ?? "");
			writer.Write(Description ?? "");
			writer.Write(GeneName ?? "");
			writer.Write(ProteinName ?? "");
			WriteStrings(PfamIds, writer);
			WriteStrings(PfamNames, writer);
			WriteStrings(PfamDescriptions, writer);
			WriteInts(PfamStart, writer);
			WriteInts(PfamEnd, writer);
			WriteStrings(Pdbs, writer);
			WriteStrings(ModTypesPsp, writer);
			WriteInts(ModPosPsp, writer);
			writer.Write(Features.Count);
			foreach (var kv in Features)
			{
				writer.Write(kv.Key.UniprotName);
				WriteStrings(kv.Value.Select(f => f.ToString()).ToArray(), writer);
			}
		}

		public override string ToString() => Accession + (HasProteinNames ? " " + ProteinName : "");

		private static void WriteStrings(string[] x, BinaryWriter writer)
		{
			x = x ?? new string[0];
			writer.Write(x.Length);
			foreach (string s in x) writer.Write(s ?? "");
		}

		private static void WriteInts(int[] x, BinaryWriter writer)
		{
			x = x ?? new int[0];
			writer.Write(x.Length);
			foreach (int i in x) writer.Write(i);
		}

		private static string[] ReadStrings(BinaryReader reader)
		{
			string[] x = new string[reader.ReadInt32()];
			for (int i = 0; i < x.Length; i++) x[i] = reader.ReadString();
			return x;
		}

		private static int[] ReadInts(BinaryReader reader)
		{
			int[] x = new int[reader.ReadInt32()];
			for (int i = 0; i < x.Length; i++) x[i] = reader.ReadInt32();
			return x;
		}
	}
}
