// Stand-in for BasicLib.Param.DoubleParam of the maker's library, which can't be had: a numeric
// setting.
namespace BasicLib.Param
{
	public class DoubleParam : Parameter
	{
		public DoubleParam(string name, double value) : base(name)
		{
			Value = value;
		}

		public double Value { get; set; }
	}
}
