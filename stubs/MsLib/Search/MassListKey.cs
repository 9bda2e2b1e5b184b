// Stand-in for MsLib.Search.MassListKey (maker's library, not available): what a list of
// fragment masses is computed from, as the key of a cache of such lists.
namespace MsLib.Search
{
    public class MassListKey
    {
        public MassListKey(string sequence, string modifications, int charge, string fragmentation)
        {
            Sequence = sequence;
            Modifications = modifications;
            Charge = charge;
            Fragmentation = fragmentation;
        }

        public string Sequence { get; }
        public string Modifications { get; }
        public int Charge { get; }
        public string Fragmentation { get; }

        public override bool Equals(object obj)
        {
            var other = obj as MassListKey;
            return other != null && other.Sequence == Sequence && other.Modifications == Modifications &&
                   other.Charge == Charge && other.Fragmentation == Fragmentation;
        }

        public override int GetHashCode()
        {
            return (Sequence + "|" + Modifications + "|" + Charge + "|" + Fragmentation).GetHashCode();
        }
    }
}
