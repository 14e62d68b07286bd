using System;

namespace Dradetix.DataAccessLayer
{
	public interface IValidater
	{
		Type ValidatorType { get; }
		void Validate( IValidatable target, object entity );
	}
}
