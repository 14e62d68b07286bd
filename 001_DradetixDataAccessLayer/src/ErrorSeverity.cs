/*
 * Three severity levels whose numeric values rise from High to Low.
 */
namespace Dradetix.DataAccessLayer
{
	public enum ErrorSeverity
	{
		High = 0,
		Medium = 1,
		Low = 2
	}
}
