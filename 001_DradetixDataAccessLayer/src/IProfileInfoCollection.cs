/*
 * A collection of profile records readable by index.
 */
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	public interface IProfileInfoCollection : ICollection
	{
		IProfileInfo this [int index] {get;}
	}
}
