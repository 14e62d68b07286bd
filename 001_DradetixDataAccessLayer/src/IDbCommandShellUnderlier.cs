using System.Data;

namespace Dradetix.DataAccessLayer
{

	/// <summary>
	/// Summary description for IDbCommandShellUnderlier.
	/// </summary>
	public interface IDbCommandShellUnderlier
	{
		IDbCommand	GetUnderlyingCommand();
	}
}
