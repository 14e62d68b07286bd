/*
 * A typed list of CustomProperty entries, each built from a property path at Add time so that a
 * bad path fails on insertion. DefaultType supplies the object type for the shorter Add overload.
 */
using System;
using System.Collections;

namespace Dradetix.DataAccessLayer
{

    public class CustomPropertyCollection : CollectionBase
    {
        Type mDefaultType;

        internal CustomPropertyCollection()
        {
        }

        public void Add(string objectPropertyName, string name, object indexer)
        {
            // DefaultType must be set first. A null type makes the CustomProperty constructor
            // fail.
            Add(mDefaultType, objectPropertyName, name, indexer);
        }

        public void Add(Type objectType, string objectPropertyName, string name, object indexer)
        {
            InnerList.Add(new CustomProperty(name, indexer, objectType, objectPropertyName));
        }

        public Type DefaultType
        {
            get
            {
                return mDefaultType;
            }
            set
            {
                mDefaultType = value;
            }
        }

    }
}
