namespace Utils.Num
{
	/// <summary>
	/// Supplies the function value y and its derivative dy at the position x.
	/// </summary>
	public delegate void RtsaveFunc(double x, out double y, out double dy);
}
