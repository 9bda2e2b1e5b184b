// Stand-in for BasicLib.Param.Parameter of the maker's library, which can't be had: one named
// setting.
namespace BasicLib.Param
{
	public abstract class Parameter
	{
		protected Parameter(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
