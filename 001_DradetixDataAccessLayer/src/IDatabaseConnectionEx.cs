using System.Data;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for IDatabaseConnectionEx.
	/// </summary>
	public interface  IDatabaseConnectionEx : IDatabaseConnection
	{
		IDbDataParameter	AddParameter (string name, int typeId, object value, ParameterDirection direction);
	}
}
