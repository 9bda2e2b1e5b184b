/*
 * PfamParser calls this once per family, at each "//" line, with the filled entry.
 */
namespace Utils.Parser
{
	public delegate void HandlePfamEntry(PfamEntry entry);
}
