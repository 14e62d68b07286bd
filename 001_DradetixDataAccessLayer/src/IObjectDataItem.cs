/*
 * Describes a named, typed group of object items.
 */
using System;

namespace Dradetix.DataAccessLayer
{
	public interface IObjectDataItem
	{
		Type					Type {get;}
		string					Name {get;}
		object[]				Items {get;}
	}
}
