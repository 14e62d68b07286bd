/*
 * Create hands out a private name and value collection that ignores letter case. Each pair sits in
 * a list for access by position and in a hashtable for access by name, and both hold the same
 * NameValue object. Adding a name that already exists, in any letter case, only overwrites that
 * pair's value and returns -1. A new name is appended and its list position is returned.
 */
using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{

	/// <summary>
	/// Summary description for NameValueProvider.
	/// </summary>
	public sealed class NameValueProvider
	{
		
		private NameValueProvider ()
		{
		}

		public static INameValueCollection Create()
		{
			return new NameValueCollection();
		}

		[Serializable]
		private class NameValueCollection : System.Collections.CollectionBase, INameValueCollection
		{
			private Hashtable	mDictionary;

			public NameValueCollection ()
			{
				// Names that differ only in case, such as "Id" and "ID", count as one entry.
				mDictionary = new Hashtable (CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);
			}

			public INameValue this [int index]
			{get {return (INameValue)InnerList [index];}}

			/// <summary>
			/// An unknown name returns null.
			/// </summary>
			public INameValue this [string name]
			{get {return (INameValue)mDictionary [name];}}

			/// <summary>
			/// Adds a parameter.
			/// </summary>
			public int Add(string name)
			{
				return Add(name, null);
			}

			public int Add(string name, object itemValue)
			{
				if (mDictionary.ContainsKey (name))
				{
					// The shared NameValue object is updated, so both the position lookup and the
					// name lookup see the new value.
					this[name].Value = itemValue;
					return -1;
				}

				INameValue nv = new NameValue (name, itemValue);
				mDictionary.Add (name, nv);
	
				return InnerList.Add(nv);
			}

			public INameValue[] ToArray ()
			{
				return (INameValue[])InnerList.ToArray (typeof (INameValue));
			}
		}

		[Serializable]
		private class NameValue : INameValue
		{
			private string		mName;
			private object		mValue;

			public NameValue (string name, object itemValue)
			{
				mName = name;
				mValue = itemValue;
			}

			public string Name
			{
				get { return mName; }
			}

			public object Value
			{
				get { return mValue; }
				set	{ mValue = value; }
			}
		}
	}

}
