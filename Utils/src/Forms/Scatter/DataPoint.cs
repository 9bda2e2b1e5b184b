using BasicLib.Symbol;

namespace Utils.Forms.Scatter
{
	/// <summary>
	/// One point of a scatter plot: its values, its group and symbol, and the mapping that places
	/// it on the panel.
	/// </summary>
	public class DataPoint
	{
		public DataPoint(double x, double y, int group)
		{
			X = x;
			Y = y;
			Group = group;
		}

		public DataPoint(double x, double y, int group, SymbolProperties symbol) : this(x, y, group)
		{
			Symbol = symbol;
		}

		public double X { get; }
		public double Y { get; }
		public int Group { get; }
		public SymbolProperties Symbol { get; }
		public ModelToViewPoint ModelToView;
	}
}
