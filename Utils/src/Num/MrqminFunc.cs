namespace Utils.Num
{
	/// <summary>
	/// y = ymod(x, a, dyda, na) is the input; x is the input, a is an array of dimension ma
	/// containig the current model parameters; y is the model value corresponding to x;
	/// dyda is an array of dimension ma in which the subroutine returns the partial derivatives with
	/// respect to the model parameters at x.
	/// </summary>
	public delegate void MrqminFunc(double x, double[] a, out double y, double[] dyda, int na);
}
