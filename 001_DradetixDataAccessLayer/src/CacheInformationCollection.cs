using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Maintains a lookup table of type/persistance name to TypeMaps.  These
	/// are needed in order to save time constructing database queries because
	/// it takes a lot of memory to store all of the data in a connection, as
	/// well as time to recompute all of the field information that we need.
	/// </summary>
	public class CacheInformationCollection : DictionaryBase
	{
		private string mPersistanceName;

		public CacheInformationCollection() : this (FieldMapAttribute.DEFAULT_PERSIST_NAME)
		{
		}

		public CacheInformationCollection(string persistanceName)
		{
			mPersistanceName = persistanceName;
		}

		public CachedInformation this [Type type]
		{
			get
			{
				CachedInformation info = (CachedInformation) InnerHashtable[type];
				if (info == null)
				{
					info = new CachedInformation (new TypeMap(type, mPersistanceName));
					InnerHashtable.Add (type, info);
				}
				return info;
			}
		}

		public Type [] GetKnownTypes()
		{
			Type [] types = new Type[InnerHashtable.Count];
			InnerHashtable.Keys.CopyTo(types, 0);
			return types;
		}
	}
}
