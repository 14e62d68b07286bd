using System.Collections;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	///  Enables values to be looked up by keys and key to be looked up by vlaues.
	///  This is not a complete dictionary implementation as each value must have
	///  a unique key and each key must have a unique value.
	/// </summary>
	public class TwoWayHashtable
	{
		Hashtable mKeys;
		Hashtable mValues;

		public TwoWayHashtable()
		{
			mKeys = new Hashtable();
			mValues = new Hashtable();
		}

		/// <summary>
		/// Moves the other keyvalue pairs into this one. Freindly version of addrange.
		/// </summary>
		/// <param name="other"></param>
		public void Combine(TwoWayHashtable other)
		{
			foreach (DictionaryEntry de in other.Keys)
				Set(de.Key, de.Value);
		}

		/// <summary>
		/// Returns all the keys stored. The value returned may be used as key in get value
		/// </summary>
		public IDictionary Keys 
		{
			get {return mKeys;}
		}

		/// <summary>
		/// Returns all values stored. The values may bue used as keys in getkey
		/// </summary>
		public IDictionary Values
		{
			get {return mValues;}
		}

		public void Set (object key, object val)
		{
			// a key or value set again drops its old pair, so each keeps a unique partner
			if (mKeys.ContainsKey (key))
				mValues.Remove (mKeys [key]);
			if (mValues.ContainsKey (val))
				mKeys.Remove (mValues [val]);
			mKeys [key] = val;
			mValues [val]  = key;
		}

		public object GetValue (object key)
		{
			return mKeys [key];
		}

		public object GetKey (object val)
		{
			return mValues [val];
		}

		public int Count
		{
			get {return mKeys.Count;}
		}

		public void RemoveKey (object key)
		{
			object val = GetValue (key);
			mKeys.Remove (key);
			if (val != null)
				mValues.Remove (val);
		}

		public void RemoveValue (object val)
		{
			object key = GetKey (val);
			if (key != null)
				mKeys.Remove (key);
			mValues.Remove (val);
		}

		public bool ContainsKey (object key)
		{
			return mKeys.ContainsKey(key);
		}

		public bool ContainsValue (object val)
		{
			return mValues.ContainsKey (val);
		}
	}
}
