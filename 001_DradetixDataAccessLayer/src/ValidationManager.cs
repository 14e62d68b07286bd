/*
 * Runs registered validators against entities and looks validators up by the type each one
 * declares, with several allowed per type. Validating an entity clears its errors, runs all
 * validators for its runtime type, and returns whether it now has errors. The change-set overloads
 * validate new and modified items and return true if any failed. GetErrors only reads each item's
 * HasErrros flag, so validation has to run first.
 */
using System.Collections;

namespace Dradetix.DataAccessLayer
{
	public class ValidationManager: IValidationManager
	{
		private HashList mValidaters;
		
		public ValidationManager()
		{
			mValidaters = new HashList();
		}

		public void AddValidater( params IValidater[] validaters )
		{
			for( int i = 0; i < validaters.Length; i++ )
				mValidaters.Add( validaters[i].ValidatorType, validaters[i] );
		}

		public bool Validate( IValidatable entity )
		{
			// Validators are found by the entity's runtime type.
			IValidater[] validaters = (IValidater[]) mValidaters[ entity.GetType() ].ToArray( typeof( IValidater ) );;
			// Clearing first stops errors from an earlier run from carrying into this result.
			entity.Clear();
			for( int i = 0; i < validaters.Length; i++ )
				validaters[i].Validate( entity, entity );
			return entity.HasErrros;
		}

		public bool Validate( ObjectDataSet changes )
		{
			bool hasErrors = false;

			// The first element of each change item is cast to ListChangedResults, and every item
			// is validated with no early exit.
			foreach( IObjectDataItem change in changes )
				if( Validate( (ListChangedResults) change.Items[ 0 ] ) )
					hasErrors = true;

			return hasErrors;
		}

		public bool Validate( ListChangedResults changes )
		{
			bool hasErrors = false;
			// There is no early exit, so each new and modified item is validated and carries its
			// own errors for GetErrors.
			for( int i = 0; i < changes.NewItems.Length; i++ )
				if( Validate( (IValidatable) changes.NewItems[i] ) )
					hasErrors = true;

			for( int i = 0; i < changes.ModifiedItems.Length; i++ )
				if( Validate( (IValidatable) changes.ModifiedItems[i] ) )
					hasErrors = true;

			return hasErrors;
		}

		public IValidatable[] GetErrors( ListChangedResults changes )
		{
			ArrayList holder = new ArrayList();
			foreach( IValidatable itm in changes.NewItems )
				if( itm.HasErrros )
					holder.Add( itm );

			foreach( IValidatable itm in changes.ModifiedItems )
				if( itm.HasErrros )
					holder.Add( itm );

			return (IValidatable[]) holder.ToArray( typeof( IValidatable ) );
		}

		public IValidatable[] GetErrors( ObjectDataSet changes )
		{
			ArrayList errors = new ArrayList();
			foreach( IObjectDataItem change in changes )
				errors.AddRange( GetErrors( (ListChangedResults) change.Items[ 0 ] ) );
			return (IValidatable[]) errors.ToArray( typeof( IValidatable ) );
		}
	}
}
