namespace Utils.Num
{
	public enum MatrixAccess
	{
		Rows,
		Columns
	}

	/// <summary>
	/// Which tail or tails of a test to use; or, for a spread around a mean, that it is one sample
	/// standard deviation on either side.
	/// </summary>
	public enum SignificanceType
	{
		upper,
		lower,
		both,
		SampleStandardDeviation
	}
}
