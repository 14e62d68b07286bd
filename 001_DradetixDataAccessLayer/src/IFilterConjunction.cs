/*
 * Combines several filter expressions with And or Or into one expression.
 */
namespace Dradetix.DataAccessLayer
{
	public enum FilterConjunctionType {And, Or}

	public interface IFilterConjunction : IFilterExpression
	{
		IFilterExpression[]	GetExpressions();
		FilterConjunctionType	ConjunctionType {get;}
	}
}
