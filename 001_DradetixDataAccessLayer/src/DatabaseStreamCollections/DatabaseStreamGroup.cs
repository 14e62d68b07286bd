/*
 * A collection that also files each inserted item into a per-key sub-collection, using the key
 * that GroupForItem returns.
 */
using System;
using System.Collections.Generic;
using Dradetix.DataAccessLayer;

namespace DatabaseStreamCollections
{
	public class DatabaseStreamGroup<TCollection, TItem, TGroupKey> : DatabaseStreamCollection<TItem>
		where TCollection : DatabaseStreamCollection<TItem>, new()
		where TItem : class
	{
		public Func<TItem, TGroupKey> GroupForItem {get;set;}

		Dictionary<TGroupKey, TCollection>	mLookup = new Dictionary<TGroupKey, TCollection>();

		protected DatabaseStreamGroup()
		{
		}

		public DatabaseStreamGroup (Func<TItem, TGroupKey> groupForItem)
		{
			GroupForItem = groupForItem;
		}

		protected override void InsertItem(int index, TItem item)
		{
			base.InsertItem (index, item);
			this.GetGroup(item).Add(item);
		}

		protected TCollection GetGroup(TItem item)
		{
			return GetGroup(GetGroupKey(item));
		}

		/// <summary>
		/// An unknown key creates and stores an empty group through the new() constraint, so merely
		/// asking for a key adds a group. Example: GetGroup("x") on an empty instance returns an
		/// empty collection, and a later insert whose group key is "x" goes into that same
		/// collection.
		/// </summary>
		public TCollection GetGroup(TGroupKey key)
		{
			TCollection itemGroup;

			if (!mLookup.TryGetValue(key, out itemGroup))
			{
				itemGroup = new TCollection();
				mLookup[key] = itemGroup;
			}

			return itemGroup;
		}

		public virtual TGroupKey GetGroupKey(TItem item)
		{
			return GroupForItem (item);
		}
	
	}
}
