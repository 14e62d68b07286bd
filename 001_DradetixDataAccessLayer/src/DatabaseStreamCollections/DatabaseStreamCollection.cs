/*
 * A typed collection that takes deserialized items as plain objects and builds new items, first
 * through the optional ConstructItem callback and otherwise by reflection.
 */
using System;
using System.Collections.ObjectModel;
using Dradetix.DataAccessLayer;

namespace DatabaseStreamCollections
{
	public class DatabaseStreamCollection<TItem> : Collection<TItem>, IDatabaseStreamCollectionObject 
		where TItem : class
	{
		public virtual void AddDeserializedCollectionItem(object item)
		{
			// An item that is not a TItem throws InvalidCastException here.
			base.Add ((TItem)item);
		}

		public virtual void CreateCollectionItemInstance(TypeFactoryEventArgs args)
		{
			if (ConstructItem != null)
				ConstructItem(args);

			// Reflection runs only when the callback is absent or left Result null; the true
			// argument also allows a non-public parameterless constructor.
			if (args.Result == null)
			args.Result = (TItem)Activator.CreateInstance (typeof (TItem), true);
		}
		public Action<TypeFactoryEventArgs>		ConstructItem {get;set;}
	}
}
