/*
 * Declares the CreateForm delegate, which returns a Form, and the three-option MsmsCentroidMode
 * enum.
 */
namespace MaxQuant2.Basic
{
    public delegate System.Windows.Forms.Form CreateForm();

    public enum MsmsCentroidMode
    {
        ReadFromFile,
        Gaussian,
        Advanced
    }
}
