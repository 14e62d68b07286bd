/*
 * Comparison kinds a filter can apply, from equality to word containment.
 */
namespace Dradetix.DataAccessLayer
{
	public enum FilterOperator
	{
		Equal = 0,
		NotEqual = 1,
		LessThan = 2,
		EqualLessThan = 3,
		GreaterThan = 4,
		EqualGreaterThan = 5,
		ContainsTheWords = 6
	}
}
