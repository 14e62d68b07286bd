/*
 * A list that also indexes each item by a key that KeyForItem computes from it. The lookup is
 * updated on every insert, remove, replace and clear. Get returns the default value, null for
 * these class items, when the key is unknown. When two items share a key, both stay in the list
 * but the lookup points to the one added last.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dradetix.DataAccessLayer;

namespace DatabaseStreamCollections
{
	public class DatabaseStreamDictionary<TItem, TKey> : Collection<TItem>
		where TItem : class
	{
		private Dictionary<TKey, TItem>	mLookup = new Dictionary<TKey, TItem>();

		public Func<TItem, TKey>	KeyForItem {get;set;}
		
		/// <summary>
		/// This constructor leaves KeyForItem null, so it must be set before the first item is
		/// added.
		/// </summary>
		protected DatabaseStreamDictionary()
		{
		}
		
		public DatabaseStreamDictionary(Func<TItem, TKey> keyForItem) : this()
		{
			KeyForItem	= keyForItem;
		}

		protected override void ClearItems()
		{
			mLookup.Clear();
			base.ClearItems ();
		}

		protected override void InsertItem(int index, TItem item)
		{
			base.InsertItem (index, item);
			mLookup[GetKey (item)] = item;
		}

		protected override void RemoveItem(int index)
		{
			mLookup.Remove(GetKey(base[index]));
			base.RemoveItem (index);
		}

		protected override void SetItem(int index, TItem item)
		{
			// The old item's key is removed before the replacement is stored, so a replacement
			// with a new key leaves no stale entry.
			mLookup.Remove (GetKey (base[index]));
			base.SetItem (index, item);
			mLookup[GetKey (item)] = item;
		}

		public virtual TKey GetKey(TItem item)
		{
			return KeyForItem(item);
		}
	

		public TItem Get(TKey key)
		{
			TItem item;
			mLookup.TryGetValue(key, out item);
			return item;
		}
	}
}
