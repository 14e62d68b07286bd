/*
 * Wraps an object array whose elements are each an object array, one per result, and serves them
 * by index or by enumeration. GetCollection takes the first element of a result and returns it as
 * an IDatabaseStreamCollectionObject, or null when it is some other object.
 */
using System.Collections;
using System.Collections.Generic;

namespace Dradetix.DataAccessLayer
{
	#region IDatabaseStreamResultWrapper
	public interface IDatabaseStreamResultWrapper: IEnumerable<object[]>
	{
		int Length { get; }
		object[] this[ int index ] { get; }

		IDatabaseStreamCollectionObject GetCollection( int index );
	}
	#endregion

	#region DatabaseStreamResultWrapper
	public class DatabaseStreamResultWrapper: IDatabaseStreamResultWrapper
	{	
		private object[] mResults;

		public DatabaseStreamResultWrapper( object[] results )
		{
			mResults = results;
		}

		public int Length
		{
			get{ return mResults.Length; }
		}

		public object[] this[ int index ]
		{
			// Each element must actually be an object[], otherwise the cast throws
			// InvalidCastException on access.
			get{ return (object[]) mResults[ index ]; }
		}

		public IDatabaseStreamCollectionObject GetCollection( int index )
		{
			return this[ index ][0] as IDatabaseStreamCollectionObject;
		}

		public IEnumerator<object[]> GetEnumerator()
		{
			for( int i = 0; i < mResults.Length; i++ )
				yield return this[ i ];
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			for( int i = 0; i < mResults.Length; i++ )
				yield return this[ i ];
		}
	}
	#endregion

}
