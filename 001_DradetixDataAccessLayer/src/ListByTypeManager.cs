/*
 * Splits a sequence into one array per exact runtime type and drops nulls along the way. A derived
 * type gets its own group rather than joining its base type's group.
 */
using System;
using System.Collections.Generic;

namespace Dradetix.DataAccessLayer
{
	public class ListByTypeManager
	{
		public ListByTypeManager( IEnumerable<Object> source )
		{
			Dictionary<Type, List<object>> items = new Dictionary<Type,List<object>>();

			List<object> lst;

			foreach( object o in source )
			{
				if( o == null )
					continue;

				// The first object seen of a type creates that type's list, and later objects of
				// the same type append to it in source order.
				if( !items.TryGetValue( o.GetType(), out lst ) )
				{
					lst = new List<object>();
					items[ o.GetType() ] = lst;
				}

				lst.Add( o );
			}

			mResults = new object[ items.Count][];

			int cur = 0;
			foreach( List<object> lst2 in items.Values )
			{
				mResults[ cur ] = lst2.ToArray();
				cur++;
			}
		}

		private Object[][] mResults;

		public IEnumerable<Object[]> GetLists()
		{
			for( int i = 0; i < mResults.Length; i++ )
				yield return mResults[i];
		}
	}
}
