/*
 * Maps each key to an ArrayList of items. Count, Keys, Values and enumeration all read its own
 * hashtable rather than the DictionaryBase storage. Add(key, item) appends to the key's list and
 * creates the list when it is missing, while Add(key) creates an empty list and throws if the key
 * exists. Reading the indexer with an unknown key also stores a new empty list, so a lookup can
 * increase Count.
 */
using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for HashList.
	/// </summary>
	[Serializable]
	public class HashList : System.Collections.DictionaryBase, IEnumerable, ICollection
	{
		Hashtable	mInnerDictionary;

		public HashList ()
		{
			mInnerDictionary = new Hashtable();
		}

		public HashList (IHashCodeProvider provider, IComparer comparer)
		{
			mInnerDictionary = new Hashtable (provider, comparer);
		}

		public ArrayList Add(object key)
		{
			ArrayList arr = new ArrayList();
			mInnerDictionary.Add (key, arr);
			return arr;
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

		public bool ContainsKey(object key)
		{
			return mInnerDictionary.ContainsKey(key);
		}

		public ICollection Keys
		{
			get {return mInnerDictionary.Keys;}
		}

		public ICollection Values
		{
			get {return mInnerDictionary.Values;}
		}

		/// <summary>
		/// Enumeration yields DictionaryEntry values whose Value is the key's ArrayList.
		/// </summary>
		public new IEnumerator GetEnumerator()
		{
			return mInnerDictionary.GetEnumerator();
		}

		public new int Count 
		{
			get {	return mInnerDictionary.Count;	}
		}

		/// <summary>
		/// Clear on DictionaryBase ends up here, so it empties this table as well.
		/// </summary>
		protected override void OnClearComplete()
		{
			mInnerDictionary.Clear();
			base.OnClearComplete ();
		}

	}
}
