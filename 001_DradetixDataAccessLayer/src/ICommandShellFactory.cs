using System.Data;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for ICommandShellFactory.
	/// </summary>
	public interface ICommandShellFactory
	{
		IDbCommand	CreateShell (IDbCommand command);
	}
}
