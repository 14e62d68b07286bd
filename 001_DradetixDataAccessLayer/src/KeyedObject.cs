using System;
using System.Collections;
using System.Reflection;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// Base class for all reportable objects that are operating with the ListStateManager
	/// </summary>
	/// <remarks>
	/// <p>
	/// This class provides all reportable objects with an implementation of the IKeyedObject
	/// interface which provides automatic operations that are performed on instances of this type
	/// when they are added to an list controlled by a ListStateManager.  Specifically, it
	/// provides an implementation for calculating unique primary key values for instances of this
	/// and descendant classes when placed within a LIstStateManger. 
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
	public class KeyedObject : IKeyedObject
	{
		private static Hashtable mKeyTypes = new Hashtable ();
		
		private static KeyTypeResolver GetResolver(Type t)
		{
			KeyTypeResolver keyType = (KeyTypeResolver)mKeyTypes [t];

			// Resolve the type
			if (keyType == null)
			{
				keyType = new KeyTypeResolver (t);
				mKeyTypes.Add (t, keyType);
			}

			return keyType;
		}

		/// <summary>
		/// Create a hashtable that can be properly indexed based upon the custom keyed object rules
		/// </summary>
		/// <returns>An empty hashtable that matches custom keyed object rules</returns>
		public static Hashtable CreateKeyedObjectHashtable()
		{
			return new Hashtable (KeyHashcodeProvider.Default, KeyHashcodeComparer.Default);
		}
		#region IKeyedObject Implementation

		#region Internal Classes
		/// <summary>
		/// An object that performs the hash code provider services and allow the
		/// hash table to preform lookups based upon the keys instead of the pure object hash codes
		/// </summary>
		public class KeyHashcodeProvider : IHashCodeProvider
		{
			private KeyHashcodeProvider ()
			{
			}
			public int GetHashCode(object obj)
			{
				// Use KeyedObject or IKeyedObject hash provides
				if (obj is KeyedObject)
					return ((KeyedObject)obj).KeyGetHashCode ();
				
				if (obj is IKeyedObject)
					return KeyedObject.KeyGetHashCode ((IKeyedObject)obj);
				
				return obj.GetHashCode ();
			}

			public static readonly KeyHashcodeProvider Default = new KeyHashcodeProvider ();	
		}

		/// <summary>
		/// An object that performs hash table key equality comparisions
		/// </summary>
		public class KeyHashcodeComparer : IComparer
		{
			private KeyHashcodeComparer ()
			{
			}
			public int Compare(object o1, object o2)
			{
				// for null cases
				if (o1 == o2)
					return 0;

				// non null, different types
				if (o1 == null || o2 == null)
					return 1;
					
				// Different type compares
				if (o1.GetType () != o2.GetType ())
					return 1;

				if (o1 is KeyedObject)
					return ((KeyedObject)o1).KeyEquals (o2) ? 0 : 1;
				
				if (o1 is IKeyedObject)
					return KeyedObject.KeyEquals ((IKeyedObject)o1, (IKeyedObject)o2) ? 0 : 1;

				return o1.Equals (o2) ? 0 : 1;
			}

			public static readonly KeyHashcodeComparer Default = new KeyHashcodeComparer ();
		}
		#endregion

		/// <summary>
		/// Generates a hash key based upon the fields declared specifically within the class
		/// </summary>
		/// <returns>A unique hashcode for the value type</returns>
		public int KeyGetHashCode()
		{
			return KeyGetHashCode (this);
		}

		/// <summary>
		/// Test if the keyed object equals another
		/// </summary>
		/// <param name="other">The other object to test against</param>
		/// <returns>True if the objects have the same caused hash code</returns>
		public bool KeyEquals(object other)
		{
			return KeyEquals (this, (IKeyedObject)other);
		}

		/// <summary>
		/// Keyed object equality
		/// </summary>
		/// <param name="o1">Object 1</param>
		/// <param name="o2">Object 2</param>
		/// <returns>True if the objects have the same caused hash code</returns>
		public static bool KeyEquals(IKeyedObject o1, IKeyedObject o2)
		{
			// If null, then not equal
			if (o2 == null)
				return false;

			// If not the same type, not equal
			if (o1.GetType () != o2.GetType ())
				return false;

			// Resolve the types
			KeyTypeResolver keyType = GetResolver (o1.GetType ());

			if (keyType.IsActive)
				return keyType.IsEqual (o1, o2);
			
			// Not a keyed object, move back to object
			return o1.Equals (o2);
		}

		/// <summary>
		/// A utility method that resolves types and access keyed object properties
		/// </summary>
		/// <param name="keyedObject">The object to get the hash code for</param>
		/// <returns>The key based hashcode</returns>
		private static int KeyGetHashCode(IKeyedObject keyedObject)
		{
			// Resolve the types
			KeyTypeResolver keyType = GetResolver (keyedObject.GetType ());

			if (keyType.IsActive)
				return keyType.GetHashCode (keyedObject);
			
			// Not a keyed object, move back to object
			return keyedObject.GetHashCode ();
		}

		/// <summary>
		/// Utility class to resolve a type's keys.  Each KeyedObject has an associated KeyTypeResolver
		/// resulting in resolution of types
		/// </summary>
		private class KeyTypeResolver
		{
			/// <summary>
			/// Returns true if this KeyedObject processes keys
			/// </summary>
			public bool IsActive
			{
				get
				{
					return mIsActive;
				}
			}

			private FieldInfo [] mFields = null;
			private bool mIsActive = false;

			/// <summary>
			/// Create a key tyupe resolver to locate specific keys
			/// </summary>
			/// <param name="objectType">The object type to resolve</param>
			public KeyTypeResolver(Type objectType)
			{
				// Allow non type caching objects to be indexed
				mIsActive = objectType.GetInterface ("IKeyedObject") != null;

				// Exit if the object is not keyed
				if (!mIsActive)
					return;

				// Find all fields of type Key
				ArrayList keys = new ArrayList();

				// All fields, public and private
				for (Type walk = objectType; walk != null; walk = walk.BaseType)
				{
					FieldInfo [] classFields = walk.GetFields (BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
					foreach (FieldInfo field in classFields)
					{
						if (field.GetCustomAttributes (typeof (KeyAttribute), true).Length > 0)
							keys.Add (field);
					}
				}

				if (keys.Count > 0)
					mFields = (FieldInfo []) keys.ToArray (typeof (FieldInfo));
				else
					throw new Exception (objectType.FullName + " does not have any keys assigned to it, cannot generate hashcode for this object");
			}

			/// <summary>
			/// Generate a hashcode for a specific component
			/// </summary>
			/// <param name="component">The component</param>
			/// <returns>A hashcode calculated from the keys in the object</returns>
			public int GetHashCode(object component)
			{
				int key = 0;

				for (int i = 0; i < mFields.Length; i++)
					key += (mFields [i].GetValue (component) ?? 0).GetHashCode ();	// a null key adds 0

				return key;
			}

			/// <summary>
			/// Test if two objets are equal
			/// </summary>
			/// <param name="o1">First object</param>
			/// <param name="o2">Second object</param>
			/// <returns>True if the two objects are equal</returns>
			public bool IsEqual(object o1, object o2)
			{
				for (int i = 0; i < mFields.Length; i++)
					if (!Object.Equals (mFields[i].GetValue (o1), mFields[i].GetValue(o2)))
						return false;

				return true;
			}
		}
		#endregion
	}
}
