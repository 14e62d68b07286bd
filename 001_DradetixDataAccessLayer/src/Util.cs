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

	
	}
}
