/*
 * Timing record for one table: row count, tick span and sequence.
 */
namespace Dradetix.DataAccessLayer
{
	public interface IProfileInfo
	{
		string TableName {get;}
		int RowCount {get;}
		long StartTicks {get;}
		long EndTicks {get;}
		long DurationTicks {get;}
		int Sequence {get;}

	}
}
