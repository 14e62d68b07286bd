/*
 * An ordered list of ProcParameter entries, with an Add overload that builds an entry from name,
 * type name and data.
 */
namespace Dradetix.DataAccessLayer
{
	public class ProcParameterCollection : System.Collections.ObjectModel.Collection<ProcParameter>
	{
		public ProcParameterCollection()
		{

		}

		public void Add( string parameterName, string typeName, object[] data )
		{
			Add( new ProcParameter() { ParamName = parameterName, TypeName = typeName, Data = data } );
		}
	}
}
