/*
 * A filter bound to a typed list's properties that tests one component.
 */
using System.ComponentModel;

namespace Dradetix.DataAccessLayer
{
	public interface IFilterExpression
	{
		void		SetDescriptor (ITypedList list);
		bool		Compare (object component);
	}
}
