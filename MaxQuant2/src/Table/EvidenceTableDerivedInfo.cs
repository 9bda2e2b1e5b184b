/*
 * Accumulates mass errors, then Finish turns the running sums into the mean absolute error and the
 * root mean square error.
 */
using System;

namespace MaxQuant2.Table
{
    public class EvidenceTableDerivedInfo
    {
	long count;
	public double AbsoluteMassDeviation { get; private set; }
	public double MassStandardDeviation { get; private set; }

	public void AddMassError(double err)
	{
	    AbsoluteMassDeviation += Math.Abs(err);
	    MassStandardDeviation += err*err;
	    count++;
	}

	public void Finish()
	{
	    // With no errors added, both values stay zero; for example, errors 1 and -3 give 2 and the
	    // square root of 5.
	    if (count > 0)
	    {
		AbsoluteMassDeviation /= count;
		MassStandardDeviation /= count;
		MassStandardDeviation = Math.Sqrt(MassStandardDeviation);
	    }
	}
    }
}
