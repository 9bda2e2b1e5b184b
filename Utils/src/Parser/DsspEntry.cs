namespace Utils.Parser
{
	/// <summary>
	/// The secondary structure that DSSP assigns to the residues of one protein chain.
	/// </summary>
	public class DsspEntry
	{
		public string Identifier { get; set; }
		public string Sequence { get; set; }
		public string SecondaryStructure { get; set; }
	}
}
