using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Type: Utility
	/// Summary: Provides indexed support for ArrayList of elements
	/// </summary>
	public class NonUniqueIndex : IndexBase
	{
		
		private ArrayList mIndex;

		#region "Constructors"
		/// <summary>
		/// Type: Constructor
		/// Summary: Create a new index
		/// </summary>
		public NonUniqueIndex() : base ()
		{
		}

		/// <summary>
		/// Type: Constructor
		/// Summary: Create a new index
		/// Parameters: dataSource...The datasource
		/// </summary>
		public NonUniqueIndex(System.ComponentModel.IBindingList dataSource) : base()
		{
			// set the datasource
			DataSource = dataSource;
		}

		/// <summary>
		/// Type: Constructor
		/// Summary: Create a new index
		/// Parameters: fieldName...The field name to index
		/// dataSource...The datasource
		/// </summary>
		public NonUniqueIndex(string fieldName, System.ComponentModel.IBindingList dataSource) : base ()
		{
			// set the field name
			DataSource = dataSource;
			IndexField = fieldName;
		}

		/// <summary>
		/// Type: Constructor
		/// Summary: Create a new index
		/// Parameters: fieldName...The field name to index
		/// </summary>
		public NonUniqueIndex(string fieldName) : base ()
		{
			// set the field name
			IndexField = fieldName;
		}
		#endregion

		#region "Accessors"
		/// <summary>
		/// Type: Accessor
		/// Summary: Returns N objects with the values matching [key]
		/// </summary>
		public object [] this[object key]
		{
			get
			{
				// fetch the index if invalid
				if ( IsDirty )
					RebuildIndex ();
				
				// find the item
				int index = mIndex.BinarySearch (key, IndexItemComparer.Comparer);

				// return empty when not found
				if ( index == -1 || Math.Abs(index) > mIndex.Count || index < 0 )
					return new object [0];

				// rewind to first index using binary search sort
				while (index > 0 && 
					IndexItemComparer.Comparer.Compare ( mIndex [index - 1], key ) == 0)
					index--;				

				ArrayList results = new ArrayList ();
			
				// build indexes all objects equal to the key
				while (index < mIndex.Count && 
					IndexItemComparer.Comparer.Compare ( mIndex [index], key ) == 0)
				{
					results.Add (((IndexItem)mIndex [index]).Value);
					index++;
				}

				return results.ToArray ();

			}
		}
		#endregion
		#region "Methods"
		/// <summary>
		/// Type: Method
		/// Summary: Rebuild the sorted index from the list
		/// </summary>
		private void RebuildIndex ()
		{
			// ReConstitute the index
			mIndex = new ArrayList ( List.Count );
			
			// Add the index types
			for ( int i = 0; i < this.List.Count; i++ )
				mIndex.Add ( new IndexItem ( GetValue (i), List [i] ) );

			// sort
			mIndex.Sort ();
		}

		#endregion
		#region "Internal Structures"
		private class IndexItem : IComparable
		{
			/// <summary>
			/// Type: Constructor
			/// Summary: CReate an index item
			/// Parameters: key...The value to use as the key
			///				value...The item to store in the index
			/// </summary>
			public IndexItem (object key, object value)
			{
				mKey = (IComparable)key;
				mValue = value;
			}

			/// <summary>
			/// Type: Accessor
			/// Summary: Return the key
			/// </summary>
			public object Key
			{
				get
				{
					return mKey;
				}
			}

			/// <summary>
			/// Type: Accessor
			/// Summary: Return the item
			/// </summary>
			public object Value
			{
				get
				{
					return mValue;
				}
			}

			/// <summary>
			/// Type: Method
			/// Summary: Compare the current object to another by its key
			/// </summary>
			/// <param name="o">Another IndexItem to compare [this] to</param>
			/// <returns>Less than zero if [this] is less than [o];
			///	Zero if [this] is equal to [o]; Greater than zero if 
			/// [this] is greater than [o]</returns>
			public int CompareTo(Object o)
			{
				return mKey.CompareTo ( ((IndexItem)o).mKey );
			}

			private IComparable mKey;
			private object mValue;
		}

		private class IndexItemComparer : IComparer
		{
			public static readonly IndexItemComparer Comparer = new IndexItemComparer ();

			/// <summary>
			/// Type: Method
			/// Summary: Compare two objects to provide matching support
			/// </summary>
			/// <param name="o1">Object 1 to compare</param>
			/// <param name="o2">Object 2 to compare</param>
			/// <returns>Less than zero if o1 is less than o2;
			///	Zero if o1 is equal to o2; Greater than zero if 
			/// o1 is greater than o2</returns>
			/// <remarks>
			/// Object 1 is expected to be the object type matching the ArrayList that
			/// IndexElement objects are created for. Object 2 is expected to be
			/// the search key object to compare with.  Using this method, one can search for the first
			/// instance of a the key object
			/// </remarks>
			public int Compare(object o1, object o2)
			{
				IComparable key1 = (IComparable)o2;
				IndexItem item  = (IndexItem )o1;

				return key1.CompareTo (item.Key) * -1;
			}
		}
		#endregion

	}
}
