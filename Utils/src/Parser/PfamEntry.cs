namespace Utils.Parser
{
	/// <summary>
	/// One Pfam protein family: its accession, name, description and the UniProt accessions of its
	/// members.
	/// </summary>
	public class PfamEntry
	{
		public string Identifier { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string[] Uniprots { get; set; }
	}
}
