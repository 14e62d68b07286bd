/*
 * Keeps a hash lookup from each list item's key value to the item, rebuilt from the list held by
 * IndexBase whenever it is dirty. UniqueIndex.Cache is one instance shared by the whole process.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Dradetix.DataAccessLayer
{
    public class UniqueIndex : IndexBase
    {
        public static UniqueIndexCache Cache
        {
            get
            {
                return mCache;
            }
        }
        private Hashtable mIndex;
        private bool mIgnoreDuplicates = true;
        static UniqueIndexCache mCache = new UniqueIndexCache();

        public UniqueIndex()
        {
        }

        public UniqueIndex(IBindingList dataSource)
        {
            this.DataSource = dataSource;
        }

        public UniqueIndex(string fieldName, IBindingList dataSource)
        {
            this.DataSource = dataSource;
            this.IndexField = fieldName;
        }

        public UniqueIndex(string fieldName)
        {
            this.IndexField = fieldName;
        }

        public object this[object key]
        {
            get
            {
                // The index is rebuilt on read when dirty, and a key that is absent returns null.
                if (this.IsDirty) this.RebuildIndex();
                return mIndex[key];
            }
        }

        private void RebuildIndex()
        {
            mIndex = new Hashtable(List.Count);

            for (int i = 0; i < List.Count; i++)
            {
                object key = this.GetValue(i);
                // mIgnoreDuplicates starts true and nothing here changes it, so the first item
                // wins: keys 5, 7, 5 map 5 to item 0 and 7 to item 1.
                if (this.mIgnoreDuplicates)
                {
                    if (mIndex.ContainsKey(key)) continue;
                }
                mIndex.Add(this.GetValue(i), List[i]);
            }
            
        }
    }
}
