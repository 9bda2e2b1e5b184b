using System.Collections.Generic;
using System.IO;

namespace Utils.Parser
{
	/// <summary>
	/// Reads a Pfam alignment file in Stockholm format (such as Pfam-A.full) and hands each family
	/// to the handler: its accession ("#=GF AC"), name ("#=GF ID"), description ("#=GF DE") and
	/// its member sequences as "accession;start;end", from lines "#=GS name/start-end AC
	/// accession.version". A family ends at "//".
	/// </summary>
	public class PfamParser
	{
		public PfamParser(string filename, HandlePfamEntry handler)
		{
			PfamEntry entry = new PfamEntry();
			List<string> uniprots = new List<string>();
			foreach (string line in File.ReadLines(filename))
			{
				if (line.StartsWith("//"))
				{
					entry.Uniprots = uniprots.ToArray();
					handler(entry);
					entry = new PfamEntry();
					uniprots.Clear();
				}
				else if (line.StartsWith("#=GF "))
				{
					string value = line.Length > 10 ? line.Substring(10).Trim() : "";
					switch (line.Substring(5, 2))
					{
						case "AC":
							entry.Identifier = value;
							break;
						case "ID":
							entry.Name = value;
							break;
						case "DE":
							entry.Description = value;
							break;
					}
				}
				else if (line.StartsWith("#=GS "))
				{
					string[] fields = line.Substring(5).Split(new[] {' '}, System.StringSplitOptions.RemoveEmptyEntries);
					if (fields.Length < 3 || fields[1] != "AC") continue;
					string[] range = fields[0].Substring(fields[0].LastIndexOf('/') + 1).Split('-');
					string acc = fields[2].Split('.')[0];
					uniprots.Add(acc + ";" + range[0] + ";" + range[1]);
				}
			}
		}
	}
}
