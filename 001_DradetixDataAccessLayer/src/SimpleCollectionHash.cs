/*
 * An ordered collection that also maps a subclass-computed key to each value, so GetByKey finds an
 * item without scanning. Every insert, replace, remove and clear updates both the list and the
 * dictionary. When two items share a key, the dictionary holds the latest one inserted while the
 * list keeps both.
 */
using System;
using System.Collections.Generic;

namespace Dradetix.DataAccessLayer
{
	[Serializable()]
	public abstract class SimpleCollectionHash<TKey, TValue> : System.Collections.ObjectModel.Collection<TValue> 
		where TValue : class
	{
		private Dictionary<TKey, TValue> mLookup;

		protected abstract TKey GetKeyForValue( TValue value );

		protected TValue GetByKey( TKey key )
		{
			TValue result;
			// A missing key yields null instead of throwing, which the class constraint on TValue
			// allows.
			if( !mLookup.TryGetValue( key, out result ) )
				result = null;

			return result;
		}

		protected SimpleCollectionHash()
		{
			mLookup = new Dictionary<TKey, TValue>();
		}

		protected override void ClearItems()
		{
			base.ClearItems();
			mLookup.Clear();
		}

		protected override void InsertItem( int index, TValue item )
		{
			base.InsertItem (index, item);

			mLookup[ GetKeyForValue(item ) ] = item;
		}

		protected override void RemoveItem( int index )
		{
			TValue val = Items[ index ];

			mLookup.Remove( GetKeyForValue( val ) );
			base.RemoveItem (index);
		}

		protected override void SetItem( int index, TValue item )
		{
			mLookup.Remove( GetKeyForValue( Items[ index ] ) );
			base.SetItem( index, item );
			mLookup[ GetKeyForValue( item ) ] = item;
		}



	}
}
