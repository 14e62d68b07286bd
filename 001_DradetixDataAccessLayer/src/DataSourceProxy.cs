using System;
using System.Collections;
using System.ComponentModel;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Proxy class for data sources that provide additional database like support to the list
	/// </summary>
	[Serializable]
	public class DataSourceProxy : IList, ITypedList, IBindingList, IObjectDataTable
	{
		private IList mListSource;
		private ITypedList mTypeListSource;
		private IBindingList mBindingListSource;
		private ICollection mCollectionSource;
		private IEnumerable mEnumSource;
		private IObjectDataTable mDataTableSource;

		private ListChangedEventHandler mSourceEventProxy;
		private event ListChangedEventHandler mListChanged;
		private event EventHandler mListAccessing;

		/// <summary>
		/// Create a new proxy to a datasource
		/// </summary>
		public DataSourceProxy()
		{
			mSourceEventProxy = new ListChangedEventHandler( OnSourceListChangeEvent );
		}

		/// <summary>
		/// Hook the proxy up to a data source
		/// </summary>
		/// <param name="list">The list to proxy</param>
		protected internal void SetList(object list)
		{
			if (list is IListSource)
				SetList(((IListSource)list).GetList(), ((IListSource)list).GetList());
			else
				SetList(list, (IList)list);
		}

		/// <summary>
		/// Call this to set up the list proxy, also let's you pass a custom type that performs
		/// list marshalling
		/// </summary>
		/// <param name="list"></param>
		/// <param name="proxyList"></param>
		protected internal void SetList(object list, IList proxyList)
		{
			// remove hookup to the old list
			if (mBindingListSource != null)
				mBindingListSource.ListChanged -= mSourceEventProxy;

			// Store off interface stuff
			mListSource = proxyList;
			mTypeListSource = (ITypedList)list;

			// allow the list to be null, thus, disabling all functionality
			if (proxyList != null)
				mBindingListSource = (IBindingList)list;
			else
			{
				// used to differentiate nulled lists from lists assigned to 
				// exported lists
				mBindingListSource = null;
			}

			mCollectionSource = proxyList;
			mEnumSource = proxyList;
			mDataTableSource = (IObjectDataTable)list;

			// hookup to list changed events
			if (mBindingListSource != null)
				mBindingListSource.ListChanged += mSourceEventProxy;

			// if anybody is listening...let them know about this set operation
			if (mListChanged != null)
			{
				// generates reset and property descriptor events (but no add events since the whole list changed)
				mListChanged (this, new ListChangedEventArgs (ListChangedType.Reset, 0));
				mListChanged (this, new ListChangedEventArgs (ListChangedType.PropertyDescriptorChanged, null));
			}
		}

		/// <summary>
		/// Used by derived classes to send change notifications
		/// </summary>
		/// <param name="e"></param>
		protected internal virtual void DoSourceListChangeEvent(ListChangedEventArgs e)
		{
			OnSourceListChangeEvent(this, e);
		}

		/// <summary>
		/// True if anybody is listening to the list changed events
		/// </summary>
		protected internal virtual bool IsAnybodyListening 
		{
			get
			{
				return mListChanged != null && mListChanged.GetInvocationList().Length > 0;
			}
		}

		private void OnSourceListChangeEvent(object sender, ListChangedEventArgs e)
		{
			if (mListChanged != null)
			{
				// Inovke each delegate individually.  This allows us to remove any
				// objects that are listening but no longer running.  This can be caued by
				// nonmarshaled proxied data source returning events
				Delegate[] invocationList = mListChanged.GetInvocationList();
				foreach (ListChangedEventHandler handler in invocationList) 
				{
					try
					{
					    handler (this, e);
					}
					catch (Exception error)
					{
					    Console.WriteLine (error.ToString ());
					}
				}
			}
		}

		/// <summary>
		/// Return the real object being tracked
		/// </summary>
		public object RealObject
		{
			get
			{
				return mListSource;
			}
		}

		/// <summary>
		/// Invoked when someone is accessing data in this list
		/// </summary>
		protected virtual void OnListAccessing()
		{
			if (mListAccessing != null)
				mListAccessing(this, EventArgs.Empty);
		}

		/// <summary>
		/// Fires when the list is being accessed
		/// </summary>
		public event EventHandler ListAccessing
		{
			add
			{
				mListAccessing += value;
			}
			remove
			{
				mListAccessing -= value;
			}
		}

		#region ICollection implementation		
		/// <summary>
		/// Returns the enumerator for the list
		/// </summary>
		/// <returns>The enumerator</returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return mEnumSource.GetEnumerator();
		}

		/// <summary>
		/// Counts the list
		/// </summary>
		public int Count
		{
			get
			{
				OnListAccessing();
				return mCollectionSource.Count;
			}
		}

		/// <summary>
		/// Returns true if a lock can be aquired to the internal object
		/// </summary>
		public bool IsSynchronized
		{
			get
			{
				return mCollectionSource.IsSynchronized;
			}
		}

		/// <summary>
		/// Returns the internal object
		/// </summary>
		public object SyncRoot
		{
			get
			{
				OnListAccessing();
				return mCollectionSource.SyncRoot;
			}
		}

		/// <summary>
		/// Copies the internal data structure into another data structure
		/// </summary>
		/// <param name="array">The data array to copy into</param>
		/// <param name="index">The starting element within the array to start copying into</param>
		public void CopyTo(Array array, int index)
		{
			OnListAccessing();
			mCollectionSource.CopyTo(array, index);
		}
		#endregion
	
		#region IList Implementation
		/// <summary>
		/// Returns true if the list is fixed sized or not
		/// </summary>
		bool IList.IsFixedSize
		{
			get
			{
				return mListSource.IsFixedSize;
			}
		}

		/// <summary>
		/// Returns true if the list is readonly
		/// </summary>
		bool IList.IsReadOnly
		{
			get
			{
				return mListSource.IsReadOnly;
			}
		}

		/// <summary>
		/// Retrieves an element within the list
		/// </summary>
		object IList.this [int index] 
		{
			get
			{
				OnListAccessing();
				return mListSource [index];
			}
			set
			{
				OnListAccessing();
				mListSource [index] = value;
			}
		}
	
		/// <summary>
		/// Appends a new element into the list
		/// </summary>
		/// <param name="o">The new element</param>
		/// <returns>The index of the new element</returns>
		int IList.Add(object o)
		{
			OnListAccessing();
			return mListSource.Add (o);
		}

		/// <summary>
		/// Clears the list
		/// </summary>
		void IList.Clear()
		{
			OnListAccessing();
			mListSource.Clear ();		
		}

		/// <summary>
		/// Test whether the list contains a value
		/// </summary>
		/// <param name="o">The value to test for</param>
		/// <returns>True if the value is found</returns>
		bool IList.Contains(object o)
		{
			OnListAccessing();
			return mListSource.Contains (o);
		}

		/// <summary>
		/// Locate an element within the list
		/// </summary>
		/// <param name="o">The element to find</param>
		/// <returns>The index of the element or -1 if not found</returns>
		int IList.IndexOf(object o)
		{
			OnListAccessing();
			return mListSource.IndexOf (o);
		}

		/// <summary>
		/// Insert an element at a specific index within the list
		/// </summary>
		/// <param name="index">The index where to insert</param>
		/// <param name="o">The element to insert at the specific index</param>
		void IList.Insert(int index, object o)
		{
			OnListAccessing();
			mListSource.Insert (index, o);
		}

		/// <summary>
		/// Remove a specific element from the array
		/// </summary>
		/// <param name="o">The element to remove</param>
		void IList.Remove(object o)
		{
			OnListAccessing();
			mListSource.Remove (o);
		}

		/// <summary>
		/// Remove a specific element from the array with a specific index
		/// </summary>
		/// <param name="index">The index of the element to remove</param>
		void IList.RemoveAt(int index)
		{
			OnListAccessing();
			mListSource.RemoveAt (index);
		}
		#endregion
		
		#region ITypedList Implementation
		/// <summary>
		/// Return the name for this list
		/// </summary>
		/// <param name="listAccessors">The list assessors</param>
		/// <returns>The name of the list</returns>
		string ITypedList.GetListName(PropertyDescriptor[] listAccessors)
		{
			return mTypeListSource.GetListName (listAccessors);	
		}

		/// <summary>
		/// Return a description of the contents of the list
		/// </summary>
		/// <param name="listAccessors">The accessors used to access the list</param>
		/// <returns>A collection of property descriptors</returns>
		PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
		{
			return mTypeListSource.GetItemProperties (listAccessors);
		}
		#endregion

		#region IBindingList Implementation
		/// <summary>
		/// Raised when the list changes
		/// </summary>
		public event ListChangedEventHandler ListChanged
		{
			add
			{
				mListChanged += value;
			}
			remove
			{
				mListChanged -= value;
			}
		}

		/// <summary>
		/// True if editing is allowed
		/// </summary>
		public bool AllowEdit
		{
			get
			{
				return mBindingListSource.AllowEdit;
			}
		}

		/// <summary>
		/// True if adding new elements to the list is allowed
		/// </summary>
		public bool AllowNew
		{
			get
			{
				return mBindingListSource.AllowNew;
			}
		}

		/// <summary>
		/// True if removing elements from the list is allowed
		/// </summary>
		public bool AllowRemove
		{
			get
			{
				return mBindingListSource.AllowRemove;
			}
		}

		/// <summary>
		/// True if sorting is active
		/// </summary>
		public bool IsSorted
		{
			get
			{
				return mBindingListSource.IsSorted;
			}
		}

		/// <summary>
		/// Returns the sort direction
		/// </summary>
		public ListSortDirection SortDirection
		{
			get
			{
				return mBindingListSource.SortDirection;
			}
		}

		/// <summary>
		/// Property descriptor for the column being sorted
		/// </summary>
		public PropertyDescriptor SortProperty
		{
			get
			{
				return mBindingListSource.SortProperty;
			}
		}

		/// <summary>
		/// True if change notification is supported
		/// </summary>
		public bool SupportsChangeNotification
		{
			get
			{
				return mBindingListSource.SupportsChangeNotification;
			}
		}

		/// <summary>
		/// True if search support is enabled
		/// </summary>
		public bool SupportsSearching
		{
			get
			{
				return mBindingListSource.SupportsSearching;
			}
		}

		/// <summary>
		/// True if sorting support is enabled
		/// </summary>
		public bool SupportsSorting
		{
			get
			{
				return mBindingListSource.SupportsSorting;
			}
		}

		/// <summary>
		/// Used to add indexed searching
		/// </summary>
		/// <param name="property">The property to index</param>
		public void AddIndex(PropertyDescriptor property)
		{
		}

		/// <summary>
		/// Adds a new element to the list
		/// </summary>
		/// <returns>The new element</returns>
		public object AddNew()
		{
			return mBindingListSource.AddNew ();
		}

		/// <summary>
		/// Apply sorting to the list
		/// </summary>
		/// <param name="property">The property to sort by</param>
		/// <param name="direction">The direction to sort</param>
		public void ApplySort(PropertyDescriptor property, ListSortDirection direction)
		{
			mBindingListSource.ApplySort (property, direction);
		}

		/// <summary>
		/// Locate an element within the list
		/// </summary>
		/// <param name="property">The property to search for</param>
		/// <param name="key">The key to search for within the property</param>
		/// <returns>The index of the value or -1 if not found</returns>
		public int Find(PropertyDescriptor property, object key)	
		{
			return mBindingListSource.Find (property, key);
		}

		/// <summary>
		/// Remove an indexed property
		/// </summary>
		/// <param name="property">The property to remove from indexing</param>
		public void RemoveIndex(PropertyDescriptor property)
		{
			mBindingListSource.RemoveIndex (property);
		}

		/// <summary>
		/// Remove the current sort
		/// </summary>
		public void RemoveSort()
		{
			mBindingListSource.RemoveSort ();
		}
		#endregion

		#region IObjectTableImplementation
		string[] IObjectDataTable.GetPropertyNames()
		{
			return mDataTableSource.GetPropertyNames ();
		}

		object IObjectDataTable.this [int index, string name]
		{
			get
			{
				return mDataTableSource [index, name];
			}
			set
			{
				mDataTableSource [index, name] = value;
			}
		}

		object IObjectDataTable.this [int index, int propertyIndex]
		{
			get
			{
				return mDataTableSource [index, propertyIndex];
			}
			set
			{
				mDataTableSource [index, propertyIndex] = value;
			}
		}

		object IObjectDataTable.Row(int index)
		{
			return mDataTableSource.Row (index);
		}

		int IObjectDataTable.IndexOf(object row)
		{
			return mDataTableSource.IndexOf (row);
		}

		#endregion
	}
}
