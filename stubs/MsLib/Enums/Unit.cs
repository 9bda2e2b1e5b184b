// Stand-in for MsLib.Enums.Unit (maker's library, not available): the unit of a mass
// tolerance, relative (ppm) or absolute (Da). Names that mean the same share a value.
namespace MsLib.Enums
{
    public enum Unit
    {
        Ppm, Da, MOD,
        PPM = Ppm, ppm = Ppm, AMU = Da, ABSOLUTE = Da, MassUnit = Da
    }
}
