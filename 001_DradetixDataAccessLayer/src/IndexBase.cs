using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// <c>IndexBase</c> provides the basic framework for lightweight indexing
	/// operations on a IBindingList
	/// </summary>
	public class IndexBase : IDisposable
	{

		private System.ComponentModel.IBindingList mDataSource;
		private IList mList;
		private bool mIsDirty;
		private string mIndexField;
		private System.ComponentModel.PropertyDescriptor mPD;

		/// <summary>
		/// Constructor for the index class
		/// </summary>
		public IndexBase()
		{
		}

		/// <summary>
		/// Protected destructor for the Index base class
		/// </summary>
		~IndexBase()
		{
			// release references
			Dispose ();
		}

		/// <summary>
		/// External method to release the index data
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize (this);

			//release reference
			if ( mDataSource != null )
				mDataSource.ListChanged -= new System.ComponentModel.ListChangedEventHandler (OnListChanged);
		}

		/// <summary>
		/// Return a reference to the datasource for indexing
		/// </summary>
		public virtual System.ComponentModel.IBindingList DataSource
		{
			get
			{
				return mDataSource;
			}
			set
			{
				//release
				if ( mDataSource != null )
					mDataSource.ListChanged -= new System.ComponentModel.ListChangedEventHandler (OnListChanged);

				// set
				mDataSource = value;

				// invalidate
				mIsDirty = true;
				mPD = null;

				// set list 
				mList = mDataSource;

				// bind
				if ( mDataSource != null )
					mDataSource.ListChanged += new System.ComponentModel.ListChangedEventHandler (OnListChanged);

				// rebind on field change
				if ( mIndexField != null && mDataSource != null )
					SetPD ();
			}

		}
		/// <summary>
		/// Return the index field
		/// </summary>
		public virtual string IndexField
		{
			get
			{
				return mIndexField;
			}
			set
			{
				mIndexField = value;
				mPD = null;

				// rebind property descriptor
				if ( mDataSource != null )
					SetPD ();
			}
		}

		private void SetPD ()
		{
			mPD = ((System.ComponentModel.ITypedList)mDataSource).GetItemProperties ( null ).Find (mIndexField, true);
		}

		private void OnListChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
		{
			mIsDirty = true;
		}

		/// <summary>
		/// Invalidate the index
		/// </summary>
		public void Invalidate ()
		{
			mIsDirty = true;
		}

		/// <summary>
		/// Return true if the index is dirty
		/// </summary>
		protected bool IsDirty
		{
			get
			{
				return mIsDirty;
			}
		}

		/// <summary>
		/// Return the index list
		/// </summary>
		protected IList List
		{
			get
			{
				return mList;
			}
		}

		/// <summary>
		/// Get the value for the index key
		/// </summary>
		/// <returns>The object value</returns>
		protected object GetValue (int index)
		{
			return mPD.GetValue (mList [index]);
		}
	}
}
