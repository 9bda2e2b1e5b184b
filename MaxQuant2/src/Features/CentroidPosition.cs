/*
 * Declares CentroidPosition, a choice between gaussian and weightedMean centroid placement.
 */
namespace MaxQuant2.Features
{
    public enum CentroidPosition
    {
        gaussian,
        weightedMean
    }
}
