/*
 * Finds list items by field value through a cache of UniqueIndex objects, one for each list and
 * field name, each built the first time it is needed. Find keys the cache with a CacheEntry, so
 * later lookups on the same pair reuse that index until Clear disposes them all.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Provides support for caching of UniqueIndex instances to facilitate
	/// lookups.
	/// </summary>
	public class UniqueIndexCache
	{
		private Hashtable mCache = new Hashtable();

		/// <summary>
		/// Used to locate an item from the cache
		/// </summary>
		public object Find (IBindingList list, string fieldName, object fieldValue)
		{
			// A new entry is made on every call; the Hashtable still finds the stored index
			// because CacheEntry overrides Equals and GetHashCode.
			CacheEntry entry = new CacheEntry (list, fieldName);
			
			// locate it or create it
			UniqueIndex index = (UniqueIndex)mCache [ entry ];

			if ( index == null )
			{
				index = new UniqueIndex (fieldName, list);
				mCache.Add (entry, index);
			}

			return index [ fieldValue ];
		}

		/// <summary>
		/// Clear the index cache
		/// </summary>
		public void Clear ()
		{
			foreach ( UniqueIndex index in mCache.Values )
				index.Dispose ();
			mCache.Clear ();
		}

		private sealed class CacheEntry
		{
			public static bool operator == (CacheEntry o1, CacheEntry o2)
			{
				if ( (object)o1 == (object)o2 )
					return true;

				if ( (object)o1 == null || (object)o2 == null )
					return false;

				return o1.Equals (o2);
			}

			public static bool operator != (CacheEntry o1, CacheEntry o2)
			{
				return !( o1 == o2 );
			}

			public CacheEntry(IBindingList list, string fieldName)
			{
				mList = list;
				mFieldName = fieldName;
			}

			public override int GetHashCode ()
			{
				return mList.GetHashCode () ^ mFieldName.GetHashCode ();
			}

			public override bool Equals (object o)
			{
				if ( o == null || ! ( o is CacheEntry ) )
					return false;

				CacheEntry entry = (CacheEntry)o;

				// The list is compared by reference and the field name by string value, so two
				// separate lists with equal contents get separate entries.
				return mList == entry.mList && mFieldName == entry.mFieldName;
			}

			private IBindingList mList;
			private string mFieldName;
		}
	}
}
