/*
 * Declares RealTimeTargetingMode; None is its zero and so its default value, and Sequenced is the
 * other option.
 */
using BasicLib.Util;
using MaxQuant2.Search;

namespace MaxQuant2.Realtime
{
    public enum RealTimeTargetingMode
    {
        None,
        Sequenced
    }
}
