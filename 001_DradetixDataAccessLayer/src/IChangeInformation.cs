using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Summary description for IChangeInformation.
	/// </summary>
	public interface IChangeInformation : ICollection
	{
		ListChangedResults this [int index] {get;}
		ListChangedResults this [Type type] {get;}
	}
}
