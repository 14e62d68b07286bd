namespace Dradetix.DataAccessLayer
{

	/// <summary>
	/// Summary description for DEFINITIONS.
	/// </summary>
	public class DEFINITIONS
	{
		public const short	NOT_INITIALIZED = -1;

		public DEFINITIONS()
		{
		}
	}
}
