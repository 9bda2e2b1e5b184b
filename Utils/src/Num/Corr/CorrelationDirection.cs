/*
 * Selects which correlation signs count: positive, negative or both.
 */
namespace Utils.Num.Corr
{
	public enum CorrelationDirection
	{
		Positive,
		Negative,
		Both
	}
}
