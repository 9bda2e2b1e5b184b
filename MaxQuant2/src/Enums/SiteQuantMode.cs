/*
 * Declares SiteQuantMode, a two-way choice between LeastMods and BiggestChange.
 */
namespace MaxQuant2.Enums
{
    public enum SiteQuantMode
    {
        LeastMods,
        BiggestChange
    }
}
