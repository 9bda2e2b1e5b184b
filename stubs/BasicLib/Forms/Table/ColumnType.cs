// Stand-in for BasicLib.Forms.Table.ColumnType of the maker's library, which can't be had: the kind
// of values a table column holds, which decides how a cell is shown and sorted.
namespace BasicLib.Forms.Table
{
	public enum ColumnType
	{
		String, STRING, Text, StringArray, TextArray, Int, Int16, Integer, IntArray, IntegerArray, MultiInteger,
		LNumber, Number, Number2, Numeric, Double, Double1, DoubleTwoDigits, DoubleArray, DoubleArrayAbs,
		DoubleArrayWithNaNAndInfinity, Float, FloatLog, FloatWithInfinity, FloatArray, FloatArrayAbs,
		Percentage, Bool, Boolean, Flag, Indicator, Parameter, Object
	}
}
