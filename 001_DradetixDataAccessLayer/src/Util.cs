using System;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for Util.
	/// </summary>
	public static class Util
	{
		public static string DequoteEx (string s)
		{
			return Dequote (s);
		}

		public static string Dequote(string s)
		{
			return s.Replace("'", "''");
		}

		// the sort order of two column values: null before any value
		internal static int CompareNullsFirst(object value1, object value2)
		{
			return value1 == null ? (value2 == null ? 0 : -1) : ((IComparable)value1).CompareTo(value2);
		}

	
	}
}
