/*
 * Keeps several ObjectDataTable views of one collection in step. CreateView builds a table for
 * ManagedObject or ManagedType (one of them must be set first), fills it from a list and tracks it
 * through a weak reference. AddItem, RemoveItem and Clear then push a change into every live table
 * and drop entries whose table was collected. The tables' add and remove events pass through inner
 * handlers that forward to the user's handlers, except while the manager itself is mirroring a
 * change.
 */
using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	public class ObjectDataTableManager
	{
		private object mManagedObject= null;
		private System.Type mManagedType= null;
		private RowActionEventHandler mAddHandler= null;
		private RowActionEventHandler mRemoveHandler= null;

		/// <summary>
		/// Weak references to every view created, so views that are no longer used elsewhere can be
		/// garbage collected.
		/// </summary>
		private ArrayList mTables;
		private bool mSupressAddNotify= false;
		private bool mSupressRemoveNotify= false;
		private ObjectDataTable mDefaultView= null;

		public ObjectDataTableManager()
		{
			mTables= new ArrayList();
		}

		public ObjectDataTableManager(object managedObject): this()
		{
			ManagedObject= managedObject;
		}

		public ObjectDataTableManager(System.Type managedType): this()
		{
			ManagedType= managedType;
		}

		public object ManagedObject
		{
			set
			{
				// Setting the object also overwrites ManagedType with the object's runtime type.
				mManagedObject= value;
				mManagedType= mManagedObject.GetType();
			}
			get
			{
				return mManagedObject;
			}
		}

		public System.Type ManagedType
		{
			set
			{
				mManagedType= value;
			}
			get
			{
				return mManagedType;
			}
		}

		public RowActionEventHandler AddHandler
		{
			set
			{
				mAddHandler= value;
			}
			get
			{
				return mAddHandler;
			}
		}

		public RowActionEventHandler RemoveHandler
		{
			set
			{
				mRemoveHandler= value;
			}
			get
			{
				return mRemoveHandler;
			}
		}
		
		/// <summary>
		/// The inner handlers are wired only when the user's handlers are already set, so handlers
		/// assigned later do not reach tables created before that.
		/// </summary>
		public ObjectDataTable CreateView(IList externalList)
		{
			object[] items= new object[externalList.Count];
			externalList.CopyTo(items, 0);
			RowActionEventHandler addHandler= null;
			RowActionEventHandler removeHandler= null;
			
			if (mAddHandler != null)
				addHandler= new RowActionEventHandler(InnerAddHandler);
			if (mRemoveHandler != null)
				removeHandler= new RowActionEventHandler(InnerRemoveHandler);

			ObjectDataTable dt= new ObjectDataTable(false, addHandler, removeHandler);
			
			// A managed object takes priority over a managed type.
			if (mManagedObject != null)
				dt.DefineObject(mManagedObject);
			else
				if (mManagedType != null)
				dt.DefineType(mManagedType);
			else
				throw new System.Exception("Either ManagedObject or ManageType needs to be set prior to calling CreateView");
			
			dt.AddRange(items);
			
			mTables.Add(new WeakReference(dt));
			
			return dt;
		}

		/// <summary>
		/// The view is created on the first call only; the list passed on later calls is ignored.
		/// </summary>
		public ObjectDataTable DefaultView(IList list)
		{
			if (mDefaultView == null)
				mDefaultView= CreateView(list);
			return mDefaultView;
		}

		private void InnerAddHandler(object sender, RowActionEventArgs e)
		{
			if (! mSupressAddNotify)
				mAddHandler(sender, e);
		}

		private void InnerRemoveHandler(object sender, RowActionEventArgs e)
		{
			if (! mSupressRemoveNotify)
				mRemoveHandler(sender, e);
		}
		
		// these are methods for a collection wanting to maintain duplicate datatable objects
		
		public void AddItem(object item)
		{
			// Suppressing the add notification stops the user's add handler from firing for a row
			// that the manager is copying into its own tables; finally resets the flag even if a
			// table throws.
			mSupressAddNotify= true;
			
			try
			{
				// Walks backwards so that RemoveAt on a dead entry does not shift entries that
				// have not been visited yet.
				for (int i= mTables.Count-1; i >= 0; i--)
				{
					ObjectDataTable dt= (ObjectDataTable) ((WeakReference) mTables[i]).Target;
					if (dt == null)
						mTables.RemoveAt(i);
					else
						dt.Add(item);
				}
			}
			finally
			{
				mSupressAddNotify= false;
			}
		}

		public void RemoveItem(object item)
		{
			mSupressRemoveNotify= true;
			try
			{
				for (int i= mTables.Count-1; i >= 0; i--)
				{
					ObjectDataTable dt= (ObjectDataTable) ((WeakReference) mTables[i]).Target;
					if (dt == null)
						mTables.RemoveAt(i);
					else
						dt.Remove(item);
				}
			}
			finally
			{
				mSupressRemoveNotify= false;
			}
		}

		public void Clear()
		{
			// Clearing uses the remove flag, so the user's remove handler is not called for rows
			// dropped here.
			mSupressRemoveNotify= true;
			try
			{
				for (int i= mTables.Count-1; i >= 0; i--)
				{
					ObjectDataTable dt= (ObjectDataTable) ((WeakReference) mTables[i]).Target;
					if (dt == null)
						mTables.RemoveAt(i);
					else
						dt.Clear(true);
				}
			}
			finally
			{
				mSupressRemoveNotify= false;
			}
		}

	}
}
