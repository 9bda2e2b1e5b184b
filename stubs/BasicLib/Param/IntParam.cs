// Stand-in for BasicLib.Param.IntParam of the maker's library, which can't be had: a whole-number
// setting.
namespace BasicLib.Param
{
	public class IntParam : Parameter
	{
		public IntParam(string name, int value) : base(name)
		{
			Value = value;
		}

		public int Value { get; set; }
	}
}
