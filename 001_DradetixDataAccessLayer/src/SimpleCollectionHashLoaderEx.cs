/*
 * A concrete grouping loader whose key comes from the delegate passed to the constructor, with
 * each group stored as a List. GetItemsByKey returns a fresh empty list for an unknown key, and
 * that list is not added to the collection.
 */
using System.Collections.Generic;

namespace Dradetix.DataAccessLayer
{
	public delegate TKey SimpleCollectionHashKeyResolver<TKey, TAddValue>( TAddValue value );

	public class SimpleCollectionHashLoaderEx<TKey, TAddValue> : SimpleCollectionHashLoader<TKey, TAddValue, List<TAddValue>>, ITypeLoader<TKey, TAddValue>
	{
		private SimpleCollectionHashKeyResolver<TKey, TAddValue> mResolver;
		public SimpleCollectionHashLoaderEx( SimpleCollectionHashKeyResolver<TKey, TAddValue> resolver )
		{
			mResolver = resolver;
		}

		protected override TKey GetKeyForAddValue( TAddValue value )
		{
			return mResolver( value );
		}

		public List<TAddValue> GetItemsByKey( TKey key )
		{
			List<TAddValue> lst = GetByKey( key );
			if( lst == null )
				lst = new List<TAddValue>();
			return lst;
		}
	}

}
