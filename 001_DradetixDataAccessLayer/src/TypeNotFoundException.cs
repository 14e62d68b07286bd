/*
 * Exception for a type name that could not be resolved. It keeps the text after the first comma,
 * trimmed, as the assembly name: "A.B, Lib" gives "Lib", and a name with no comma gives an empty
 * string.
 */
using System;

namespace Dradetix.DataAccessLayer
{
	public class TypeNotFoundException: System.Exception
	{
		private string mTypeName;
		private string mAssemblyName;
		public TypeNotFoundException( string typeName ) : base( "Could not load type: " + typeName )
		{
			mTypeName = typeName;

			int idx = typeName.IndexOf( ',' );

			if( idx < 0 )
				mAssemblyName = string.Empty;
			else
				mAssemblyName = mTypeName.Substring( idx+1 ).Trim();
		}

		public string TypeName{ get{ return mTypeName; } }
		public string AssemblyName{ get{ return mAssemblyName; } }
	}
}
