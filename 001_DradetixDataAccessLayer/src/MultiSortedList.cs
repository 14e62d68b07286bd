/*
 * Maps keys, held in sorted order by a SortedList, to ArrayLists of items, so one key can hold
 * many values. Add appends to the key's list, and the indexer creates and stores an empty list for
 * an unknown key. Count, Keys, Values and enumeration come from the sorted list, so enumeration
 * runs in key order. Keys must therefore be non-null and comparable with each other.
 */
using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for MultiSortedList.
	/// </summary>
	[Serializable]
	public class MultiSortedList : System.Collections.DictionaryBase, IEnumerable, ICollection, IDictionary
	{
		SortedList	mInnerDictionary;

		public MultiSortedList ()
		{
			mInnerDictionary = new SortedList();
		}

		public void Add(object key, object item)
		{
			ArrayList arr = mInnerDictionary[key] as ArrayList;

			if (arr == null)
			{
				arr = new ArrayList();
				mInnerDictionary.Add(key, arr);
			}

			arr.Add(item);
		}

		public ArrayList this[object key]
		{
			get 
			{ 
				ArrayList arr = mInnerDictionary[key] as ArrayList;

				if (arr == null)
				{
					arr = new ArrayList();
					mInnerDictionary.Add(key, arr);
				}

				return arr;
			}
		}

		public new ICollection Keys
		{
			get {return mInnerDictionary.Keys;}
		}

		public ICollection Values
		{
			get {return mInnerDictionary.Values;}
		}

		public new IEnumerator GetEnumerator()
		{
			return mInnerDictionary.GetEnumerator();
		}

		public new int Count 
		{
			get {	return mInnerDictionary.Count;	}
		}

		public new void Clear()
		{
			mInnerDictionary.Clear();
		}

		/// <summary>
		/// Remove drops the key together with its whole list of items.
		/// </summary>
		public void Remove(object key)
		{
			mInnerDictionary.Remove(key);
		}

		public bool Contains(object key)
		{
			return mInnerDictionary.Contains(key);
		}
	

	}

}
