/*
 * A CollectionBase with a companion hashtable that subclasses fill through InnerLookup. Clearing
 * the list also clears the lookup. Removing an item calls RemoveFromLookup, which does nothing
 * here, so a subclass that indexes items must override it.
 */
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	public class HashCollectionBase : CollectionBase
	{
		private Hashtable	mLookup;

		public HashCollectionBase() : this (null, null)
		{
		}

		protected HashCollectionBase(IHashCodeProvider provider, IComparer comparer)
		{
			if (provider != null && comparer != null)
				mLookup = new Hashtable (provider, comparer);
			else
				mLookup = new Hashtable();
		}

		protected Hashtable InnerLookup {get {return mLookup;}}

		protected virtual void RemoveFromLookup (object target)
		{
		}

		protected override void OnClearComplete()
		{
			base.OnClearComplete ();
			mLookup.Clear();
		}

		protected override void OnRemoveComplete(int index, object value)
		{
			base.OnRemoveComplete (index, value);
			RemoveFromLookup (value);
		}
	}

}
