// Stand-in for BasicLib.Param.Parameters of the maker's library, which can't be had: a set of
// named settings.
using System.Collections.Generic;
using System.Linq;

namespace BasicLib.Param
{
	public class Parameters
	{
		private readonly List<Parameter> parameters = new List<Parameter>();

		public Parameters()
		{
		}

		public Parameters(IEnumerable<Parameter> parameters)
		{
			this.parameters.AddRange(parameters);
		}

		/// <summary>
		/// The setting of this name, or null.
		/// </summary>
		public Parameter GetParam(string name)
		{
			return parameters.FirstOrDefault(p => p.Name == name);
		}
	}
}
