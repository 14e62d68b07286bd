/*
 * Groups incoming values into lists under a subclass-supplied key. Load looks up the list for the
 * value's key, creates and adds a new list the first time that key appears, then appends the
 * value. A stored list's own key is recomputed from its first element.
 */
using System.Collections.Generic;

namespace Dradetix.DataAccessLayer
{
	public abstract class SimpleCollectionHashLoader<TKey, TAddValue, TReturnValue> : SimpleCollectionHash<TKey, TReturnValue> 
		where TReturnValue : class, System.Collections.IList, new()
	{
		protected abstract TKey GetKeyForAddValue( TAddValue value );

		protected override TKey GetKeyForValue( TReturnValue value )
		{
			return GetKeyForAddValue( (TAddValue) value[ 0 ] );
		}

		public void Load( IEnumerable<TAddValue> values )
		{
			foreach (TAddValue value in values)
				Load( value );
		}

		public void Load( TAddValue value )
		{
			TKey key = this.GetKeyForAddValue( value );

			TReturnValue lst = this.GetByKey( key );
			bool isNew = ( lst == null );
			if( isNew )
			{
				lst = new TReturnValue();
			}

			lst.Add( value );
			if( isNew )
				this.Add( lst );
		}
	}
}
