/*
 * Returns a list of values for a given key.
 */
using System.Collections.Generic;

namespace Dradetix.DataAccessLayer
{
	public interface ITypeLoader <TKey, TValue>
	{
		List<TValue>	GetItemsByKey(TKey key);
	}
}
