namespace Utils.Parser
{
	/// <summary>
	/// Declares a callback type that takes one UniprotEntry and returns nothing.
	/// </summary>
	public delegate void HandleUniprotEntry(UniprotEntry entry);
}
