using System;

namespace Dradetix.DataAccessLayer
{
	/// <summary>
	/// KeyAttribute used to declare which fields with are used to create hashcodes and keys
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class KeyAttribute : Attribute
	{
		private bool mIsIdentity = false;

		/// <summary>
		/// Create a default key attribute
		/// </summary>
		public KeyAttribute()
		{
			mIsIdentity = false;
		}

		/// <summary>
		/// Create a key attribute marked by it's identity
		/// </summary>
		/// <param name="isIdentity">True if the key is an identity key</param>
		public KeyAttribute(bool isIdentity) : this()
		{
			mIsIdentity = isIdentity;
		}

		/// <summary>
		/// True if the key is an identity key
		/// </summary>
		public bool IsIdentity
		{
			get
			{
				return mIsIdentity;
			}
		}
	}
}
