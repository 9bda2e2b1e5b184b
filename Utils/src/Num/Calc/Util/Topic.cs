/*
 * Declares internal enums for a function's result kind and its topic group, with an Unknown topic.
 */
namespace Utils.Num.Calc.Util
{
	internal enum ReturnType
	{
		Integer,
		Real,
		Complex
	};

	internal enum Topic
	{
		TrigonometricFunctions,
		HyperbolicFunctions,
		StatisticalDistributions,
		UtilityFunctions,
		Combinatorics,
		Unknown
	}
}
