/*
 * Declares test sidedness choices and result truncation by p-value, Benjamini-Hochberg or
 * permutations.
 */
namespace Utils.Num.Ttest.Univariate
{
	public enum Sidedness
	{
		Both,
		Left,
		Right
	}

	public enum Truncation
	{
		Pvalue,
		BenjaminiHochberg,
		PermutationBased
	}
}
