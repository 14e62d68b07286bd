using System;
using System.Collections;
using System.Data;


namespace Dradetix.DataAccessLayer
{
	/// <summary>
	///Allows the collection of ListChangedResults to be combined into a single collection.
	///So a single ObjectDataSet could have ListChangedResults for several objects inside
	///it but only allows a single data type.  So there can only be one ListChangedResults
	///for a Customer object in a single ObjectDataSet.
	///
	/// ObjectDataSet can not be made to be like DataSet.WriteXml.  Meaning, it can not
	/// have multiple different collections in it because serialization doesn't know how
	/// to deal with them.  You would have to force the developer to know all of the 
	/// classes that could be inside the list.
	/// </summary>
	[Serializable]
	public class ObjectDataSet : CollectionBase, System.ICloneable
	{
		private class ChangeInformation : CollectionBase, IChangeInformation
		{
			private ObjectDataSet mDataset;
			private Hashtable mLookup;

			public ChangeInformation (ObjectDataSet dataset)
			{
				mLookup = new Hashtable();

				mDataset = dataset;
				foreach (IObjectDataItem item in dataset)
				{
					if (item.Items.Length == 1)
					{
						ListChangedResults lcr = (ListChangedResults) item.Items[0];
						InnerList.Add (lcr);
						mLookup[item.Type] = lcr;
					}
				}
			}

			public ListChangedResults this [int index]
			{
				get {return (ListChangedResults) InnerList[index];}
			}

			public ListChangedResults this [Type type]
			{
				get {return (ListChangedResults) mLookup[type];}
			}
		}

		[Serializable]
		sealed class ObjectDataItem : IObjectDataItem
		{
			string mName;
			Type mType;
			object [] mData;

			public ObjectDataItem (string name, Type type, object [] data)
			{
				mName = name;
				mType = type;
				mData = data;
			}

			public Type Type{get {return mType;}}
			public string Name {get{return mName;}}
			public object [] Items {get {return mData;}}
		}

		private Hashtable mNameLookup = new Hashtable();
		private Hashtable mTypeLookup = new Hashtable();

		/// <summary>
		/// just a generic collection
		/// </summary>
		public ObjectDataSet ()
		{
		}

		/// <summary>
		/// strict copy constructor.
		/// </summary>
		/// <param name="source"></param>
		protected ObjectDataSet (ObjectDataSet source)
		{
			mNameLookup = (Hashtable) source.mNameLookup.Clone();
			mTypeLookup = (Hashtable) source.mTypeLookup.Clone();

			InnerList.AddRange (source.InnerList);

		}

		/// <summary>
		/// adds a clone of another ObjectDataSet to this ObjectDataSet
		/// </summary>
		/// <param name="other">the object to add</param>
		public void Add(ObjectDataSet other)
		{
			foreach (IObjectDataItem item in other)
			{
				IObjectDataItem existingitem = this[item.Name];
				if (existingitem == null)
					this.Add(item.Name, item.Type, item.Items);
				else // have to combine the types
				{
					ArrayList newList = new ArrayList();
					newList.AddRange(item.Items);
					newList.AddRange(existingitem.Items);
					this.Remove (item.Name);
					if (newList[0] is ListChangedResults)
						this.Add(item.Name, item.Type, (ListChangedResults)existingitem.Items[0] + (ListChangedResults)item.Items[0]);
					else
						this.Add(item.Name, item.Type, newList.ToArray());
				}
			}
		}

		/// <summary>
		/// returns a list of all of the table names used in this ObjectDataSet.
		/// </summary>
		/// <returns></returns>
		public string [] GetTableNames()
		{
			string [] list = new string[mNameLookup.Count];
			mNameLookup.Keys.CopyTo(list, 0);
			return list;
		}

		/// <summary>
		/// clone it
		/// </summary>
		/// <returns></returns>
		public object Clone()
		{
			return new ObjectDataSet(this);
		}

		/// <summary>
		/// just returns a list of the changes within this ObjectDataSet.
		/// </summary>
		/// <returns></returns>
		public IChangeInformation GetChangeInformation()
		{
			return new ChangeInformation(this);
		}

		/// <summary>
		/// returns all of the types used in this ObjectDataSet
		/// </summary>
		/// <returns></returns>
		public Type [] GetTableTypes()
		{
			Type [] list = new Type[mTypeLookup.Count];
			mTypeLookup.Keys.CopyTo(list, 0);
			return list;
		}

		/// <summary>
		/// returns true if this ObjectDataSet has a table which exactly matches the name passed in.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool HasTable(string name)
		{
			return mNameLookup.ContainsKey(name.ToLower());
		}

		/// <summary>
		/// returns true if this ObjectDataSet has the actual type in it.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public bool HasType(Type type)
		{
			return mTypeLookup.ContainsKey(type);
		}

		/// <summary>
		/// returns an item from this ObjectDataSet
		/// </summary>
		public IObjectDataItem this[int index]
		{
			get
			{
				return (IObjectDataItem) InnerList[index];
			}
		}

		/// <summary>
		/// returns an item from this dataset based on the table name.  This is not the 
		/// same as the type name.
		/// </summary>
		public IObjectDataItem this[string name]
		{
			get
			{
				return (IObjectDataItem) mNameLookup[name.ToLower()];
			}
		}

		/// <summary>
		/// returns an item from this dataset based on the type.
		/// </summary>
		public IObjectDataItem this[Type type]
		{
			get
			{
				return (IObjectDataItem) mTypeLookup[type];
			}
		}

		/// <summary>
		/// remvoes an item from the dataset
		/// </summary>
		/// <param name="name"></param>
		public void Remove(string name)
		{
			IObjectDataItem tobe = this[name];
			mNameLookup.Remove(name.ToLower());
			if (tobe != null) mTypeLookup.Remove(tobe.Type);
			for (int i=0; i<Count; i++)
				if (this[i].Equals(tobe))
				{
					RemoveAt (i);
					return;
				}
		}

		/// <summary>
		/// adds a single item
		/// </summary>
		/// <param name="name"></param>
		/// <param name="type"></param>
		/// <param name="data"></param>
		public void Add (string name, Type type, params object [] data)
		{
			ObjectDataItem item = new ObjectDataItem (name, type, data);
			mNameLookup.Add (name.ToLower(), item);
			mTypeLookup.Add (type, item);
			InnerList.Add (item);
		}
		
		/// <summary>
		/// Adds a list of items of the same type (because it assumes that all the objects in 
		///	the list are the same as data[0]
		/// </summary>
		/// <param name="name"></param>
		/// <param name="data"></param>
		public void Add (string name, params object [] data)
		{
			if (data.Length == 0) return;
			Add(name, data[0].GetType(), data);
		}

		/// <summary>
		/// returns the ListChangedResults associated with a type.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public ListChangedResults GetChangedItems (Type type)
		{
			IObjectDataItem item = this[type];
			if ((item == null) || (item.Items.Length != 1)) return null;
			else return (ListChangedResults) item.Items[0];
		}

		/// <summary>
		/// returns all of a single type of lists.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public object [] GetAllChanges (Type type)
		{
			ListChangedResults lcr = GetChangedItems(type);
			if (lcr == null) return new object[0];

			// This is the return totals
			object [] all = new object[lcr.NewItems.Length +
				+ lcr.ModifiedItems.Length +
				lcr.DeletedItems.Length];
			lcr.NewItems.CopyTo(all, 0);
			lcr.ModifiedItems.CopyTo(all, lcr.NewItems.Length);
			lcr.DeletedItems.CopyTo(all, lcr.NewItems.Length + lcr.ModifiedItems.Length);
			return all;
		}

		/// <summary>
		/// gets all of the items of all changed types.  An example of this
		/// would be one customer, with 60 orders and 500 line items.  Calling
		/// GetAllChanges would give 561 items (1+60+500).  This is to compensate
		/// for GetChangedItems (Types) only returning one type.
		/// </summary>
		/// <returns></returns>
		public object [] GetAllChanges ()
		{
			ArrayList list = new ArrayList();
			foreach (IObjectDataItem item in this)
			{
				if ((item != null) && (item.Items.Length == 1))
				{
					ListChangedResults lcr = (ListChangedResults) item.Items[0];
					list.AddRange(lcr.NewItems);
					list.AddRange(lcr.ModifiedItems);
					list.AddRange(lcr.DeletedItems);
				}
			}
			return (object []) list.ToArray(typeof(object));
		}

		/// <summary>
		/// returns true if something has changed in the dataset
		/// </summary>
		/// <returns></returns>
		public bool HasChanges()
		{
			foreach (IObjectDataItem item in this)
			{
				if (item != null && item.Items.Length == 1 && 
					((ListChangedResults) item.Items[0]).HasChanges)
					return true;
			}
			return false;
		}

		public static ObjectDataSet operator+ (ObjectDataSet ds1, ObjectDataSet ds2)
		{
			ObjectDataSet sum = null;

			if ((ds1 == null) && (ds2 == null)) return new ObjectDataSet();
			if (ds1 == null) 
				sum = new ObjectDataSet(ds2);
			else if (ds2 == null)
				sum =  new ObjectDataSet (ds1);
			else
			{
				sum = new ObjectDataSet (ds1);
				sum.Add(ds2);
			}
			return sum;
		}
	}
}
