namespace Utils.Num
{
	public enum MatrixAccess
	{
		Rows,
		Columns
	}

	/// <summary>
	/// Which tail or tails of a test to use.
	/// </summary>
	public enum SignificanceType
	{
		upper,
		lower,
		both
	}
}
