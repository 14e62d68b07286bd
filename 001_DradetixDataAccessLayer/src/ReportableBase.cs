using System;
using System.Collections;
using System.ComponentModel;
using System.Data.SqlTypes;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Base class for all reportable objects that are operating with the ListStateManager
	/// </summary>
	/// <remarks>
	/// <p>
	/// This class provides all reportable objects with an implementation of the IKeyedObject,
	/// IValidatable and ValidatableObject interfaces.  This class provides all reportable objects with an implementation of the IKeyedObject
	/// interface which provides automatic operations that are performed on instances of this type
	/// when they are added to an list controlled by a ListStateManager.  Specifically, it
	/// provides an implementation for calculating unique primary key values for instances of this
	/// and descendant classes when placed within a LIstStateManger. 
	/// </p>
	/// <p>
	/// The ValidatableObject provides an implementation for the IValidateble
	/// and IValidatableObject contracts for all reportable objects.  Specifically, it
	/// provides an implementations for logging errors against entire objects and
	/// specific instances of properties.
	/// </p>
	/// <p>
	/// The KeyedObject generates and stores a map of all of the field attributes of type KeyAttribute
	/// to determine the fields used to generate a unique hashcode identifier/key combination.
	/// All descendants of this class have this automatic support. Since the KeyedObject generates 
	/// a hask hey based upon the values, it is advised that the KeyboardObject only uses չalue-like֊
	/// fields such as simple types and the following types:
	/// </p>
	/// <list type="">
	/// <item>
	///		<description>DateTime</description>
	/// </item>
	/// <item>
	///		<description>TimeSpan</description>
	///	</item>
	/// <item>
	///		<description>Currency</description>
	/// </item>
	/// <item>
	///		<description>String</description>
	/// </item>
	/// </list>
	/// <p>
	/// Other non-value like fields may be used, but caution should be taken into effect if an
	/// object is mutatable, that is, has its value changed after placement within a hash table.
	/// Since the the hashtable assigns keys based upon value calculations, it is possible to
	/// bury a particular instance within a hash table by changing its value after it has been
	/// inserted into a hash table.  A new key/hashcode will be generated when it is looked up
	/// resulting in a mistake of believing that the object does not exist.  This problem is inherint
	/// with any type of value based hashtable.
	/// </p>
	/// Implementation:
	/// <code>
	///		[Serializable()]
	///		public class MyReportableClass : KeyedObject
	///		{
	///			// Fields here
	///			[Key()]
	///			private string mField1;
	///			[Key()]
	///			private int mField2;
	///			[Key()]
	///			private DateTime mField3;
	///
	///			// Other fields go here
	///		}
	/// </code>
	/// </remarks>
	[Serializable]
	public abstract class ReportableBase : KeyedObject, IChangeLogable, ICloneable, IValidatable, IDataErrorInfo, IEditStateInformable, IEditableObject
	{
		private int mToken = DEFINITIONS.NOT_INITIALIZED;
		private string mErrorText = "";
		private Hashtable mErrorColumns = new Hashtable();
		private bool mAutoRemove = false;
		private Hashtable mSeverityColumns = new Hashtable();
		private Hashtable mErrors = new Hashtable();

		/// <summary>
		/// Create a reportable object
		/// </summary>
		protected ReportableBase()
		{
		}

		int IChangeLogable.Token
		{
			get
			{
				return mToken;
			}
			set
			{
				mToken = value;
			}
		}
		
		/// <summary>
		/// Used to determine if the object was modified using a memberwise compare algorithm
		/// </summary>
		/// <param name="original">The original version of the object</param>
		/// <returns>True if a field was found to be out of synch with the original</returns>
		public virtual bool WasModified(object original)
		{
			return WasModified (original, null);
		}

		/// <summary>
		/// Used to determine if the object was modified using a memberwise compare algorithm
		/// </summary>
		/// <param name="original">The original version of the object</param>
		/// <param name="fieldMappings">The field to operate against</param>
		/// <returns>True if the field was modified</returns>
		public virtual bool WasModified(object original, ITypePersistanceDefinition fieldMappings)
		{
			return !ListStateManager.MemberwiseCompare (this, original, fieldMappings);
		}

		/// <summary>
		/// Create a copy of an object
		/// </summary>
		/// <returns>A copy of the object, with its own error state</returns>
		public virtual object Clone()
		{
			ReportableBase copy = (ReportableBase) this.MemberwiseClone ();
			copy.mErrorColumns = (Hashtable) mErrorColumns.Clone ();
			copy.mSeverityColumns = (Hashtable) mSeverityColumns.Clone ();
			copy.mErrors = (Hashtable) mErrors.Clone ();
			return copy;
		}

		#region IValidatable Implementation

		void IValidatable.Clear()
		{
			mErrorColumns.Clear();
			mErrorText = "";
			mAutoRemove = false;
			mSeverityColumns.Clear();
			mErrors.Clear();
		}

		bool IValidatable.AutoRemove
		{
			get
			{
				return mAutoRemove;
			}
			set
			{
				mAutoRemove = value;
			}
		}

		/// <summary>
		/// Logs an error against a specific field
		/// </summary>
		/// <param name="error">The error</param>
		public void  LogError(string error)
		{
			if (error == "")
				return;

			mErrorText = error;
		}

		/// <summary>
		/// Logs an error against a specific field
		/// </summary>
		/// <param name="error">The error</param>
		/// <param name="field">The field to log the error against</param>
		public void  LogError(string error, string field)
		{
			if (error == "")
				return;

			mErrorColumns[field] = error;
			mErrors[field] = error;

			// Useful for error logging when high severity is to be signalled on save failure
			if (mErrorText == "") 
				mErrorText = error;

			mSeverityColumns[field] = "High";
		}
		
		/// <summary>
		/// Logs an error against a specific field
		/// </summary>
		/// <param name="error">The error</param>
		/// <param name="field">The field to log the error against</param>
		/// <param name="severity">The severity level</param>
		public void  LogError(string error, string field, ErrorSeverity severity)
		{
			if (error == "")
				return;

			mErrorColumns[field] = error;

			// Useful for error logging when high severity is to be signalled on save failure
			if (mErrorText == "") 
				mErrorText = error;

			switch (severity)
			{
				case ErrorSeverity.High:
					this.mSeverityColumns[field] = "High";
					break;
				case ErrorSeverity.Medium:
					this.mSeverityColumns[field] = "Medium";
					break;
				case ErrorSeverity.Low:
					this.mSeverityColumns[field] = "Low";
					break;
			}

			mErrors[field] = error;
		}

		
		/// <summary>
		/// True if the object has any errors
		/// </summary>
		public bool HasErrros
		{
			get
			{
				return this.mErrorColumns.Count > 0 || mErrorText != "";
			}
		}

		
		/// <summary>
		/// Determines if the object has errors with a severity level
		/// </summary>
		/// <param name="severity">The severity level</param>
		/// <returns>True if the object has error with the specified severity</returns>
		public bool HasErrors(ErrorSeverity severity)
		{
			foreach (string name in this.mSeverityColumns.Values)
			{
				ErrorSeverity c = (ErrorSeverity)Enum.Parse(typeof(ErrorSeverity), name);
				if (c == severity)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Returns the list of errors for a specific field.  If NullText, then this has
		/// no errors
		/// </summary>
		string IDataErrorInfo.this[string fieldName]
		{
			get
			{
				string result = (string)mErrorColumns[fieldName];

				if (result == null)
					return "";
				else
					return result;
			}
		}

		/// <summary>
		/// Return an error reports for the entire object
		/// </summary>
		public string Error
		{
			get
			{
				return mErrorText;
			}
		}

		/// <summary>
		/// Returns a list of all of the errors within this class
		/// </summary>
		/// <returns>The list of all errors within this class</returns>
		public string [] GetErrorColumns()
		{
			string [] names = new string [mErrorColumns.Count];
			mErrorColumns.Keys.CopyTo (names, 0);
			return names;
		}

		/// <summary>
		/// Returns a list of all of the error columns matching a particular set of severities
		/// </summary>
		/// <param name="severity">The severity to test</param>
		/// <returns>An list of names with the columns</returns>
		public string [] GetErrorColumns(ErrorSeverity severity)
		{
			string [] names = new string [mErrorColumns.Count];

			string severityLevel = "";

			if (severity == ErrorSeverity.High)
				severityLevel = "High";
			else if (severity == ErrorSeverity.Medium)
				severityLevel = "Medium";
			else
				severityLevel = "Low";

			string [] buffer = new string [mErrorColumns.Count];
			mErrorColumns.Keys.CopyTo (buffer, 0);

			for (int i = 0; i < mErrorColumns.Count; i++)
			{
				if ((string)mSeverityColumns [buffer [i]] == severityLevel)
				{
					names [i] = buffer [i];
				}
			}

			return Array.FindAll (names, name => name != null);
		}

		/// <summary>
		/// Returns a list of all of the severity columns within this class
		/// </summary>
		/// <returns>The list of all severity within this class</returns>
		public string [] GetSeverityColumns()
		{
			string [] names = new string [mSeverityColumns.Count];
			mSeverityColumns.Keys.CopyTo (names, 0);
			return names;
		}
		
		/// <summary>
		/// Returns a list of all of the errors within this class
		/// </summary>
		/// <returns>The list of all errors within this class</returns>
		public string [] GetErrors()
		{
			string [] names = new string [mErrors.Count];
			mErrors.Values.CopyTo (names, 0);
			return names;
		}
		
		/// <summary>
		/// Returns a list of all of the errors of a severity level within this class
		/// </summary>
		/// <returns>The list of all errors taht have a severity level within this class</returns>
		public string [] GetErrors(ErrorSeverity severity)
		{
			string [] names = new string [0];
			ArrayList severityErrors = new ArrayList();

			string severityLevel = "";

			if (severity == ErrorSeverity.High)
				severityLevel = "High";
			else if (severity == ErrorSeverity.Medium)
				severityLevel = "Medium";
			else
				severityLevel = "Low";

			string [] buffer = new string [mErrors.Count];
			mErrors.Keys.CopyTo (buffer, 0);

			for (int i = 0; i < mErrors.Count; i++)
			{
				if ((string)mSeverityColumns [buffer [i]] == severityLevel)
				{
					severityErrors.Add (mErrors [buffer [i]]);
				}
			}

			if (severityErrors.Count > 0)
				names = (string [])severityErrors.ToArray(typeof(string));

			return names;
		}
		#endregion
	
		#region IEditableObject Implementation
		/// <summary>
		/// Begins an edit operation on an object
		/// </summary>
		void IEditableObject.BeginEdit()
		{
			if (mStateChanged != null)
				mStateChanged (this, ObjectEditState.BeginEdit);
		}

		/// <summary>
		/// Cancels an edit operation on an object
		/// </summary>
		void IEditableObject.CancelEdit()
		{
			if (mStateChanged != null)
				mStateChanged (this, ObjectEditState.CancelEdit);
		}

		/// <summary>
		/// Ends an edit operation  on an object
		/// </summary>
		void IEditableObject.EndEdit()
		{
			if (mStateChanged != null)
				mStateChanged (this, ObjectEditState.EndEdit);
		}
		#endregion

		[NonSerialized()]
		private EditStateChangedHandler mStateChanged = null;

		event EditStateChangedHandler IEditStateInformable.EditStateChanged	
		{
			add
			{
				if (mStateChanged == null)
					mStateChanged = value;
				else
					mStateChanged += value;
			}
			remove
			{
				mStateChanged -= value;
			}
		}
	}
}
