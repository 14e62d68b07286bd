/*
 * Presents a filtered, sortable view over an IBindingList source for data binding. InnerList holds
 * the visible rows and mItems maps each row to its position in InnerList, so every insert, removal
 * and sort has to update both. The view listens to the source's ListChanged, applies the filter to
 * added or changed rows and raises its own ListChanged with view indexes. Add, Remove and AddNew
 * act on the source or on the add and remove handlers, and the resulting source notification then
 * updates the view.
 */
using System;
using System.Data;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;

namespace Dradetix.DataAccessLayer
{
	[Serializable]
	public class ObjectDataView: CollectionBase, IDisposable, ITypedList, IBindingList, IObjectDataTable
	{
		private IBindingList mSource= null;
		/// <summary>
		/// Kept in a field so that the same delegate can be unsubscribed from the source.
		/// </summary>
		private ListChangedEventHandler mHandler;
		private IFilterExpression mFilter;
		/// <summary>
		/// Maps each visible row to its InnerList index; rows are keys, and Hashtable.Add throws if
		/// the same row is added twice.
		/// </summary>
		private Hashtable mItems;
		private SortViewEventHandler mSortView;
		private SortHolder mSortHolder= new SortHolder();
		private event ListChangedEventHandler mListChanged;
		private RowActionEventHandler mAddHandler= null;
		private RowActionEventHandler mRemoveHandler= null;
		private bool mAddPending= false;
		private bool mIsViewActive= true;
		private string mDefinedSort= string.Empty;
		/// <summary>
		/// Raised by one while an ItemDeleted notification is raised, so Count already excludes the
		/// row that is still in InnerList.
		/// </summary>
		private int mCountOffset= 0;
		private PropertyDescriptorCollection mPDs= null;
		
		public ObjectDataView()
		{
			mHandler= new ListChangedEventHandler(OnListChanged);
			mItems= new Hashtable();
		}
		
		/// <summary>
		/// The finalizer unhooks the view from the source if Dispose was never called.
		/// </summary>
		~ObjectDataView()
		{
			Dispose();
		}
		
		public void Dispose()
		{
			if (mSource != null)
				mSource.ListChanged -= mHandler;
			
			GC.SuppressFinalize(this);
		}
		
		#region Object Data View Properties
		public IBindingList DataSource
		{
			get
			{
				return mSource;
			}
			set
			{
				// Unhooks the old source and hooks the new one, gives the filter the new source's
				// descriptors, and then rebuilds the view.
				if (mSource != null)
					mSource.ListChanged -= mHandler;
				mSource= value;
				if (mSource != null) 
				{
					mSource.ListChanged += mHandler;
					if (mFilter != null)
						mFilter.SetDescriptor((ITypedList)mSource);
					LoadList();
				}
			}
		}

		public IFilterExpression Filter
		{
			get
			{
				return mFilter;
			}
			set
			{
				mFilter= value;
				if (mSource != null)
				{
					if (mFilter != null)
						mFilter.SetDescriptor((ITypedList)mSource);
					LoadList();
				}
			}
		}

		public void Refresh()
		{
			// Reloads only when both a source and a filter are set.
			if (mSource != null && mFilter != null)
				LoadList();
		}

		public RowActionEventHandler AddHandler
		{
			get
			{
				return mAddHandler;
			}
			set
			{
				mAddHandler= value;
			}
		}

		public RowActionEventHandler RemoveHandler
		{
			get
			{
				return mRemoveHandler;
			}
			set
			{
				mRemoveHandler= value;
			}
		}

		[Obsolete("Should use DefineSort function instead", false)]
		public void SetSortField(string field)
		{
			SetSortField(field, false);
		}

		[Obsolete("Should use DefineSort function instead", false)]
		public virtual void SetSortField(string field, bool inDecendingOrder)
		{
			// Sorts the source itself rather than this view.
			PropertyDescriptor pd= (mSource as ITypedList).GetItemProperties(null).Find(field, true);
			if (pd != null)
				if (inDecendingOrder)
					mSource.ApplySort(pd, ListSortDirection.Descending);
				else
					mSource.ApplySort(pd, ListSortDirection.Ascending);
		}

		public string DefineSort
		{
			set
			{
				string sortFields= value;
				mDefinedSort= sortFields;
				// Clears the previous sort keys before the new fields are applied.
				RemoveSort();
				
				string[] split= sortFields.Split(',', StringSplitOptions.TrimEntries);
				// ApplySort puts each field before the fields applied earlier, so the last field goes first
				for (int i= split.Length-1; i >= 0; i--)
				{
					ListSortDirection dir= ListSortDirection.Ascending;
					// A trailing " desc" (five characters) is cut off; "Name, Age desc" applies
					// Age descending first and then Name ascending, which leaves Name as the
					// primary key.
					if (split[i].ToLower().LastIndexOf(" desc") >= 0)
					{
						dir= ListSortDirection.Descending;
						split[i]= split[i].Substring(0, split[i].Length-5);
					}
				
					// The property lookup is case-sensitive, and an unknown field throws.
					PropertyDescriptor pdget= (this as ITypedList).GetItemProperties(null).Find(split[i], false);
					if (pdget == null)
						throw new Exception("Could not sort by field "+split[i]+" b/c it is not a property of this collection");
					// Reads the property on every row only to trace rows whose getter throws; the
					// values are not used.
					foreach (object x in this)
					{
						try
						{
							object y= pdget.GetValue(x);
						}
						catch
						{
							Trace.WriteLine("Property descriptor blows up on object "+x.ToString());
						}
					}

					ApplySort(pdget, dir);
				}
			}
			get
			{
				return mDefinedSort;
			}
		}

		public virtual int Add(object item)
		{
			return mSource.Add(item);
		}
		
		public virtual bool IsViewActive
		{
			set
			{
				if (mIsViewActive == value)
					return;
				
				mIsViewActive= value;
				// Turning the view back on rebuilds it; while it is off, LoadList returns at once.
				if (mIsViewActive)
					LoadList();
			}
			get
			{
				return mIsViewActive;
			}
		}

		public event SortViewEventHandler SortView
		{
			add
			{
				mSortView += value;
			}
			remove
			{
				mSortView -= value;
			}
		}

		#endregion

		#region Object Data View Functions
		
		private void LoadList()
		{
			if (! mIsViewActive)
				return;
			if (mSource == null)
				return;
				
			// Rebuilds both collections from scratch and then signals a Reset.
			InnerList.Clear();
			mItems.Clear();

			IList tmpList= mSource;
			for (int i= 0; i < tmpList.Count; i++)
			{
				if (mFilter == null)
				{
					InnerList.Add(tmpList[i]);
					mItems.Add(tmpList[i], InnerList.Count-1);
				}
				else
					if (mFilter.Compare(tmpList[i]))
				{
					InnerList.Add(tmpList[i]);
					mItems.Add(tmpList[i], InnerList.Count-1);
				}
			}
			DoListChange(new ListChangedEventArgs(ListChangedType.Reset, 0));
		}

		private void DoListChange(ListChangedEventArgs e)
		{
			if (mListChanged != null)
				mListChanged(this, e);
		}

		PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors)
		{
			return ((ITypedList)mSource).GetItemProperties(listAccessors);
		}

		string ITypedList.GetListName(PropertyDescriptor[] listAccessors)
		{
			return this.GetType().FullName;
		}

		private void OnListChanged(object sender, ListChangedEventArgs e)
		{
			IList tmpList= mSource;
			object obj= null;
			// Non-Reset notifications whose index is beyond the source's count are ignored; for
			// the others, the source index is turned into the row object.
			if (e.NewIndex >= tmpList.Count && e.ListChangedType != ListChangedType.Reset)
				return;
			if (e.NewIndex >= 0 && e.ListChangedType != ListChangedType.Reset)
				obj= tmpList[e.NewIndex];
			switch(e.ListChangedType)
			{
				case ListChangedType.ItemAdded:
					// A row is added only if it is not already in the view and passes the filter,
					// and it is always appended at the end.
					if (! mItems.Contains(obj))
					{
						if (mFilter == null || mFilter.Compare(obj))
						{
							InnerList.Add(obj);
							mItems.Add(obj, InnerList.Count-1);
							DoListChange(new ListChangedEventArgs(ListChangedType.ItemAdded, InnerList.Count-1));
						}
					}
					break;
				case ListChangedType.ItemChanged:
					// Any ItemChanged from the source clears the pending AddNew flag.
					mAddPending= false;
					// A row in the view that now fails the filter is removed; a row outside the
					// view that now passes is appended; otherwise ItemChanged is raised at its
					// view index.
					if (mItems.Contains(obj) && mFilter != null && ! mFilter.Compare(obj))
					{
						int i= (int) mItems[obj];
						if (i >= 0 && i < InnerList.Count)
							InnerList.RemoveAt(i);
						mItems.Remove(obj);
						// Rows after i have moved down one place, so their indexes are rewritten.
						ReduceLookupByOne(i);
						DoListChange(new ListChangedEventArgs(ListChangedType.ItemDeleted, i));
					}
					else if (! mItems.Contains(obj) && (mFilter == null || mFilter.Compare(obj)))
					{
						InnerList.Add(obj);
						mItems.Add(obj, InnerList.Count-1);
						DoListChange(new ListChangedEventArgs(ListChangedType.ItemAdded, InnerList.Count-1));
					}
					else
					if (mItems.Contains(obj))
					{
						int i= (int) mItems[obj];
						DoListChange(new ListChangedEventArgs(ListChangedType.ItemChanged, i));
					}
					break;
				case ListChangedType.ItemDeleted:
					if (mItems.Contains(obj))
					{
						int i= (int) mItems[obj];
						mItems.Remove(obj);
						// Listeners see ItemDeleted while the row is still in InnerList but
						// already excluded from Count; the removal and reindexing happen
						// afterwards.
						mCountOffset++;
						try
						{
							DoListChange(new ListChangedEventArgs(ListChangedType.ItemDeleted, i));
						}
						finally
						{
							mCountOffset--;
						}
						InnerList.RemoveAt(i);					
						ReduceLookupByOne(i);
					}
					break;
				case ListChangedType.Reset:
					// this handles both cases, doing what has to be done
					LoadList();
					break;
			}
		}

		// This is public only because it needs to be called from within the collection editor... and i could not trust it not moving
		public void ReduceLookupByOne(int index)
		{
			// Rewrites the index of every row from the given position to the end; with rows A, B,
			// C and B removed at 1, C's entry becomes 1.
			int max= InnerList.Count;
			for (int i= index; i < max; i++)
			  mItems[InnerList[i]]= i;
		}

		private void ResetObjectLookup()
		{
			for (int i=0; i< InnerList.Count; i++)
				mItems[InnerList[i]]= i;
		}

		public object Find(string fieldName, object val)	
		{
			return UniqueIndex.Cache.Find(this, fieldName, val);
		}

		void IList.Remove(object row)
		{
			// The remove handler is told first; the view itself changes only when the source
			// raises ItemDeleted.
			if (mRemoveHandler != null)
				mRemoveHandler(this, new RowActionEventArgs(row));
			mSource.Remove(row);
		}

		void IList.RemoveAt(int index)
		{
			if (mRemoveHandler != null)
				mRemoveHandler(this, new RowActionEventArgs(InnerList[index]));
			mSource.Remove(InnerList[index]);
		}

		public object[] Select(IFilterExpression expression)
		{
			return Select(expression,typeof(object));
		}

		public object[] Select(IFilterExpression expression, Type arrayType)
		{
			ArrayList ary= new ArrayList();
			// The filter is bound to this view's descriptors, and only visible rows are tested;
			// every match must be of arrayType, or ToArray throws.
			expression.SetDescriptor(this);
			for (int i= this.Count, j= 0; j < i; j++)
				if (expression.Compare(this.Row(j)))
				ary.Add(this.Row(j));

			return (object[]) ary.ToArray(arrayType);
		}

		protected override void OnRemove(int index, object row)
		{
			if (mRemoveHandler != null)
				mRemoveHandler(this, new RowActionEventArgs(row));
			
			base.OnRemove (index, row);
		}

		/// <summary>
		/// For rows from AddNew that report edit state: a cancel notifies the remove handler,
		/// removes the row from the source, unsubscribes and signals a Reset, while EndEdit only
		/// unsubscribes.
		/// </summary>
		private void OnObjectStateChange(object sender, ObjectEditState state)
		{
			IEditStateInformable iei= (IEditStateInformable)sender;
			if (state == ObjectEditState.CancelEdit)
			{
				RowActionEventArgs rae= new RowActionEventArgs();
				rae.Row= sender;
				if (mRemoveHandler != null)
					mRemoveHandler(this, rae);
				int idx= IndexOf(rae.Row);
				if (idx != -1)
					mSource.Remove(InnerList[idx]);
				iei.EditStateChanged -= new EditStateChangedHandler(OnObjectStateChange);
				DoListChange(new ListChangedEventArgs(ListChangedType.Reset, 0));
			}
			else
			if (state == ObjectEditState.EndEdit)
			{
				iei.EditStateChanged -= new EditStateChangedHandler(OnObjectStateChange);
			}
		}

		#endregion

		#region IBinding List Properties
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

		public bool AllowEdit
		{
			get
			{
				return mSource.AllowEdit;
			}
		}

		public bool AllowNew
		{
			get
			{
				// Adding counts as allowed whenever an add handler is set, whatever the source
				// allows.
				if (mAddHandler != null)
					return true;
				return mSource.AllowNew;
			}
		}

		public bool AllowRemove
		{
			get
			{
				if (mRemoveHandler != null)
					return true;
				return mSource.AllowRemove;
			}
		}

		public bool IsSorted
		{
			get
			{
				// Depends on this view's sort keys, whereas SortDirection and SortProperty are
				// read from the source.
				return (mSortHolder.Descriptor != null);
			}
		}

		public ListSortDirection SortDirection
		{
			get
			{
				return mSource.SortDirection;
			}
		}

		public PropertyDescriptor SortProperty
		{
			get
			{
				return mSource.SortProperty;
			}
		}

		public bool SupportsChangeNotification
		{
			get
			{
				return mSource.SupportsChangeNotification;
			}
		}

		public bool SupportsSearching
		{
			get

			{
				return mSource.SupportsSearching;
			}
		}

		public bool SupportsSorting
		{
			get
			{
				return true;
			}
		}

		#endregion

		#region IBinding List Methods
		public void AddIndex(PropertyDescriptor property)
		{
		}

		public object AddNew()
		{
			if (mAddHandler != null)
			{
				// The add handler supplies the new row in rae.Row.
				RowActionEventArgs rae= new RowActionEventArgs();
				// When an earlier row is still pending, the handler is told that the last row is
				// removed and ItemDeleted is raised for it.
				if (mAddPending)
				{
					rae.Row= InnerList[Count-1];
					if (mRemoveHandler != null)
						mRemoveHandler(this,rae);
					DoListChange(new ListChangedEventArgs(ListChangedType.ItemDeleted, Count-1));
				}
				mAddHandler(this,rae);
				// A row that cannot report edit state stays pending until the source next raises
				// ItemChanged.
				if (rae.Row is IEditStateInformable)
				{
					((IEditStateInformable)rae.Row).EditStateChanged += new EditStateChangedHandler(OnObjectStateChange);
				}
				else
					mAddPending= true;
				if (mListChanged != null)
				{
					int idx= (InnerList.Count-1);
					DoListChange(new ListChangedEventArgs(ListChangedType.ItemAdded, idx));
				}
				return rae.Row;
			}
			else
			{
				return mSource.AddNew();
			}
		}

		// unfortunatily i dont have the entire list, so this isnt as straightforward as you would think
		public void ApplySort(PropertyDescriptor property, ListSortDirection direction)
		{
			// Keys accumulate: each call adds a new primary key ahead of the earlier ones until
			// RemoveSort. A SortView subscriber may supply its own comparer; otherwise the holder
			// sorts.
			mSortHolder.Add(property, direction);
			if (mSortView == null)
				InnerList.Sort(mSortHolder);
			else
			{
				SortViewEventArgs sve= new SortViewEventArgs(property);
				mSortView(this, sve);
				if (sve.CompareClass == null)
					InnerList.Sort(mSortHolder);
				else
					InnerList.Sort(sve.CompareClass);
			}
			// Sorting moves rows, so every mItems entry is rebuilt.
			ResetObjectLookup();
			DoListChange(new ListChangedEventArgs(ListChangedType.Reset, 0));
		}

		public int Find(PropertyDescriptor property, object key)
		{
			return mSource.Find(property, key);
		}

		public void RemoveIndex(PropertyDescriptor property)
		{
			mSource.RemoveIndex(property);
		}

		public void RemoveSort()
		{
			mSortHolder.Clear();
		}

		#endregion

		#region Do List Info Functions

		private PropertyDescriptorCollection PDs 
		{
			get

			{
				// The descriptors are fetched once and cached for the life of the view.
				if (mPDs == null)
					mPDs = ((ITypedList)this).GetItemProperties(null);
				return mPDs;
			}
		}

		public string[] GetPropertyNames()
		{
			string[] properties= new string[PDs.Count];
			for (int i= 0; i < properties.Length; i++)
				properties[i]= PDs[i].Name;
			return properties;
		}

		public object this[int index, string name]
		{
			get
			{
				// The property name is matched ignoring case.
				PropertyDescriptor pd= PDs.Find(name, true);
				return pd.GetValue(InnerList[index]);
			}
			set
			{
				PropertyDescriptor pd= PDs.Find(name, true);
				pd.SetValue(InnerList[index], value);
				// The setter raises ItemChanged itself, using the view index.
				if (mListChanged != null)
					mListChanged(this, new ListChangedEventArgs(ListChangedType.ItemChanged, index));
			}
		}
		
		public object this[int index, int propertyIndex]
		{
			get
			{
				return PDs[propertyIndex].GetValue(InnerList[index]);
			}
			set
			{
				PDs[propertyIndex].SetValue(InnerList[index], value);
				if (mListChanged != null)
					mListChanged(this, new ListChangedEventArgs(ListChangedType.ItemChanged, index));
			}
		}

		public object Row(int index)
		{
			return InnerList[index];
		}

		#endregion
		
		#region IObjectDataTable implementation

		public int IndexOf(object row)
		{
			if (mItems.Contains(row))
				return (int) mItems[row];
			else
				return -1;
		}

		public int Count
		{
			get
			{
				// Excludes a row whose deletion is being announced; see mCountOffset.
				return (InnerList.Count-mCountOffset);
			}
		}
		#endregion

		/// <summary>
		/// Multi-key comparer: entry 0 is the primary key, and later entries break ties.
		/// </summary>
		private class SortHolder: IComparer
		{
			private SortList mPropertyList;

			public SortHolder()
			{
				mPropertyList= new SortList();
			}

			public SortHolder(PropertyDescriptor descriptor, ListSortDirection direction): this()
			{
				Add(descriptor, direction);
			}

			public void Add(PropertyDescriptor descriptor, ListSortDirection direction)
			{
				mPropertyList.Add(descriptor, direction);
			}

			public void Clear()
			{
				mPropertyList.Clear();
			}

			public PropertyDescriptor Descriptor
			{
				get
				{
					if (mPropertyList.Count == 0)
						return null;
					return mPropertyList[0].Descriptor;
				}
			}

			public ListSortDirection Direction
			{
				get
				{
					if (mPropertyList.Count == 0)
						return ListSortDirection.Ascending;
					return mPropertyList[0].Direction;
				}
			}

			public int Compare(object o1, object o2)
			{
				int result= 0;
				for (int i= 0; i < mPropertyList.Count; i++)
				{
					SortListEntry sle= mPropertyList[i];
					// Each key's values are compared and the result is negated for descending
					// order; the first non-zero result decides.
					result= Util.CompareNullsFirst(sle.Descriptor.GetValue(o1), sle.Descriptor.GetValue(o2));
					if (sle.Direction == ListSortDirection.Descending)
						result *= -1;
					if (result != 0)
						break;
				}

				return result;
			}

			class SortList: CollectionBase
			{
				public void Add(PropertyDescriptor descriptor, ListSortDirection direction)
				{
					// Inserting at the front makes the newest key the primary one.
					InnerList.Insert(0, new SortListEntry(descriptor, direction));
				}

				public SortListEntry this[int index]
				{
					get
					{
						return (SortListEntry) InnerList[index];
					}
				}

			}

			class SortListEntry
			{
				private PropertyDescriptor mDescriptor;
				private ListSortDirection mDirection;

				public SortListEntry(PropertyDescriptor descriptor, ListSortDirection direction)
				{
					mDescriptor= descriptor;
					mDirection= direction;
				}

				public PropertyDescriptor Descriptor
				{
					get
					{
						return mDescriptor;
					}
				}
				public ListSortDirection Direction
				{
					get
					{
						return mDirection;
					}
				}			
			}

		}
	}
}
