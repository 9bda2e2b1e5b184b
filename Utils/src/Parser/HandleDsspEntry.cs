/*
 * Declares a callback type that takes one DsspEntry and returns nothing.
 */
namespace Utils.Parser
{
	public delegate void HandleDsspEntry(DsspEntry entry);
}
