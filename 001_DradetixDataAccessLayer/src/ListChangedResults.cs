using System;

namespace Dradetix.DataAccessLayer
{
	[Serializable]
	public class ListChangedResults
	{
		private object[] mNewItems;
		private object[] mDeletedItems;
		private object[] mModifiedItems;
		private object[] mUnmodifiedItem;

		/// <summary>
		/// Operator overload to combine two results
		/// </summary>
		/// <param name="r1">The first result</param>
		/// <param name="r2">The second result</param>
		/// <returns>A combination of the two results</returns>
		public static ListChangedResults operator +(ListChangedResults r1, ListChangedResults r2)
		{
			if (r1 == null)
				return r2;
			if (r2 == null)
				return r1;

			ListChangedResults r3 = new ListChangedResults();
			r3.mNewItems = CombineArray(r1.mNewItems, r2.mNewItems);
			r3.mDeletedItems = CombineArray(r1.mDeletedItems, r2.mDeletedItems);
			r3.mModifiedItems = CombineArray(r1.mModifiedItems, r2.mModifiedItems);
			r3.mUnmodifiedItem = CombineArray(r1.mUnmodifiedItem, r2.mUnmodifiedItem);
			return r3;
		}

		private static object[] CombineArray(Array a1, Array a2)
		{
			object[] result = new object[a1.Length + a2.Length];
			a1.CopyTo(result, 0);
			a2.CopyTo(result, a1.Length);
			return result;

		}

		/// <summary>
		/// Create an empty result
		/// </summary>
		public ListChangedResults()
		{
			mNewItems = new object[0];
			mDeletedItems = new object[0];
			mModifiedItems = new object[0];
			mUnmodifiedItem = new object[0];
		}

		/// <summary>
		/// Create a results object with the specified list of items in it
		/// </summary>
		/// <param name="newItems">Newly added items</param>
		/// <param name="deletedItems">Deleted items</param>
		/// <param name="modifiedItems">Modified items</param>
		/// <param name="unmodifiedItem">Unmodified items</param>
		public ListChangedResults(object[] newItems, object[] deletedItems, object[] modifiedItems,
			object[] unmodifiedItem)
		{
			mNewItems = newItems;
			mDeletedItems = deletedItems;
			mModifiedItems = modifiedItems;
			mUnmodifiedItem = unmodifiedItem;

			if (mNewItems == null)
				mNewItems = new object[0];
			if (mDeletedItems == null)
				mDeletedItems = new object[0];
			if (mModifiedItems == null)
				mModifiedItems = new object[0];
			if (mUnmodifiedItem == null)
				mUnmodifiedItem = new object[0];
		}

		/// <summary>
		/// Returns the list of new objects
		/// </summary>
		public object[] NewItems
		{
			get
			{
				return mNewItems;
			}
		}

		/// <summary>
		/// Returns a list of deleted objects
		/// </summary>
		public object[] DeletedItems
		{
			get
			{
				return mDeletedItems;
			}
		}

		/// <summary>
		/// Returns a list of modified items
		/// </summary>
		public object[] ModifiedItems
		{
			get
			{
				return mModifiedItems;
			}
		}

		/// <summary>
		/// Returns a list of unmodified items
		/// </summary>
		public object[] UnmodifiedItem
		{
			get
			{
				return mUnmodifiedItem;
			}
		}

		/// <summary>
		/// Resolves the type that was stored in list that generated these changes
		/// </summary>
		/// <returns></returns>
		public Type GetStoredType()
		{
			if (mNewItems.Length > 0)
				return mNewItems[0].GetType();
			if (mDeletedItems.Length > 0)
				return mDeletedItems[0].GetType();
			if (mModifiedItems.Length > 0)
				return mModifiedItems[0].GetType();

			return null;
		}

		/// <summary>
		/// Returns true if there are any changes
		/// </summary>
		public bool HasChanges
		{
			get
			{
				return mNewItems.Length > 0 || mModifiedItems.Length > 0 || mDeletedItems.Length > 0;
			}
		}
	}

	/// <summary>
	/// Provides Change Logging support
	/// </summary>
	/// <remarks>
	/// Normally, object created for a SmartBindingList implement the IChangeLogable interface directly.  This means that
	/// any object that does not directly implement this interface directly cannot be added to a SmartBindingList since 
	/// event information cannot be assigned to them.  This includes classes that are declared as sealed which would otherwise 
	/// make it near impossible to save information into a SmartBindingList.  The ChangeLogableProxy wraps any class or value type and 
	/// provides the necessary hooks for the IChangeLogable interface allowing the SmartBindingList to track changes for
	/// any object
	/// </remarks>
	public class ChangeLogableProxy : IChangeLogable, ICloneable
	{
		private object mTarget;
		private System.Reflection.MethodInfo  mMemberwiseClone;
		private int mToken = DEFINITIONS.NOT_INITIALIZED;

		/// <summary>
		/// Create a new change logable proxy 
		/// </summary>
		/// <param name="target">The object to wrap around</param>
		public ChangeLogableProxy(object target)
		{
			mTarget = target;
			mMemberwiseClone = mTarget.GetType().GetMethod("MemberwiseClone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
		}

		int IChangeLogable.Token
		{
			get
			{
				return this.mToken;
			}
			set
			{
				this.mToken = value;
			}
		}

		bool IChangeLogable.WasModified(object original)
		{
			return ((IChangeLogable)this).WasModified(original, null);
		}

		bool IChangeLogable.WasModified(object original, ITypePersistanceDefinition fieldMappings)
		{
			return !ListStateManager.MemberwiseCompare(mTarget, original, fieldMappings);
		}

		object ICloneable.Clone()
		{
			return mMemberwiseClone.Invoke(mTarget, null);
		}
	}
}
