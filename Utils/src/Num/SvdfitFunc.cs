namespace Utils.Num
{
	/// <summary>
	/// An externally supplied function funcs(x), will determine the functional form of the model that is to be fitted.
	/// You can choose any set of functions θ1...θm as long as it is a linear combination (e.g. a+bx+cx^2 etc). 
	/// For every given x, the m-element array θ({x}j, which supplies this function, must give members that are
	/// the values at the respective θ({x}j) of the chosen set of functions.
	/// </summary>
	public delegate void SvdfitFunc(double x, double[] a);
}
