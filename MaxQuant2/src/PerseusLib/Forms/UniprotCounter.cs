/*
 * Tallies how many entries were added and how many of them had each of four annotation kinds, with
 * one Add call per entry.
 */
namespace PerseusLib.Forms
{
    public class UniprotCounter
    {
        public int count;
        public int goccCount;
        public int gobpCount;
        public int gomfCount;
        public int keggCount;

        public void Add(bool hasGocc, bool hasGobp, bool hasGomf, bool hasKegg)
        {
            // count grows on every call, so no per-kind counter can exceed it.
            count++;
            if (hasGobp)
            {
                gobpCount++;
            }
            if (hasGocc)
            {
                goccCount++;
            }
            if (hasGomf)
            {
                gomfCount++;
            }
            if (hasKegg)
            {
                keggCount++;
            }
        }
    }
}
