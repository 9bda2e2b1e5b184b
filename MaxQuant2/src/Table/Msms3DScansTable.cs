/*
 * Declares an internal class with no state and only an empty parameterless constructor.
 */
namespace MaxQuant2.Table
{
    class Msms3DScansTable
    {

        public Msms3DScansTable()
        {
        }
    }
}
