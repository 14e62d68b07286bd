using System;
using System.Collections;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// A collection to contains filter items that are ANDed or ORed together
	/// </summary>
	[Serializable]
	public class FilterExpressionCollection : CollectionBase, IFilterConjunction, IFilterExpression
	{
		private FilterConjunctionType mConjuctionType;

		private EventHandler mCollectionTypeChanged;

		/// <summary>
		/// Create the filter expression collection
		/// </summary>
		public FilterExpressionCollection() : this(FilterConjunctionType.And)
		{
		}

		/// <summary>
		/// Create the filter expression collection with the specified ANDing type
		/// </summary>
		/// <param name="conjucntionType">And or or</param>
		public FilterExpressionCollection(FilterConjunctionType conjucntionType)
		{
			// initialize
			mConjuctionType = conjucntionType;
		}

		/// <summary>
		/// Fires when the collection type of the filter expression changes
		/// </summary>
		public event EventHandler CollectionTypeChanged
		{
			add
			{
				mCollectionTypeChanged += value;
			}
			remove
			{
				mCollectionTypeChanged -= value;
			}
		}

		/// <summary>
		/// Add a new filter expression to the collection
		/// </summary>
		/// <param name="expression">The filter expression</param>
		/// <returns>The index in the collection</returns>
		public int Add(IFilterExpression expression)
		{
			return InnerList.Add (expression);
		}

		/// <summary>
		/// Return a fitler expression at a specific index
		/// </summary>
		public IFilterExpression this [int index] 
		{
			get
			{
				return (IFilterExpression)InnerList [index];
			}
		}

		#region IFilterConjunction Implementation
		/// <summary>
		/// And or or?
		/// </summary>
		public FilterConjunctionType ConjunctionType
		{
			get
			{
				return mConjuctionType;
			}
			set
			{
				mConjuctionType = value;
			}
		}

		/// <summary>
		/// Return all of the expressions in this collection
		/// </summary>
		/// <returns>An array of expressions</returns>
		IFilterExpression[] IFilterConjunction.GetExpressions()
		{
			return (IFilterExpression[])InnerList.ToArray (typeof (IFilterExpression));
		}

		/// <summary>
		/// Apply to the items in the collection
		/// </summary>
		/// <param name="list">The ztype list</param>
		void IFilterExpression.SetDescriptor(ITypedList list)
		{
			foreach (IFilterExpression expression in this)
				expression.SetDescriptor (list);
		}

		/// <summary>
		/// Test a component to see if it is true or false for this predicate
		/// </summary>
		/// <param name="component">The component</param>
		/// <returns>True to accept the truth</returns>
		bool IFilterExpression.Compare(object component)
		{
			bool valid;

			if (ConjunctionType == FilterConjunctionType.And)
			{
				valid = true;

				foreach (IFilterExpression expression in this)
				{
					if (!expression.Compare (component))
						return false;
				}
			}
			else
			{
				valid = false;

				foreach (IFilterExpression expression in this)
				{
					if (expression.Compare (component))
						return true;
				}
			}

			return valid;
		}
		#endregion
	}

	/// <summary>
	/// A single filter expression
	/// </summary>
	public class FilterExpression : IFilterExpression
	{
		private string mField;
		private FilterOperator mOperation;
		private object mComparisonValue;
		private PropertyDescriptor mPD = null;

		/// <summary>
		/// Creates a new filter collection
		/// </summary>
		/// <param name="field">The field to filter</param>
		/// <param name="operation">The operation type to perform</param>
		/// <param name="comparisonValue">The value to compare</param>
		public FilterExpression(string field, FilterOperator operation, object comparisonValue)
		{
			// initialization
			mField = field;
			mOperation = operation;
			mComparisonValue = comparisonValue;
		}

		/// <summary>
		/// Sets up the filter expression
		/// </summary>
		/// <param name="list">The items to operate against</param>
		void IFilterExpression.SetDescriptor(ITypedList list)
		{
			// Find the property
			mPD = list.GetItemProperties (null).Find (mField, false);

			// make sure that it exists
			if (mPD == null)
				return;

			// get the comparison column to match the type of the value to compare against
			mComparisonValue = Convert.ChangeType (mComparisonValue, mPD.PropertyType);
		}

		/// <summary>
		/// Compare the component against the descriptor
		/// </summary>
		/// <param name="component">The component to compare</param>
		/// <returns>True if the comparison matched and is true</returns>
		bool IFilterExpression.Compare(object component)
		{
			IComparable componentValue = (IComparable)mPD.GetValue (component);
			
			// Special rule for contains the value, can't perform this predicate
			// with standard approaches
			if (mOperation == FilterOperator.ContainsTheWords)
				return IsRegExpMatch (componentValue);
			
			// Generalized rule
			int compareResult = componentValue.CompareTo (mComparisonValue);

			switch (mOperation)
			{
					// Normal everyday comparisons
				case FilterOperator.Equal:
					return compareResult == 0;
				case FilterOperator.NotEqual:
					return compareResult != 0;
				case FilterOperator.LessThan:
					return compareResult < 0;
				case FilterOperator.EqualLessThan:
					return compareResult <= 0;
				case FilterOperator.GreaterThan:
					return compareResult > 0;
				default:
					return compareResult >= 0;
			}
		}

		/// <summary>
		/// Determines if a RegExp match was made
		/// </summary>
		/// <param name="component">The component to operate against</param>
		/// <returns>True if the regular expression performs the match of the interested object</returns>
		public bool IsRegExpMatch(object component)
		{
			// ensure that the two can be handled
			string componentString = component as string;
			string comparisonString = mComparisonValue as string;

			if (comparisonString == null || componentString == null)
			{
				throw new Exception ("Comparison values must be strings");
			}

			// Make sure that they are all upper case
			componentString = componentString.ToUpper ();
			comparisonString = comparisonString.ToUpper ();

			// Create the regexp matcher
			Regex compareExp = new Regex (comparisonString);

			Match results = compareExp.Match (componentString);

			return results.Success;
		}

		/// <summary>
		/// Returns a human readable format of the expression
		/// </summary>
		/// <returns>The string with the expression</returns>
		public override string ToString ()
		{
			return mField + " " + mOperation.ToString () + " " + mComparisonValue.ToString ();
		}
	}
}
