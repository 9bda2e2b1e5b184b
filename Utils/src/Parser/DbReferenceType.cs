namespace Utils.Parser
{
	/// <summary>
	/// A database that a UniProt entry refers to (its dbReference type, ignoring case).
	/// </summary>
	public enum DbReferenceType
	{
		pdb
	}
}
