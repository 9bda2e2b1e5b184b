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
	}
}
