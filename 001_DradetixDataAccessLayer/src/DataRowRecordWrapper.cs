/*
 * Presents DataRow contents through IDataRecord in one of two ways: one row given to the
 * constructor or to Row, or a DataRowCollection stepped through with Read. In collection mode,
 * Read moves a cursor and makes the row at that position current. The name, ordinal, value,
 * indexer and null-check members all read the current row and its table's columns, so one of those
 * must be current before they are called.
 */
using System;
using System.Data;

namespace Dradetix.DataAccessLayer
{
	public class DataRowRecordWrapper : System.Data.IDataRecord
	{
		private int mRecordCount = 0;
		/// <summary>
		/// Cursor into mRows, where -1 means before the first row, so the first Read lands on row
		/// 0.
		/// </summary>
		private int mCount = -1;
		private DataRow mRow;
		/// <summary>
		/// Only the collection constructor sets this, and IsClosed and Read dereference it, so
		/// those two apply only to a wrapper built over a DataRowCollection.
		/// </summary>
		private DataRowCollection mRows;

		public DataRowRecordWrapper()
		{
		}

		public DataRowRecordWrapper( DataRowCollection rows ): this()
		{
			mRows = rows;
			mRow = null;
			mCount = -1;
		}

		public DataRowRecordWrapper( DataRow row ): this()
		{
			this.Row = row;
		}

		public DataRow Row
		{
			get{ return mRow; }
			set{ mRow = value; }
		}
	
		#region IDataRecord Members

		public int FieldCount
		{
			get
			{
				// The column count comes from the current row's table schema, not from the row
				// itself.
				return this.mRow.Table.Columns.Count;
			}
		}

		public bool GetBoolean(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public byte GetByte(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public char GetChar(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public IDataReader GetData(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public string GetDataTypeName(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public DateTime GetDateTime(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public decimal GetDecimal(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public double GetDouble(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public Type GetFieldType(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public float GetFloat(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public Guid GetGuid(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public short GetInt16(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public int GetInt32(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public long GetInt64(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public string GetName(int i)
		{
			return mRow.Table.Columns[i].ColumnName;
		}

		public int GetOrdinal(string name)
		{
			return mRow.Table.Columns[name].Ordinal;
		}

		public string GetString(int i)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public object GetValue(int i)
		{
			// Returns the raw cell, so a database null comes back as DBNull.Value rather than
			// null.
			return mRow[i];
		}

		public int GetValues(object[] values)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool IsDBNull(int i)
		{
			return mRow.IsNull( i );
		}

		/// <summary>
		/// DebuggerHidden keeps the debugger from stepping into this indexer during step-through.
		/// </summary>
		[System.Diagnostics.DebuggerHidden]
		public object this[string name]
		{
			[System.Diagnostics.DebuggerHidden]
			get
			{
				return mRow[name];
			}
		}

		public object this[int i]
		{
			get
			{
				return mRow[i]; 
			}
		}

		#endregion

		#region IDataReader Members

		public void Close()
		{
		}

		public int Depth
		{
			get { return 0; }
		}

		public DataTable GetSchemaTable()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool IsClosed
		{
			// For 3 rows, mCount is 3 after the fourth Read and this returns true; before any
			// Read, mCount is -1 and it returns false.
			get{ return mCount >= mRows.Count; }
		}

		/// <summary>
		/// A wrapped collection is a single result set with nothing nested, so there is never a
		/// next result.
		/// </summary>
		public bool NextResult()
		{
			return false;
		}

		public bool Read()
		{
			// The cursor advances before the bounds check. With 2 rows, the calls return true,
			// true, then false, and after the third call the current row is null; later calls keep
			// returning false.
			this.mCount++;
			mRow = (mCount < mRows.Count) ? mRows[mCount] : null;
			return (mCount < mRows.Count);
		}

		public int RecordsAffected
		{
			get { return 0; }
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion
	}
}
